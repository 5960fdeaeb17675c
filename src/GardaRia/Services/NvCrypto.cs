/*
 * Decrypts an AES-CBC buffer whose first 16 bytes are the IV and whose remainder is ciphertext,
 * then parses the UTF-8 plaintext as JSON and returns its root element.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GardaRia.Services;

/// <summary>
/// Decrypts .nv files: AES-256-CBC, IV = first 16 bytes,
/// key = UTF-8 bytes of key string (must equal 32 bytes), PKCS7 padding.
/// </summary>
public static class NvCrypto
{
    public const string DefaultManifestKey = "MANIFEST_KEY_PLACEHOLDER_32BYTES";

    public static JsonElement DecryptNv(byte[] buffer, string key = DefaultManifestKey)
    {
        // 32 bytes is the minimum for a 16-byte IV plus one 16-byte cipher block.
        if (buffer is null || buffer.Length < 32)
            throw new InvalidOperationException("Invalid encrypted manifest (too short)");

        var keyBytes = Encoding.UTF8.GetBytes(key);
        // This checks the UTF-8 byte count, not the character count, so multi-byte characters
        // count extra; 32 bytes selects AES-256.
        if (keyBytes.Length != 32)
            throw new InvalidOperationException("Manifest key must be 32 bytes");

        var iv = buffer.AsSpan(0, 16).ToArray();
        var cipher = buffer.AsSpan(16).ToArray();

        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = keyBytes;
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor();
        // Throws CryptographicException when the padding is invalid, such as with a wrong key, or
        // when the ciphertext length is not a multiple of 16.
        var plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        var json = Encoding.UTF8.GetString(plain);

        using var doc = JsonDocument.Parse(json);
        // Cloning keeps the element valid after the using statement disposes the document.
        return doc.RootElement.Clone();
    }
}
