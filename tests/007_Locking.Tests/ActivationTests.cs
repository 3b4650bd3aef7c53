using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Locking.API;
using Xunit;

namespace Locking.Tests
{
	public class ActivationTests
	{
		static readonly Product Flux = new Product(500, "Flux");
		const string Serial = "AB12-CD34-EF56-7890";

		public ActivationTests() => TestEnv.Init();

		// The activation request in the library's line layout (version lines, product, user, e-mail, serial).
		static byte[] Request() => Encoding.UTF8.GetBytes($"2\n1\n500\nJo\njo@example.com\n{Serial}\n");

		[Fact]
		public void CloudServiceRefusesActivation()
		{
			var lic = TestEnv.TempFile("Flux.lock");
			Lock.InitSession(new LockFile(lic));
			var host = MetaLockBank.LockBankService.Start();
			try
			{
				Assert.True(Lock.Ping());
				var ex = Assert.Throws<LockException>(() => LUtil.Activate(Request(), new LockFile(lic)));
				Assert.Equal(ELockError.InvalidSerial, ex.Error);
				Assert.False(File.Exists(lic));
			}
			finally { host.Close(); }
		}

		[Fact]
		public void ActivationWithoutServiceIsCommunicationError()
		{
			var lic = TestEnv.TempFile("Flux.lock");
			Lock.InitSession(new LockFile(lic));

			var ex = Assert.Throws<LockException>(() => LUtil.Activate(Request(), new LockFile(lic)));

			Assert.Equal(ELockError.CommunicationError, ex.Error);
			Assert.Equal("Error 104", ex.Message);
			Assert.False(Lock.Ping());
			Assert.False(File.Exists(lic));
		}

		[Fact]
		public void RegisterWithoutWmiStopsAtMachineFingerprintAndSavesNoRequest()
		{
			var lic = TestEnv.TempFile("Flux.lock");
			var file = new LockFile(lic);
			Lock.InitSession(file);

			var ex = Assert.Throws<LockException>(() => Lock.Register(Flux, Serial, "Jo", "jo@example.com", file));

			Assert.False(File.Exists(lic));
			var req = Path.ChangeExtension(lic, "request");
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				// The machine fingerprint (WMI, registry) cannot be read here, so no request is made.
				Assert.Equal(ELockError.Unknown, ex.Error);
				Assert.False(File.Exists(req));
				return;
			}
			Assert.Equal(ELockError.CommunicationError, ex.Error);
			var data = File.ReadAllBytes(req);
			Assert.Equal(1, data[0]);
			using (var z = new GZipStream(new MemoryStream(data, 1, data.Length - 1), CompressionMode.Decompress))
			using (var r = new StreamReader(z))
				Assert.Contains(Serial, r.ReadToEnd());
		}
	}
}
