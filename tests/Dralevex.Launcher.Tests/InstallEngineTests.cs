/*
 * Tests InstallEngine on its own. Each test builds an engine over a fresh root, publishes signed
 * releases into a FolderSource, and checks install, update, resume, hash rejection, the disk-space
 * check, verify and repair, and uninstall by inspecting folders under the root. Publish opens its
 * envelope through SignedManifest.Open with the same pinned keys the engine gets, so every
 * manifest passed to Install has already passed the real checks.
 */
using System.Text;
using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Releases;

namespace Dralevex.Launcher.Tests;

/// <summary>The install engine as StandaloneDistribution drives it, with a folder as the source.</summary>
public sealed class InstallEngineTests
{
    private readonly Signer _signer = new();
    private readonly string _root = Temp.Dir();
    /// <summary>
    /// The source lives in its own temp folder, apart from the install root.
    /// </summary>
    private readonly FolderSource _source = new(Temp.Dir());
    private readonly Recorder _progress = new();

    /// <summary>
    /// 5000 bytes, so a 2000-byte part file can stand in for an interrupted download.
    /// </summary>
    private static readonly byte[] Exe = Encoding.UTF8.GetBytes(new string('x', 5000));
    private static readonly byte[] Data = Encoding.UTF8.GetBytes("level data v1");

    /// <summary>
    /// By default free space is so large that the space check never stops an install; the channel
    /// and platform must match those Signer.Manifest writes.
    /// </summary>
    private InstallEngine Engine(long free = long.MaxValue / 2) =>
        new(_root, _signer.Pinned, "beta", "windows-x64", new FixedDisk(free));

    /// <summary>Publishes a release into the source folder and returns its manifest and envelope.</summary>
    private (ReleaseManifest m, string env) Publish(string version, long seq, Dictionary<string, byte[]> files)
    {
        string env = _signer.Sign(Signer.Manifest(version, seq, files));
        var m = SignedManifest.Open(env, _signer.Pinned, "dralevex", "beta", "windows-x64", DateTimeOffset.UtcNow);
        // Files go under the build folder, the same root/build/path layout that FolderSource.Fetch
        // reads.
        foreach (var (p, b) in files) _source.Put(m.Build, p, b);
        return (m, env);
    }

    private (ReleaseManifest m, string env) V1() =>
        Publish("1.0.0", 1, new() { ["Dralevex.exe"] = Exe, ["data/level.pak"] = Data });

    [Fact]
    public async Task Install_activates_the_release_and_records_it()
    {
        var e = Engine();
        var (m, env) = V1();
        await e.Install(m, env, _source, 0, _progress, default);

        var cur = e.Current(out _);
        Assert.Equal("1.0.0+1", cur!.Build);
        Assert.Equal(Data, File.ReadAllBytes(Path.Combine(e.VersionDir(m.Build), "data", "level.pak")));
        // The staging folder is named from the version and seq ("1.0.0_1") and is gone once the
        // release is active.
        Assert.False(Directory.Exists(Path.Combine(_root, "staging", "1.0.0_1")));
        Assert.Equal("installed", Assert.Single(e.History()).Event);
        Assert.Equal(InstallPhase.Done, _progress.Seen[^1].Phase);
        // A full verify straight after install finds nothing wrong; the progress sink is not
        // needed here.
        Assert.True((await e.Verify(full: true, null!, default)).Ok);
    }

    [Fact]
    public async Task Update_reuses_unchanged_files_by_hard_link_and_refuses_an_older_release()
    {
        var e = Engine();
        var (m1, env1) = V1();
        await e.Install(m1, env1, _source, 0, _progress, default);
        // Version 1.1.0 keeps the exe bytes unchanged and changes only the data file.
        var (m2, env2) = Publish("1.1.0", 2, new() { ["Dralevex.exe"] = Exe, ["data/level.pak"] = Encoding.UTF8.GetBytes("level data v2") });
        _source.Fetched.Clear();

        await e.Install(m2, env2, _source, 1, _progress, default);

        // Only the changed file is downloaded; the unchanged exe comes from the old build.
        Assert.Equal(["data/level.pak"], _source.Fetched);
        Assert.Equal("1.1.0+2", e.Current(out _)!.Build);
        Assert.Equal("updated from 1.0.0", e.History()[^1].Event);
        // The old build is kept beside the new one; a write through it shows in the new: one file, linked.
        using (var old = new FileStream(Path.Combine(e.VersionDir(m1.Build), "Dralevex.exe"), FileMode.Open)) old.WriteByte((byte)'L');
        Assert.Equal((byte)'L', File.ReadAllBytes(Path.Combine(e.VersionDir(m2.Build), "Dralevex.exe"))[0]);

        // Passing 2 after installing seq 2 makes the seq-1 release count as older, so it is
        // refused.
        var ex = await Assert.ThrowsAsync<InstallException>(() => e.Install(m1, env1, _source, 2, _progress, default));
        Assert.Contains("older release", ex.Message);
    }

    [Fact]
    public async Task An_interrupted_download_is_resumed_from_its_part_file()
    {
        var e = Engine();
        var (m, env) = V1();
        // A part file lives in staging/<version>_<seq>/ with ".part" added to the file's path.
        var part = Path.Combine(_root, "staging", "1.0.0_1", "Dralevex.exe.part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        File.WriteAllBytes(part, Exe[..2000]);
        // Only the remainder counts: 5000 - 2000 + 13 (the length of "level data v1") = 3013
        // bytes.
        Assert.Equal(Exe.Length - 2000 + Data.Length, e.BytesNeeded(m));

        await e.Install(m, env, _source, 0, _progress, default);

        Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(e.VersionDir(m.Build), "Dralevex.exe")));
        Assert.Contains(_source.Fetched, p => p == "Dralevex.exe");
        // The part file is removed once the finished file is in place.
        Assert.False(File.Exists(part));
    }

    [Fact]
    public async Task A_damaged_download_is_refused_and_its_part_deleted()
    {
        var e = Engine();
        var (m, env) = V1();
        // Same length but different bytes, so only the hash check against the manifest can catch
        // it.
        _source.Put(m.Build, "data/level.pak", Encoding.UTF8.GetBytes("level data XX"));

        var ex = await Assert.ThrowsAsync<InstallException>(() => e.Install(m, env, _source, 0, _progress, default));
        Assert.Contains("data/level.pak", ex.Message);
        Assert.False(File.Exists(Path.Combine(_root, "staging", "1.0.0_1", "data", "level.pak.part")));
        // The failed install leaves no active build.
        Assert.Null(e.Current(out _));
    }

    [Fact]
    public async Task Not_enough_disk_space_stops_before_any_download()
    {
        // 1024 free bytes is below the 5013 the release needs, so the engine refuses before
        // fetching anything.
        var e = Engine(free: 1024);
        var (m, env) = V1();
        var ex = await Assert.ThrowsAsync<InstallException>(() => e.Install(m, env, _source, 0, _progress, default));
        Assert.StartsWith("Not enough disk space", ex.Message);
        Assert.Empty(_source.Fetched);
    }

    [Fact]
    public async Task Verify_finds_damaged_and_foreign_files_and_repair_mends_them()
    {
        var e = Engine();
        var (m, env) = V1();
        await e.Install(m, env, _source, 0, _progress, default);
        string dir = e.VersionDir(m.Build);
        // One listed file is damaged and one unlisted file is added, so Verify reports one of
        // each.
        File.WriteAllBytes(Path.Combine(dir, "data", "level.pak"), Encoding.UTF8.GetBytes("level data XX"));
        File.WriteAllText(Path.Combine(dir, "cheat.dll"), "foreign");

        var v = await e.Verify(full: true, null!, default);
        Assert.Equal("data/level.pak", Assert.Single(v.Bad).Path);
        Assert.Equal("cheat.dll", Assert.Single(v.Extra));

        _source.Fetched.Clear();
        // Repair downloads only the damaged file and deletes the foreign one, as the history entry
        // records.
        await e.Repair(_source, _progress, default);
        Assert.Equal(["data/level.pak"], _source.Fetched);
        Assert.True((await e.Verify(full: true, null!, default)).Ok);
        Assert.StartsWith("repaired 1 file(s), removed 1", e.History()[^1].Event);
    }

    [Fact]
    public async Task Uninstall_removes_the_game_but_leaves_the_users_own_files()
    {
        var e = Engine();
        var (m, env) = V1();
        await e.Install(m, env, _source, 0, _progress, default);
        // A file of the user's own in the root must survive uninstall and be the only entry left.
        File.WriteAllText(Path.Combine(_root, "notes.txt"), "mine");

        e.Uninstall();

        Assert.Null(e.Current(out _));
        Assert.Equal([Path.Combine(_root, "notes.txt")], Directory.GetFileSystemEntries(_root));
    }
}
