using System.Text.Json.Serialization;

namespace ZenvoVio.StreamDeck.Setup.Core
{
    [JsonSerializable(typeof(PluginRelease))]
    internal partial class SetupJsonContext : JsonSerializerContext
    {
    }
}
