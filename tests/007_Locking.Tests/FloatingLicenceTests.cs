using System;
using System.IO;
using Locking.API;
using Xunit;

namespace Locking.Tests
{
	/// <summary>
	/// The floating-licence service on port 5776, run with a licence file that does not verify.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public ServerFixture()
		{
			TestEnv.Init();
			var sig = new byte[256];
			new Random(5).NextBytes(sig);
			TestEnv.StartServer(new LockFile(TestEnv.LicenceFile(1, sig, TestEnv.Gzip("2\n1000\nAB12-CD34\n4\n"))));
		}

		public void Dispose() => LockServer.Stop();
	}

	public class FloatingLicenceTests : IClassFixture<ServerFixture>
	{
		static readonly Product Fennoza = new Product(1000, "Fennoza");

		[Fact]
		public void ServerWithoutLicenceRunsButGivesNoSeat()
		{
			Assert.Equal(ELockError.InvalidOrDamagedData, LockServer.Lock.Status);

			var s = new LockServer.Session { SessionID = "127.0.0.1:Viewer[1]", ClientIP = "127.0.0.1", OS = "test", ClientApp = "Viewer", User = "jo" };
			Assert.Equal(ELockError.OK, LockServer.Register(s, out var exists));
			Assert.False(exists);
			Assert.Equal(ELockError.False, s.Take(Fennoza.ProductID, 1));
			Assert.False(s.Query());
			Assert.Equal(ELockError.OK, s.Release());
			Assert.Equal(ELockError.SessionError, s.Take(Fennoza.ProductID, 1));
		}

		[Fact]
		public void FloatingClientIsRefusedByServerWithoutLicence()
		{
			Lock.InitSession(new LockUrl("127.0.0.1"));
			var L = new Lock(Fennoza);
			try
			{
				// The server's licence is no floating licence.
				Assert.Equal(ELockError.IncorrectLicenseType, L.Status);
				Assert.False(L.Take(1));
				Assert.False(Lock.IsAegisLicensed());
				// The session token is shared with child programs.
				Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AegisSessionID")));
			}
			finally { L.EndSession(); }
		}
	}
}
