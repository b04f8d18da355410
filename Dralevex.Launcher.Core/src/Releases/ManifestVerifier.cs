/*
 * Two JSON-bound shapes from a release manifest: one file's path, SHA-256 and byte size, and the
 * executable plus arguments to start. Absent string and args properties default to empty rather
 * than null.
 */
using System.Text.Json.Serialization;

namespace Dralevex.Launcher.Core.Releases;

public sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }
}

public sealed class LaunchSpec
{
    [JsonPropertyName("exe")]
    public string Exe { get; init; } = "";

    [JsonPropertyName("args")]
    public string[] Args { get; init; } = Array.Empty<string>();
}
