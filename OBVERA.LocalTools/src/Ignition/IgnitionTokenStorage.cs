/*
 * Keeps one API token in an encrypted file in the OBVERA work folder. SetToken trims, encodes and
 * encrypts the token, writes it to a temp file and moves that over the real file; a blank token
 * deletes the file instead. GetToken reverses these steps. On Windows, encryption uses DPAPI in
 * the current-user scope; elsewhere it uses AES-GCM with a key derived from the machine and user
 * names. Both public paths swallow every exception, so a failed read returns null and a failed
 * write is silent.
 */
using System.Security.Cryptography;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Stores the user's Ignition API token encrypted at rest.
/// - Windows: DPAPI (CurrentUser) - tied to the Windows login.
/// - macOS / Linux: AES-256-GCM with a machine-derived key - tied to this Mac or Linux box.
/// Token lives at {OBVERA work folder}/ignition_token.dat.
/// </summary>
public class IgnitionTokenStorage
{
    private static readonly string TokenPath = Path.Combine(OBVERA.Core.Constants.WorkFolder, "ignition_token.dat");

    /// <summary>
    /// Returns null for a missing file, a decryption failure or any other error, so callers cannot
    /// tell "never set" from "unreadable".
    /// </summary>
    public string? GetToken()
    {
        try
        {
            if (File.Exists(TokenPath))
            {
                var encrypted = File.ReadAllBytes(TokenPath);
                var plain = DecryptBytes(encrypted);
                return System.Text.Encoding.UTF8.GetString(plain).Trim();
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Null, empty or whitespace input clears the stored token, and ClearToken relies on this.
    /// </summary>
    public void SetToken(string? token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                if (File.Exists(TokenPath))
                    File.Delete(TokenPath);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            var encrypted = EncryptBytes(System.Text.Encoding.UTF8.GetBytes(token.Trim()));
            WriteTokenFile(encrypted);
        }
        catch (Exception)
        {
        }
    }

    public void ClearToken() => SetToken(null);

    /// <summary>
    /// Writing to a temp file and then moving it replaces the token file in one step. On Unix the
    /// mode is narrowed to owner read/write before the move, so the final path never holds a more
    /// open file.
    /// </summary>
    private static void WriteTokenFile(byte[] encrypted)
    {
        var tempPath = TokenPath + ".tmp";
        File.WriteAllBytes(tempPath, encrypted);

        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

        File.Move(tempPath, TokenPath, overwrite: true);
    }

    private static byte[] EncryptBytes(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : AesGcmEncrypt(data);

    private static byte[] DecryptBytes(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : AesGcmDecrypt(data);

    /// <summary>
    /// Output layout is nonce (12) | tag (16) | ciphertext. For example, a 20-byte token becomes 12
    /// + 16 + 20 = 48 bytes on disk.
    /// </summary>
    private static byte[] AesGcmEncrypt(byte[] data)
    {
        var key = DeriveKey();
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize]; // 12 bytes
        RandomNumberGenerator.Fill(nonce);

        var cipher = new byte[data.Length];
        var tag = new byte[16];

        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, data, cipher, tag);

        var result = new byte[nonce.Length + tag.Length + cipher.Length];
        nonce.CopyTo(result, 0);
        tag.CopyTo(result, nonce.Length);
        cipher.CopyTo(result, nonce.Length + tag.Length);
        return result;
    }

    private static byte[] AesGcmDecrypt(byte[] data)
    {
        const int nonceSize = 12;
        const int tagSize = 16;
        // Anything shorter than 28 bytes cannot hold the nonce and tag; the throw surfaces to
        // GetToken as null.
        if (data.Length < nonceSize + tagSize)
            throw new CryptographicException("Token data is too short to be valid.");

        var key = DeriveKey();
        var nonce = data[..nonceSize];
        var tag = data[nonceSize..(nonceSize + tagSize)];
        var cipher = data[(nonceSize + tagSize)..];
        var plain = new byte[cipher.Length];

        using var aes = new AesGcm(key, tagSize);
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, which selects AES-256. A change to the machine name or user name
    /// changes the key, so an existing file then fails tag checking and GetToken returns null.
    /// </summary>
    private static byte[] DeriveKey()
    {
        var salt = $"{Environment.MachineName}|{Environment.UserName}|OBVERA.Ignition";
        return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt));
    }
}
