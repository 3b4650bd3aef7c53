using System;
using System.IO;
using Locking.API;
using Xunit;

namespace Locking.Tests
{
	public class LicenceFileTests
	{
		static readonly Product Flux = new Product(500, "Flux");

		// version, product, serial, flags, expiry, pool, product version, modified; 1 product, 1 feature, 1 machine
		const string Payload = "2\n500\nAB12-CD34-EF56-7890\n0\n20991231\n1\n0\n0\n1\n500\nFlux\n500\n1\n1\nF_Engine\n500\n0\n1\n255\n0\n1\nV2:MBR=[x] CPU=[y] ID=[z] HD=[w]\nJo\njo@example.com\n";

		public LicenceFileTests() => TestEnv.Init();

		public static TheoryData<byte, bool, ELockError> BadFiles => new TheoryData<byte, bool, ELockError>
		{
			{ 2, true, ELockError.UnsupportedDBVersion },		// wrong version byte
			{ 1, true, ELockError.InvalidOrDamagedData },		// signature that does not verify
			{ 1, false, ELockError.InvalidOrDamagedData },	// payload that is not gzip data
		};

		[Theory]
		[MemberData(nameof(BadFiles))]
		public void DamagedLicenceFileIsRefused(byte version, bool gzip, ELockError expected)
		{
			var sig = new byte[256];
			new Random(7).NextBytes(sig);
			var payload = gzip ? TestEnv.Gzip(Payload) : System.Text.Encoding.UTF8.GetBytes(Payload);
			var file = new LockFile(TestEnv.LicenceFile(version, sig, payload));
			Lock.InitSession(file);

			var L = new Lock(Flux);

			Assert.Equal(expected, L.Status);
			Assert.False(L.Take(0));
			Assert.False(Lock.IsAegisLicensed());
		}

		[Fact]
		public void MissingLicenceFileAsksForRegistration()
		{
			Lock.InitSession(new LockFile(TestEnv.TempFile("Flux.lock")));

			var L = new Lock(Flux);

			// Applications start registration on NOLICENSE.
			Assert.Equal(ELockError.NOLICENSE, L.Status);
			Assert.Equal(ELockError.MissingLicenseFile, L.Status);
			Assert.False(Lock.IsAegisLicensed());
		}
	}
}
