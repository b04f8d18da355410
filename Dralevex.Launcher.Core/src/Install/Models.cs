using System.Text.Json.Serialization;
using System.Security.Cryptography;
using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Net;
using Dralevex.Launcher.Core.Releases;

namespace Dralevex.Launcher.Core.Install;

/// <summary>The install pointer (state/current.json): which build is active, the signed envelope
/// it came from, and the stamps that let a quick Verify skip hashing unchanged files.</summary>
public sealed class InstalledState
{
    [JsonPropertyName("build")] public string Build { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("envelope")] public string Envelope { get; set; } = "";
    [JsonPropertyName("installed_at")] public DateTimeOffset InstalledAt { get; set; }
    /// <summary>Manifest path to "length:ticks" of the file as last verified.</summary>
    [JsonPropertyName("stamps")] public Dictionary<string, string> Stamps { get; set; } = new();
}

/// <summary>One line of state/history.json: what happened to which release, and when.</summary>
public sealed record HistoryEntry(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] string Build,
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("time")] DateTimeOffset Time,
    [property: JsonPropertyName("event")] string Event);
