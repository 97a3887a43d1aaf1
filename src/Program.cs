/*
 * Sets up the Bee build graph for a converter-to-native build by reading the build program data
 * and branching on its mode. GeneratedCode and OldArchitecture return early and attach only the
 * conversion output or build report to the final alias. Il2CppLibrary and FromDisk go on to shared
 * steps: pick the platform logic by type name, add user defines, includes, libraries and flags,
 * resolve architecture and toolchain, and choose the output format from the output path's
 * extension. The program is then configured, deployed next to the output path, and optionally
 * given its metadata. ShortPathArtifactLocationPolicy supplies the hashed artifact paths used
 * throughout.
 */
using System;
using System.IO;
using System.Linq;
using NiceIO;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using Bee.TundraBackend;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Unity.IL2CPP.Bee.BuildLogic.MacOSX;
using Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop;
using Unity.IL2CPP.Bee.PinnedToolChains;
using Unity.TinyProfiling;

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram
{
    public static class BuildProgram
    {
        /// <summary>
        /// Alias that every mode ends on: for GeneratedCode it is the first generated C++ file, for
        /// OldArchitecture the build report, and otherwise the deployed program's path.
        /// </summary>
        const string FinalProgramAlias = "FinalProgram";

        /// <summary>
        /// Sets up the build of the given compilation request.
        /// </summary>
        /// <param name="args">The bee command line arguments.</param>
        /// <param name="currentDirectory">The current working directory for the host process.</param>
        public static void Main(string[] args, string currentDirectory)
        {
            // Freezing the directory makes relative NPaths resolve against the host's directory
            // for all of setup, and disposing the context at the end closes the build program.
            using (NPath.WithFrozenCurrentDirectory(currentDirectory))
            using (var context = new BuildProgramContext(args, tundraBackendIdentifier: "il2cpp"))
            {
                // Short path due to windows path length limitation
                ArtifactLocationPolicy.Factory = (program, configuration) => new ShortPathArtifactLocationPolicy(program, configuration);

                ((Backend)context.Backend).AddExtensionToBeScannedByHashInsteadOfTimeStamp("winmd", "dll", "pdb", "cpp", "cc", "c", "hpp", "h", "json", "rsp", "xml", "txt");

                var data = context.InputData.Get<IL2CPPExeBuildProgramData>();
                ConversionResult conversionResult;
                // Stays null for GeneratedCode and OldArchitecture, which return before the shared
                // steps that dereference it.
                BuildLogic.BuildLogic.ConversionResultNativeProgram conversionResultNativeProgram = null;

                var compilationRequest = data.CompilationRequest;
                var conversionRequest = data.ConversionRequest;
                var environmentData = data.EnvironmentData;

                // Create all build logic instances
                PlatformBuildLogic[] allBuildLogics = MakeAllPlatformBuildLogics(environmentData);
                // Create main build logic instance
                var buildLogic = new BuildLogic.BuildLogic(environmentData, allBuildLogics);

                switch (data.Mode)
                {
                    case Mode.GeneratedCode:
                    case Mode.Il2CppLibrary:
                    {
                        conversionResult = buildLogic.SetupConversion(conversionRequest, data.SettingsForConversionAndCompilation, data.ProfilerReport, null);
                        // First() throws if the conversion yields no generated C++ files.
                        Backend.Current.AddAliasDependency(FinalProgramAlias, conversionResult.GeneratedCpp.Files.First());

                        if (data.Mode == Mode.GeneratedCode)
                            return;

                        conversionResultNativeProgram = buildLogic.NativeProgramsForConversionResults(conversionResult, Il2CppExecutableName(compilationRequest));

                        break;
                    }
                    case Mode.OldArchitecture:
                    {
                        // Conversion and compilation are set up in one call, so none of the
                        // platform, toolchain or format steps below apply to this mode.
                        var buildReport = buildLogic.SetupConversionAndOldCompilation(conversionRequest, compilationRequest, data.SettingsForConversionAndCompilation, data.ProfilerReport);
                        Backend.Current.AddAliasDependency(FinalProgramAlias, buildReport);
                        return;
                    }

                    case Mode.FromDisk:
                    {
                        using (TinyProfiler.Section("SetupConversion"))
                        {
                            // No conversion step runs here: the C++ already in Generatedcppdir and
                            // the data in DataFolder are wrapped as a conversion result.
                            conversionResultNativeProgram = buildLogic.NativeProgramsForConversionResults(
                                ConversionResult.ConversionResultReadFromDisk(conversionRequest.Generatedcppdir, conversionRequest.DataFolder), Il2CppExecutableName(compilationRequest));
                        }

                        break;
                    }
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Matching is by exact type name, e.g. Platform "MacOSX" selects MacOSXBuildLogic;
                // only the two logics from MakeAllPlatformBuildLogics exist, so any other value
                // reaches the ArgumentException.
                var buildLogicForPlatform = allBuildLogics.SingleOrDefault(p => p.GetType().Name == compilationRequest.Platform + "BuildLogic") ??
                                            throw new ArgumentException("Unknown platform " + compilationRequest.Platform);

                // Settings shared by all programs go on first, then the generated-code-specific
                // configuration, then the request's own defines, includes, libraries and flags.
                buildLogicForPlatform.ApplySettingsValidForAllPrograms(conversionResultNativeProgram.GeneratedCode);

                buildLogicForPlatform.ConfigureGeneratedCodeProgram(conversionResultNativeProgram.GeneratedCode);

                conversionResultNativeProgram.GeneratedCode.Defines.Add(compilationRequest.AdditionalDefines);
                conversionResultNativeProgram.GeneratedCode.IncludeDirectories.Add(compilationRequest.AdditionalIncludeDirectories.ToNPaths());
                conversionResultNativeProgram.GeneratedCode.Libraries.Add(compilationRequest.AdditionalLibraries.Select(l => new StaticLibrary(l)));
                if (compilationRequest.CompilerFlags != null)
                    conversionResultNativeProgram.GeneratedCode.CompilerSettings().Add(c => c.WithCustomFlags(compilationRequest.CompilerFlags));
                // Inline linker flags take precedence over a linker flags file; with neither, no
                // custom linker settings are added.
                var customLinkerFlags = ReadLinkerFlags(compilationRequest);
                if (customLinkerFlags != null)
                    conversionResultNativeProgram.GeneratedCode.LinkerSettings().Add(l => l.WithCustomFlags_workaround(customLinkerFlags));

                // Throws ArgumentException for an architecture string it does not recognise.
                var beeArchitecture = BeeArchitectureFor(compilationRequest.Architecture);
                // Either the pinned toolchain from the dependencies directory or one the platform
                // logic finds on the user's machine.
                var toolChain = compilationRequest.UseDependenciesToolChain
                    ? PinnedToolChainDatabase.For(buildLogicForPlatform.Platform, beeArchitecture, environmentData.Il2cppDepsDirectory)
                    : buildLogicForPlatform.UserAvailableToolchainFor(beeArchitecture);

                // A port of 0 counts as unset and is replaced by the platform's fixed port; this
                // writes into the request's settings before they are passed to the configuration
                // below.
                if (compilationRequest.Settings.DebuggerPort == 0)
                    compilationRequest.Settings.DebuggerPort = buildLogicForPlatform.DebuggerFixedPort;

                var configuration = new CompilationRequestConfiguration(
                    attributes: compilationRequest.Settings,
                    toolchain: toolChain,
                    settingsForConversionAndCompilation: data.SettingsForConversionAndCompilation,
                    enableLumping: !compilationRequest.DisableRuntimeLumping
                );

                var exePath = (NPath)compilationRequest.Outputpath;

                // If the extension is of the right files use it as the format, otherwise default to executable
                var format = toolChain.ExecutableFormat;
                // The dynamic library format is checked first, so it wins if both library formats
                // share an extension; e.g. with a dynamic extension "dll", an output of "game.dll"
                // builds a dynamic library.
                if (toolChain.DynamicLibraryFormat != null && exePath.HasExtension(toolChain.DynamicLibraryFormat.Extension))
                    format = toolChain.DynamicLibraryFormat;
                else if (toolChain.StaticLibraryFormat != null && exePath.HasExtension(toolChain.StaticLibraryFormat.Extension))
                    format = toolChain.StaticLibraryFormat;

                // If the format has no extension but the desired output file has one, use the full file name
                // as the program's OutputName.
                if (format.Extension == string.Empty && exePath.Extension != string.Empty)
                    conversionResultNativeProgram.GeneratedCode.OutputName.Set(exePath.FileName);

                BuiltNativeProgram nativeProgramInConfig;
                using (TinyProfiler.Section("GeneratedCode.SetupSpecificConfiguration"))
                {
                    nativeProgramInConfig = conversionResultNativeProgram.GeneratedCode.SetupSpecificConfiguration(configuration, format);
                }

                if (compilationRequest.DontDeployBaselib)
                    nativeProgramInConfig = nativeProgramInConfig.WithDeployables(nativeProgramInConfig.Deployables.Where(d => !FilterExeDeployables(d)).ToArray(), true);

                BuiltNativeProgram nativeProgram;

                using (TinyProfiler.Section("DeployTo"))
                {
                    // Deploys into the directory holding the requested output path.
                    nativeProgram = nativeProgramInConfig.DeployTo(
                        exePath.Parent);
                }

                // Metadata is deployed only when DataFolder is the Data folder under
                // Generatedcppdir, e.g. Generatedcppdir "out/cpp" and DataFolder "out/cpp/Data";
                // otherwise this step is skipped.
                if (new NPath(conversionRequest.Generatedcppdir + "/Data").Equals(new NPath(conversionRequest.DataFolder)))
                    using (TinyProfiler.Section("DeployMetadata"))
                        buildLogic.DeployMetadataFor(nativeProgram, conversionResultNativeProgram, configuration);

                Backend.Current.AddAliasDependency(FinalProgramAlias, nativeProgram.Path);
            }
        }

        /// <summary>
        /// Case-insensitive mapping, so "ARM64" and "arm64" both give Arm64; "EmscriptenJavaScript"
        /// maps to the Emscripten Wasm architecture.
        /// </summary>
        static Architecture BeeArchitectureFor(string il2cppArchitecture)
        {
            if (il2cppArchitecture.Equals("x64", StringComparison.OrdinalIgnoreCase))
                return Architecture.x64;
            if (il2cppArchitecture.Equals("x86", StringComparison.OrdinalIgnoreCase))
                return Architecture.x86;
            if (il2cppArchitecture.Equals("armv7", StringComparison.OrdinalIgnoreCase))
                return Architecture.Armv7;
            if (il2cppArchitecture.Equals("arm64", StringComparison.OrdinalIgnoreCase))
                return Architecture.Arm64;
            if (il2cppArchitecture.Equals("EmscriptenJavaScript", StringComparison.OrdinalIgnoreCase))
                return EmscriptenArchitecture.Wasm;

            throw new ArgumentException("Unknown architecture: " + il2cppArchitecture);
        }

        /// <summary>
        /// Builds new instances sharing the same environment data; the platform lookup in Main can
        /// only find types listed here.
        /// </summary>
        static PlatformBuildLogic[] MakeAllPlatformBuildLogics(EnvironmentData data)
        {
            return new PlatformBuildLogic[]
            {
                new MacOSXBuildLogic(data),
                new WindowsDesktopBuildLogic(data),
            };
        }

        /// <summary>
        /// For an output path "build/Game.exe" this yields "Game".
        /// </summary>
        static string Il2CppExecutableName(CompilationRequest compilationRequest) => new NPath(compilationRequest.Outputpath).FileNameWithoutExtension;

        /// <summary>
        /// Returns the inline flags if set, else the text of the flags file, else null.
        /// </summary>
        static string ReadLinkerFlags(CompilationRequest compilationRequest)
        {
            if (compilationRequest.LinkerFlags != null)
                return compilationRequest.LinkerFlags;
            if (compilationRequest.LinkerFlagsFile != null)
                return compilationRequest.LinkerFlagsFile.ToNPath().ReadAllText();
            return null;
        }

        /// <summary>
        /// True only for built native programs whose file name contains "baselib", compared
        /// case-sensitively.
        /// </summary>
        internal static bool FilterExeDeployables(IDeployable deployable)
        {
            return deployable is BuiltNativeProgram program && program.Path.FileName.Contains("baselib");
        }
    }

    /// <summary>
    /// Replaces long artifact paths with hash-based names under a short root, keeping object and
    /// lump file paths short.
    /// </summary>
    class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        /// <summary>
        /// Relative root derived from a hash of the program name and configuration identifier, so
        /// different configurations of one program get separate roots.
        /// </summary>
        public override NPath Root { get; }

        public ShortPathArtifactLocationPolicy(NativeProgram program, NativeProgramConfiguration configuration)
        {
            var hashHelper = new KnuthHash();
            hashHelper.Add(program.Name);
            hashHelper.Add(configuration.Identifier);
            Root = hashHelper.GetStringValue(4);
        }

        /// <summary>
        /// Hashes the full path and appends at most the last 10 characters of the file name; e.g.
        /// "VeryLongFileName" (16 characters) keeps "ngFileName", while shorter names are kept
        /// whole thanks to Math.Max.
        /// </summary>
        static string ShortenedNameWithoutExtensionFor(NPath path)
        {
            var hashHelper = new KnuthHash();
            hashHelper.Add(path);
            return $"{hashHelper.GetStringValue(4)}_{path.FileNameWithoutExtension.Substring(Math.Max(0, path.FileNameWithoutExtension.Length - 10))}";
        }

        public override NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier)
        {
            // The bucket number follows the shortened directory name, e.g. bucket 3 gives
            // "<hash>_<name>3.lump.cpp" directly under Root.
            return Root.Combine(string.Format("{0}{1}.lump.cpp", ShortenedNameWithoutExtensionFor(directoryContainingLumpedFiles), bucketIdentifier));
        }

        protected override NPath ForObjectFileImpl(NPath sourceFile, string objectExtension)
        {
            // Object files also sit directly under Root, named from the hashed source path plus
            // the given object extension.
            return Root.Combine(ShortenedNameWithoutExtensionFor(sourceFile) + "." + objectExtension);
        }
    }
}
