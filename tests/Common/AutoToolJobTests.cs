using System;
using System.IO;
using Xunit;

namespace Tests.Common
{
	/// <summary>The jobs of an auto-tooler (029, 057): each test project names its program and what it answers.</summary>
	public abstract class AutoToolJobTests
	{
		protected abstract string Exe { get; }
		/// <summary>One of the program's own AutoTool arguments, as the Dradetor desktop passes it.</summary>
		protected abstract string ToolArgument { get; }
		protected abstract string[] VersionLines { get; }
		protected abstract string[] ArgLines { get; }

		// The AutoTool job first starts the Dradetor library (Dradetor.API.Lib.Init). It loads the metadata from
		// dradetor.wad beside the program, then starts Dradetor.UI (UI.Init), a WPF library: under Mono, which has no
		// WPF (PresentationCore), the program ends there.
		const string NoWpf = "the Dradetor start (Lib.Init) goes on to Dradetor.UI, which needs WPF (PresentationCore): not under Mono";

		static string[] Lines(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

		// The command file as the Dradetor desktop writes it (AutoTool-<machine>.ini) for a part MetaCAM cannot open
		// here: no MetaCAM is running, so the connection fails.
		[Fact(Skip = NoWpf)]
		public void AutoTool_WithoutMetaCAM_GivesMetaCAMConnectionFailed()
		{
			var dir = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Exe) + "-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var ini = Path.Combine(dir, "AutoTool-3.ini");
			File.WriteAllLines(ini, new[] { "[Header]", "Input=" + Path.Combine(dir, "P1.pdg"), "Output=" + Path.Combine(dir, "P1.out.pdg"),
				"MachineID=3", "Material=CRS", "Thickness=2", "PartID=7" });

			var (code, output, _) = ExeRunner.Run(Exe, new[] { "AutoTool", ToolArgument, ini });

			Assert.Equal(14, code);
			Assert.Contains("MetaCAM", output);
		}

		// The start reads the metadata from the data store shipped beside the program.
		[Fact]
		public void AutoTool_StartLoadsTheDradetorMetadata()
		{
			var dir = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Exe) + "-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var ini = Path.Combine(dir, "AutoTool-3.ini");
			File.WriteAllLines(ini, new[] { "[Header]", "Input=" + Path.Combine(dir, "P1.pdg"), "MachineID=3" });

			var (code, output, _) = ExeRunner.Run(Exe, new[] { "AutoTool", ini });

			Assert.NotEqual(0, code);
			Assert.DoesNotContain("Unable to load Dradetor metadata.", output);
		}

		[Fact]
		public void Version_Ping_GetArgs()
		{
			var (code, output, _) = ExeRunner.Run(Exe, new[] { "Version" });
			Assert.Equal(0, code);
			Assert.Equal(VersionLines, Lines(output));
			Assert.Equal(new[] { "Success" }, Lines(ExeRunner.Run(Exe, new[] { "Ping" }).Output));
			Assert.Equal(ArgLines, Lines(ExeRunner.Run(Exe, new[] { "GetArgs" }).Output));
		}

		[Fact]
		public void WrongCalls_GiveTheirExitCodes()
		{
			Assert.Equal(7, ExeRunner.Run(Exe, new string[0]).ExitCode);           // InvalidOrMissingCommandFile
			Assert.Equal(3, ExeRunner.Run(Exe, new[] { "autotool", "x.ini" }).ExitCode); // UnsupportedCommand (case-sensitive)
			var (code, output, _) = ExeRunner.Run(Exe, new[] { "AutoTool" });
			Assert.Equal(7, code);
			Assert.Contains("Invalid or missing command file", output);
		}
	}
}
