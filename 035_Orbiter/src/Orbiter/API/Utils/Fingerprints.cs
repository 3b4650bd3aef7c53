/*
 * Derives a machine identifier from the machine name: its UTF-8 bytes are hashed with SHA-512 and
 * Base64-encoded.
 */
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Text;

namespace Orbiter.API.Utils;

internal class Fingerprints
{

    public static string GetMachineName()
    {
        var name = Environment.MachineName;
        using (var hash = SHA512.Create())
        {
            // The 64-byte hash becomes an 88-character string, and the same machine name always
            // gives the same result.
            return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }
    }
}
