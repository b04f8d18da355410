/*
 * Sends JSON requests to the backend through one HttpClient, whose base address, 30-second
 * timeout, version header and user agent are set once in the constructor. Each public call builds
 * its message with Request, which adds a Bearer header only when a token is given. It then sends
 * the message through Send and reads the reply with Json or through Guard. Send turns any
 * non-success status into the exception that Failure builds from the status, the JSON error code
 * and Retry-After. Guard turns transport failures and timeouts into Offline, but lets the caller's
 * own cancellation pass through. DownloadTo streams one file to a .part path and resumes it with a
 * Range request when part of it is already on disk.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dralevex.Launcher.Core.Net;

/// <summary>
/// The launcher's only way to the backend: JSON over HTTP to the environment's API. Every failure
/// leaves here as a BackendException whose Kind says what the launcher should do about it.
/// </summary>
public sealed class BackendClient
{
    /// <summary>
    /// Shared by every call. Paths are given without a leading slash, so they resolve under
    /// BaseAddress; a base address without a trailing slash would lose its last segment when they
    /// are joined.
    /// </summary>
    private readonly HttpClient _http;

    public BackendClient(Uri api, string launcherVersion)
    {
        LauncherVersion = launcherVersion;
        // When these 30 seconds pass, HttpClient throws TaskCanceledException while the caller's
        // token is not cancelled, and Guard reports that as Offline.
        _http = new HttpClient { BaseAddress = api, Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Add("X-Launcher-Version", launcherVersion);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"DralevexLauncher/{launcherVersion}");
    }

    /// <summary>This launcher's version, sent with every request and compared with min_launcher.</summary>
    public string LauncherVersion { get; }

    /// <summary>
    /// The anonymous members become the JSON field names, so install_id and the other snake_case
    /// names are written as the server reads them. No token is sent, because the grant is what
    /// creates the session.
    /// </summary>
    public Task<SessionGrant> RedeemInvite(string code, string installId, CancellationToken ct) =>
        Post<SessionGrant>("v1/auth/redeem", new { code, install_id = installId }, null, ct);

    public Task<SessionGrant> Refresh(string refreshToken, string installId, CancellationToken ct) =>
        Post<SessionGrant>("v1/auth/refresh", new { refresh_token = refreshToken, install_id = installId }, null, ct);

    /// <summary>
    /// Only this call of the three carries the access token; RedeemInvite and Refresh authenticate
    /// through their body alone.
    /// </summary>
    public Task<LaunchGrant> Launch(string build, string installId, string accessToken, CancellationToken ct) =>
        Post<LaunchGrant>("v1/launch", new { build, install_id = installId }, accessToken, ct);

    /// <summary>
    /// The reply body is not read, but Send still throws for any non-success status, so a rejected
    /// logout surfaces as a BackendException.
    /// </summary>
    public async Task Logout(string refreshToken, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, "v1/auth/logout", null);
        req.Content = JsonContent.Create(new { refresh_token = refreshToken });
        (await Send(req, HttpCompletionOption.ResponseContentRead, ct)).Dispose();
    }

    /// <summary>The signed release envelope, as the exact text the server sent.</summary>
    public async Task<string> ManifestEnvelope(string path, string? token, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, path, token);
        // With ResponseContentRead, SendAsync buffers the whole body before it returns, so a
        // connection dropped mid-body fails inside Send's Guard rather than in the read below.
        using var res = await Send(req, HttpCompletionOption.ResponseContentRead, ct);
        return await Guard(() => res.Content.ReadAsStringAsync(ct), ct);
    }

    public async Task<IReadOnlyList<NewsItem>> News(CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, "v1/news", null);
        using var res = await Send(req, HttpCompletionOption.ResponseContentRead, ct);
        // An unreadable reply, or a body of the JSON literal null, becomes FailureKind.Invalid
        // through Json.
        return await Json<NewsItem[]>(res, ct);
    }

    public async Task<byte[]> NewsImage(string path, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, path, null);
        using var res = await Send(req, HttpCompletionOption.ResponseContentRead, ct);
        return await Guard(() => res.Content.ReadAsByteArrayAsync(ct), ct);
    }

    /// <summary>
    /// Fills partPath with the file's bytes. A .part left by an earlier try is resumed with a Range
    /// request; progress gets the bytes of this file held so far, as they come.
    /// </summary>
    public async Task DownloadTo(string path, string? token, string partPath, long size,
        Action<long> progress, CancellationToken ct)
    {
        // The length of an existing .part file is the point to resume from.
        long have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        // A part longer than the expected size cannot be a prefix of the file, so the download
        // starts over and FileMode.Create below truncates it.
        if (have > size) have = 0;
        // A part of exactly the expected size is taken as complete, without any request. With size
        // 0 and no part file, the File.Exists test fails, so the request is still made and the
        // empty file gets created.
        if (have == size && File.Exists(partPath)) { progress(have); return; }
        using var req = Request(HttpMethod.Get, path, token);
        // For example, 4096 bytes already held give "Range: bytes=4096-", which asks for the rest
        // of the file.
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // instead of being held in memory.
        using var res = await Send(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A server that ignores the range sends the whole file, which then starts over.
        if (res.StatusCode != HttpStatusCode.PartialContent) have = 0;
        // A drop during streaming becomes Offline here. The bytes written so far stay in the part
        // file, because the stream is disposed on the way out, and the next try resumes after
        // them.
        await Guard(async () =>
        {
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            // Append keeps the held prefix, and Create truncates a part the server is resending
            // whole. FileShare.None keeps a second writer off the same part file.
            await using var dst = new FileStream(partPath, have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 1 << 16, true);
            var buf = new byte[1 << 16];
            int n;
            // The starting amount is reported before the first read, so a resumed file does not
            // show zero.
            progress(have);
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                // Reports the running total, not the chunk: a resume at 4096 bytes followed by a
                // 65536-byte read reports 69632.
                progress(have += n);
            }
            return have;
        }, ct);
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string? token)
    {
        var req = new HttpRequestMessage(method, path);
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    private async Task<T> Post<T>(string path, object body, string? token, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, path, token);
        req.Content = JsonContent.Create(body);
        using var res = await Send(req, HttpCompletionOption.ResponseContentRead, ct);
        return await Json<T>(res, ct);
    }

    private static async Task<T> Json<T>(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            // A body of the JSON literal null deserializes to null. It is raised as a
            // JsonException so that it ends up as Invalid like any other unreadable reply, with
            // the HTTP status kept; a 200 carrying null, for example, gives Invalid with status
            // 200.
            return await Guard(() => res.Content.ReadFromJsonAsync<T>(ct), ct)
                   ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new BackendException(FailureKind.Invalid, "The server's answer could not be read.", "", (int)res.StatusCode);
        }
    }

    private async Task<HttpResponseMessage> Send(HttpRequestMessage req, HttpCompletionOption option, CancellationToken ct)
    {
        var res = await Guard(() => _http.SendAsync(req, option, ct), ct);
        if (res.IsSuccessStatusCode) return res;
        // Failure reads the error body before the using block ends, and the response is disposed
        // on the way out of the throw.
        using (res) throw await Failure(res, ct);
    }

    /// <summary>No connection, a dropped one or a timeout: Offline. The caller's own cancel stays a cancel.</summary>
    private static async Task<T> Guard<T>(Func<Task<T>> call, CancellationToken ct)
    {
        // A TaskCanceledException whose token is not cancelled comes from the client timeout. When
        // the caller cancelled, the exception propagates unchanged, as cancellation.
        try { return await call(); }
        catch (Exception e) when (e is HttpRequestException or HttpIOException
                                      || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new BackendException(FailureKind.Offline,
                "Dralevex could not reach its server. Check your connection; the launcher keeps trying.");
        }
    }

    private static async Task<BackendException> Failure(HttpResponseMessage res, CancellationToken ct)
    {
        ErrorBody? body = null;
        // Reading the error body is best effort. A non-JSON or empty body leaves body null, so the
        // kind comes from the status alone and the message comes from Message.
        try { body = await res.Content.ReadFromJsonAsync<ErrorBody>(ct); }
        catch (Exception e) when (e is JsonException or NotSupportedException or HttpRequestException or HttpIOException) { }
        int status = (int)res.StatusCode;
        string code = body?.Error ?? "";
        // Status is checked before code: any 5xx is Server and 429 is RateLimited, whatever the
        // body says. Otherwise the code decides. For example, 401 with "revoked" gives Revoked,
        // 401 with an unknown code gives Unauthorized, and 404 with "not_found" gives Invalid.
        FailureKind kind = status >= 500 ? FailureKind.Server
            : status == 429 ? FailureKind.RateLimited
            : code switch
            {
                "revoked" => FailureKind.Revoked,
                "invite_invalid" => FailureKind.InviteInvalid,
                "invite_expired" => FailureKind.InviteExpired,
                "device_limit" => FailureKind.DeviceLimit,
                "launcher_outdated" => FailureKind.LauncherOutdated,
                "maintenance" => FailureKind.Maintenance,
                "build_unsupported" => FailureKind.BuildUnsupported,
                "beta_closed" => FailureKind.BetaClosed,
                _ => status == 401 ? FailureKind.Unauthorized : FailureKind.Invalid,
            };
        // Only the seconds form of Retry-After is used; the date form leaves retry null.
        TimeSpan? retry = res.Headers.RetryAfter?.Delta;
        // The server's own message wins when it is non-empty; otherwise the launcher's text for
        // the kind is used.
        return new BackendException(kind, body?.Message is { Length: > 0 } m ? m : Message(kind), code, status, retry);
    }

    private static string Message(FailureKind kind) => kind switch
    {
        FailureKind.Server => "The Dralevex server has a problem. Try again in a moment.",
        FailureKind.Unauthorized => "Your Beta session has ended. Enter your Beta invite again.",
        FailureKind.Revoked => "This Beta session was ended. Enter your Beta invite again.",
        FailureKind.InviteInvalid => "That invite code is not valid. Check it and try again.",
        FailureKind.InviteExpired => "That invite has expired.",
        FailureKind.DeviceLimit => "That invite is already used on as many computers as it allows.",
        FailureKind.RateLimited => "Too many tries. Wait a moment and try again.",
        FailureKind.LauncherOutdated => "This launcher is too old. Update the launcher.",
        FailureKind.Maintenance => "Dralevex is under maintenance. Try again later.",
        FailureKind.BuildUnsupported => "This build can no longer be played. Update the game.",
        FailureKind.BetaClosed => "The Closed Beta is closed. Thank you for testing the lab.",
        _ => "The server did not accept the launcher's request.",
    };
}
