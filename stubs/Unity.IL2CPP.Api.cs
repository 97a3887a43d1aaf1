// Stand-in for Unity.IL2CPP.Api: the requests that the host hands to the converter and its build logic.
namespace Unity.IL2CPP.Api
{
    public class CompilationRequest
    {
        public string Platform;
        public string Architecture;
        public string Outputpath;
        public string[] AdditionalDefines = [];
        public string[] AdditionalIncludeDirectories = [];
        public string[] AdditionalLibraries = [];
        public string CompilerFlags;
        public string LinkerFlags;
        public string LinkerFlagsFile;
        public bool UseDependenciesToolChain;
        public CompilationSettings Settings = new();
        public bool DisableRuntimeLumping;
        public bool DontDeployBaselib;
    }

    public class CompilationSettings
    {
        public int DebuggerPort;
    }

    public class ConversionRequest
    {
        public string Generatedcppdir;
        public string DataFolder;
        public string[] Assemblies = [];
    }

    public class EnvironmentData
    {
        public string Il2cppDepsDirectory;
    }

    public class SettingsForConversionAndCompilation
    {
    }
}
