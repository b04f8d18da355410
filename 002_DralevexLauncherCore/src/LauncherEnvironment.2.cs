using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralevex.Launcher.Core;

/// <summary>
/// The identity this launcher was built for, carried inside the executable rather
/// than beside it where anyone could edit it. A beta and stable launcher are
/// therefore different programs, not one program reading two files.
/// </summary>
public sealed class LauncherEnvironment
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";

    [JsonPropertyName("label")] public string Label { get; init; } = "";

    /// <summary>The API this launcher talks to, without a trailing slash.</summary>
    [JsonPropertyName("api")] public string Api { get; init; } = "";

    [JsonPropertyName("channel")] public string Channel { get; init; } = "beta";

    [JsonPropertyName("platform")] public string Platform { get; init; } = "windows-x64";

    [JsonPropertyName("distribution")] public string Distribution { get; init; } = "standalone";

    /// <summary>Release public keys, by key id.</summary>
    [JsonPropertyName("manifest_keys")]
    public Dictionary<string, string> ManifestKeys { get; init; } = new();

    /// <summary>Addresses opened in the user's browser, not fetched by us.</summary>
    [JsonPropertyName("links")] public Dictionary<string, string> Links { get; init; } = new();

    public Uri ApiUri => new(Api.TrimEnd('/') + "/");

    private static LauncherEnvironment? _current;

    /// <summary>Read once from the environment.json compiled into this executable.</summary>
    public static LauncherEnvironment Current => _current ??= Load();

    private static LauncherEnvironment Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
                                   .GetManifestResourceStream("Dralevex.Launcher.environment.json")
                           ?? throw new InvalidOperationException(
                               "This launcher was built without its environment.");

        var env = JsonSerializer.Deserialize<LauncherEnvironment>(stream)
                  ?? throw new InvalidOperationException("Bad environment.");
        env.Validate();
        return env;
    }

    /// <summary>
    /// Fail here rather than at a request deep inside an update: a launcher
    /// pointed at an unverifiable API offers to download something that can
    /// never be proven genuine.
    /// </summary>
    public void Validate()
    {
        if (!Uri.TryCreate(Api, UriKind.Absolute, out var api)) throw new InvalidOperationException("Bad API address.");
        if (api.Scheme != Uri.UriSchemeHttps && !(api.Scheme == Uri.UriSchemeHttp && api.IsLoopback))
            throw new InvalidOperationException("The API must use HTTPS.");
        if (ManifestKeys.Count == 0) throw new InvalidOperationException("No release key is pinned.");
    }

    /// <summary>Only known, https links are ever opened.</summary>
    public Uri? Link(string key)
        => Links.TryGetValue(key, out var raw) && Uri.TryCreate(raw, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;

    /// <summary>For tests only. Lets the suite set an environment without having
    /// to compile one in.</summary>
    internal static void OverrideForTests(LauncherEnvironment? env) => _current = env;
}
