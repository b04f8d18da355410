using System.Diagnostics;
using Dralevex.Launcher.Core.Auth;
using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Net;
using Dralevex.Launcher.Core.Releases;
using Dralevex.Launcher.Core.Storage;

namespace Dralevex.Launcher.Core.Distribution;

/// <summary>
/// Standalone: resolve, download, verify, activate, authorise, spawn.
/// </summary>
public sealed class StandaloneDistribution : IDistribution, IFileSource
{
    private LauncherEnvironment _env;
    private LauncherSettings _settings;
    private BackendClient _client;
    private Auth.IAuthAdapter _auth;
    private IDiskSpace? _disk;

    public StandaloneDistribution(LauncherEnvironment env, LauncherSettings settings,
        BackendClient client, Auth.IAuthAdapter auth, IDiskSpace? disk = null)
    {
        _env = env; _settings = settings; _client = client; _auth = auth; _disk = disk;
        // The engine is bound to one install directory; Relocate swaps in a new engine instead of
        // mutating this one.
        Engine = new InstallEngine(settings.InstallDir, env.ManifestKeys, env.Channel, env.Platform, disk);
    }

    public string Name => "Dralevex Launcher";
    public bool ManagesFiles => true;
    public InstallEngine Engine { get; private set; }

    /// <summary>Where we want to put the game right now. May differ from where it is today.</summary>
    public void Relocate(string dir) =>
        Engine = new InstallEngine(dir, _env.ManifestKeys, _env.Channel, _env.Platform, _disk);

    public async Task<GameStatus> Inspect(CancellationToken ct)
    {
        var cur = Engine.Current(out _);
        // A running game outranks every other state, so the shell never offers an update or repair
        // underneath it.
        if (_running is { HasExited: false })
            return new GameStatus(GameAction.Running, cur, _latest, "Dralevex is running.");

        // Auth states are checked before any network fetch, so a signed-out or closed beta never
        // asks the backend for a manifest.
        if (_auth.State is AccessState.SignedOut or AccessState.Expired or AccessState.Revoked)
            return new GameStatus(GameAction.SignIn, cur, null, "Enter your Beta invite.");
        if (_auth.State == AccessState.Unreachable)
            return new GameStatus(GameAction.Unavailable, cur, null,
                "Dralevex needs an internet connection to play, even a slow one. The launcher keeps trying.");
        if (_auth.State == AccessState.Closed)
            return new GameStatus(GameAction.Unavailable, cur, null,
                "The Closed Beta is closed. Thank you for testing the lab.");

        await FetchLatest(ct);
        if (cur is null) return new GameStatus(GameAction.Install, null, _latest, "Ready to install.");
        // An update needs both a different build and a higher Seq; a differing build with an equal
        // or lower Seq stays Play.
        if (_latest is not null && _latest.Build != cur.Build && _latest.Seq > cur.Seq)
            return new GameStatus(GameAction.Update, cur, _latest, $"Update {_latest.Version} available.");
        return new GameStatus(GameAction.Play, cur, _latest, "Ready.");
    }

    private ReleaseManifest? _latest;
    private string? _latestEnvelope;

    private async Task FetchLatest(CancellationToken ct)
    {
        string? tok = await _auth.AccessToken(ct);
        string env = await _client.ManifestEnvelope(
            $"v1/releases/{_env.Channel}/{_env.Platform}/manifest", tok, ct);
        // The envelope is verified against the pinned keys and expected product, channel and
        // platform before anything in it is trusted.
        var m = SignedManifest.Open(env, _env.ManifestKeys, "dralevex", _env.Channel, _env.Platform,
            DateTimeOffset.UtcNow);
        // A manifest that needs a newer launcher stops here, before any download starts.
        if (SignedManifest.CompareVersions(_client.LauncherVersion, m.MinLauncher) < 0)
            throw new BackendException(FailureKind.LauncherOutdated,
                "This launcher is too old for the new build. Update the launcher.", "");
        // Rollback guard: HighestSeq only grows, so a release older than any seen before is
        // refused even if it is validly signed.
        if (m.Seq < _settings.HighestSeq)
            throw new ManifestException("The server offered an older release than one already seen. It was refused.");
        // The raw envelope is kept next to the parsed manifest so Install receives the exact
        // signed bytes.
        _latest = m; _latestEnvelope = env;
    }

    public async Task InstallOrUpdate(IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // Install can be called without a prior Inspect; the manifest is then fetched here.
        if (_latest is null) await FetchLatest(ct);
        await Engine.Install(_latest!, _latestEnvelope!, this, _settings.HighestSeq, progress, ct);
        // HighestSeq is raised only after Install returns, so a failed install does not lock out
        // the release it attempted.
        _settings.HighestSeq = Math.Max(_settings.HighestSeq, _latest!.Seq);
        _settings.Save();
    }

    public async Task Repair(IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var cur = Engine.Current(out _);
        // With nothing installed there is nothing to repair, so a full install runs instead.
        if (cur is null) { await InstallOrUpdate(progress, ct); return; }
        await Engine.Repair(this, progress, ct);
    }

    // IFileSource
    async Task IFileSource.Fetch(ReleaseManifest m, ManifestFile f, string partPath,
                                 Action<long> progress, CancellationToken ct)
    {
        string? tok = await _auth.AccessToken(ct);
        // Each path segment is escaped on its own so the slashes between them stay separators.
        string path = $"v1/releases/{m.Channel}/{m.Platform}/files/{Uri.EscapeDataString(m.Build)}" +
                      "/" + string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));
        await _client.DownloadTo(path, tok, partPath, f.Size, progress, ct);
    }

    private Process? _running;

    public async Task<Process> Launch(CancellationToken ct)
    {
        if (_running is { HasExited: false })
            throw new InvalidOperationException("Dralevex is already running.");

        var cur = Engine.Current(out var m)
                  ?? throw new Install.InstallException("The game is not installed.", true);

        // If something is off, say so plainly.
        var v = await Engine.Verify(full: true, null, ct);
        if (!v.Ok)
        {
            Storage.Log.Warn($"integrity check failed: {v.Bad.Count} damaged, {v.Extra.Count} foreign");
            throw new Install.InstallException(
                v.Extra.Count > 0 && v.Bad.Count == 0
                    ? "Unknown files were found in the game folder. Repair the game to remove them."
                    : "Some game files are damaged or missing. Repair the game to fix them.", true);
        }

        // The ticket is requested only after the files pass verification, and only for the
        // installed build.
        var auth = await _auth.AuthorizeLaunch(cur.Build, ct);

        string root = Engine.VersionDir(cur.Build);
        // Manifest paths use forward slashes; they are turned into Windows separators here.
        var psi = new ProcessStartInfo(Path.Combine(root, m.Launch.Exe.Replace('/', '\\')))
        {
            WorkingDirectory = root,
            UseShellExecute = false,
        };
        // The ticket and API base reach the game through its environment only, never on the
        // command line.
        psi.Environment["DRALEVEX_LAUNCH_TICKET"] = auth.Token;
        psi.Environment["DRALEVEX_API"] = _env.Api;
        _running = Process.Start(psi) ?? throw new InvalidOperationException("Windows could not start the game.");
        Storage.Log.Info($"game started: build {cur.Build}");
        return _running;
    }

    public bool IsRunning => _running is { HasExited: false };
}
