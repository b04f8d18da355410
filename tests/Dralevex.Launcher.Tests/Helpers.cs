/*
 * Shared fixtures for the launcher tests: a temporary launcher home set once for the run, a signer
 * that builds manifest envelopes under its own Ed25519 key, a folder-backed file source that
 * resumes from a part file, a disk with fixed free space, and a progress recorder. The assembly
 * attribute turns off parallel tests because every test uses the one home folder's settings,
 * session and logs.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Releases;
using Dralevex.Launcher.Core.Storage;
using NSec.Cryptography;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dralevex.Launcher.Tests;

internal static class Temp
{
    /// <summary>The launcher's home (settings, session, logs) is a temporary folder for the whole run.</summary>
    [ModuleInitializer]
    internal static void Home() => LauncherPaths.OverrideForTests(Dir());

    /// <summary>
    /// Ten hex characters of a new GUID give each caller its own folder, created at once so it can
    /// be written to; the folder is never deleted.
    /// </summary>
    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "dlx-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }
}

/// <summary>Signs manifests with a key made for the test, the way a release is published.</summary>
internal sealed class Signer
{
    /// <summary>
    /// Each Signer makes its own key, so a manifest signed by one Signer fails against another
    /// Signer's Pinned set, as RulesTests checks.
    /// </summary>
    private readonly Key _key = Key.Create(SignatureAlgorithm.Ed25519,
        new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });

    /// <summary>
    /// Maps the key id "test" to the PKIX text form of the public key; each read returns a new
    /// dictionary.
    /// </summary>
    public Dictionary<string, string> Pinned => new()
    { ["test"] = Encoding.ASCII.GetString(_key.PublicKey.Export(KeyBlobFormat.PkixPublicKeyText)) };

    /// <summary>
    /// The build is the version plus "+" and the seq, e.g. ("1.0.0", 1) gives "1.0.0+1". The launch
    /// exe is the first key in files, so the executable must come first, and the manifest expires
    /// seven days from now.
    /// </summary>
    public static Dictionary<string, object?> Manifest(string version, long seq, IDictionary<string, byte[]> files) => new()
    {
        ["schema"] = 1, ["product"] = "dralevex", ["channel"] = "beta", ["platform"] = "windows-x64",
        ["version"] = version, ["build"] = version + "+" + seq, ["seq"] = seq,
        ["expires_at"] = DateTimeOffset.UtcNow.AddDays(7),
        ["launch"] = new { exe = files.Keys.First() },
        ["files"] = files.Select(kv => new { path = kv.Key, sha256 = Convert.ToHexStringLower(SHA256.HashData(kv.Value)), size = kv.Value.Length }),
    };

    /// <summary>
    /// The payload is the UTF-8 JSON of the manifest, base64-encoded, and the signature covers
    /// those exact bytes, so swapping the payload without signing again breaks the signature.
    /// </summary>
    public string Sign(object manifest, string kid = "test")
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        return JsonSerializer.Serialize(new
        {
            kid, alg = "Ed25519", payload = Convert.ToBase64String(payload),
            sig = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(_key, payload)),
        });
    }
}

/// <summary>A folder as the IFileSource: root/build/path, appended to the .part from its length.</summary>
internal sealed class FolderSource(string root) : IFileSource
{
    public List<string> Fetched { get; } = new();
    public long ResumedFrom { get; private set; }

    public void Put(string build, string path, byte[] bytes)
    {
        var p = Path.Combine(root, build, path);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, bytes);
    }

    /// <summary>
    /// Resumes by reading the part file's length, e.g. a 2000-byte part of a 5000-byte file copies
    /// from offset 2000 and appends 3000 bytes; Math.Min guards against a part longer than the
    /// source.
    /// </summary>
    public async Task Fetch(ReleaseManifest m, ManifestFile f, string partPath, Action<long> progress, CancellationToken ct)
    {
        Fetched.Add(f.Path);
        ResumedFrom = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        await using var src = File.OpenRead(Path.Combine(root, m.Build, f.Path));
        src.Position = Math.Min(ResumedFrom, src.Length);
        await using var dst = new FileStream(partPath, FileMode.Append);
        await src.CopyToAsync(dst, ct);
        // Reports the part file's total length, not the number of bytes just copied.
        progress(dst.Length);
    }
}

internal sealed class FixedDisk(long free) : IDiskSpace
{
    /// <summary>
    /// Returns the same amount whatever path is asked about.
    /// </summary>
    public long FreeBytes(string path) => free;
}

internal sealed class Recorder : IProgress<InstallProgress>
{
    public List<InstallProgress> Seen { get; } = new();
    /// <summary>
    /// The lock lets concurrent callers append to the list without corrupting it.
    /// </summary>
    public void Report(InstallProgress value) { lock (Seen) Seen.Add(value); }
}
