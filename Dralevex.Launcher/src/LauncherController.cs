/*
 * Holds what the window shows: the last GameStatus from the distribution, a message, a busy flag
 * and the progress, each change announced to all bindings at once. The constructor picks Steam
 * ticket auth with the Steam distribution, or Beta invite auth with the standalone distribution,
 * from Env.Distribution. User actions go through Run, which ignores a call while busy and shows
 * the message of any listed exception type. Most actions end with Inspect, which asks the
 * distribution again what to offer. While the backend is out of reach, KeepTrying runs Refresh
 * again after 30 seconds, and a flag allows only one pending wait at a time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Dralevex.Launcher.Core;
using Dralevex.Launcher.Core.Auth;
using Dralevex.Launcher.Core.Distribution;
using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Net;
using Dralevex.Launcher.Core.Releases;
using Dralevex.Launcher.Core.Storage;

namespace Dralevex.Launcher;

/// <summary>
/// The one thing the pages talk to: it joins the backend client, the auth adapter and the
/// distribution that the environment names, and says what the window should offer.
/// </summary>
public sealed class LauncherController : INotifyPropertyChanged
{
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(30);

    private readonly BackendClient _client;
    private readonly IAuthAdapter _auth;
    private readonly IDistribution _dist;
    /// <summary>
    /// Null until the first Inspect, so Action reads as Unavailable before then.
    /// </summary>
    private GameStatus? _status;
    private string _message = "";
    private bool _busy, _retrying;
    private double _progress;

    public LauncherController(LauncherSettings settings)
    {
        Settings = settings;
        Env = LauncherEnvironment.Current;
        // Three parts of the assembly version, for example 1.2.3. This is what the backend
        // compares with min_launcher.
        LauncherVersion = typeof(LauncherController).Assembly.GetName().Version!.ToString(3);
        _client = new BackendClient(Env.ApiUri, LauncherVersion);
        // Any value other than "steam" selects the standalone pair.
        if (Env.Distribution == "steam")
        {
            // Steam installs the launcher beside the game it owns.
            _auth = new SteamTicketAuth();
            _dist = new SteamDistribution(AppContext.BaseDirectory);
        }
        else
        {
            _auth = new BetaInviteAuth(_client, settings);
            // The auth adapter is created first because the standalone distribution is given it.
            _dist = new StandaloneDistribution(Env, settings, _client, _auth);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LauncherEnvironment Env { get; }
    public LauncherSettings Settings { get; }
    public string LauncherVersion { get; }
    public ObservableCollection<NewsItem> News { get; } = new();
    public string InstallDir => Settings.InstallDir;

    public GameAction Action => _status?.Action ?? GameAction.Unavailable;
    public string Message { get => _message; private set { _message = value; Changed(); } }
    public bool Busy { get => _busy; private set { _busy = value; Changed(); } }
    public double Progress { get => _progress; private set { _progress = value; Changed(); } }
    public bool SignInShown => Action == GameAction.SignIn;
    /// <summary>
    /// Running, SignIn and Unavailable leave the button disabled.
    /// </summary>
    public bool CanAct => !_busy && Action is GameAction.Install or GameAction.Update or GameAction.Play or GameAction.Repair;
    /// <summary>
    /// Unavailable also reads PLAY, but CanAct keeps the button disabled for it.
    /// </summary>
    public string ActionLabel => Action switch
    {
        GameAction.Install => "INSTALL",
        GameAction.Update => "UPDATE",
        GameAction.Repair => "REPAIR",
        GameAction.Running => "RUNNING",
        GameAction.SignIn => "SIGN IN",
        _ => "PLAY",
    };
    /// <summary>
    /// Shows the end of access as a local date with the day, full month name and year. This stays
    /// empty while the adapter reports no end.
    /// </summary>
    public string AccessEnds => _auth.AccessEndsAt is { } t ? $"Beta access until {t.ToLocalTime():d MMMM yyyy}" : "";

    /// <summary>At start: the stored session, what to offer, then the news.</summary>
    public async Task Start()
    {
        // Awaited, so the status and message are set before the news loads. LoadNews is not
        // awaited, because its failures are only logged.
        await Refresh();
        _ = LoadNews();
    }

    /// <summary>The action button: runs what Inspect offered.</summary>
    public Task Act() => Action switch
    {
        GameAction.Install or GameAction.Update => Run(async () =>
        {
            await _dist.InstallOrUpdate(Reporter(), CancellationToken.None);
            await Inspect();
        }),
        GameAction.Play => Run(async () =>
        {
            Process game = await _dist.Launch(CancellationToken.None);
            // The non-null assertion holds because Play is offered only after Inspect has set
            // _status. WhenExited is not awaited, so Run ends and Busy clears while the game keeps
            // running.
            SetStatus(_status! with { Action = GameAction.Running, Message = "Dralevex is running." });
            _ = WhenExited(game);
        }),
        GameAction.Repair => Repair(verifyOnly: false),
        _ => Task.CompletedTask,
    };

    public Task SignIn(string code) => Run(async () =>
    {
        await _auth.SignIn(code, CancellationToken.None);
        await Inspect();
    });

    public Task SignOut() => Run(async () =>
    {
        await _auth.SignOut(CancellationToken.None);
        await Inspect();
    });

    /// <summary>verifyOnly: the full check, and what it found; otherwise the repair itself.</summary>
    public Task Repair(bool verifyOnly) => Run(async () =>
    {
        // The verify-only path exists only for the standalone distribution; with Steam, even a
        // verify request runs the distribution's full Repair.
        if (verifyOnly && _dist is StandaloneDistribution standalone)
        {
            VerifyResult v = await standalone.Engine.Verify(full: true, Reporter(), CancellationToken.None);
            // For example, 2 bad and 1 extra files give "2 damaged or missing and 1 unknown
            // file(s) found. Repair the game to fix them."
            Message = v.Ok
                ? "All game files are intact."
                : $"{v.Bad.Count} damaged or missing and {v.Extra.Count} unknown file(s) found. Repair the game to fix them.";
            return;
        }
        await _dist.Repair(Reporter(), CancellationToken.None);
        await Inspect();
        // Set after Inspect, so this text replaces the status message that Inspect has just shown.
        Message = "The game files were checked and repaired.";
    });

    /// <summary>Removes the game's versions, staging and state; saves live elsewhere and stay.</summary>
    public Task RemoveGameFiles() => Run(async () =>
    {
        if (_dist is not StandaloneDistribution standalone)
            throw new InvalidOperationException("Steam installs and updates this copy. The launcher never patches it.");
        standalone.Engine.Uninstall();
        await Inspect();
        Message = "The game files were removed. Your saves are kept.";
    });

    /// <summary>Null when the folder was taken; otherwise why it was refused.</summary>
    public string? ChangeInstallDir(string dir)
    {
        // InstallLocation.Check returns the reason for refusing the folder, or null when the
        // folder is accepted.
        if (InstallLocation.Check(dir, LauncherPaths.BetaSaves, AppContext.BaseDirectory) is { } refused) return refused;
        Settings.InstallDir = Path.GetFullPath(dir);
        Settings.Save();
        (_dist as StandaloneDistribution)?.Relocate(Settings.InstallDir);
        _ = Inspect();
        return null;
    }

    public async Task<byte[]?> NewsImage(string path)
    {
        try { return await _client.NewsImage(path, CancellationToken.None); }
        catch (BackendException e) { Log.Warn("news image: " + e.Message); return null; }
    }

    /// <summary>Opens an https (or mailto) address in the system's browser or mail program.</summary>
    public static void OpenLink(Uri? uri)
    {
        // Any other scheme, plain http included, is ignored without an error.
        if (uri is null || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)) return;
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    public static void OpenFolder(string path)
    {
        ProcessStartInfo psi = new("explorer.exe");
        // ArgumentList passes the path as a single argument, so a path containing spaces needs no
        // quoting.
        psi.ArgumentList.Add(path);
        Process.Start(psi);
    }

    /// <summary>Restore the stored session, then ask what to offer.</summary>
    private async Task Refresh()
    {
        string? why = null;
        try { await _auth.Restore(CancellationToken.None); }
        catch (BackendException e) { why = e.Message; }
        await Inspect();
        // Runs after Inspect so that the restore's reason replaces the status message.
        if (why is not null) Message = why;
    }

    private async Task Inspect()
    {
        try
        {
            SetStatus(await _dist.Inspect(CancellationToken.None));
        }
        catch (Exception e) when (Shown(e))
        {
            SetStatus(new GameStatus(GameAction.Unavailable, null, null, e.Message));
            // Only failures marked Retryable start the 30-second retry; the others just show
            // Unavailable with their message.
            if (e is BackendException { Retryable: true }) KeepTrying();
        }
        // An unreachable backend during restore starts a retry even when Inspect itself succeeded.
        if (_auth.State == AccessState.Unreachable) KeepTrying();
    }

    /// <summary>While the backend is out of reach, the launcher tries again now and then.</summary>
    private async void KeepTrying()
    {
        // async void, so nothing awaits it; the flag makes repeated calls during the wait do
        // nothing.
        if (_retrying) return;
        _retrying = true;
        await Task.Delay(RetryEvery);
        // Cleared before Refresh, so that the Inspect inside Refresh can start the next wait; this
        // repeats every 30 seconds while the backend stays out of reach.
        _retrying = false;
        await Refresh();
    }

    private async Task WhenExited(Process game)
    {
        await game.WaitForExitAsync();
        // Replaces the Running status once the game process ends.
        await Inspect();
    }

    private async Task LoadNews()
    {
        try
        {
            IReadOnlyList<NewsItem> items = await _client.News(CancellationToken.None);
            // Items are replaced in place, so bindings to News see the change events rather than a
            // new collection.
            News.Clear();
            foreach (NewsItem n in items) News.Add(n);
        }
        catch (BackendException e) { Log.Warn("news: " + e.Message); }
    }

    private async Task Run(Func<Task> work)
    {
        // A second action while one is running returns at once and does nothing.
        if (_busy) return;
        Busy = true;
        Progress = 0;
        try { await work(); }
        catch (Exception e) when (Shown(e))
        {
            Message = e.Message;
            // A damaged install that the distribution can mend is offered as REPAIR.
            if (e is InstallException { CanRepair: true } && _dist.ManagesFiles && _status is { } s)
                SetStatus(s with { Action = GameAction.Repair, Message = e.Message });
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Messages of these types are shown to the user; any other exception propagates out of Run and
    /// Inspect.
    /// </summary>
    private static bool Shown(Exception e) => e is BackendException or InstallException or ManifestException
        or NotSupportedException or InvalidOperationException or IOException or UnauthorizedAccessException;

    /// <summary>
    /// Progress&lt;T&gt; captures the synchronization context of the thread that creates it, so
    /// reports made from install work arrive on that context.
    /// </summary>
    private Progress<InstallProgress> Reporter() => new(p =>
    {
        // Done 50 of Total 200 gives 0.25. A Total of 0 gives 0 instead of dividing by zero.
        Progress = p.Total > 0 ? (double)p.Done / p.Total : 0;
        Message = $"{p.Phase}: {InstallEngine.Format(p.Done)} of {InstallEngine.Format(p.Total)}"
                  + (p.Rate > 0 ? $" · {InstallEngine.Format((long)p.Rate)}/s" : "");
    });

    private void SetStatus(GameStatus status)
    {
        _status = status;
        Message = status.Message;
    }

    /// <summary>Every binding reads again: the offered action, labels, message and progress.</summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
