/*
 * Checks the rules SignedManifest.Open applies before an install: a pinned key id, a signature
 * over the payload, matching product, channel and platform, expiry, a listed launch executable and
 * path shape. It also checks version ordering, masking and rotation in the log, the encrypted
 * session file, the lasting install id, where an install folder may go, and SteamDistribution's
 * fixed answers.
 */
using System.Text;
using System.Text.Json;
using Dralevex.Launcher.Core.Auth;
using Dralevex.Launcher.Core.Distribution;
using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Releases;
using Dralevex.Launcher.Core.Storage;

namespace Dralevex.Launcher.Tests;

/// <summary>The manifest rules every install rests on, and the launcher's own files.</summary>
public sealed class RulesTests
{
    private readonly Signer _signer = new();
    private static readonly Dictionary<string, byte[]> Files = new() { ["Dralevex.exe"] = [1, 2, 3] };

    /// <summary>
    /// Passes the product, channel and platform that Signer.Manifest writes, and the current time
    /// for the expiry check.
    /// </summary>
    private ReleaseManifest Open(string envelope, IReadOnlyDictionary<string, string>? keys = null) =>
        SignedManifest.Open(envelope, keys ?? _signer.Pinned, "dralevex", "beta", "windows-x64", DateTimeOffset.UtcNow);

    /// <summary>
    /// Changes one field and signs again, so the signature stays valid and that field is the only
    /// reason for a refusal.
    /// </summary>
    private string With(string key, object? value)
    {
        var m = Signer.Manifest("1.0.0", 1, Files);
        m[key] = value;
        return _signer.Sign(m);
    }

    [Fact]
    public void A_manifest_opens_only_when_signed_by_a_pinned_key()
    {
        Assert.Equal("1.0.0+1", Open(_signer.Sign(Signer.Manifest("1.0.0", 1, Files))).Build);

        var env = JsonSerializer.Deserialize<Dictionary<string, string>>(_signer.Sign(Signer.Manifest("1.0.0", 1, Files)))!;
        // The payload is swapped for a seq-9 manifest while the old signature is kept, so the
        // signature no longer matches.
        env["payload"] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Signer.Manifest("1.0.0", 9, Files)));
        Assert.Contains("signature is invalid", Assert.Throws<ManifestException>(() => Open(JsonSerializer.Serialize(env))).Message);
        // A key id missing from the pinned set is refused before any signature check, while the
        // right id under another Signer's key is refused too.
        Assert.Contains("does not trust", Assert.Throws<ManifestException>(() => Open(_signer.Sign(Signer.Manifest("1.0.0", 1, Files), kid: "other"))).Message);
        Assert.Throws<ManifestException>(() => Open(_signer.Sign(Signer.Manifest("1.0.0", 1, Files)), new Signer().Pinned));
    }

    [Fact]
    public void A_manifest_for_another_product_channel_or_platform_or_expired_is_refused()
    {
        Assert.Contains("another product", Assert.Throws<ManifestException>(() => Open(With("product", "other"))).Message);
        // Channel and platform mismatches give the same "another product" message as a product
        // mismatch.
        Assert.Contains("another product", Assert.Throws<ManifestException>(() => Open(With("channel", "stable"))).Message);
        Assert.Contains("another product", Assert.Throws<ManifestException>(() => Open(With("platform", "linux-x64"))).Message);
        Assert.Contains("expired", Assert.Throws<ManifestException>(() => Open(With("expires_at", DateTimeOffset.UtcNow.AddMinutes(-1)))).Message);
        // The launch executable must be one of the listed files.
        Assert.Contains("executable", Assert.Throws<ManifestException>(() => Open(With("launch", new { exe = "missing.exe" }))).Message);
        // A signed manifest with a parent-directory path is still refused.
        Assert.Contains("Unsafe", Assert.Throws<ManifestException>(() => Open(With("files",
            new[] { new { path = "../evil.exe", sha256 = new string('0', 64), size = 1 } }))).Message);
    }

    [Fact]
    public void Only_paths_that_stay_inside_the_install_are_safe()
    {
        Assert.True(SignedManifest.IsSafeRelativePath("Dralevex_Data/level 1.pak"));
        // Refused: parent and dot segments, absolute and drive paths, backslashes, reserved device
        // names with or without an extension, a trailing dot, and the empty string.
        foreach (var p in new[] { "../x", "a/../b", "/etc/passwd", "C:/x", "a\\b", "nul.txt", "COM1", "name.", "", "a/./b" })
            Assert.False(SignedManifest.IsSafeRelativePath(p), p);
    }

    [Fact]
    public void Versions_compare_with_pre_releases_below_their_release()
    {
        // Pre-releases sort below their release, and build metadata is ignored with missing parts
        // counted as zero ("1.2" equals "1.2.0+build.7").
        Assert.Equal(-1, SignedManifest.CompareVersions("1.0.0-beta.1", "1.0.0"));
        Assert.Equal(0, SignedManifest.CompareVersions("1.2", "1.2.0+build.7"));
        // Numeric parts compare as numbers, so 10 is above 9; pre-release labels compare
        // alphabetically, and their numeric parts as numbers.
        Assert.Equal(1, SignedManifest.CompareVersions("1.10.0", "1.9.9"));
        Assert.Equal(-1, SignedManifest.CompareVersions("1.0.0-alpha", "1.0.0-beta"));
        Assert.Equal(1, SignedManifest.CompareVersions("1.0.0-beta.10", "1.0.0-beta.9"));
    }

    [Fact]
    public void The_log_masks_secrets_and_rotates()
    {
        Directory.CreateDirectory(LauncherPaths.Logs);
        var log = Path.Combine(LauncherPaths.Logs, "launcher.log");
        // Filling the log past 1,000,000 characters makes the next write rotate it to
        // launcher.1.log.
        File.WriteAllText(log, new string('.', 1_000_001));

        // The message carries a refresh token, a bearer token and an invite code; all three must
        // be masked, while the token's prefix stays visible.
        Log.Info("refresh lzr_abcdefgh12345678 with Bearer eyJhbGciOi.xyz invite LZB-ABCD-EFGH-12");

        Assert.True(File.Exists(Path.Combine(LauncherPaths.Logs, "launcher.1.log")));
        string text = File.ReadAllText(log);
        Assert.DoesNotContain("abcdefgh12345678", text);
        Assert.DoesNotContain("ABCD-EFGH", text);
        Assert.DoesNotContain("eyJhbGciOi", text);
        Assert.Contains("lzr_…[hidden]", text);
    }

    [Fact]
    public void The_session_round_trips_encrypted_and_a_damaged_one_is_dropped()
    {
        new StoredSession { RefreshToken = "lzr_secret-refresh-token", BetaEndsAt = 1_900_000_000 }.Save();
        // The saved file must not contain the token as plain text.
        Assert.DoesNotContain("secret-refresh", Encoding.UTF8.GetString(File.ReadAllBytes(LauncherPaths.Session)));
        var back = StoredSession.Load()!;
        Assert.Equal(("lzr_secret-refresh-token", 1_900_000_000L), (back.RefreshToken, back.BetaEndsAt!.Value));

        var bytes = File.ReadAllBytes(LauncherPaths.Session);
        // Flipping the last byte makes the file fail to open, so Load returns null and deletes it.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(LauncherPaths.Session, bytes);
        Assert.Null(StoredSession.Load());
        Assert.False(File.Exists(LauncherPaths.Session));
    }

    [Fact]
    public void Settings_keep_one_anonymous_install_id()
    {
        File.Delete(LauncherPaths.Settings);
        var id = LauncherSettings.Load().InstallId;
        // 32 URL-safe characters, kept in settings so that a second Load returns the same id.
        Assert.Matches("^[A-Za-z0-9_-]{32}$", id);
        Assert.Equal(id, LauncherSettings.Load().InstallId);
    }

    [Fact]
    public void The_install_folder_is_never_the_saves_or_the_launchers_own_folder()
    {
        string home = Temp.Dir(), saves = Path.Combine(home, "Dralevex Beta"), launcher = Path.Combine(home, "Launcher");
        // Both the saves folder and a folder inside it (with a trailing separator) are refused.
        Assert.Contains("saves", InstallLocation.Check(saves, saves, launcher));
        Assert.Contains("saves", InstallLocation.Check(Path.Combine(saves, "Game") + "/", saves, launcher));
        Assert.Contains("launcher", InstallLocation.Check(Path.Combine(launcher, "Game"), saves, launcher));
        // A sibling whose name only begins with the saves folder's name is allowed, so the check
        // compares whole path segments, not string prefixes.
        Assert.Null(InstallLocation.Check(Path.Combine(home, "Dralevex Beta Game"), saves, launcher));
    }

    [Fact]
    public async Task Steam_owns_the_files_and_its_sign_in_is_not_here_yet()
    {
        string dir = Temp.Dir();
        var steam = new SteamDistribution(dir);
        // Inspect looks only for the executable in the folder: without it the game is Unavailable,
        // with it Play, while install, repair and sign-in always throw.
        Assert.Equal(GameAction.Unavailable, (await steam.Inspect(default)).Action);
        File.WriteAllText(Path.Combine(dir, "Dralevex.exe"), "");
        Assert.Equal(GameAction.Play, (await steam.Inspect(default)).Action);
        Assert.Contains("Steam", (await Assert.ThrowsAsync<InvalidOperationException>(() => steam.InstallOrUpdate(null, default))).Message);
        Assert.Contains("Verify integrity", (await Assert.ThrowsAsync<InvalidOperationException>(() => steam.Repair(null, default))).Message);
        Assert.Contains("arrives with the Steam release", (await Assert.ThrowsAsync<NotSupportedException>(() => new SteamTicketAuth().SignIn("x", default))).Message);
    }
}
