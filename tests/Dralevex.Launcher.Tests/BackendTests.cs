/*
 * Drives the launcher's sign-in, install, launch, news and sign-out flows end to end against a
 * StandInBackend hosted in-process. InitializeAsync clears the stored session and settings,
 * registers one invite, publishes a one-script release and starts the web app. Each test then
 * builds fresh BetaInviteAuth and StandaloneDistribution objects over the one shared
 * BackendClient, so a new object behaves like a fresh launcher start reading the same session
 * file. xUnit creates a new class instance per test, so each test gets its own backend, release
 * folder and install folder.
 */
using Dralevex.Backend.StandIn;
using Dralevex.Launcher.Core;
using Dralevex.Launcher.Core.Auth;
using Dralevex.Launcher.Core.Distribution;
using Dralevex.Launcher.Core.Net;
using Dralevex.Launcher.Core.Storage;
using Microsoft.AspNetCore.Builder;

namespace Dralevex.Launcher.Tests;

/// <summary>
/// The jobs through the classes the shell joins (BetaInviteAuth and StandaloneDistribution over a
/// real BackendClient) against the stand-in backend, in-process on a free loopback port.
/// </summary>
public sealed class BackendTests : IAsyncLifetime
{
    /// <summary>
    /// Registered in InitializeAsync with a thirty-day expiry; every test signs in with it, and a
    /// second install id using it is refused with DeviceLimit.
    /// </summary>
    private const string Code = "LZB-TEST-0001";
    /// <summary>
    /// Holds the sample news items and their images, which the backend serves and the news test
    /// compares byte for byte.
    /// </summary>
    private static readonly string Sample = Path.Combine(Repo(), "stubs", "backend", "sample");
    /// <summary>
    /// The backend signs manifests with this PEM key; the matching public key is the one
    /// LauncherEnvironment.Current pins.
    /// </summary>
    private readonly StandInBackend _backend = new(File.ReadAllText(Path.Combine(Repo(), "stubs", "backend", "release-key.pem")),
        Path.Combine(Sample, "news"));
    /// <summary>
    /// The folder the backend publishes from; tests add files here and publish again to create an
    /// update.
    /// </summary>
    private readonly string _release = Temp.Dir();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before any test, hence the null-forgiving
    /// initialisers.
    /// </summary>
    private WebApplication _app = null!;
    private BackendClient _client = null!;
    private LauncherSettings _settings = null!;
    private LauncherEnvironment _env = null!;

    public async Task InitializeAsync()
    {
        // Settings, session and logs live in the one temp home that Temp.Home sets for the whole
        // run, so leftovers from an earlier test must go first.
        StoredSession.Delete();
        File.Delete(LauncherPaths.Settings);
        _settings = LauncherSettings.Load();
        // A fresh install folder per test, so no installed build carries over between tests.
        _settings.InstallDir = Temp.Dir();
        _backend.AddInvite(Code, 1, DateTimeOffset.UtcNow.AddDays(30));
        // The script writes its ticket and API variables to ran.txt, which the Play test reads
        // back from the version folder; the sleep keeps it running long enough for Inspect to
        // report Running.
        File.WriteAllText(Path.Combine(_release, "Dralevex.sh"), "#!/bin/sh\necho \"$DRALEVEX_LAUNCH_TICKET $DRALEVEX_API\" > ran.txt\nsleep 1\n");
        // Publishes build "0.1.0+1", the build the Play test looks up with VersionDir.
        _backend.Publish(_release, "0.1.0", 1, "Dralevex.sh");
        // Port 0 lets the OS choose a free port; the real address is read from _app.Urls only
        // after StartAsync.
        _app = _backend.Build("http://127.0.0.1:0");
        await _app.StartAsync();
        // The embedded environment's pinned key is the stand-in's: only the address is this run's.
        _env = new LauncherEnvironment { Api = _app.Urls.First(), ManifestKeys = LauncherEnvironment.Current.ManifestKeys };
        _client = new BackendClient(_env.ApiUri, "1.0.0");
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Walks up from the test binary folder until it finds the solution file; with no such file
    /// above, GetDirectoryName eventually returns null and Path.Combine throws.
    /// </summary>
    private static string Repo()
    {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Dralevex.Launcher.slnx"))) d = Path.GetDirectoryName(d)!;
        return d;
    }

    /// <summary>
    /// Each call stands for a new launcher start that shares _settings and _client but has no
    /// in-memory session.
    /// </summary>
    private BetaInviteAuth Auth() => new(_client, _settings);
    private StandaloneDistribution Dist(IAuthAdapter auth) => new(_env, _settings, _client, auth);

    [Fact]
    public async Task Sign_in_with_an_invite_and_a_new_start_restores_the_session()
    {
        var auth = Auth();
        var wrong = await Assert.ThrowsAsync<BackendException>(() => auth.SignIn("LZB-NOPE-0000", default));
        Assert.Equal(FailureKind.InviteInvalid, wrong.Kind);
        Assert.Equal(AccessState.SignedOut, auth.State);

        // The spaces around the code show that sign-in accepts padded input.
        await auth.SignIn($"  {Code} ", default);
        Assert.Equal(AccessState.Online, auth.State);
        Assert.NotNull(auth.AccessEndsAt);

        // A brand-new auth reaches Online only by reading back the session saved by the sign-in
        // above.
        Assert.Equal(AccessState.Online, await Auth().Restore(default));
    }

    [Fact]
    public async Task Over_the_device_limit_or_with_a_replayed_refresh_token_access_is_refused()
    {
        await Auth().SignIn(Code, default);
        // A snapshot of the session taken before Restore rotates the refresh token, used later to
        // replay the old token.
        var oldSession = File.ReadAllBytes(LauncherPaths.Session);

        // A different install id makes the same invite count as a second device.
        _settings.InstallId = "another-install-0000";
        Assert.Equal(FailureKind.DeviceLimit, (await Assert.ThrowsAsync<BackendException>(() => Auth().SignIn(Code, default))).Kind);
        // Reloads settings from disk so later calls use the stored id, not the one set above.
        _settings = LauncherSettings.Load();

        Assert.Equal(AccessState.Online, await Auth().Restore(default));  // rotates the refresh token
        File.WriteAllBytes(LauncherPaths.Session, oldSession);             // a copy of the old session file
        var replay = Auth();
        // The snapshot's token has already been rotated, so using it again is refused as Revoked
        // and the stored session is deleted.
        Assert.Equal(FailureKind.Revoked, (await Assert.ThrowsAsync<BackendException>(() => replay.Restore(default))).Kind);
        Assert.Equal(AccessState.Revoked, replay.State);
        Assert.Null(StoredSession.Load());
    }

    [Fact]
    public async Task Inspect_walks_sign_in_install_play_and_update()
    {
        var auth = Auth();
        var dist = Dist(auth);
        // The expected action moves from SignIn to Install to Play as auth and install state
        // change.
        Assert.Equal(GameAction.SignIn, (await dist.Inspect(default)).Action);
        await auth.SignIn(Code, default);
        Assert.Equal(GameAction.Install, (await dist.Inspect(default)).Action);

        var seen = new Recorder();
        await dist.InstallOrUpdate(seen, default);
        Assert.Equal(GameAction.Play, (await dist.Inspect(default)).Action);
        Assert.Equal(1, _settings.HighestSeq);
        // Progress reports name the file being downloaded.
        Assert.Contains(seen.Seen, p => p.Phase == Core.Install.InstallPhase.Downloading && p.Path == "Dralevex.sh");

        File.WriteAllText(Path.Combine(_release, "level1.dat"), "new level");
        // Publishing an extra file at seq 2 makes Inspect offer version 0.2.0 as an update.
        _backend.Publish(_release, "0.2.0", 2, "Dralevex.sh");
        var update = await dist.Inspect(default);
        Assert.Equal((GameAction.Update, "Update 0.2.0 available."), (update.Action, update.Message));
        await dist.InstallOrUpdate(seen, default);
        // The installed build reads "0.2.0+2", the version joined to its seq.
        Assert.Equal("0.2.0+2", (await dist.Inspect(default)).Installed!.Build);
    }

    [Fact]
    public async Task Play_starts_the_game_with_its_ticket_and_reports_it_running()
    {
        var auth = Auth();
        await auth.SignIn(Code, default);
        var dist = Dist(auth);
        await dist.InstallOrUpdate(new Recorder(), default);
        string dir = dist.Engine.VersionDir("0.1.0+1");
        // The test marks the script executable before launching it; File.SetUnixFileMode is not
        // supported on Windows.
        File.SetUnixFileMode(Path.Combine(dir, "Dralevex.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // While the script's sleep runs, Inspect reports Running; after it exits, Inspect returns
        // to Play.
        var game = await dist.Launch(default);
        Assert.Equal(GameAction.Running, (await dist.Inspect(default)).Action);
        await game.WaitForExitAsync();

        // ran.txt holds the launch ticket and the API address, separated by a space.
        var ran = File.ReadAllText(Path.Combine(dir, "ran.txt")).Trim().Split(' ');
        Assert.StartsWith("lzt_", ran[0]);
        Assert.Equal(_env.Api, ran[1]);
        Assert.Equal(GameAction.Play, (await dist.Inspect(default)).Action);
    }

    [Fact]
    public async Task News_lists_the_items_and_serves_their_images()
    {
        // The sample news folder holds exactly one item.
        var item = Assert.Single(await _client.News(default));
        Assert.Equal(("patch", "The lab opens its doors", 2), (item.Kind, item.Title, item.Body!.Length));
        Assert.Equal("https://example.com/patch-notes", item.Links![0].Url);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Sample, "news", "lab.png")), await _client.NewsImage(item.Image!, default));
    }

    [Fact]
    public async Task Sign_out_ends_the_session_on_the_server_first()
    {
        var auth = Auth();
        await auth.SignIn(Code, default);
        // The refresh token is kept before sign-out to prove afterwards that the server no longer
        // accepts it.
        string refresh = StoredSession.Load()!.RefreshToken;

        await auth.SignOut(default);

        Assert.Null(StoredSession.Load());
        Assert.Equal(GameAction.SignIn, (await Dist(auth).Inspect(default)).Action);
        // A token ended by sign-out is refused as Unauthorized, while the replay test above gets
        // Revoked.
        var e = await Assert.ThrowsAsync<BackendException>(() => _client.Refresh(refresh, _settings.InstallId, default));
        Assert.Equal(FailureKind.Unauthorized, e.Kind);
    }

    [Fact]
    public async Task An_unreachable_or_closed_backend_makes_play_unavailable_and_keeps_the_session()
    {
        await Auth().SignIn(Code, default);
        // With the backend's Closed flag set, Restore reports Closed and Inspect's message
        // explains this.
        _backend.Closed = true;
        var closed = Auth();
        Assert.Equal(AccessState.Closed, await closed.Restore(default));
        Assert.Contains("Closed Beta is closed", (await Dist(closed).Inspect(default)).Message);

        // Once the app has stopped, the address is unreachable: play becomes unavailable, but the
        // stored session is kept for a later retry.
        await _app.StopAsync();
        var offline = Auth();
        Assert.Equal(AccessState.Unreachable, await offline.Restore(default));
        var status = await Dist(offline).Inspect(default);
        Assert.Equal(GameAction.Unavailable, status.Action);
        Assert.Contains("keeps trying", status.Message);
        Assert.NotNull(StoredSession.Load());
    }

    [Fact]
    public async Task An_expired_invite_is_refused_at_sign_in()
    {
        // This invite expired a day ago, so sign-in is refused with InviteExpired and HTTP 403.
        _backend.AddInvite("LZB-OLD-0001", 1, DateTimeOffset.UtcNow.AddDays(-1));
        var e = await Assert.ThrowsAsync<BackendException>(() => Auth().SignIn("LZB-OLD-0001", default));
        Assert.Equal((FailureKind.InviteExpired, 403), (e.Kind, e.Status));
    }
}
