// Stand-in for Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop: the Windows desktop platform logic.
using Bee.NativeProgramSupport;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop
{
    public class WindowsDesktopBuildLogic(EnvironmentData environmentData) : PlatformBuildLogic(environmentData)
    {
        public override Platform Platform { get; } = new("WindowsDesktop", "exe", "dll", "lib", "obj");
        public override int DebuggerFixedPort => 56001;
        public override ToolChain UserAvailableToolchainFor(Architecture architecture) => new(Platform, architecture, "cl.exe", "link.exe");
    }
}
