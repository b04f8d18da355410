using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralevex.Launcher.Core.Storage;

public sealed class StoredSession
{
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// Kept so the launcher can show how long access lasts between launches,
    /// without having to be online to find out. Only ever displayed, never
    /// trusted alone to grant anything.
    /// </summary>
    [JsonPropertyName("beta_ends_at")]
    public long? BetaEndsAt { get; set; }

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dralevex Launcher session v1");

    public static StoredSession? Load()
    {
        try
        {
            if (!File.Exists(LauncherPaths.Session)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(LauncherPaths.Session), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredSession>(plain);
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException)
        {
            // Unreadable is the same as absent: start signed out rather than
            // refusing to run. Deleted, because a file that could not be
            // decrypted may have been copied from another account or machine;
            // kept after an I/O error, which may pass (another instance writing it).
            if (e is not IOException) Delete();
            return null;
        }
    }

    public void Save()
        => AtomicFile.WriteAllBytes(LauncherPaths.Session,
               ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(this), Entropy, DataProtectionScope.CurrentUser));

    public static void Delete()
    {
        try { File.Delete(LauncherPaths.Session); } catch (IOException) { }
    }
}
