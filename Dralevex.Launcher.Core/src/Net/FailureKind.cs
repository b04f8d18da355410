namespace Dralevex.Launcher.Core.Net;

/// <summary>Why a call to the backend failed.</summary>
public enum FailureKind
{
    /// <summary>
    /// Kinds the launcher reacts to differently; Offline and Server are treated as temporary.
    /// </summary>
    Offline, Server, Unauthorized, Revoked, InviteInvalid, InviteExpired,
    DeviceLimit, RateLimited, LauncherOutdated, Maintenance, BuildUnsupported,
    BetaClosed, Invalid
}
