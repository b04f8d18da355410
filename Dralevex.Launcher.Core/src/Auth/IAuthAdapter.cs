/*
 * Defines the sign-in contract the launcher talks to and its Closed Beta implementation, which
 * redeems an invite once and then keeps a refresh token on disk and a short-lived access token in
 * memory. The constructor loads any saved session, so Restore can resume it without a new invite.
 * AccessToken serves the cached token until its local deadline and otherwise refreshes under a
 * single-entry lock. Backend failure kinds are mapped onto AccessState, and failures that end the
 * session also delete the saved copy.
 */
using Dralevex.Launcher.Core.Net;
using Dralevex.Launcher.Core.Storage;

namespace Dralevex.Launcher.Core.Auth;

/// <summary>Where the player stands right now.</summary>
public enum AccessState { SignedOut, Online, Unreachable, Closed, Expired, Revoked }

/// <summary>How Dralevex knows you have the right to play.</summary>
public interface IAuthAdapter
{
    string Name { get; }

    /// <summary>Where the player stands right now.</summary>
    AccessState State { get; }
    DateTimeOffset? AccessEndsAt { get; }

    /// <summary>Resume a stored session, if there is one, and say what it is.</summary>
    Task<AccessState> Restore(CancellationToken ct);

    /// <summary>Claim the first invite. Throws BackendException with a clear kind.</summary>
    Task SignIn(string credential, CancellationToken ct);

    /// <summary>Something the backend accepts on API calls. Null when there is no session.</summary>
    Task<string?> AccessToken(CancellationToken ct);

    /// <summary>Ask the backend to let this build launch.</summary>
    Task<LaunchAuthorization> AuthorizeLaunch(string build, CancellationToken ct);

    Task SignOut(CancellationToken ct);
}

public sealed record LaunchAuthorization(string Token, DateTimeOffset ExpiresAt);

/// <summary>
/// Today: a Closed Beta invite code. Redeem once, get a rotating device
/// session. The code never opens a build, fetches a URL or launches a game.
/// </summary>
public sealed class BetaInviteAuth : IAuthAdapter
{
    private BackendClient _client;
    private LauncherSettings _settings;
    private readonly Func<DateTimeOffset> _now;

    private StoredSession? _stored;
    private string? _access;
    private DateTimeOffset _accessUntil;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public BetaInviteAuth(BackendClient client, LauncherSettings settings, Func<DateTimeOffset>? clock = null)
    {
        _client = client; _settings = settings; _now = clock ?? (() => DateTimeOffset.UtcNow);
        _stored = StoredSession.Load();
    }

    public string Name => "Closed Beta invite";
    public AccessState State { get; private set; } = AccessState.SignedOut;
    /// <summary>
    /// BetaEndsAt is read as Unix seconds; the value is null when there is no session or the grant
    /// gave no end.
    /// </summary>
    public DateTimeOffset? AccessEndsAt =>
        _stored?.BetaEndsAt is { } t ? DateTimeOffset.FromUnixTimeSeconds(t) : null;

    public async Task<AccessState> Restore(CancellationToken ct)
    {
        // Refresh failures other than retryable or BetaClosed ones propagate after RefreshLocked
        // has already set State, for example SignedOut on Unauthorized.
        if (_stored is null) return State = AccessState.SignedOut;
        try { await RefreshLocked(ct); return State = AccessState.Online; }
        catch (BackendException e) when (e.Retryable) { return State = AccessState.Unreachable; }
        catch (BackendException e) when (e.Kind == FailureKind.BetaClosed)
        { return State = AccessState.Closed; }
    }

    public async Task SignIn(string code, CancellationToken ct)
    {
        var grant = await _client.RedeemInvite(code.Trim(), _settings.InstallId, ct);
        Keep(grant);
        State = AccessState.Online;
        Storage.Log.Info("beta access granted for this install");
    }

    public async Task<string?> AccessToken(CancellationToken ct)
    {
        if (_stored is null) return null;
        // This is a lock-free fast path; when it misses, RefreshLocked rechecks the same condition
        // under the lock.
        if (_access is not null && _now() < _accessUntil) return _access;
        await RefreshLocked(ct);
        return _access;
    }

    private async Task RefreshLocked(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // A caller that waited on the lock returns here once another caller has refreshed, so
            // concurrent callers cause one refresh, not several.
            if (_access is not null && _now() < _accessUntil) return;
            try
            {
                var grant = await _client.Refresh(_stored!.RefreshToken, _settings.InstallId, ct);
                Keep(grant);
            }
            catch (BackendException e) when (e.Kind is FailureKind.Unauthorized
                                                     or FailureKind.Revoked
                                                     or FailureKind.InviteExpired)
            {
                // These kinds mean the refresh token is no longer usable, so the saved session is
                // cleared before the original exception is rethrown.
                Forget();
                State = e.Kind == FailureKind.InviteExpired ? AccessState.Expired
                    : e.Kind == FailureKind.Revoked ? AccessState.Revoked
                    : AccessState.SignedOut;
                throw;
            }
        }
        finally { _lock.Release(); }
    }

    private void Keep(SessionGrant g)
    {
        _stored = new StoredSession { RefreshToken = g.RefreshToken, BetaEndsAt = g.BetaEndsAt };
        _stored.Save();
        _access = g.AccessToken;
        // The token is treated as stale 60 seconds early, but is kept for at least 30 seconds. For
        // example, 900 gives 840 seconds, and 60 gives 30 seconds.
        _accessUntil = _now().AddSeconds(Math.Max(30, g.AccessExpiresIn - 60));
    }

    private void Forget()
    {
        _stored = null;
        _access = null;
        StoredSession.Delete();
    }

    public async Task<LaunchAuthorization> AuthorizeLaunch(string build, CancellationToken ct)
    {
        // A missing session is reported as Unauthorized before any network call.
        if (_stored is null)
            throw new BackendException(FailureKind.Unauthorized, "Enter your Beta invite to play.", "");
        try
        {
            string tok = await AccessToken(ct)
                         ?? throw new BackendException(FailureKind.Unauthorized, "Enter your Beta invite to play.", "");
            var grant = await _client.Launch(build, _settings.InstallId, tok, ct);
            State = AccessState.Online;
            return new LaunchAuthorization(grant.Ticket, DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresAt));
        }
        catch (BackendException e) when (e.Kind is FailureKind.Offline or FailureKind.Server)
        {
            State = AccessState.Unreachable;
            // The kind is kept but the message is replaced. Unauthorized, Revoked and
            // InviteExpired from the refresh are not caught here and pass through unchanged.
            throw new BackendException(e.Kind,
                "Dralevex needs an internet connection to play, even a slow one. The launcher keeps trying.", "");
        }
        catch (BackendException e) when (e.Kind == FailureKind.BetaClosed)
        {
            State = AccessState.Closed;
            throw;
        }
    }

    public async Task SignOut(CancellationToken ct)
    {
        // If Logout throws, Forget is never reached, so both the saved and the in-memory session
        // remain.
        if (_stored is not null) await _client.Logout(_stored.RefreshToken, ct);
        Forget();
        State = AccessState.SignedOut;
    }
}
