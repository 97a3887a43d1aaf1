// Stand-in for NiceIO, the host's path library: the members that the build program and the other stand-ins call.
namespace NiceIO
{
    public sealed record NPath
    {
        static NPath frozenDirectory;
        readonly string path;

        public NPath(string path)
        {
            // Unlike NiceIO, which cancels a .. element against the one before it, this stub keeps
            // .. parts as they are.
            var parts = path.Split('/', '\\').Where(p => p != "" && p != ".");
            this.path = (path.StartsWith('/') ? "/" : "") + string.Join("/", parts);
            if (this.path == "")
                this.path = ".";
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public NPath Parent => new NPath(path.Contains('/') ? path[..Math.Max(path.LastIndexOf('/'), 1)] : ".");
        public string FileName => path[(path.LastIndexOf('/') + 1)..];
        public string FileNameWithoutExtension => Extension == "" ? FileName : FileName[..^(Extension.Length + 1)];
        public string Extension => FileName.Contains('.') ? FileName[(FileName.LastIndexOf('.') + 1)..] : "";
        public bool HasExtension(string extension) => Extension.Equals(extension, StringComparison.OrdinalIgnoreCase);
        public NPath Combine(params string[] parts) => new NPath(path + "/" + string.Join("/", parts));
        public string ReadAllText() => File.ReadAllText(Absolute);
        public void WriteAllText(string text) => File.WriteAllText(Absolute, text);
        public NPath[] Files(string filter) => Directory.GetFiles(Absolute, filter).Order().Select(f => Combine(Path.GetFileName(f))).ToArray();
        string Absolute => Path.Combine(frozenDirectory?.path ?? Directory.GetCurrentDirectory(), path);
        public override string ToString() => path;

        /// <summary>
        /// Until disposed, relative paths that touch the disk resolve against the given directory.
        /// </summary>
        public static IDisposable WithFrozenCurrentDirectory(NPath directory)
        {
            var previous = frozenDirectory;
            frozenDirectory = directory;
            return new Disposable(() => frozenDirectory = previous);
        }
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
    }

    sealed class Disposable(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
