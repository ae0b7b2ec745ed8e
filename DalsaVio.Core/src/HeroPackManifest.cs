using System.Text.Json;

namespace DalsaVio.Core.Packs;

/// <summary>
/// Reads a pack's manifest.json through the source-generated <see cref="ManifestJsonContext"/>.
/// Malformed JSON throws <see cref="JsonException"/>; the JSON literal null gives null.
/// </summary>
public static class HeroPackManifest
{
    public static StandaloneManifest? Deserialize(string json)
        => JsonSerializer.Deserialize(json, ManifestJsonContext.Default.StandaloneManifest);

    public static StandaloneManifest? Deserialize(byte[] utf8Json)
        => JsonSerializer.Deserialize(utf8Json, ManifestJsonContext.Default.StandaloneManifest);
}
