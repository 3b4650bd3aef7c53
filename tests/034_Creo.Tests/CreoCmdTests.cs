using System;
using System.Collections.Generic;
using System.IO;
using Tests.Common;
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
			var env = new Dictionary<string, string> { ["Emulation"] = emulation ? "1" : "0" };
			var (code, output, _) = ExeRunner.Run("Creo.Cmd.exe", args, env: env, timeoutMs: 60000);
			return (code, output);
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
		public void PreImport_MissingFile_ExitsWithFileDoesNotExist() {
			var outDir = NewDir();
			Assert.Equal(1, Run(false, "PreImport", Path.Combine(outDir, "missing.prt.1"), outDir).Code);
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
