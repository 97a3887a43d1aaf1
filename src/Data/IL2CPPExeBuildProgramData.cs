using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    /// <summary>
    /// The build program data that the host hands over as a JSON file.
    /// </summary>
    public class IL2CPPExeBuildProgramData
    {
        public Mode Mode;
        public CompilationRequest CompilationRequest;
        public ConversionRequest ConversionRequest;
        public EnvironmentData EnvironmentData;
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation;
        /// <summary>
        /// Path of the converter's profiler report, or null for none.
        /// </summary>
        public string ProfilerReport;
    }

    public enum Mode
    {
        GeneratedCode,
        Il2CppLibrary,
        OldArchitecture,
        FromDisk,
    }
}
