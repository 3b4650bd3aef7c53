using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Locking.Tests
{
	public class MetaCamBridgeTests
	{
		static (int exit, string output) Run(string salt, params string[] args)
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MCAMLock.exe");
			var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			var psi = new ProcessStartInfo(onWindows ? exe : "mono", (onWindows ? "" : $"\"{exe}\" ") + string.Join(" ", args))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
			};
			psi.EnvironmentVariables["FLockingSalt"] = salt;
			psi.EnvironmentVariables["LicDBFile"] = TestEnv.TempFile("metacam.lock");
			using (var p = Process.Start(psi))
			{
				var output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(30000));
				return (p.ExitCode, output);
			}
		}

		[Fact]
		public void BridgeAnswersZeroWithoutSaltOrCommand()
		{
			Assert.Equal(0, Run("", "1").exit);

			var (exit, output) = Run("123456789ABCDEF0");
			Assert.Equal(0, exit);
			Assert.Contains("Insufficient arguments", output);
		}
	}
}
