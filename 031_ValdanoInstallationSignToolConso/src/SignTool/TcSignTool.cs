using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;

namespace Valdano.Installation.SignTool
{
	public interface TiSignTool
	{
		void SignZipfile(X509Certificate2 certificate, string zipPath, string zipPassword);

		bool VerifyZipfile(string zipPath, string zipPassword);
	}

	/// <summary>
	/// Signs a package zip: a manifest (every file entry's name and SHA-256, ordered by name) is
	/// signed with the certificate's RSA key (SHA-256, PKCS#1) and stored with the certificate in
	/// the entry signature.xml of the zip. Verifying recomputes the manifest, checks the
	/// signature and demands that the certificate is a trusted key of the key ring.
	/// </summary>
	public class TcSignTool : TiSignTool
	{
		public const string SignatureEntryName = "signature.xml";

		private readonly TcKeyRing keyRing;

		public TcSignTool()
			: this(new TcKeyRing())
		{
		}

		public TcSignTool(TcKeyRing keyRing)
		{
			this.keyRing = keyRing;
		}

		public static bool CheckIfFileIsZip(string path)
		{
			return ZipFile.IsZipFile(path, false);
		}

		private static byte[] Read(ZipEntry entry, string password)
		{
			using (var stream = new MemoryStream())
			{
				if (string.IsNullOrEmpty(password))
					entry.Extract(stream);
				else
					entry.ExtractWithPassword(stream, password);
				return stream.ToArray();
			}
		}

		private static byte[] GetManifest(ZipFile zip, string password)
		{
			var sb = new StringBuilder();
			using (var sha = SHA256.Create())
			{
				foreach (var entry in zip.Entries.Where(e => !e.IsDirectory && e.FileName != SignatureEntryName).OrderBy(e => e.FileName, StringComparer.Ordinal))
				{
					var hash = sha.ComputeHash(Read(entry, password));
					sb.Append(entry.FileName).Append('\n').Append(BitConverter.ToString(hash).Replace("-", string.Empty)).Append('\n');
				}
			}
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		public void SignZipfile(X509Certificate2 certificate, string zipPath, string zipPassword)
		{
			var key = certificate.GetRSAPrivateKey();
			if (key == null)
				throw new CryptographicException("The certificate has no RSA private key.");

			using (var zip = ZipFile.Read(zipPath))
			{
				var signature = key.SignData(GetManifest(zip, zipPassword), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				var document = new XDocument(new XElement("Signature",
					new XElement("Certificate", Convert.ToBase64String(certificate.RawData)),
					new XElement("Value", Convert.ToBase64String(signature))));

				if (!string.IsNullOrEmpty(zipPassword))
				{
					zip.Password = zipPassword;
					zip.Encryption = EncryptionAlgorithm.PkzipWeak;
				}
				zip.UpdateEntry(SignatureEntryName, Encoding.UTF8.GetBytes(document.ToString()));
				zip.Save();
			}
			System.Console.WriteLine("Signed '{0}' with [{1}].", zipPath, certificate.Subject);
		}

		public bool VerifyZipfile(string zipPath, string zipPassword)
		{
			try
			{
				using (var zip = ZipFile.Read(zipPath))
				{
					var entry = zip[SignatureEntryName];
					if (entry == null)
					{
						System.Console.WriteLine("The package is not signed.");
						return false;
					}

					var document = XDocument.Parse(Encoding.UTF8.GetString(Read(entry, zipPassword)));
					var certificate = new X509Certificate2(Convert.FromBase64String(document.Root.Element("Certificate").Value));
					if (!keyRing.IsTrusted(certificate))
					{
						System.Console.WriteLine("The signer [{0}] is not a valid key of the keyring.", certificate.Subject);
						return false;
					}

					var signature = Convert.FromBase64String(document.Root.Element("Value").Value);
					if (!certificate.GetRSAPublicKey().VerifyData(GetManifest(zip, zipPassword), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
					{
						System.Console.WriteLine("The signature does not match the content of the package.");
						return false;
					}

					System.Console.WriteLine("The package is signed by [{0}].", certificate.Subject);
					return true;
				}
			}
			catch (Exception e) when (e is ZipException || e is CryptographicException || e is FormatException || e is System.Xml.XmlException)
			{
				System.Console.WriteLine("The signature could not be checked: {0}", e.Message);
				return false;
			}
		}
	}
}
