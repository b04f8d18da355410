/*
 * Treats a Steam-managed install as read-only: Inspect only checks whether the game executable
 * exists in the Steam folder. Launch starts that executable directly. Install and repair are
 * refused with a message pointing to Steam. The only state is the folder path given at
 * construction.
 */
using Dralevex.Launcher.Core.Install;

namespace Dralevex.Launcher.Core.Distribution;

/// <summary>
/// Steam: Steam owns the files and the updates. No updater here.
/// </summary>
public sealed class SteamDistribution : IDistribution
{
    private string _steamInstallDir;

    public SteamDistribution(string steamInstallDir) => _steamInstallDir = steamInstallDir;

    public string Name => "Steam";
    public bool ManagesFiles => false;

    public Task<GameStatus> Inspect(CancellationToken ct)
    {
        // A present executable yields Play and a missing one yields Unavailable. Neither installed
        // state nor a release manifest is reported.
        bool have = File.Exists(Path.Combine(_steamInstallDir, "Dralevex.exe"));
        return Task.FromResult(new GameStatus(
            have ? GameAction.Play : GameAction.Unavailable, null, null,
            "Steam installs and updates this copy of Dralevex."));
    }

    public Task InstallOrUpdate(IProgress<InstallProgress>? progress, CancellationToken ct)
        => throw new InvalidOperationException(
            "Steam installs and updates this copy. The launcher never patches it.");

    public Task Repair(IProgress<InstallProgress>? progress, CancellationToken ct)
        => throw new InvalidOperationException(
            "Use Steam: Properties > Installed Files > Verify integrity of game files.");

    public Task<System.Diagnostics.Process> Launch(CancellationToken ct)
    {
        // The working directory is set to the install folder, so relative paths inside the game
        // resolve there.
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(_steamInstallDir, "Dralevex.exe"))
        {
            WorkingDirectory = _steamInstallDir,
            UseShellExecute = false,
        };
        return Task.FromResult(System.Diagnostics.Process.Start(psi)!);
    }
}
