using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Releases;

namespace Dralevex.Launcher.Core.Distribution;

/// <summary>
/// Inspect returns one of these to tell the shell which single action to offer.
/// </summary>
public enum GameAction { SignIn, Install, Update, Play, Repair, Unavailable, Running }

/// <summary>What the man behind the desk knows. Ask, don't guess.</summary>
public sealed record GameStatus(GameAction Action, InstalledState? Installed,
    ReleaseManifest? Latest, string Message);

/// <summary>The two ways Dralevex reaches a machine.</summary>
public interface IDistribution
{
    string Name { get; }
    /// <summary>
    /// False means a store owns the files, so InstallOrUpdate and Repair must not be offered.
    /// </summary>
    bool ManagesFiles { get; }
    Task<GameStatus> Inspect(CancellationToken ct);
    Task InstallOrUpdate(IProgress<InstallProgress>? progress, CancellationToken ct);
    Task Repair(IProgress<InstallProgress>? progress, CancellationToken ct);
    Task<System.Diagnostics.Process> Launch(CancellationToken ct);
}
