using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Locking.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Locking.Tests
{
	static class TestEnv
	{
		static TestEnv()
		{
			// The cloud licence service is looked for on this machine only.
			Environment.SetEnvironmentVariable("AegisLicensingHost", "127.0.0.1");
			// The last network time the library keeps is now, so it asks no time server.
			Stg.Set("LastClockValue", DateTime.Now);
		}

		public static void Init() { }

		public static string TempFile(string name)
		{
			var dir = Path.Combine(Path.GetTempPath(), "locking-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, name);
		}

		/// <summary> A licence file in the library's layout: version byte, 256-byte signature, gzip payload. </summary>
		public static string LicenceFile(byte version, byte[] signature, byte[] payload)
		{
			var path = TempFile("app.lock");
			using (var f = File.Create(path))
			{
				f.WriteByte(version);
				f.Write(signature, 0, signature.Length);
				f.Write(payload, 0, payload.Length);
			}
			return path;
		}

		public static byte[] Gzip(string text)
		{
			using (var m = new MemoryStream())
			{
				using (var z = new GZipStream(m, CompressionMode.Compress))
				{
					var b = System.Text.Encoding.UTF8.GetBytes(text);
					z.Write(b, 0, b.Length);
				}
				return m.ToArray();
			}
		}

		/// <summary> Port 5776 is fixed, so a server of another test run may hold it for a while. </summary>
		public static void StartServer(LockFile file)
		{
			for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(500))
				if (LockServer.Start(file) || DateTime.Now > until)
					break;
		}
	}
}
