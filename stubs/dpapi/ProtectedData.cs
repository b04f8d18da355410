// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), built into the core only
// on systems other than Windows. Not Windows' own protection: a per-user secret key kept in the
// user's profile, and AES-GCM with the entropy bound in as associated data. A wrong key, wrong
// entropy or damaged blob throws CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dralevex-dpapi.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key()
    {
        if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var fs = new FileStream(KeyFile, new FileStreamOptions
               { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            fs.Write(key);
        return key;
    }
}
