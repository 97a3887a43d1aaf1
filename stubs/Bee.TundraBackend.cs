// Stand-in for Bee.TundraBackend: records the build graph (actions and aliases) that the host would run.
using NiceIO;

namespace Bee.TundraBackend
{
    public record GraphAction(string Name, string[] Inputs, string[] Targets, string CommandLine);

    public class Backend(string identifier)
    {
        public static Backend Current { get; set; }
        public string Identifier => identifier;
        public List<string> ScannedByHash { get; } = [];
        public List<GraphAction> Actions { get; } = [];
        public Dictionary<string, List<string>> Aliases { get; } = new();

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(params string[] extensions) => ScannedByHash.AddRange(extensions);

        public void AddAction(string name, IEnumerable<NPath> inputs, IEnumerable<NPath> targets, IEnumerable<object> commandLine) =>
            Actions.Add(new GraphAction(name, Strings(inputs), Strings(targets), string.Join(" ", Strings(commandLine).Where(s => s != ""))));

        public void AddAliasDependency(string alias, NPath path)
        {
            if (!Aliases.TryGetValue(alias, out var paths))
                Aliases[alias] = paths = [];
            paths.Add(path.ToString());
        }

        static string[] Strings<T>(IEnumerable<T> items) => items.Select(i => i?.ToString() ?? "").ToArray();
    }
}
