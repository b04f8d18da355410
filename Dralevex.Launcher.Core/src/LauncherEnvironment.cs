using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralevex.Launcher.Core;

/// <summary>
/// The public launcher environment — the API address, the pinned release
/// keys, and the public pages. Compiled into the executable as an embedded
/// resource (Dralevex.Launcher.environment.json).
/// </summary>
public sealed class LauncherEnvironment
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("api")]
    public string Api { get; init; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = "beta";

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "windows-x64";

    [JsonPropertyName("distribution")]
    public string Distribution { get; init; } = "standalone";

    /// <summary>
    /// Algorithm name to the pinned public key.
    /// </summary>
    [JsonPropertyName("manifest_keys")]
    public Dictionary<string, string> ManifestKeys { get; init; } = new();

    /// <summary>
    /// The public pages the launcher links to: key → URL.
    /// </summary>
    [JsonPropertyName("links")]
    public Dictionary<string, string> Links { get; init; } = new();

    /// <summary>
    /// The API address as a base URI with a trailing slash, so relative
    /// paths resolve underneath it.
    /// </summary>
    public Uri ApiUri => new(Api.TrimEnd('/') + "/");

    private static LauncherEnvironment? _current;

    /// <summary>The launcher's compiled-in environment, loaded once from the embedded resource.</summary>
    public static LauncherEnvironment Current => _current ??= Load();

    private static LauncherEnvironment Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Dralevex.Launcher.environment.json")
            ?? throw new InvalidOperationException("This launcher was built without its environment.");
        var env = JsonSerializer.Deserialize<LauncherEnvironment>(stream)
            ?? throw new InvalidOperationException("Bad environment.");
        env.Validate();
        return env;
    }

    /// <summary>
    /// Rejects an environment whose API address is not absolute, not HTTPS
    /// (plain HTTP only on loopback), or that pins no release key.
    /// </summary>
    public void Validate()
    {
        if (!Uri.TryCreate(Api, UriKind.Absolute, out var apiUri))
        {
            throw new InvalidOperationException("Bad API address.");
        }
        var isLocalhost = apiUri.Scheme == Uri.UriSchemeHttp && apiUri.IsLoopback;
        if (apiUri.Scheme != Uri.UriSchemeHttps && !isLocalhost)
        {
            throw new InvalidOperationException("The API must use HTTPS.");
        }
        if (ManifestKeys.Count == 0)
        {
            throw new InvalidOperationException("No release key is pinned.");
        }
    }

    /// <summary>
    /// One of the public pages the launcher links to. HTTPS-only (mailto is
    /// also allowed for support); a missing or malformed value is null rather
    /// than an exception.
    /// </summary>
    public Uri? Link(string key)
    {
        if (!Links.TryGetValue(key, out var u)
            || !Uri.TryCreate(u, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && !(key == "support" && uri.Scheme == Uri.UriSchemeMailto)))
        {
            return null;
        }
        return uri;
    }

    /// <summary>Test-only hook: inject a specific environment.</summary>
    internal static void OverrideForTests(LauncherEnvironment? env) => _current = env;
}
