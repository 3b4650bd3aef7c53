using System;
using System.IO;
using Tests.Common;
using Xunit;

namespace LanlaRen.Cmd.AT.Tests
{
	public class AutoToolTests
	{
		const string Exe = "LanlaRen.Cmd.AT.exe";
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
			var dir = Path.Combine(Path.GetTempPath(), "LanlaRen.Cmd.AT-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var ini = Path.Combine(dir, "AutoTool-3.ini");
			File.WriteAllLines(ini, new[] { "[Header]", "Input=" + Path.Combine(dir, "P1.pdg"), "Output=" + Path.Combine(dir, "P1.out.pdg"),
				"MachineID=3", "Material=CRS", "Thickness=2", "PartID=7" });

			var (code, output, _) = ExeRunner.Run(Exe, new[] { "AutoTool", "-DefaultBendTool=50", ini });

			Assert.Equal(14, code);
			Assert.Contains("MetaCAM", output);
		}

		// The start reads the metadata from the data store shipped beside the program.
		[Fact]
		public void AutoTool_StartLoadsTheDradetorMetadata()
		{
			var dir = Path.Combine(Path.GetTempPath(), "LanlaRen.Cmd.AT-" + Guid.NewGuid().ToString("N"));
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
			Assert.Equal(new[] { "2", "AutoTool=Cutting", "CAM=MetaCAM" }, Lines(output));
			Assert.Equal(new[] { "Success" }, Lines(ExeRunner.Run(Exe, new[] { "Ping" }).Output));
			Assert.Equal(new[] { "DefaultBendTool,Default BendTool,string,,=50", "IsBendOnly,Keep bend-tool only,bool,,=true" }, Lines(ExeRunner.Run(Exe, new[] { "GetArgs" }).Output));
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
