using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalsaVio.Core.Packs;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(StandaloneManifest))]
internal sealed partial class ManifestJsonContext : JsonSerializerContext
{
}
