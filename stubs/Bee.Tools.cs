// Stand-in for Bee.Tools: the Knuth multiplicative hash that names short artifact paths.
using NiceIO;

namespace Bee.Tools
{
    public class KnuthHash
    {
        ulong hash = 3074457345618258791ul;

        public void Add(string value)
        {
            foreach (var c in value)
                hash = (hash + c) * 3074457345618258799ul;
        }

        public void Add(NPath path) => Add(path.ToString());

        public string GetStringValue(int length) => hash.ToString("x16")[..length];
    }
}
