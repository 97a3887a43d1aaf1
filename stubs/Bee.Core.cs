// Stand-in for Bee.Core: the context the host gives a build program: the input data in, the recorded graph out.
using System.Text.Json;
using System.Text.Json.Serialization;
using Bee.TundraBackend;
using NiceIO;

namespace Bee.Core
{
    public class BuildProgramContext : IDisposable
    {
        readonly string[] args;

        public BuildProgramContext(string[] args, string tundraBackendIdentifier)
        {
            this.args = args;
            Backend = Backend.Current = new Backend(tundraBackendIdentifier);
            InputData = new InputData(args[0].ToNPath().ReadAllText());
        }

        public Backend Backend { get; }
        public InputData InputData { get; }

        public void Dispose() => args[1].ToNPath().WriteAllText(JsonSerializer.Serialize(Backend, new JsonSerializerOptions { WriteIndented = true }));
    }

    public class InputData(string json)
    {
        public T Get<T>() => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } });
    }
}
