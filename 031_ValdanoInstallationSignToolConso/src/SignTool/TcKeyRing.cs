using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Valdano.Installation.SignTool
{
	/// <summary>
	/// The trusted certificates: certification authorities and signature certificates (public
	/// keys only), kept in an XML file (default: keyring.xml in the current directory) as
	/// base64 DER:
	/// &lt;KeyRing&gt;&lt;CertificationAuthority&gt;...&lt;/CertificationAuthority&gt;&lt;Signature&gt;...&lt;/Signature&gt;&lt;/KeyRing&gt;
	/// </summary>
	public class TcKeyRing
	{
		public const string DefaultFileName = "keyring.xml";

		private readonly TcX509Validator validator;
		private readonly List<X509Certificate2> authorities = new List<X509Certificate2>();
		private readonly List<X509Certificate2> signatures = new List<X509Certificate2>();

		public TcKeyRing()
			: this(new TcX509Validator(), null)
		{
		}

		/// <summary>An empty path means the default key ring.</summary>
		public TcKeyRing(TcX509Validator validator, string path)
		{
			this.validator = validator;
			FilePath = Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? DefaultFileName : path);
			if (File.Exists(FilePath))
				Load();
		}

		public string FilePath { get; }

		public int Count => signatures.Count;

		public int CaCount => authorities.Count;

		public IEnumerable<X509Certificate2> CertificationAuthorities => authorities;

		public IEnumerable<X509Certificate2> Signatures => signatures;

		private void Load()
		{
			var root = XDocument.Load(FilePath).Root;
			authorities.AddRange(root.Elements("CertificationAuthority").Select(e => new X509Certificate2(Convert.FromBase64String(e.Value))));
			signatures.AddRange(root.Elements("Signature").Select(e => new X509Certificate2(Convert.FromBase64String(e.Value))));
		}

		private void Save()
		{
			new XDocument(new XElement("KeyRing",
				authorities.Select(c => new XElement("CertificationAuthority", Convert.ToBase64String(c.RawData))),
				signatures.Select(c => new XElement("Signature", Convert.ToBase64String(c.RawData))))).Save(FilePath);
		}

		/// <summary>True when the certificate is a trusted signature certificate of this key ring.</summary>
		public bool IsTrusted(X509Certificate2 certificate)
		{
			return signatures.Any(c => c.Thumbprint == certificate.Thumbprint) && validator.Validate(certificate, authorities);
		}

		/// <summary>Subject, issuer and whether the chain is valid now, for every signature certificate.</summary>
		public List<Tuple<string, string, bool>> GetAllKeys()
		{
			return signatures.Select(c => Tuple.Create(c.Subject, c.Issuer, validator.Validate(c, authorities))).ToList();
		}

		/// <summary>
		/// Adds the public part of a certificate whose chain is valid (a certification authority to
		/// the authorities, any other to the signatures) and saves the key ring. A certificate
		/// already there, or one that fails validation, is refused.
		/// </summary>
		public bool AddCertificate(X509Certificate2 certificate)
		{
			if (authorities.Concat(signatures).Any(c => c.Thumbprint == certificate.Thumbprint))
				return false;
			if (!validator.Validate(certificate, authorities))
				return false;

			var publicPart = new X509Certificate2(certificate.RawData);
			if (TcX509Validator.IsCertificationAuthority(certificate))
				authorities.Add(publicPart);
			else
				signatures.Add(publicPart);
			Save();
			return true;
		}

		/// <summary>Removes the certificate with the thumbprint and saves; false when there is none.</summary>
		public bool RemoveKey(string thumbprint)
		{
			var key = (thumbprint ?? string.Empty).Replace(" ", string.Empty);
			var removed = authorities.RemoveAll(c => string.Equals(c.Thumbprint, key, StringComparison.OrdinalIgnoreCase))
				+ signatures.RemoveAll(c => string.Equals(c.Thumbprint, key, StringComparison.OrdinalIgnoreCase));
			if (removed == 0)
				return false;
			Save();
			return true;
		}
	}
}
