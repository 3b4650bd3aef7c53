using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Flux {
	/// <summary>RSA key import that .NET Framework's RSA lacks.</summary>
	internal static class RSAExtensions {
		/// <summary>Imports an RSA private key from PKCS#8 PrivateKeyInfo bytes.</summary>
		public static void ImportPkcs8PrivateKey(this RSA rsa, byte[] source, out int bytesRead) {
			var key = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(source);
			rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
			bytesRead = source.Length;
		}
	}
}
