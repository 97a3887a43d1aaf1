// Stand-in for Unity.IL2CPP.Bee.BuildLogic, the converter's build logic: records the conversion steps in the
// backend and gives the generated code's native program the settings of its platform.
using Bee.NativeProgramSupport;
using Bee.TundraBackend;
using NiceIO;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class BuildLogic
    {
        readonly EnvironmentData environmentData;

        public BuildLogic(EnvironmentData environmentData, PlatformBuildLogic[] platformLogics)
        {
            this.environmentData = environmentData;
        }

        public record ConversionResultNativeProgram(ConversionResult ConversionResult, NativeProgram GeneratedCode);

        public ConversionResult SetupConversion(ConversionRequest request, SettingsForConversionAndCompilation settings, NPath profilerReport, string[] extraArguments)
        {
            var files = request.Assemblies.Select(a => new NPath(request.Generatedcppdir).Combine(new NPath(a).FileNameWithoutExtension + ".cpp")).ToArray();
            Backend.Current.AddAction("Convert", request.Assemblies.ToNPaths(), WithProfilerReport(files, profilerReport), [..ConverterArguments(request), ..extraArguments ?? []]);
            return new ConversionResult(new GeneratedCppFiles(files), request.DataFolder);
        }

        public NPath SetupConversionAndOldCompilation(ConversionRequest conversionRequest, CompilationRequest compilationRequest, SettingsForConversionAndCompilation settings, NPath profilerReport)
        {
            var output = new NPath(compilationRequest.Outputpath);
            var buildReport = output.Parent.Combine("buildreport.json");
            Backend.Current.AddAction("ConvertAndCompile", conversionRequest.Assemblies.ToNPaths(), WithProfilerReport([output, buildReport], profilerReport),
                [..ConverterArguments(conversionRequest), "--compile-cpp", "--platform=" + compilationRequest.Platform, "--architecture=" + compilationRequest.Architecture,
                    "--outputpath=" + output, "--dependencies=" + environmentData.Il2cppDepsDirectory]);
            return buildReport;
        }

        public ConversionResultNativeProgram NativeProgramsForConversionResults(ConversionResult conversionResult, string name)
        {
            var program = new NativeProgram(name);
            program.Sources.Add(conversionResult.GeneratedCpp.Files);
            return new ConversionResultNativeProgram(conversionResult, program);
        }

        public void DeployMetadataFor(BuiltNativeProgram program, ConversionResultNativeProgram conversionResultNativeProgram, NativeProgramConfiguration configuration)
        {
            var data = conversionResultNativeProgram.ConversionResult.DataFolder;
            var target = program.Path.Parent.Combine("Data");
            Backend.Current.AddAction("Copy", [data], [target], ["cp", "-r", data, target]);
        }

        static string[] ConverterArguments(ConversionRequest request) =>
            ["il2cpp", ..request.Assemblies.Select(a => "--assembly=" + a), "--generatedcppdir=" + request.Generatedcppdir];

        static NPath[] WithProfilerReport(NPath[] targets, NPath profilerReport) => profilerReport == null ? targets : [..targets, profilerReport];
    }

    public record GeneratedCppFiles(NPath[] Files);

    public record ConversionResult(GeneratedCppFiles GeneratedCpp, NPath DataFolder)
    {
        public static ConversionResult ConversionResultReadFromDisk(NPath generatedcppdir, NPath dataFolder) =>
            new(new GeneratedCppFiles(generatedcppdir.Files("*.cpp")), dataFolder);
    }

    public abstract class PlatformBuildLogic(EnvironmentData environmentData)
    {
        public abstract Platform Platform { get; }
        public abstract int DebuggerFixedPort { get; }
        public abstract ToolChain UserAvailableToolchainFor(Architecture architecture);

        public void ApplySettingsValidForAllPrograms(NativeProgram program) => program.Defines.Add("IL2CPP_TARGET_" + Platform.Name.ToUpperInvariant());

        /// <summary>
        /// The generated code runs on the platform's prebuilt baselib, which is deployed beside it.
        /// </summary>
        public void ConfigureGeneratedCodeProgram(NativeProgram program) =>
            program.Deployables.Add(new BuiltNativeProgram(new NPath(environmentData.Il2cppDepsDirectory).Combine("baselib", Platform.Name, "baselib." + Platform.DynamicLibraryExtension), []));
    }

    public record CompilationRequestConfiguration : NativeProgramConfiguration
    {
        public CompilationRequestConfiguration(CompilationSettings attributes, ToolChain toolchain, SettingsForConversionAndCompilation settingsForConversionAndCompilation, bool enableLumping)
            : base($"{toolchain.Platform.Name}_{toolchain.Architecture.Name}{(enableLumping ? "_lump" : "")}", toolchain, enableLumping)
        {
            Defines.Add("IL2CPP_DEBUGGER_PORT=" + attributes.DebuggerPort);
        }
    }
}
