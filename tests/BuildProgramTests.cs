/*
 * End-to-end tests of BuildProgram.Main. Each test edits a parsed copy of the shared data.json,
 * writes it into its own temporary directory, and runs Main there with data.json as input and
 * graph.json as output. It then reads back the recorded graph and checks action names, inputs,
 * targets, space-joined command lines, hash-scanned extensions and the FinalProgram alias. No
 * compiler or linker ever runs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// Backend.Current and the frozen current directory are shared by every run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Tests
{
    public record GraphAction(string Name, string[] Inputs, string[] Targets, string CommandLine);

    /// <summary>
    /// Binds the serialized backend through the record's constructor parameters, matching names
    /// exactly, since System.Text.Json is case-sensitive by default; the backend's Identifier has
    /// no match and is ignored.
    /// </summary>
    public record Graph(string[] ScannedByHash, GraphAction[] Actions, Dictionary<string, string[]> Aliases)
    {
        public GraphAction[] Named(string name) => Actions.Where(a => a.Name == name).ToArray();
    }

    public class BuildProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh directory and an
        /// unedited parse of data.json.
        /// </summary>
        readonly string directory = Directory.CreateTempSubdirectory().FullName;
        readonly JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));

        JsonNode Request => data["CompilationRequest"];

        /// <summary>
        /// Both names are relative, so the test depends on Main resolving them against directory
        /// rather than the process's working directory; a second call in one test overwrites both
        /// files.
        /// </summary>
        Graph Run()
        {
            File.WriteAllText(Path.Combine(directory, "data.json"), data.ToJsonString());
            BuildProgram.Main(["data.json", "graph.json"], directory);
            return JsonSerializer.Deserialize<Graph>(File.ReadAllText(Path.Combine(directory, "graph.json")));
        }

        void WriteFile(string path, string text)
        {
            var file = Path.Combine(directory, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        public void Dispose() => Directory.Delete(directory, true);

        [Fact]
        public void GeneratedCodeNamesTheFirstGeneratedFile()
        {
            data["Mode"] = "GeneratedCode";
            var graph = Run();
            // Targets follow the assemblies in order: Assembly-CSharp.dll becomes
            // out/cpp/Assembly-CSharp.cpp, the generated directory plus the name without extension
            // plus .cpp.
            Assert.Equal(["out/cpp/Assembly-CSharp.cpp", "out/cpp/mscorlib.cpp"], graph.Named("Convert").Single().Targets);
            Assert.Equal(["out/cpp/Assembly-CSharp.cpp"], graph.Aliases["FinalProgram"]);
            Assert.Empty(graph.Named("Compile"));
        }

        [Fact]
        public void Il2CppLibraryCompilesLinksAndDeploysNextToTheOutputPath()
        {
            Request["AdditionalIncludeDirectories"] = new JsonArray("include");
            Request["AdditionalLibraries"] = new JsonArray("libs/extra.a");
            Request["LinkerFlags"] = "-lz";
            var graph = Run();
            Assert.Contains("cpp", graph.ScannedByHash);
            // Single() relies on lumping: the generated files share one directory and fit in one
            // lump of up to eight sources, so one object is compiled.
            var compile = graph.Named("Compile").Single().CommandLine;
            // This is the order SetupSpecificConfiguration joins: the program's defines, with the
            // platform name uppercased, then the configuration's debugger-port define, then -I
            // folders, then the compiler flags.
            Assert.Contains("-DIL2CPP_TARGET_MACOSX -DGAME_RELEASE -DIL2CPP_DEBUGGER_PORT=56000 -Iinclude -O2", compile);
            var link = graph.Named("Link").Single();
            Assert.Contains("libs/extra.a -lz -o", link.CommandLine);
            // The linked file lies under the artifact root and is copied by file name into the
            // output path's folder.
            Assert.Contains(graph.Named("Copy"), c => c.Inputs.Single() == link.Targets.Single() && c.Targets.Single() == "build/Game");
            Assert.Equal("build/Game", graph.Aliases["FinalProgram"].Last());
        }

        [Fact]
        public void OldArchitectureNamesTheBuildReport()
        {
            data["Mode"] = "OldArchitecture";
            var graph = Run();
            Assert.Equal("ConvertAndCompile", graph.Actions.Single().Name);
            // The report sits in the output path's parent: build/Game gives
            // build/buildreport.json.
            Assert.Equal(["build/buildreport.json"], graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void FromDiskCompilesTheCppFilesAlreadyThere()
        {
            data["Mode"] = "FromDisk";
            Request["DisableRuntimeLumping"] = true;
            // The generated directory is listed for *.cpp files, so the file must exist before
            // Run; its content is never read.
            WriteFile("out/cpp/Generated.cpp", "");
            var graph = Run();
            Assert.Empty(graph.Named("Convert"));
            Assert.Equal(["out/cpp/Generated.cpp"], graph.Named("Compile").Single().Inputs);
            Assert.Equal(["build/Game"], graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void ArtifactsLieUnderAShortRootPerConfigurationNamedByHash()
        {
            data["ConversionRequest"]["Assemblies"] = new JsonArray("VeryLongFileName.dll", "Short.dll");
            Request["DisableRuntimeLumping"] = true;
            var objects = Run().Named("Compile").Select(c => c.Targets.Single()).ToArray();
            // Each object path is a root of four hex digits, a slash, four hex digits, an
            // underscore and the end of the source's name: VeryLongFileName keeps only ngFileName,
            // while Short stays whole.
            Assert.Matches(@"^[0-9a-f]{4}/[0-9a-f]{4}_ngFileName\.o$", objects[0]);
            Assert.Matches(@"^[0-9a-f]{4}/[0-9a-f]{4}_Short\.o$", objects[1]);
            // Characters 0 to 4 are the root and its slash, which both files share; characters 5
            // to 8 are the per-file hash, which differs.
            Assert.Equal(objects[0][..5], objects[1][..5]);
            Assert.NotEqual(objects[0][5..9], objects[1][5..9]);

            Request["DisableRuntimeLumping"] = false;
            var lump = Run().Named("Lump").Single().Targets.Single();
            Assert.Matches(@"^[0-9a-f]{4}/[0-9a-f]{4}_cpp0\.lump\.cpp$", lump);
            // The lumped configuration, whose identifier ends in _lump, gets a root of its own.
            Assert.NotEqual(objects[0][..4], lump[..4]);
        }

        [Theory]
        [InlineData("Platform", "Linux", "Unknown platform Linux")]
        [InlineData("Architecture", "mips", "Unknown architecture: mips")]
        public void UnknownPlatformOrArchitectureFails(string field, string value, string message)
        {
            Request[field] = value;
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => Run()).Message);
        }

        [Theory]
        [InlineData("x64", false, "clang")]
        [InlineData("x86", true, "deps/toolchain/MacOSX/x86/bin/clang")]
        [InlineData("ArmV7", true, "deps/toolchain/MacOSX/armv7/bin/clang")]
        [InlineData("ARM64", true, "deps/toolchain/MacOSX/arm64/bin/clang")]
        [InlineData("emscriptenjavascript", true, "deps/toolchain/MacOSX/wasm/bin/clang")]
        public void ArchitectureInAnyCaseAndToolChainPickTheCompiler(string architecture, bool useDependenciesToolChain, string compiler)
        {
            Request["Architecture"] = architecture;
            Request["UseDependenciesToolChain"] = useDependenciesToolChain;
            // The compiler is the command line's first word, and the trailing space stops a longer
            // path that merely starts the same from passing. The pinned path uses the lowercase
            // architecture name whatever case was given.
            Assert.StartsWith(compiler + " ", Run().Named("Compile").Single().CommandLine);
        }

        [Theory]
        [InlineData(0, "56000")]
        [InlineData(1234, "1234")]
        public void AnUnsetDebuggerPortBecomesThePlatformsFixedPort(int port, string expected)
        {
            Request["Settings"] = new JsonObject { ["DebuggerPort"] = port };
            // The spaces around the define keep, for example, 12345 from matching 1234.
            Assert.Contains(" -DIL2CPP_DEBUGGER_PORT=" + expected + " ", Run().Named("Compile").Single().CommandLine);
        }

        [Theory]
        [InlineData("WindowsDesktop", "build/Game.dll", "build/Game.dll")]
        [InlineData("WindowsDesktop", "build/Game.lib", "build/Game.lib")]
        [InlineData("WindowsDesktop", "build/Game.bin", "build/Game.exe")]
        [InlineData("MacOSX", "build/Game.bin", "build/Game.bin")]
        public void OutputFormatFollowsTheOutputPathsExtension(string platform, string outputpath, string deployed)
        {
            Request["Platform"] = platform;
            Request["Outputpath"] = outputpath;
            // On WindowsDesktop a .dll or .lib path keeps its extension and any other gets .exe;
            // on MacOSX, whose executables have no extension, the path stays as given.
            Assert.Equal(deployed, Run().Aliases["FinalProgram"].Last());
        }

        [Theory]
        [InlineData("-inline", "-inline")]
        [InlineData(null, "-fromfile")]
        public void InlineLinkerFlagsWinOverTheFlagsFile(string linkerFlags, string expected)
        {
            WriteFile("linker.rsp", "-fromfile");
            Request["LinkerFlags"] = linkerFlags;
            Request["LinkerFlagsFile"] = "linker.rsp";
            // The flags must sit right after the last object file and right before -o and the
            // output, which ends the line.
            Assert.Matches($"\\.o {expected} -o [^ ]+$", Run().Named("Link").Single().CommandLine);
        }

        [Theory]
        [InlineData(false, "out/cpp/Data", "build/Game build/baselib.dylib build/Data")]
        [InlineData(true, "out/cpp/Data", "build/Game build/Data")]
        [InlineData(false, "out/Data", "build/Game build/baselib.dylib")]
        public void BaselibAndMetadataAreDeployedUnlessLeftOut(bool dontDeployBaselib, string dataFolder, string deployed)
        {
            Request["DontDeployBaselib"] = dontDeployBaselib;
            data["ConversionRequest"]["DataFolder"] = dataFolder;
            // Copies come in recorded order: first the program, then
            // deps/baselib/MacOSX/baselib.dylib into the program's folder, then the data folder to
            // Data beside it. A data folder outside the generated directory, out/Data, is expected
            // to get no copy.
            Assert.Equal(deployed, string.Join(" ", Run().Named("Copy").Select(c => c.Targets.Single())));
        }
    }
}
