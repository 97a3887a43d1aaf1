// Stand-in for Unity.IL2CPP.Bee.BuildLogic.MacOSX: the macOS platform logic.
using Bee.NativeProgramSupport;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic.MacOSX
{
    public class MacOSXBuildLogic(EnvironmentData environmentData) : PlatformBuildLogic(environmentData)
    {
        public override Platform Platform { get; } = new("MacOSX", "", "dylib", "a", "o");
        public override int DebuggerFixedPort => 56000;
        public override ToolChain UserAvailableToolchainFor(Architecture architecture) => new(Platform, architecture, "clang", "clang");
    }
}
