// Stands in for signdld.exe, the outside DLD signer (not available here) that zalsazo-dld runs as
// signdld "<unsigned.dld>" "<signed.dld>". It writes the document to the output with a SHA-256 digest of
// its content in a "signature" processing instruction; it cannot make the vendor's signature.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace signdld
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("Usage: signdld input.dld output.dld");
				return 2;
			}
			try
			{
				var doc = XDocument.Load(args[0]);
				string digest;
				using (var sha = SHA256.Create())
					digest = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(doc.ToString(SaveOptions.DisableFormatting))));
				doc.Add(new XProcessingInstruction("signature", "sha256=\"" + digest + "\""));
				doc.Save(args[1]);
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("signdld: " + ex.Message);
				return 1;
			}
		}
	}
}
