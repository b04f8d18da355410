using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dralevex.Launcher.Core.Storage;

public sealed class LauncherSettings
{
    /// <summary>Where the client is installed. Never a save folder.</summary>
    [JsonPropertyName("install_dir")]
    public string InstallDir { get; set; } = LauncherPaths.DefaultInstall;

    /// <summary>
    /// An anonymous identity for this installation, never the user's own id.
    /// </summary>
    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "beta";

    /// <summary>
    /// Opt-in: off by default.
    /// </summary>
    [JsonPropertyName("diagnostics")]
    public bool Diagnostics { get; set; }

    /// <summary>
    /// The highest release sequence number this machine has seen, kept so
    /// that a replayed older manifest can be refused.
    /// </summary>
    [JsonPropertyName("highest_seq")]
    public long HighestSeq { get; set; } = 0;

    [JsonPropertyName("seen_news")]
    public string? SeenNews { get; set; }

    [JsonPropertyName("reduced_motion")]
    public bool ReducedMotion { get; set; } = false;

    public static LauncherSettings Load()
    {
        LauncherSettings settings;
        try
        {
            settings = File.Exists(LauncherPaths.Settings)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(LauncherPaths.Settings)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            settings = new();
        }

        if (!Regex.IsMatch(settings.InstallId, "^[A-Za-z0-9_-]{16,64}$"))
        {
            Span<byte> raw = stackalloc byte[24];
            RandomNumberGenerator.Fill(raw);
            settings.InstallId = Convert.ToBase64String(raw).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            settings.Save();
        }

        return settings;
    }

    public void Save() => AtomicFile.WriteAllText(LauncherPaths.Settings, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
