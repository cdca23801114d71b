/*
 * Stores each password as Base64 of nonce, tag and ciphertext. Unprotect returns the caller's
 * legacy plain password whenever the stored value is absent or cannot be decrypted.
 */
using System.Security.Cryptography;
using System.Text;
using SslVpnClient.Abstractions;
using SslVpnClient.Services;

namespace SslVpnClient.Mac.Services;

/// <summary>AES-GCM with a random key kept in the config directory (password.key).</summary>
public sealed class AesPasswordProtector : IPasswordProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// The key is read on every call. A missing file, or one that is not exactly 32 bytes, is
    /// replaced by a fresh random key; older ciphertexts then fail to decrypt and fall back to the
    /// legacy value.
    /// </summary>
    private static byte[] Key()
    {
        var path = Path.Combine(AppPaths.GetConfigDirectory(), "password.key");
        if (File.Exists(path) && File.ReadAllBytes(path) is { Length: 32 } key)
            return key;
        key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }

    public string? Protect(string password)
    {
        var plain = Encoding.UTF8.GetBytes(password);
        // Bytes 0-11 hold the nonce, 12-27 the tag, and the rest the ciphertext, which is as long
        // as the plaintext. For example, the password "abc" gives 31 bytes, or 44 Base64
        // characters.
        var blob = new byte[NonceSize + TagSize + plain.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(blob);
    }

    public string? Unprotect(string? protectedPassword, string? legacyPlainPassword = null)
    {
        if (string.IsNullOrEmpty(protectedPassword))
            return legacyPlainPassword;
        try
        {
            var blob = Convert.FromBase64String(protectedPassword);
            // A blob shorter than 28 bytes makes this length negative, and the allocation then
            // throws OverflowException, which is why that type is caught below.
            var plain = new byte[blob.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or OverflowException)
        {
            return legacyPlainPassword;
        }
    }
}
