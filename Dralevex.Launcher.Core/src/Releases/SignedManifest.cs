/*
 * Authenticates and validates a signed release description before the launcher acts on it. Open
 * first calls VerifyEnvelope, which reads a JSON envelope of key id, algorithm, base64 payload and
 * base64 signature, finds the key id among the caller's pinned PEM keys and checks the Ed25519
 * signature over the raw payload bytes. Only those verified bytes are deserialized into a
 * ReleaseManifest and passed to Check, which enforces identity, expiry, file-list and size rules,
 * using IsSafeRelativePath so no listed file can land outside the install root. CompareVersions
 * orders semantic-version strings separately, and Utf8 decodes payload bytes to text.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using NSec.Cryptography;

namespace Dralevex.Launcher.Core.Releases;

public sealed class ReleaseManifest
{
    [JsonPropertyName("schema")] public int Schema { get; init; }
    [JsonPropertyName("product")] public string Product { get; init; } = "";
    [JsonPropertyName("channel")] public string Channel { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("build")] public string Build { get; init; } = "";
    [JsonPropertyName("seq")] public long Seq { get; init; }
    [JsonPropertyName("min_launcher")] public string MinLauncher { get; init; } = "1.0.0";
    [JsonPropertyName("supported_clients")] public string[] SupportedClients { get; init; } = [];
    [JsonPropertyName("released_at")] public DateTimeOffset ReleasedAt { get; init; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; init; }
    [JsonPropertyName("launch")] public LaunchSpec? Launch { get; init; }
    [JsonPropertyName("files")] public ManifestFile[] Files { get; init; } = [];
    [JsonPropertyName("total_size")] public long TotalSize { get; init; }
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    [JsonPropertyName("installer")] public string? Installer { get; init; }
}

public sealed class ManifestException : Exception
{
    public ManifestException(string message) : base(message) { }
}

public static partial class SignedManifest
{
    /// <summary>
    /// Upper bound of 4 Mi, compared against the envelope's character count before any parsing
    /// happens.
    /// </summary>
    private const int MaxEnvelope = 4 * 1024 * 1024;
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;

    /// <summary>
    /// One to seven slash-separated segments, each starting with a letter or digit and up to 121
    /// characters from a small set; backslashes, colons and leading slashes cannot match.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._()-]{0,120}(/[A-Za-z0-9][A-Za-z0-9 ._()-]{0,120}){0,6}$")]
    private static partial Regex SafePath();

    /// <summary>
    /// Lowercase hex only, so an uppercase digest is rejected rather than normalized.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Hex();

    /// <summary>
    /// A build id of 1 to 64 characters that starts with a letter or digit.
    /// </summary>
    [GeneratedRegex("^[0-9A-Za-z][0-9A-Za-z._+-]{0,63}$")]
    private static partial Regex BuildId();

    /// Verifies the signed envelope. pinnedPemKeys is kid → PEM.
    /// Returns the raw payload bytes on success. Throws ManifestException
    /// on EVERY failure path.
    public static byte[] VerifyEnvelope(string envelopeJson, IReadOnlyDictionary<string, string> pinnedPemKeys)
    {
        if (envelopeJson.Length > MaxEnvelope) throw new ManifestException("The release description is too large.");
        string kid, alg, payloadB64, sigB64;
        try
        {
            // GetProperty throws KeyNotFoundException for a missing field and
            // InvalidOperationException when the root is not an object; GetString throws it for a
            // non-string value, and all three become the same malformed message.
            using var doc = JsonDocument.Parse(envelopeJson);
            var root = doc.RootElement;
            kid = root.GetProperty("kid").GetString() ?? "";
            alg = root.GetProperty("alg").GetString() ?? "";
            payloadB64 = root.GetProperty("payload").GetString() ?? "";
            sigB64 = root.GetProperty("sig").GetString() ?? "";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        { throw new ManifestException("The release description is malformed."); }

        // The algorithm and key id are checked before any base64 decoding, so an untrusted
        // envelope is rejected without touching its payload.
        if (alg != "Ed25519") throw new ManifestException("Unsupported signature algorithm.");
        if (!pinnedPemKeys.TryGetValue(kid, out var pem)) throw new ManifestException("Signed with a key this launcher does not trust.");

        byte[] payload, sig;
        try { payload = Convert.FromBase64String(payloadB64); sig = Convert.FromBase64String(sigB64); }
        catch (FormatException) { throw new ManifestException("The release description is malformed."); }

        // The pinned PEM is reduced to its DER body and imported as an SPKI public key on every
        // call.
        var publicKey = PublicKey.Import(Ed25519, PemToDer(pem), KeyBlobFormat.PkixPublicKey);
        if (!Ed25519.Verify(publicKey, payload, sig)) throw new ManifestException("The release signature is invalid. Nothing was installed.");
        return payload;
    }

    public static ReleaseManifest Open(string envelopeJson,
        IReadOnlyDictionary<string, string> pinnedPemKeys,
        string product, string channel, string platform, DateTimeOffset now)
    {
        // Deserialization runs only on bytes whose signature already checked out; a JSON null
        // payload becomes the empty-description error.
        var payload = VerifyEnvelope(envelopeJson, pinnedPemKeys);
        ReleaseManifest m;
        try { m = JsonSerializer.Deserialize<ReleaseManifest>(payload) ?? throw new ManifestException("Empty release description."); }
        catch (JsonException) { throw new ManifestException("The release description is malformed."); }
        Check(m, product, channel, platform, now);
        return m;
    }

    private static void Check(ReleaseManifest m, string product, string channel, string platform, DateTimeOffset now)
    {
        if (m.Schema != 1) throw new ManifestException("Unknown release format. Update the launcher.");
        if (m.Product != product || m.Channel != channel || m.Platform != platform)
            throw new ManifestException("This release is for another product, channel or platform.");
        // Seq must be positive, so a missing "seq" field, which deserializes as 0, is rejected.
        if (!BuildId().IsMatch(m.Build) || m.Seq <= 0) throw new ManifestException("Bad release identity.");
        if (m.ExpiresAt is { } exp && exp < now)
            throw new ManifestException("This release description has expired. The server must publish a fresh one.");
        // Between 1 and 5000 files inclusive.
        if (m.Files.Length == 0 || m.Files.Length > 5000) throw new ManifestException("Bad file list.");
        // Case-insensitive, so "Game.exe" and "game.EXE" count as duplicates, which matters on
        // file systems that ignore case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in m.Files)
        {
            if (!IsSafeRelativePath(f.Path)) throw new ManifestException("Unsafe file path in the release: " + f.Path);
            if (!seen.Add(f.Path)) throw new ManifestException("Duplicate file in the release.");
            // Each file may be 0 bytes up to 64 GiB, that is 64 shifted left by 30.
            if (f.Size is < 0 or > (64L << 30)) throw new ManifestException("Bad file size.");
            if (!Sha256Hex().IsMatch(f.Sha256)) throw new ManifestException("Bad file checksum.");
            total += f.Size;
        }
        // The game exe must itself be one of the verified files.
        if (m.Launch is { } launch && !seen.Contains(launch.Exe))
            throw new ManifestException("The game executable is not in the release.");
        // total_size is optional; reject only when it is given and differs from the file list.
        if (m.TotalSize != 0 && m.TotalSize != total) throw new ManifestException("Release size mismatch.");
    }

    /// A relative path that cannot escape the install root on ANY filesystem. The signature is the
    /// trust root, but the launcher must still be impossible to talk into writing outside its root.
    public static bool IsSafeRelativePath(string p)
    {
        // Null, empty or over 400 characters is rejected before the regex runs.
        if (string.IsNullOrEmpty(p) || p.Length > 400) return false;
        if (!SafePath().IsMatch(p)) return false;
        // No dot segments (Path.Combine of these resolves upward), no Windows-reserved device names,
        // no trailing dot/space (Windows strips those silently, changing the target).
        foreach (var seg in p.Split('/'))
        {
            if (seg == "." || seg == "..") return false;
            if (seg.EndsWith('.') || seg.EndsWith(' ')) return false;
            // The stem is everything before the first dot, so "nul.txt" and "Com1.log" give "NUL"
            // and "COM1" and are rejected.
            var stem = seg.Split('.')[0].ToUpperInvariant();
            if (stem is "CON" or "PRN" or "AUX" or "NUL" || Regex.IsMatch(stem, "^(COM|LPT)[0-9]$")) return false;
        }
        return true;
    }

    internal static byte[] PemToDer(string pem)
    {
        // Drops blank lines and the "-----" header and footer lines, trims the rest and joins them
        // into a single base64 string.
        var body = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----") && l.Length > 0));
        return Convert.FromBase64String(body);
    }

    /// 1.0.0-beta.1 < 1.0.0 — stable sorts above its own pre-releases. Returns -1/0/1.
    public static int CompareVersions(string a, string b)
    {
        // A core component that is not an integer counts as 0, so "1.x.3" parses as 1, 0, 3.
        static (int[] core, string pre) ParseVersion(string v)
        {
            var plus = v.Split('+')[0];           // build metadata never affects precedence
            int dash = plus.IndexOf('-');
            var pre = dash >= 0 ? plus[(dash + 1)..] : "";
            var core = (dash >= 0 ? plus[..dash] : plus).Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
            return (core, pre);
        }
        var (ca, pa) = ParseVersion(a);
        var (cb, pb) = ParseVersion(b);
        // Missing core components count as 0, so "1.2" and "1.2.0" tie here and fall through to
        // the pre-release comparison.
        for (int i = 0; i < Math.Max(ca.Length, cb.Length); i++)
        {
            int d = (i < ca.Length ? ca[i] : 0) - (i < cb.Length ? cb[i] : 0);
            if (d != 0) return Math.Sign(d);
        }
        if (pa == pb) return 0;
        // For example "1.0.0" against "1.0.0-rc.1" returns 1 here.
        if (pa == "") return 1;                    // no pre-release > any pre-release
        if (pb == "") return -1;
        // Pre-release tags are compared field by field: numeric fields as numbers and below text
        // fields, text fields ordinally, and a tag that runs out first sorts first. For example,
        // "beta.2" sorts before "beta.10", and "beta" before "beta.1".
        var (fa, fb) = (pa.Split('.'), pb.Split('.'));
        for (int i = 0; i < Math.Min(fa.Length, fb.Length); i++)
        {
            bool na = long.TryParse(fa[i], out var x), nb = long.TryParse(fb[i], out var y);
            int d = na && nb ? x.CompareTo(y) : na ? -1 : nb ? 1 : string.CompareOrdinal(fa[i], fb[i]);
            if (d != 0) return Math.Sign(d);
        }
        // A tag that runs out first sorts first: "alpha" versus "alpha.1" gives the sign of 1
        // minus 2, which is -1.
        return Math.Sign(fa.Length - fb.Length);
    }

    public static string Utf8(byte[] b) => System.Text.Encoding.UTF8.GetString(b);
}
