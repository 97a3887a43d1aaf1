// Stand-in for Unity.IL2CPP.Bee.PinnedToolChains: the toolchains shipped in the dependencies directory.
using Bee.NativeProgramSupport;
using NiceIO;

namespace Unity.IL2CPP.Bee.PinnedToolChains
{
    public static class PinnedToolChainDatabase
    {
        public static ToolChain For(Platform platform, Architecture architecture, NPath depsDirectory)
        {
            var bin = depsDirectory.Combine("toolchain", platform.Name, architecture.Name, "bin");
            return new ToolChain(platform, architecture, bin.Combine("clang"), bin.Combine("lld"));
        }
    }
}
