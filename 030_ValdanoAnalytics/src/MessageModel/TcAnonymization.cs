/*
 * Turns text into an SHA-512 digest of its Encoding.Default bytes, returned as 88 Base64
 * characters, so equal inputs give equal strings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Valdano.Analytics.MessageModel
{
    public static class TcAnonymization
    {
        public static string GetHashedString(string input)
        {
            var hashAlgorithm = SHA512.Create();

            var dataBytes = Encoding.Default.GetBytes(input);
            var hashedDataBytes = hashAlgorithm.ComputeHash(dataBytes);

            return Convert.ToBase64String(hashedDataBytes);
        }
    }
}
