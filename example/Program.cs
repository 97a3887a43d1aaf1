// The host's part: hands the command line and the current directory to the build program.
using System;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram;

BuildProgram.Main(args, Environment.CurrentDirectory);
