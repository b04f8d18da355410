/*
 * Installs, updates, checks, repairs and removes a game build under one root folder, which holds
 * versions, staging, state and trash subfolders. Install refuses a release whose sequence is below
 * the highest seen, then fills a per-build staging folder. Files already present there are kept,
 * files unchanged from the current build are hard-linked or copied, and the rest are downloaded.
 * Every file is then hashed again before the folder is moved into versions and state/current.json
 * is rewritten. BytesNeeded, Install, Verify and Repair learn the current build through Current,
 * which re-checks that pointer's signed envelope each time.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dralevex.Launcher.Core.Releases;
using Dralevex.Launcher.Core.Storage;

namespace Dralevex.Launcher.Core.Install;

public sealed partial class InstallEngine
{
    /// <summary>
    /// Pinned keys, passed to SignedManifest.Open together with the channel and platform whenever
    /// the stored envelope is reopened.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly string _channel;
    private readonly string _platform;
    private readonly IDiskSpace _disk;
    /// <summary>
    /// 64 MiB (67,108,864 bytes) of headroom added to the computed need before comparing with free
    /// space.
    /// </summary>
    private const long SpaceMargin = 64L * 1024 * 1024;

    public InstallEngine(string root, IReadOnlyDictionary<string, string> pinnedKeys, string channel, string platform,
        IDiskSpace? disk = null)
    {
        _keys = pinnedKeys; _channel = channel; _platform = platform;
        // Stored as an absolute path, so every folder derived from it below is absolute too.
        Root = Path.GetFullPath(root);
        _disk = disk ?? new RealDiskSpace();
    }

    public string Root { get; }
    private string Versions => Path.Combine(Root, "versions");
    private string Staging => Path.Combine(Root, "staging");
    private string State => Path.Combine(Root, "state");
    private string CurrentFile => Path.Combine(State, "current.json");
    private string HistoryFile => Path.Combine(State, "history.json");

    public string VersionDir(string build) => Path.Combine(Versions, Sanitize(build));
    /// <summary>
    /// Maps '+' to '_', so build "1.2+abc" lives in folder "1.2_abc". VersionDir, the staging paths
    /// and Cleanup all use it, so their folder names match.
    /// </summary>
    private static string Sanitize(string build) => build.Replace('+', '_');
    /// <summary>
    /// Manifest paths use '/'. On Windows, "data/a.pak" becomes data\a.pak under the given folder.
    /// </summary>
    private static string FullPath(string dir, string rel) => Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));

    // -- current install ------------------------------------------------

    public InstalledState? Current(out ReleaseManifest? manifest)
    {
        // If the stored build differs from the signed manifest's build, null is returned but
        // manifest stays set, so callers must test the return value, not manifest.
        manifest = null;
        try
        {
            if (!File.Exists(CurrentFile)) return null;
            var st = JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(CurrentFile));
            if (st == null) return null;
            // The pointer file alone is not believed: its saved envelope is opened again with the
            // pinned keys, and a failure is caught below as ManifestException.
            manifest = SignedManifest.Open(st.Envelope, _keys, "dralevex", _channel, _platform, DateTimeOffset.MinValue);
            return manifest.Build != st.Build ? null : st;
        }
        catch (Exception ex) when (ex is JsonException or ManifestException or IOException)
        {
            Log.Warn("install pointer unreadable: " + ex.Message);
            return null;
        }
    }

    public IReadOnlyList<HistoryEntry> History()
    {
        try
        {
            // A missing file or a JSON null gives an empty list, and malformed JSON gives an empty
            // array. IO errors are not caught here.
            return File.Exists(HistoryFile)
                ? JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(HistoryFile)) ?? new()
                : new List<HistoryEntry>();
        }
        catch (JsonException) { return Array.Empty<HistoryEntry>(); }
    }

    private void AddHistory(ReleaseManifest m, string ev)
    {
        // The whole file is rewritten each time, keeping only the last 50 entries.
        var h = History().ToList();
        h.Add(new HistoryEntry(m.Version, m.Build, m.Seq, DateTimeOffset.Now, ev));
        AtomicFile.WriteAllText(HistoryFile, JsonSerializer.Serialize(h.TakeLast(50), new JsonSerializerOptions { WriteIndented = true }));
    }

    private void WritePointer(InstalledState st) =>
        AtomicFile.WriteAllText(CurrentFile, JsonSerializer.Serialize(st, new JsonSerializerOptions { WriteIndented = true }));

    // -- what an install would cost -------------------------------------

    public long BytesNeeded(ReleaseManifest m)
    {
        // Counts only bytes still to fetch. For a 100 MB file with a 30 MB .part in staging, 70 MB
        // is added. A staged file of the right length counts as 0 without hashing, and so does a
        // file whose hash matches the current build.
        var cur = Current(out var old);
        Dictionary<string, string> oldFiles = old?.Files.ToDictionary(f => f.Path, f => f.Sha256) ?? new();
        long need = 0;
        var staging = Path.Combine(Staging, Sanitize(m.Build));
        foreach (var f in m.Files)
        {
            // a file the current build already has with the same hash is not counted
            if (cur != null && oldFiles.TryGetValue(f.Path, out var sha) && sha == f.Sha256) continue;
            var dst = FullPath(staging, f.Path);
            long have = File.Exists(dst) && new FileInfo(dst).Length == f.Size ? f.Size
                : File.Exists(dst + ".part") ? Math.Min(new FileInfo(dst + ".part").Length, f.Size) : 0;
            need += f.Size - have;
        }
        return need;
    }

    // -- install / update -----------------------------------------------

    // the update is built beside the version you are playing (staging\<build>), so you keep
    // playing the old one while it downloads; on success it is moved into versions.

    public async Task Install(ReleaseManifest m, string envelope, IFileSource source, long highestSeq,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        var current = Current(out var currentManifest);
        // With highestSeq 12 and m.Seq 10, the install is refused unless build m is the one
        // already current, so reinstalling the current build stays possible.
        if (m.Seq < highestSeq && current?.Build != m.Build)
            throw new InstallException("The server offered an older release than one already seen. It was refused (possible rollback attack).", false);

        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(State);
        // Never download into the build you are playing: that folder must stay intact until
        // the new one is fully verified, so the new build gets its own staging folder.
        var staging = Path.Combine(Staging, Sanitize(m.Build));

        var target = VersionDir(m.Build);
        // A versions folder for this build that is not current and has no staging folder is moved
        // back into staging, so its files can be reused instead of downloaded.
        if (current?.Build != m.Build && Directory.Exists(target) && !Directory.Exists(staging))
        {
            // previous interrupted try: keep whatever it already verified (only complete+hashed files live there)
            Directory.CreateDirectory(Staging);
            Directory.Move(target, staging);
        }
        Directory.CreateDirectory(staging);

        progress.Report(new InstallProgress(InstallPhase.Preparing, 0, m.TotalSize, null, 0));
        // Runs after that move, so files recovered into staging are already discounted.
        long need = BytesNeeded(m);
        long free = _disk.FreeBytes(Root);
        // With 500 MB needed, at least 564 MB must be free on the drive holding Root.
        if (free < need + SpaceMargin)
            throw new InstallException($"Not enough disk space: {Format(need + SpaceMargin)} needed, {Format(free)} free on this drive. Free some space or choose another install folder.", false);

        var currentFiles = currentManifest?.Files.ToDictionary(f => f.Path, f => f)
            ?? new Dictionary<string, ManifestFile>();
        // where the currently-played files live, for hard linking
        string? currentDir = current != null ? VersionDir(current.Build) : null;

        // The rate counts only fetched bytes, not files reused or already present.
        long done = 0, fetched = 0;
        var meter = new Meter();
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            var dst = FullPath(staging, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

            // already have the right bytes (interrupted earlier run, or a reset download)?
            if (File.Exists(dst) && new FileInfo(dst).Length == f.Size && await Sha256Of(dst, ct) == f.Sha256)
            { done += f.Size; continue; }

            // Reuse needs the same hash in both manifests and the right length on disk. The linked
            // or copied result is hashed again, and a mismatch deletes it and falls through to
            // Download.
            if (currentDir != null && currentFiles.TryGetValue(f.Path, out var cf) && cf.Sha256 == f.Sha256 &&
                File.Exists(FullPath(currentDir, f.Path)) && new FileInfo(FullPath(currentDir, f.Path)).Length == f.Size)
            {
                LinkOrCopy(FullPath(currentDir, f.Path), dst);
                if (await Sha256Of(dst, ct) == f.Sha256) { done += f.Size; progress.Report(new InstallProgress(InstallPhase.Downloading, done, m.TotalSize, f.Path, 0)); continue; }
                File.Delete(dst);
            }

            // got is this file's byte count so far. Progress shows done+got, while the meter only
            // sees fetched+got, so reused files don't inflate the rate.
            await Download(m, f, dst, source, got =>
                progress.Report(new InstallProgress(InstallPhase.Downloading, done + got, m.TotalSize, f.Path,
                    meter.Rate(fetched + got))), ct);
            done += f.Size; fetched += f.Size;
        }

        // verify the whole thing before we let the launcher near it
        progress.Report(new InstallProgress(InstallPhase.Verifying, 0, m.TotalSize, null, 0));
        long verified = 0;
        // Every staged file is hashed again, including ones linked, kept or downloaded above,
        // before anything is moved into versions.
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = FullPath(staging, f.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != f.Size ||
                await Sha256Of(path, ct) != f.Sha256)
                throw new InstallException($"A downloaded file failed its check ({f.Path}). It will be downloaded again.", false);
            verified += f.Size;
            progress.Report(new InstallProgress(InstallPhase.Verifying, verified, m.TotalSize, f.Path, 0));
        }
        // remove leftovers that the new build no longer ships
        foreach (var extra in ExtraFiles(staging, m))
            File.Delete(extra);

        progress.Report(new InstallProgress(InstallPhase.Finalizing, m.TotalSize, m.TotalSize, null, 0));
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Versions);
        // Happens when reinstalling the current build. The old folder gets a tick-suffixed name in
        // trash, so repeated attempts don't collide.
        if (Directory.Exists(target))
        {
            // move, do not delete: the game may still be open on these files
            var trash = Path.Combine(Root, "trash", Sanitize(m.Build) + "-" + DateTime.UtcNow.Ticks);
            Directory.CreateDirectory(Path.GetDirectoryName(trash)!);
            Directory.Move(target, trash);
        }
        // Staging becomes the live build only after all files passed the check above.
        Directory.Move(staging, target);

        var st = new InstalledState
        {
            Build = m.Build, Version = m.Version, Seq = m.Seq, Envelope = envelope,
            InstalledAt = DateTimeOffset.Now,
        };
        // Stamps are taken after the move, so the quick check in Verify can compare them later.
        foreach (var f in m.Files) st.Stamps[f.Path] = Stamp(FullPath(target, f.Path));
        WritePointer(st);
        // The event text is "installed" with no previous build, "reinstalled" for the same build,
        // and otherwise names the previous version.
        AddHistory(m, current == null ? "installed" : current.Build == m.Build ? "reinstalled" : $"updated from {current.Version}");

        // keep the new build and the one it replaces; everything else goes
        Cleanup(new[] { m.Build, current?.Build });
        // Reached only after the pointer, history and cleanup steps finished.
        progress.Report(new InstallProgress(InstallPhase.Done, m.TotalSize, m.TotalSize, null, 0));
    }

    // -- repair / verify ------------------------------------------------

    public async Task<VerifyResult> Verify(bool full, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // The true flag on this exception differs from the false used for download and space
        // failures in Install.
        var st = Current(out var m) ?? throw new InstallException("The game is not installed, or its install record is damaged.", true);
        var dir = VersionDir(st.Build);
        var bad = new List<ManifestFile>();
        long done = 0;
        bool changed = false;
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = FullPath(dir, f.Path);
            bool ok = File.Exists(path) && new FileInfo(path).Length == f.Size;
            // A quick check hashes a file only when its stamp is missing or differs. A full check
            // hashes every file of the right length.
            if (ok && (full || !st.Stamps.TryGetValue(f.Path, out var stamp) || stamp != Stamp(path)))
            {
                ok = await Sha256Of(path, ct) == f.Sha256;
                // In full mode every good file gets a fresh stamp, so changed is set even if
                // nothing on disk moved.
                if (ok) { st.Stamps[f.Path] = Stamp(path); changed = true; }
            }
            if (!ok) bad.Add(f);
            done += f.Size;
            progress?.Report(new InstallProgress(InstallPhase.Verifying, done, m.TotalSize, f.Path, 0));
        }
        // The pointer is rewritten only when every file passed, so a failing check never saves
        // stamps for a damaged install.
        if (changed && bad.Count == 0) WritePointer(st);
        // Extra files are reported relative to the build folder, and .part files are not counted.
        return new VerifyResult(bad, Directory.Exists(dir) ? ExtraFiles(dir, m).Select(x => Path.GetRelativePath(dir, x)).ToList() : new());
    }

    public async Task Repair(IFileSource source, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        var st = Current(out var m) ?? throw new InstallException("The install record is damaged: install the game again.", true);
        // Always a full hash check, so stamps can't hide a corrupted file.
        var v = await Verify(full: true, progress, ct);
        var dir = VersionDir(st.Build);
        // Files the manifest does not list are deleted from the live build.
        foreach (var extra in v.Extra) File.Delete(Path.Combine(dir, extra));
        var stage = Path.Combine(Staging, "repair-" + Sanitize(st.Build));
        long total = v.Bad.Sum(f => f.Size), done = 0;
        foreach (var f in v.Bad)
        {
            var tmp = FullPath(stage, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
            // Each bad file is downloaded to a repair staging folder first, and the live copy is
            // replaced only once Download returns.
            await Download(m, f, tmp, source, d => progress.Report(new InstallProgress(InstallPhase.Repairing, done + d, total, f.Path, 0)), ct);
            var dst = FullPath(dir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Overwrite replaces the damaged file in one move, and its stamp is refreshed straight
            // after.
            File.Move(tmp, dst, overwrite: true);
            st.Stamps[f.Path] = Stamp(dst);
            done += f.Size;
        }
        // Left in place if Download throws; Cleanup later clears every staging subfolder.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        WritePointer(st);
        // The history text depends on v.Ok, which is passed on as the result gives it.
        AddHistory(m, v.Ok ? "verified" : $"repaired {v.Bad.Count} file(s), removed {v.Extra.Count}");
        progress.Report(new InstallProgress(InstallPhase.Done, total, total, null, 0));
    }

    public void Uninstall()
    {
        // Only these four subfolders are removed. Root itself goes only when nothing else is left
        // in it.
        foreach (var d in new[] { Versions, Staging, State, Path.Combine(Root, "trash") })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        if (Directory.Exists(Root) && !Directory.EnumerateFileSystemEntries(Root).Any())
            Directory.Delete(Root);
    }

    // -- helpers --------------------------------------------------------

    private void Cleanup(string?[] keep)
    {
        // The null from a first install is skipped, and names are sanitized to match folder names.
        var keepDirs = keep.Where(x => x != null).Select(x => Sanitize(x!)).ToHashSet();
        if (Directory.Exists(Versions))
            foreach (var d in Directory.GetDirectories(Versions))
                if (!keepDirs.Contains(Path.GetFileName(d))) TryDelete(d);
        // Every staging subfolder goes, including leftover repair folders.
        if (Directory.Exists(Staging))
            foreach (var d in Directory.GetDirectories(Staging)) TryDelete(d);
        TryDelete(Path.Combine(Root, "trash"));
    }

    /// <summary>
    /// Delete errors from locked or protected files are logged, not thrown, so a finished install
    /// isn't failed by cleanup.
    /// </summary>
    private static void TryDelete(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("cleanup: " + ex.Message); } }

    private static IEnumerable<string> ExtraFiles(string dir, ReleaseManifest m)
    {
        // Case-insensitive matching of full paths built the same way as FullPath, so only case
        // differences in file names are ignored.
        var known = m.Files.Select(f => FullPath(dir, f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Where(p => !known.Contains(p) && !p.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static async Task<string> Sha256Of(string path, CancellationToken ct)
    {
        // Read-only with a 1 MiB buffer and sequential async reads. Lowercase hex is what the
        // manifest hashes are compared against.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
    }

    /// <summary>
    /// Length plus last write time in UTC ticks, such as "2048:&lt;ticks&gt;". A file of the same
    /// size rewritten later gets a different stamp.
    /// </summary>
    private static string Stamp(string p) { var fi = new FileInfo(p); return $"{fi.Length}:{fi.LastWriteTimeUtc.Ticks}"; }

    private static void LinkOrCopy(string src, string dst)
    {
        // An existing target is removed first, because CreateHardLink does not replace a file. If
        // linking fails, for example across volumes, a plain copy is made.
        if (File.Exists(dst)) File.Delete(dst);
        if (!CreateHardLink(dst, src, IntPtr.Zero)) File.Copy(src, dst);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    /// <summary>
    /// 1,610,612,736 bytes gives "1.5 GB", 5,242,880 gives "5 MB", and 500 gives "1 KB" because of
    /// the Math.Max floor.
    /// </summary>
    public static string Format(long bytes) =>
        bytes >= 1 << 30 ? $"{bytes / 1073741824.0:0.0} GB" :
        bytes >= 1 << 20 ? $"{bytes / 1048576.0:0} MB" : $"{Math.Max(1, bytes / 1024)} KB";

    /// <summary>
    /// Smoothed download rate: it takes a new sample at most every 0.5 s and blends it 70/30 with
    /// the old rate. From 10 MB/s with a 20 MB/s sample, it becomes 13 MB/s.
    /// </summary>
    private sealed class Meter
    {
        private readonly Stopwatch _w = Stopwatch.StartNew();
        private long _lastBytes;
        private double _lastT, _rate;
        public double Rate(long bytes)
        {
            double t = _w.Elapsed.TotalSeconds;
            if (t - _lastT >= 0.5)
            {
                double inst = (bytes - _lastBytes) / (t - _lastT);
                // The first sample is taken as is. Between samples the last rate is returned
                // unchanged.
                _rate = _rate == 0 ? inst : _rate * 0.7 + inst * 0.3;
                _lastBytes = bytes; _lastT = t;
            }
            return _rate;
        }
    }
}
