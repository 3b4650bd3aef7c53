using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Creo.Cmd.Tests {
	public class CreoCmdTests {
		static string NewDir() {
			var dir = Path.Combine(Path.GetTempPath(), "creo-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// Runs Creo.Cmd.exe as the Dradetor host does; the host sets Emulation=1 when it is testing.
		static (int Code, string Output) Run(bool emulation, params string[] args) {
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Creo.Cmd.exe");
			var line = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
			var unix = Environment.OSVersion.Platform == PlatformID.Unix;
			var psi = new ProcessStartInfo(unix ? "mono" : exe, unix ? "\"" + exe + "\" " + line : line) {
				UseShellExecute = false, RedirectStandardOutput = true
			};
			psi.EnvironmentVariables["Emulation"] = emulation ? "1" : "0";
			using (var p = Process.Start(psi)) {
				var output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(60000));
				return (p.ExitCode, output);
			}
		}

		[Fact]
		public void EmulatedPreImportCopiesFamilyInstances() {
			var src = NewDir();
			Directory.CreateDirectory(Path.Combine(src, "bracket"));
			File.WriteAllText(Path.Combine(src, "bracket", "bracket_a.prt.1"), "a");
			File.WriteAllText(Path.Combine(src, "bracket", "bracket_b.prt.2"), "b");
			File.WriteAllText(Path.Combine(src, "bracket.prt.3"), "generic");
			var outDir = NewDir();
			Assert.Equal(0, Run(true, "PreImport", Path.Combine(src, "bracket.prt.3"), outDir).Code);
			Assert.Equal(2, Directory.GetFiles(Path.Combine(outDir, "bracket"), "*.prt.*").Length);
			File.WriteAllText(Path.Combine(src, "plate.prt"), "unversioned");
			Assert.Equal(2, Run(true, "PreImport", Path.Combine(src, "plate.prt"), outDir).Code);
			Assert.Equal(1, Run(true, "PreImport", Path.Combine(src, "missing.prt.1"), outDir).Code);
		}

		[Fact]
		public void VersionPingAndUnknownCommand() {
			var (code, output) = Run(false, "version");
			Assert.Equal(0, code);
			Assert.Equal(new[] { "10", "PreImport=asm,prt", "ImportTypes=job:asm;part:prt" }, output.Trim().Replace("\r", "").Split('\n'));
			Assert.Contains("SessionID=<Emulation>", Run(true, "Ping").Output);
			// No Creo is installed here: the real back end answers ApplicationNotInstalled.
			Assert.Equal(8, Run(false, "Ping").Code);
			Assert.Equal(3, Run(false, "Explode").Code);
		}
	}
}
