// Stand-in for the Dralevex game backend and its sign-in service. It is not the real server: a small
// HTTP server on loopback that serves exactly what the launcher's BackendClient calls, in its wire
// format, with real rules: invites (given by whoever runs it; it holds none of its own), rotating
// device sessions, launch tickets, one release signed with the stand-in's own key, and news.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NSec.Cryptography;

namespace Dralevex.Backend.StandIn;

public sealed class StandInBackend
{
    /// <summary>The key id that the launcher's environment.json pins the stand-in's public key under.</summary>
    public const string KeyId = "local-1";

    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);

    private readonly object _gate = new();
    private readonly Dictionary<string, Invite> _invites = new();
    private readonly Dictionary<string, Session> _byRefresh = new(), _byAccess = new(), _retired = new();
    private readonly Key _key;
    private readonly string? _newsDir;
    private Release? _release;

    public StandInBackend(string keyPem, string? newsDir)
    {
        _key = Key.Import(SignatureAlgorithm.Ed25519, System.Text.Encoding.ASCII.GetBytes(keyPem), KeyBlobFormat.PkixPrivateKeyText);
        _newsDir = newsDir;
    }

    public bool Closed { get; set; }

    public void AddInvite(string code, int maxInstalls, DateTimeOffset betaEndsAt)
    {
        lock (_gate) _invites[code] = new Invite(maxInstalls, betaEndsAt);
    }

    /// <summary>Serves the files of a folder as the one release: listed, hashed and signed.</summary>
    public void Publish(string folder, string version, long seq, string exe)
    {
        const string channel = "beta", platform = "windows-x64";
        folder = Path.GetFullPath(folder);
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(folder, p).Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();
        var list = files.Select(p =>
        {
            using var fs = File.OpenRead(Path.Combine(folder, p));
            return new Dictionary<string, object> { ["path"] = p, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(fs)), ["size"] = fs.Length };
        }).ToList();
        string build = $"{version}+{seq}";
        var manifest = new Dictionary<string, object>
        {
            ["schema"] = 1, ["product"] = "dralevex", ["channel"] = channel, ["platform"] = platform,
            ["version"] = version, ["build"] = build, ["seq"] = seq, ["min_launcher"] = "1.0.0",
            ["released_at"] = DateTimeOffset.UtcNow, ["expires_at"] = DateTimeOffset.UtcNow.AddDays(7),
            ["launch"] = new Dictionary<string, object> { ["exe"] = exe }, ["files"] = list,
            ["total_size"] = list.Sum(f => (long)f["size"]), ["label"] = "Closed Beta " + version,
        };
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        string envelope = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["kid"] = KeyId, ["alg"] = "Ed25519", ["payload"] = Convert.ToBase64String(payload),
            ["sig"] = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(_key, payload)),
        });
        lock (_gate) _release = new Release(folder, channel, platform, build, envelope, files.ToHashSet());
    }

    /// <summary>The server on the given address (http://127.0.0.1:PORT; port 0 takes a free one).</summary>
    public WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("v1/auth/redeem", (Body b) => Locked(() => Redeem(b)));
        app.MapPost("v1/auth/refresh", (Body b) => Locked(() => Refresh(b)));
        app.MapPost("v1/auth/logout", (Body b) => Locked(() =>
        {
            if (b.RefreshToken is null || !_byRefresh.TryGetValue(b.RefreshToken, out var s)) return Unauthorized();
            End(s);
            return Results.NoContent();
        }));
        app.MapPost("v1/launch", (HttpContext ctx, Body b) => Locked(() =>
        {
            if (Closed) return BetaClosed();
            if (Bearer(ctx) is null) return Unauthorized();
            if (_release is null || b.Build != _release.Build)
                return Error(409, "build_unsupported", "This build can no longer be played. Update the game.");
            return Results.Json(new Dictionary<string, object>
            { ["ticket"] = Token("lzt_"), ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() });
        }));
        app.MapGet("v1/releases/{channel}/{platform}/manifest", (HttpContext ctx, string channel, string platform) => Locked(() =>
        {
            if (Bearer(ctx) is null) return Unauthorized();
            return _release is { } r && r.Channel == channel && r.Platform == platform
                ? Results.Text(r.Envelope, "application/json")
                : Error(404, "not_found", "No release is published for this channel and platform.");
        }));
        app.MapGet("v1/releases/{channel}/{platform}/files/{build}/{**path}",
            (HttpContext ctx, string channel, string platform, string build, string path) => Locked(() =>
            {
                if (Bearer(ctx) is null) return Unauthorized();
                if (_release is not { } r || r.Channel != channel || r.Platform != platform || r.Build != build || !r.Files.Contains(path))
                    return Error(404, "not_found", "No such file in the release.");
                return Results.File(Path.Combine(r.Folder, path), "application/octet-stream", enableRangeProcessing: true);
            }));
        app.MapGet("v1/news", () =>
        {
            var file = _newsDir is null ? null : Path.Combine(_newsDir, "news.json");
            var items = file is not null && File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsArray() : new JsonArray();
            foreach (var item in items)
                if (item?["image"]?.GetValue<string>() is { Length: > 0 } img) item["image"] = "v1/news/images/" + img;
            return Results.Text(items.ToJsonString(), "application/json");
        });
        app.MapGet("v1/news/images/{name}", (string name) =>
            _newsDir is not null && name == Path.GetFileName(name) && File.Exists(Path.Combine(_newsDir, name))
                ? Results.File(Path.GetFullPath(Path.Combine(_newsDir, name)), "image/png")
                : Error(404, "not_found", "No such image."));
        return app;
    }

    private IResult Redeem(Body b)
    {
        if (Closed) return BetaClosed();
        if (b.Code is null || b.InstallId is not { Length: > 0 } installId || !_invites.TryGetValue(b.Code, out var invite))
            return Error(403, "invite_invalid", "That invite code is not valid. Check it and try again.");
        if (DateTimeOffset.UtcNow > invite.EndsAt) return Error(403, "invite_expired", "That invite has expired.");
        if (!invite.Installs.Contains(installId) && invite.Installs.Count >= invite.MaxInstalls)
            return Error(403, "device_limit", "That invite is already used on as many computers as it allows.");
        invite.Installs.Add(installId);
        return Grant(new Session(installId, invite));
    }

    private IResult Refresh(Body b)
    {
        if (Closed) return BetaClosed();
        if (b.RefreshToken is null) return Unauthorized();
        // A refresh token that was already rotated away is being replayed: the session is ended.
        if (_retired.TryGetValue(b.RefreshToken, out var replayed))
        {
            End(replayed);
            return Error(401, "revoked", "This Beta session was ended. Enter your Beta invite again.");
        }
        if (!_byRefresh.TryGetValue(b.RefreshToken, out var s) || s.InstallId != b.InstallId) return Unauthorized();
        if (DateTimeOffset.UtcNow > s.Invite.EndsAt)
        {
            End(s);
            return Error(403, "invite_expired", "The Closed Beta access of this invite has ended.");
        }
        return Grant(s);
    }

    private IResult Grant(Session s)
    {
        if (s.Refresh.Length > 0) { _byRefresh.Remove(s.Refresh); _retired[s.Refresh] = s; }
        _byAccess.Remove(s.Access);
        s.Refresh = Token("lzr_");
        s.Access = Token("lza_");
        s.AccessUntil = DateTimeOffset.UtcNow + AccessLifetime;
        _byRefresh[s.Refresh] = s;
        _byAccess[s.Access] = s;
        return Results.Json(new Dictionary<string, object>
        {
            ["access_token"] = s.Access, ["refresh_token"] = s.Refresh,
            ["expires_in"] = (long)AccessLifetime.TotalSeconds, ["beta_ends_at"] = s.Invite.EndsAt.ToUnixTimeSeconds(),
        });
    }

    private void End(Session s)
    {
        _byRefresh.Remove(s.Refresh);
        _byAccess.Remove(s.Access);
    }

    private Session? Bearer(HttpContext ctx)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && _byAccess.TryGetValue(auth[7..], out var s) && s.AccessUntil > DateTimeOffset.UtcNow ? s : null;
    }

    private IResult Locked(Func<IResult> handler) { lock (_gate) return handler(); }

    private static string Token(string prefix) => prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new Dictionary<string, string> { ["error"] = code, ["message"] = message }, statusCode: status);

    private static IResult Unauthorized() => Error(401, "unauthorized", "Your Beta session has ended. Enter your Beta invite again.");

    private static IResult BetaClosed() => Error(403, "beta_closed", "The Closed Beta is closed. Thank you for testing the lab.");

    private sealed record Invite(int MaxInstalls, DateTimeOffset EndsAt)
    {
        public HashSet<string> Installs { get; } = new();
    }

    private sealed class Session(string installId, Invite invite)
    {
        public string InstallId { get; } = installId;
        public Invite Invite { get; } = invite;
        public string Refresh { get; set; } = "";
        public string Access { get; set; } = "";
        public DateTimeOffset AccessUntil { get; set; }
    }

    private sealed record Release(string Folder, string Channel, string Platform, string Build, string Envelope, HashSet<string> Files);

    /// <summary>The JSON bodies the launcher posts.</summary>
    public sealed record Body(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("install_id")] string? InstallId,
        [property: JsonPropertyName("build")] string? Build);
}
