/*
 * Describes the bundled plugin's release metadata, mapping camelCase JSON keys onto the record's
 * positional properties.
 */
using System.Text.Json.Serialization;

namespace ZenvoVio.StreamDeck.Setup.Core;

/// <summary>
/// The string properties can still arrive as null from JSON, which is why Validate checks them.
/// </summary>
public sealed record PluginRelease(
    [property: JsonPropertyName("archive")] string Archive,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("actionCount")] int ActionCount,
    [property: JsonPropertyName("minimumStreamDeckVersion")] string MinimumStreamDeckVersion,
    [property: JsonPropertyName("minimumMacOSVersion")] string MinimumMacOSVersion,
    [property: JsonPropertyName("minimumWindowsVersion")] string MinimumWindowsVersion);
