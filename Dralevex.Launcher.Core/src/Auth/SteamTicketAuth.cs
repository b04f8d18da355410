namespace Dralevex.Launcher.Core.Auth;

/// <summary>
/// Steam later: same adapter, same shell, same launcher. Only this class
/// is new. It may not unlock earlier access, grant purchases or verify a build.
/// </summary>
public sealed class SteamTicketAuth : IAuthAdapter
{
    private const string Msg = "Steam sign-in arrives with the Steam release. This build uses Closed Beta invites.";
    public string Name => "Steam";
    /// <summary>
    /// This adapter is always SignedOut, so Inspect always offers SignIn, and SignIn throws
    /// NotSupportedException.
    /// </summary>
    public AccessState State => AccessState.SignedOut;
    public DateTimeOffset? AccessEndsAt => null;
    public Task<AccessState> Restore(CancellationToken ct) => Task.FromResult(AccessState.SignedOut);
    public Task SignIn(string credential, CancellationToken ct) => throw new NotSupportedException(Msg);
    public Task<string?> AccessToken(CancellationToken ct) => Task.FromResult<string?>(null);
    public Task<LaunchAuthorization> AuthorizeLaunch(string build, CancellationToken ct)
        => throw new NotSupportedException(Msg);
    public Task SignOut(CancellationToken ct) => Task.CompletedTask;
}
