using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VSeriesCF.Tests
{
	public class CodeFinisherTests
	{
		static int Run(string args, out string output)
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VSeriesCF.Cmd.CF.exe");
			var win = Environment.OSVersion.Platform == PlatformID.Win32NT;
			var psi = new ProcessStartInfo(win ? exe : "mono", win ? args : "\"" + exe + "\" " + args)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
			};
			using (var p = Process.Start(psi))
			{
				output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(30000));
				return p.ExitCode;
			}
		}

		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "vseriescf-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void CodeFinish_RemapsAndInsertsHeadAfterG72()
		{
			var dir = TempDir();
			var inFile = Path.Combine(dir, "p.nc");
			var outFile = Path.Combine(dir, "p.nc.out");
			File.WriteAllLines(inFile, new[] { "%", "N1 G27 X10 G72 H1 Y5", "N2 G27 X1", "N3 G72 Y2", "M30" });

			var rc = Run($"CodeFinish -IAxis=2:0:1 \"{inFile}\" \"{outFile}\"", out _);

			Assert.Equal(0, rc);
			Assert.Equal(new[] { "%", "N1 G27 X10 G72 H0 Y5", "N2 G27 X1 G72 H2", "N3 G72 H2 Y2", "M30" }, File.ReadAllLines(outFile));
		}

		[Fact]
		public void CodeFinish_WithoutIAxisCopiesUnchanged()
		{
			var dir = TempDir();
			var inFile = Path.Combine(dir, "p.nc");
			var outFile = Path.Combine(dir, "p.nc.out");
			File.WriteAllLines(inFile, new[] { "N1 G27 X10 G72 H1 Y5" });

			Assert.Equal(0, Run($"codefinish \"{inFile}\" \"{outFile}\"", out _));
			Assert.Equal(File.ReadAllLines(inFile), File.ReadAllLines(outFile));
		}

		[Fact]
		public void Version_PrintsProtocolVersionAndKind()
		{
			Assert.Equal(0, Run("Version", out var output));
			Assert.Equal(new[] { "2", "CodeFinish=Bend" }, output.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void Ping_DescribesIAxisOption()
		{
			Assert.Equal(0, Run("Ping", out var output));
			Assert.Equal("IAxis,I-Axis (0:1:2),string,=0:1:2", output.Trim());
		}

		[Fact]
		public void UnknownCommand_ExitsWithUnsupportedCommand()
		{
			Assert.Equal(3, Run("Finish", out _));
		}

		[Fact]
		public void MissingInput_ExitsWithUnknownError()
		{
			var dir = TempDir();
			Assert.Equal(4, Run($"CodeFinish -IAxis=0:1:2 \"{Path.Combine(dir, "none.nc")}\" \"{Path.Combine(dir, "o.nc")}\"", out var output));
			Assert.StartsWith("Error: ", output);
		}
	}
}
