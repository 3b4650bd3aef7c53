extern alias server;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using LockFile = server::Locking.API.LockFile;
using LockServer = server::Locking.API.LockServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Locking.API.Tests
{
	/// <summary>
	/// The floating-licence service (port 5776) of the licensing library, run with a licence file whose signature does
	/// not verify.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public ServerFixture()
		{
			// Loopback only: the cloud service is looked for here, and the kept network time is now.
			Environment.SetEnvironmentVariable("AegisLicensingHost", "127.0.0.1");
			server::Locking.Stg.Set("LastClockValue", DateTime.Now);

			var dir = Path.Combine(Path.GetTempPath(), "locking-admin-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, "server.lock");
			using (var f = File.Create(path))
			{
				var sig = new byte[256];
				new Random(3).NextBytes(sig);
				f.WriteByte(1);
				f.Write(sig, 0, sig.Length);
				using (var z = new GZipStream(f, CompressionMode.Compress))
					z.Write(new byte[] { (byte)'2', (byte)'\n' }, 0, 2);
			}
			// Port 5776 is fixed, so a server of another test run may hold it for a while.
			for (var until = DateTime.Now.AddSeconds(60); !LockServer.Start(new LockFile(path)) && DateTime.Now < until; )
				Thread.Sleep(500);
		}

		public void Dispose() => LockServer.Stop();
	}

	public class AdminClientTests : IClassFixture<ServerFixture>
	{
		[Fact]
		public async Task MonitorShowsSessionsAndLog()
		{
			Assert.True(await Lock.Ping());

			var sessions = (await Lock.GetSessions()).ToList();
			var logs = (await Lock.GetLogs()).ToList();

			var mine = Assert.Single(sessions);
			Assert.Contains(Environment.UserName, mine.User);
			Assert.True((DateTime.Now - mine.StartTime).TotalMinutes < 5);
			Assert.Contains(logs, l => l.EndsWith("Service started..."));
		}

		[Fact]
		public async Task LicenceOfServerWithoutValidLicenceShowsItsStatus()
		{
			var lic = await Lock.GetLicense();

			Assert.Equal("InvalidOrDamagedData", lic.Status);
			Assert.Equal(DateTime.MinValue, lic.Expiry);
			Assert.False(lic.Floating);
			Assert.Empty(lic.Features);
		}

		[Fact]
		public async Task AdminClosesSessionsButCannotRenew()
		{
			Assert.NotEmpty(await Lock.GetSessions());
			var id = (await Lock.GetSessions()).First().ID;
			Assert.True(await Lock.ResetSession(id));
			Assert.False(await Lock.ResetSession("no-such-session"));
			Assert.True(await Lock.ResetSession("?"));

			// Renewing goes to the cloud licence service, which the server's licence cannot reach.
			Assert.False(await Lock.RenewLicense());
		}
	}
}
