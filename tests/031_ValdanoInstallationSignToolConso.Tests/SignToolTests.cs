using System;
using System.IO;
using System.Text;
using Ionic.Zip;
using Valdano.Installation.SignTool.Console;
using Xunit;

// Main changes the current directory and the console, so these tests run one after another.
public class SignToolTests : IDisposable
{
	private readonly string dir = Path.Combine(Path.GetTempPath(), "signtool-" + Guid.NewGuid().ToString("N"));
	private readonly string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
	private readonly string ring;
	private readonly string zip;

	public SignToolTests()
	{
		Directory.CreateDirectory(dir);
		ring = Path.Combine(dir, "ring.xml");
		zip = Path.Combine(dir, "patch.zip");
		MakeZip(null);
	}

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	private void MakeZip(string password)
	{
		using (var z = new ZipFile())
		{
			z.Password = password;
			z.AddEntry("bin/app.dll", "binary content");
			z.AddEntry("component.tcix", "<Component/>");
			z.Save(zip);
		}
	}

	private int Run(params string[] args)
	{
		var output = new StringWriter();
		var previous = Console.Out;
		Console.SetOut(output);
		try
		{
			var rc = Program.Main(args);
			Output = output.ToString();
			return rc;
		}
		finally
		{
			Console.SetOut(previous);
		}
	}

	private string Output;

	private void TrustSigner()
	{
		Assert.Equal(0, Run("keyring-add", "-c", Path.Combine(data, "ca.cer"), "-k", ring));
		Assert.Equal(0, Run("keyring-add", "-c", Path.Combine(data, "signer.cer"), "-k", ring));
	}

	[Fact]
	public void SignedPackageVerifies()
	{
		TrustSigner();
		Assert.Equal(0, Run("sign", "-z", zip, "-p", Path.Combine(data, "signer.pfx"), "-k", ring));
		Assert.Equal(0, Run("verify", "-z", zip, "-k", ring));
	}

	[Fact]
	public void ChangedFileFailsVerification()
	{
		TrustSigner();
		Run("sign", "-z", zip, "-p", Path.Combine(data, "signer.pfx"), "-k", ring);
		using (var z = ZipFile.Read(zip))
		{
			z.UpdateEntry("bin/app.dll", "patched content");
			z.Save();
		}
		Assert.Equal(1, Run("verify", "-z", zip, "-k", ring));
		Assert.Contains("does not match", Output);
	}

	[Fact]
	public void PasswordProtectedPackageIsSignedAndVerified()
	{
		MakeZip("secret");
		TrustSigner();
		Assert.Equal(0, Run("sign", "-z", zip, "-p", Path.Combine(data, "signer.pfx"), "-Z", "secret", "-k", ring));
		Assert.Equal(0, Run("verify", "-z", zip, "-Z", "secret", "-k", ring));
	}

	[Fact]
	public void SignerOutsideTheKeyringFails()
	{
		TrustSigner();
		Run("sign", "-z", zip, "-p", Path.Combine(data, "stranger.pfx"), "-k", ring);
		Assert.Equal(1, Run("verify", "-z", zip, "-k", ring));
	}

	[Fact]
	public void UnsignedPackageFails()
	{
		TrustSigner();
		Assert.Equal(1, Run("verify", "-z", zip, "-k", ring));
	}

	[Fact]
	public void KeyringRefusesCertificateWithoutTrustedChain()
	{
		Assert.Equal(1, Run("keyring-add", "-c", Path.Combine(data, "signer.cer"), "-k", ring));
	}

	[Fact]
	public void InfoListsTheKeys()
	{
		TrustSigner();
		Assert.Equal(0, Run("info", "-k", ring));
		Assert.Contains("Number of Keys: 1", Output);
		Assert.Contains("Subject: [CN=Package Signer], Issuer=[CN=Package Signing Test CA],  Valid=[True]", Output);
	}

	[Fact]
	public void RemovedKeyNoLongerVerifies()
	{
		TrustSigner();
		Run("sign", "-z", zip, "-p", Path.Combine(data, "signer.pfx"), "-k", ring);
		Run("info", "-d", "-k", ring);
		var thumbprint = Output.Substring(Output.LastIndexOf("Thumbprint: ", StringComparison.Ordinal) + 12, 40);
		Assert.Equal(0, Run("keyring-remove", "-t", thumbprint, "-k", ring));
		Assert.Equal(1, Run("verify", "-z", zip, "-k", ring));
	}
}
