using System.Security.Cryptography;
using System.Text;

namespace GarsaNex.Util.Extensions;

/// <summary>
/// AES-256-CBC with PKCS7 padding. The key is the SHA-256 of the key string's UTF-8 bytes.
/// </summary>
internal sealed class AesHelper
{
    private readonly byte[] Key;

    internal AesHelper(string key)
    {
        Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
    }

    /// <summary>
    /// The cipher text is Base64 of the 16-byte IV followed by the encrypted UTF-8 bytes.
    /// </summary>
    internal string Decrypt(string cipherText)
    {
        var bytes = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16), PaddingMode.PKCS7));
    }
}
