// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData) with CurrentUser scope,
// compiled into the Core only on non-Windows builds: AES-GCM under a random per-user key kept in
// the stand-in folder. Unprotect of anything it did not protect throws CryptographicException.
using Microsoft.Win32;

namespace System.Security.Cryptography;

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("数据不是受保护的数据。");
        }

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey()
    {
        var keyFile = Path.Combine(RegistryKey.StandInDirectory, "dpapi-user.key");
        if (!File.Exists(keyFile))
        {
            Directory.CreateDirectory(RegistryKey.StandInDirectory);
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
        }

        return File.ReadAllBytes(keyFile);
    }
}
