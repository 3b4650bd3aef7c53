using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SolroViaTests
{
	public class SolroViaTests
	{
		static readonly bool Win = Environment.OSVersion.Platform == PlatformID.Win32NT;

		// Runs SolroVia.exe <cf_in> <cf_out> as MetaCAM does after posting (under Xvfb off Windows).
		static string RunFinisher(params string[] codeLines)
		{
			string bin = Path.GetDirectoryName(new Uri(typeof(SolroViaTests).Assembly.CodeBase).LocalPath);
			string dir = Path.Combine(Path.GetTempPath(), "SolroViaTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string cfin = Path.Combine(dir, "cf_in.txt"), cfout = Path.Combine(dir, "cf_out.txt");
			File.WriteAllLines(cfin, codeLines);
			string exe = Path.Combine(bin, "SolroVia.exe");
			string args = "\"" + cfin + "\" \"" + cfout + "\"";
			var psi = Win ? new ProcessStartInfo(exe, args) : new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\" " + args);
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (var p = Process.Start(psi))
			{
				if (!p.WaitForExit(60000))
				{
					p.Kill();
					throw new TimeoutException("SolroVia did not finish");
				}
				Assert.Equal(0, p.ExitCode);
			}
			return File.Exists(cfout) ? File.ReadAllText(cfout) : null;
		}

		[Fact]
		public void BusBar_SortsPartBlocksByPartDXDescending()
		{
			string output = RunFinisher(
				"00000001 %",
				"00000002 O1000 (HEADER)",
				"00000003 .PRT PART-A",
				"00000004 12.5",
				"00000005 G00 X1 Y1",
				"00000006 (-Bus Brake)",
				"00000007 .PRT PART-B",
				"00000008 30",
				"00000009 G00 X2 Y2",
				"00000010 (-Bus Brake)",
				"00000011 .PRT PART-C",
				"00000012 20",
				"00000013 G00 X3 Y3",
				"00000014 (-Bus Brake)");
			string[] lines = output.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
			Assert.Equal(new[] { "%", "O1000 (HEADER)", ".PRT PART-B", "30", "G00 X2 Y2", "(-Bus Brake)",
				".PRT PART-C", "20", "G00 X3 Y3", "(-Bus Brake)", ".PRT PART-A", "12.5", "G00 X1 Y1", "(-Bus Brake)" },
				Array.ConvertAll(lines, l => l.Substring(9)));
		}

		[Fact]
		public void BusBar_WritesNothingWithoutBusBrakeMarker()
		{
			Assert.Null(RunFinisher("00000001 %", "00000002 .PRT PART-A", "00000003 12.5", "00000004 M30"));
		}
	}
}
