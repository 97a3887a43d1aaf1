// Stand-in for Unity.TinyProfiling: sections are accepted and not timed.
namespace Unity.TinyProfiling
{
    public static class TinyProfiler
    {
        public static IDisposable Section(string name) => new NiceIO.Disposable(() => { });
    }
}
