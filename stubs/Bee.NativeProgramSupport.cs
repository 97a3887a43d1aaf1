// Stand-in for Bee.NativeProgramSupport: native programs, their configurations, artifact paths and deploying,
// recorded in the backend as lump, compile, link and copy actions.
using Bee.TundraBackend;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public record Architecture(string Name)
    {
        public static readonly Architecture x64 = new("x64");
        public static readonly Architecture x86 = new("x86");
        public static readonly Architecture Armv7 = new("armv7");
        public static readonly Architecture Arm64 = new("arm64");
    }

    public record EmscriptenArchitecture(string Name) : Architecture(Name)
    {
        public static readonly EmscriptenArchitecture Wasm = new("wasm");
    }

    public record Platform(string Name, string ExecutableExtension, string DynamicLibraryExtension, string StaticLibraryExtension, string ObjectExtension);

    public record NativeProgramFormat(string Extension);

    public record ToolChain(Platform Platform, Architecture Architecture, NPath Compiler, NPath Linker)
    {
        public NativeProgramFormat ExecutableFormat => new(Platform.ExecutableExtension);
        public NativeProgramFormat DynamicLibraryFormat => new(Platform.DynamicLibraryExtension);
        public NativeProgramFormat StaticLibraryFormat => new(Platform.StaticLibraryExtension);
        public string ObjectExtension => Platform.ObjectExtension;
    }

    public record NativeProgramConfiguration(string Identifier, ToolChain ToolChain, bool Lump)
    {
        public List<string> Defines { get; } = [];
    }

    public abstract class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory;
        public abstract NPath Root { get; }
        public abstract NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier);
        public NPath ForObjectFile(NPath sourceFile, string objectExtension) => ForObjectFileImpl(sourceFile, objectExtension);
        protected abstract NPath ForObjectFileImpl(NPath sourceFile, string objectExtension);
    }

    public class NativeProgramList<T> : List<T>
    {
        public void Add(IEnumerable<T> items) => AddRange(items);
    }

    public record CompilerSettings(string Flags)
    {
        public CompilerSettings WithCustomFlags(string flags) => this with { Flags = flags };
    }

    public record LinkerSettings(string Flags)
    {
        public LinkerSettings WithCustomFlags_workaround(string flags) => this with { Flags = flags };
    }

    public class OutputName
    {
        public string Value { get; private set; }
        public void Set(string value) => Value = value;
    }

    public class NativeProgram(string name)
    {
        /// <summary>
        /// At most this many sources of one directory go into one lump file.
        /// </summary>
        const int SourcesPerLump = 8;

        readonly List<Func<CompilerSettings, CompilerSettings>> compilerSettings = [];
        readonly List<Func<LinkerSettings, LinkerSettings>> linkerSettings = [];

        public string Name => name;
        public NativeProgramList<NPath> Sources { get; } = new();
        public NativeProgramList<string> Defines { get; } = new();
        public NativeProgramList<NPath> IncludeDirectories { get; } = new();
        public NativeProgramList<StaticLibrary> Libraries { get; } = new();
        public List<IDeployable> Deployables { get; } = [];
        public OutputName OutputName { get; } = new();
        public List<Func<CompilerSettings, CompilerSettings>> CompilerSettings() => compilerSettings;
        public List<Func<LinkerSettings, LinkerSettings>> LinkerSettings() => linkerSettings;

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration configuration, NativeProgramFormat format)
        {
            var policy = ArtifactLocationPolicy.Factory(this, configuration);
            var toolChain = configuration.ToolChain;
            var sources = configuration.Lump
                ? Sources.GroupBy(s => s.Parent).SelectMany(group => group.Chunk(SourcesPerLump).Select((files, bucket) => Lump(policy.ForGeneratedLumpCppFilePath(group.Key, "cpp", bucket), files)))
                : Sources;

            var compilerFlags = compilerSettings.Aggregate(new CompilerSettings(""), (settings, change) => change(settings)).Flags;
            var defines = Defines.Concat(configuration.Defines).Select(d => "-D" + d);
            var includes = IncludeDirectories.Select(i => "-I" + i);
            var objects = new List<NPath>();
            foreach (var source in sources)
            {
                var objectFile = policy.ForObjectFile(source, toolChain.ObjectExtension);
                Backend.Current.AddAction("Compile", [source], [objectFile], [toolChain.Compiler, ..defines, ..includes, compilerFlags, "-c", source, "-o", objectFile]);
                objects.Add(objectFile);
            }

            var linkerFlags = linkerSettings.Aggregate(new LinkerSettings(""), (settings, change) => change(settings)).Flags;
            var outputName = OutputName.Value ?? Name;
            var output = policy.Root.Combine(format.Extension == "" ? outputName : outputName + "." + format.Extension);
            var libraries = Libraries.Select(l => l.Path).ToArray();
            Backend.Current.AddAction("Link", [..objects, ..libraries], [output], [toolChain.Linker, ..objects, ..libraries, linkerFlags, "-o", output]);
            return new BuiltNativeProgram(output, Deployables.ToArray());
        }

        static NPath Lump(NPath lumpFile, NPath[] files)
        {
            Backend.Current.AddAction("Lump", files, [lumpFile], ["lump", "-o", lumpFile, ..files]);
            return lumpFile;
        }
    }

    public interface IDeployable
    {
        NPath Path { get; }
    }

    public record StaticLibrary(NPath Path);

    public record BuiltNativeProgram(NPath Path, IDeployable[] Deployables) : IDeployable
    {
        public BuiltNativeProgram WithDeployables(IDeployable[] deployables, bool replace) => this with { Deployables = replace ? deployables : [..Deployables, ..deployables] };

        public BuiltNativeProgram DeployTo(NPath directory)
        {
            foreach (var file in Deployables.Prepend(this))
            {
                var target = directory.Combine(file.Path.FileName);
                Backend.Current.AddAction("Copy", [file.Path], [target], ["cp", file.Path, target]);
            }
            return this with { Path = directory.Combine(Path.FileName) };
        }
    }
}
