using System;
using System.IO;
using System.Linq;
using Tests.Common;
using Xunit;

namespace DrateTo.Cmd.CS.Tests
{
	public class DrateToTests
	{
		const string Exe = "DrateTo.Cmd.CS.exe";

		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "drateto-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// One program P1 without a heat number, its folder in <dir>/src/P1 as the Dradetor desktop leaves it.
		static string WriteJob(string dir)
		{
			var src = Path.Combine(dir, "src", "P1");
			Directory.CreateDirectory(src);
			foreach (var f in new[] { "P1.lyt", "P1.nc", "P1.ic", "P1.txt", "P1.pdf" })
				File.WriteAllText(Path.Combine(src, f), f);
			var ini = Path.Combine(dir, "CodeSend-3.ini");
			File.WriteAllLines(ini, new[] {
				"[Header]", "Path=" + Path.Combine(dir, "src"), "OutputDir=" + Path.Combine(dir, "out"), "ProgramCount=1", "Unit=0", "NCExt=nc",
				"[Program1]", "Name=P1", "LTTPage=Default" });
			return ini;
		}

		// Started on its own, no MetaCAM is running: the CAM connection failure and FailedWithUnknownError.
		[Fact]
		public void CodeSend_WithoutMetaCAM_Fails()
		{
			var dir = TempDir();
			var (code, output, _) = ExeRunner.Run(Exe, new[] { "CodeSend", "-PlacementLayer=_red", WriteJob(dir) });
			Assert.Equal(4, code);
			Assert.Contains("CAM connection failure", output);
			Assert.False(Directory.Exists(Path.Combine(dir, "out")));
		}

		// Beside MetaCAM (the host stand-in runs the code sender's start in its process) the CAM connection is made;
		// the start then goes on to the Dradetor library, whose UI needs WPF's PresentationCore, not on Mono.
		[Fact]
		public void CodeSend_BesideMetaCAM_ConnectsAndGoesOnToTheDradetorLibrary()
		{
			var dir = TempDir();
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe);
			var (code, output, _) = ExeRunner.Run("MetaCAMHost.exe", new[] { exe, "CodeSend", WriteJob(dir) });
			Assert.Equal(4, code);
			Assert.DoesNotContain("CAM connection failure", output);
			Assert.Contains("PresentationCore", output);
		}

		[Fact]
		public void DeleteOutputs_RemovesTheProgramFolders()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			Directory.CreateDirectory(Path.Combine(dir, "out", "P1"));
			Directory.CreateDirectory(Path.Combine(dir, "out", "P2"));

			Assert.Equal(0, ExeRunner.Run(Exe, new[] { "DeleteOutputs", ini }).ExitCode);

			Assert.Equal(new[] { "P2" }, Directory.GetDirectories(Path.Combine(dir, "out")).Select(Path.GetFileName));
		}

		[Fact]
		public void Version_And_GetArgs()
		{
			var (code, output, _) = ExeRunner.Run(Exe, new[] { "Version" });
			Assert.Equal(0, code);
			Assert.Equal(new[] { "5", "CodeSend=Cutting" }, output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
			Assert.Equal("PlacementLayer,Heat# Position Layer,string,,=_orange", ExeRunner.Run(Exe, new[] { "GetArgs" }).Output.Trim());
		}

		[Fact]
		public void WrongCalls_GiveUnsupportedCommand()
		{
			Assert.Equal(3, ExeRunner.Run(Exe, new string[0]).ExitCode);
			Assert.Equal(3, ExeRunner.Run(Exe, new[] { "PreDelete", "x.ini" }).ExitCode);
			Assert.Equal(3, ExeRunner.Run(Exe, new[] { "CodeSend", Path.Combine(TempDir(), "missing.ini") }).ExitCode);
		}
	}
}
