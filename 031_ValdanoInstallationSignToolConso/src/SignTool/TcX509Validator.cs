using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Valdano.Installation.SignTool
{
	/// <summary>
	/// Checks a certificate against the certification authorities of the key ring: it must be
	/// valid now and its chain must end at one of those authorities. A self-signed certification
	/// authority is its own chain end.
	/// </summary>
	public class TcX509Validator
	{
		public bool Validate(X509Certificate2 certificate, IEnumerable<X509Certificate2> authorities)
		{
			var trusted = authorities.ToList();
			using (var chain = new X509Chain())
			{
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
				chain.ChainPolicy.ExtraStore.AddRange(trusted.ToArray());
				if (!chain.Build(certificate))
					return false;

				var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
				if (trusted.Any(ca => ca.Thumbprint == root.Thumbprint))
					return true;

				return IsCertificationAuthority(certificate) && root.Thumbprint == certificate.Thumbprint;
			}
		}

		public static bool IsCertificationAuthority(X509Certificate2 certificate)
		{
			return certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority);
		}
	}
}
