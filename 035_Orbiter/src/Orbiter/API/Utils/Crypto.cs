/*
 * Encodes strings by XOR-ing their UTF-8 bytes with the UTF-8 bytes of a repeating key and wraps
 * the result in Base64. DecryptData undoes this exactly, because XOR-ing twice with the same key
 * byte restores the original byte. The output length in bytes equals the input's UTF-8 length
 * before Base64, and both sides must be given the same key string.
 */
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Text;

namespace Orbiter.API.Utils;

internal class Crypto
{
    public static string EncryptData(string key, string plainData)
    {
        var encKey = Encoding.UTF8.GetBytes(key);

        // Convert the plaintext string to bytes
        var plainBytes = Encoding.UTF8.GetBytes(plainData);
        var dataBytes = new byte[plainBytes.Length];

        // Perform XOR encryption
        for (var i = 0; i < plainBytes.Length; i++)
        {
            // The key repeats: with a 3-byte key, plaintext byte 4 is XOR-ed with key byte 4 % 3 =
            // 1.
            dataBytes[i] = (byte)(plainBytes[i] ^ encKey[i % encKey.Length]);
        }

        // Convert the encrypted bytes to base64 string
        return Convert.ToBase64String(dataBytes);
    }

    public static string DecryptData(string key, string encData)
    {
        try
        {
            // Convert the encryption key to bytes
            var encKey = Encoding.UTF8.GetBytes(key);

            // Convert the base64 encoded ciphertext to bytes
            var dataBytes = Convert.FromBase64String(encData);
            var plainTextBytes = new byte[dataBytes.Length];

            // Perform XOR decryption
            for (var i = 0; i < dataBytes.Length; i++)
            {
                // Uses the same key indexing as EncryptData; with a different key the bytes decode
                // to unrelated text.
                plainTextBytes[i] = (byte)(dataBytes[i] ^ encKey[i % encKey.Length]);
            }

            // Convert the decrypted bytes to plaintext string
            return Encoding.UTF8.GetString(plainTextBytes);
        }
        catch
        {
            throw;
        }
    }
}
