using System;
using System.IO;
using System.Linq;
using Tests.Common;
using Xunit;

namespace TS247PoC.Tests
{
	public class CodeSenderTests
	{
		const string Exe = "TS247PoC.Cmd.CS.exe";

		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "ts247poc-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// A job of one program P1 (layout and report in <dir>/src/P1) as the Dradetor desktop writes it; its nest request
		// asks for a TruLaser 3030 at 2 mm with two strategies, or for no machine.
		static string WriteJob(string dir, bool machines = true)
		{
			Directory.CreateDirectory(Path.Combine(dir, "src", "P1"));
			File.WriteAllText(Path.Combine(dir, "src", "P1", "P1.fxlyt"), "layout");
			File.WriteAllText(Path.Combine(dir, "src", "P1", "P1.html"), "<html/>");
			var json = Path.Combine(dir, "req1.json");
			File.WriteAllText(json, !machines ? "{ \"Id\": \"REQ-1\" }" : "{ \"Id\": \"REQ-1\", \"Machines\": { \"MachineConfigurations\": [ " +
				"{ \"Machine\": \"TruLaser 3030\", \"Thickness\": \"2\", \"Strategies\": [ \"Fast\", \"Quality/Fine\" ] } ] } }");
			var ini = Path.Combine(dir, "CodeSend-7.ini");
			File.WriteAllLines(ini, new[] {
				"[Header]", "DradetorDataDir=" + Path.Combine(dir, "data"), "OutputDir=" + Path.Combine(dir, "out"),
				"ProgramCount=1", "NCExt=lst", "Path=" + Path.Combine(dir, "src"), "ReportExt=html", "PkgName=Pkg_1",
				"[Program1]", "Name=P1", "JobNumber=1", "JobCount=1", "Job1Src=" + json, "BendMaterial=Steel" });
			return ini;
		}

		// -Testing installs the TruLaser machines that the engine's data stores ship (130001, 130016, 130073). The
		// request's machine is mapped to one of them and its strategy to that machine's 2 mm Steel page, and both
		// choices are kept in mappings.ini. The program's layout is one the engine nested and tooled on 130001 (three
		// plates, five contours): each strategy gets the layout's NC on the mapped machine and page.
		[Fact]
		public void CodeSend_Testing_MapsTheRequestToALaserPageAndWritesTheLayoutsNC()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			using (var lyt = File.Create(Path.Combine(dir, "src", "P1", "P1.fxlyt")))
				Assert.True(Engine.Layout(dir, "130001").SaveFX(lyt, Flux.ESaveFX.NoThumbnail));

			var (code, _, _) = ExeRunner.Run(Exe, new[] { "CodeSend", "-Testing", ini });

			Assert.Equal(0, code);
			var mappings = Path.Combine(dir, "data", "Apps", "TS247PoC", "Local", "mappings.ini");
			var lines = File.ReadAllLines(mappings);
			var machine = lines.Single(l => l.StartsWith("TruLaser 3030=")).Split('=')[1];
			Assert.Contains(machine, new[] { "130001", "130016", "130073" });
			Assert.Equal("Steel,2,Fast=Steel-2", lines[Array.IndexOf(lines, "[" + machine + "]") + 1]);
			Assert.True(File.Exists(Path.Combine(dir, "out", "Pkg_1", "Nests", "P1.fxlyt")));
			foreach (var strategy in new[] { "Fast", "Quality Fine" })
			{
				var nc = File.ReadAllLines(Path.Combine(dir, "out", "Pkg_1", "TruLaser 3030", strategy, "P1.lst"));
				Assert.Contains("(MACHINE: Laser " + machine + ")", nc);
				Assert.Contains("G253 F=\"TT:Steel-2\" E0", nc);
				Assert.Equal(5, nc.Count(l => l == "M14"));
			}
		}

		// A program folder with no layout: its strategies get no NC, and the send goes on.
		[Fact]
		public void CodeSend_ProgramWithoutLayout_Succeeds()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			File.Delete(Path.Combine(dir, "src", "P1", "P1.fxlyt"));

			Assert.Equal(0, ExeRunner.Run(Exe, new[] { "CodeSend", "-Testing", ini }).ExitCode);

			Assert.False(File.Exists(Path.Combine(dir, "out", "Pkg_1", "TruLaser 3030", "Fast", "P1.lst")));
		}

		[Fact]
		public void CodeSend_OutputPathOptionReplacesOutputDir()
		{
			var dir = TempDir();
			var ini = WriteJob(dir, machines: false);
			var other = Path.Combine(dir, "elsewhere");

			Assert.Equal(0, ExeRunner.Run(Exe, new[] { "CodeSend", "-OutputPath=" + other, ini }).ExitCode);

			Assert.True(Directory.Exists(Path.Combine(other, "Pkg_1", "Nests")));
			Assert.False(Directory.Exists(Path.Combine(dir, "out")));
		}

		[Fact]
		public void DeleteOutputs_RemovesTheProgramsFilesAndTheEmptyPackage()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			var pkg = Path.Combine(dir, "out", "Pkg_1");
			var strategy = Path.Combine(pkg, "TruLaser 3030", "Quality Fine");
			Directory.CreateDirectory(Path.Combine(pkg, "Nests"));
			Directory.CreateDirectory(strategy);
			File.WriteAllText(Path.Combine(pkg, "Nests", "P1.fxlyt"), "");
			File.WriteAllText(Path.Combine(pkg, "P1.html"), "");
			File.WriteAllText(Path.Combine(strategy, "P1.lst"), "");

			Assert.Equal(0, ExeRunner.Run(Exe, new[] { "DeleteOutputs", ini }).ExitCode);

			Assert.False(Directory.Exists(pkg));
		}

		// Another program's file stays, and so does the package folder holding it.
		[Fact]
		public void DeleteOutputs_KeepsThePackageWhileOtherFilesRemain()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			var pkg = Path.Combine(dir, "out", "Pkg_1");
			Directory.CreateDirectory(Path.Combine(pkg, "Nests"));
			File.WriteAllText(Path.Combine(pkg, "Nests", "P1.fxlyt"), "");
			File.WriteAllText(Path.Combine(pkg, "Nests", "P10.fxlyt"), "");

			Assert.Equal(0, ExeRunner.Run(Exe, new[] { "DeleteOutputs", ini }).ExitCode);

			Assert.Equal(new[] { "P10.fxlyt" }, Directory.GetFiles(pkg, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
		}

		[Fact]
		public void Version_PrintsVersionAndCuttingKind()
		{
			var (code, output, _) = ExeRunner.Run(Exe, new[] { "Version" });
			Assert.Equal(0, code);
			Assert.Equal(new[] { "1", "CodeSend=Cutting" }, output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}

		// Exit codes are the standard CmdCode values the desktop reads.
		[Fact]
		public void WrongCalls_GiveTheirExitCodes()
		{
			var missing = Path.Combine(TempDir(), "missing.ini");
			Assert.Equal(3, ExeRunner.Run(Exe, new string[0]).ExitCode);              // UnsupportedCommand
			Assert.Equal(3, ExeRunner.Run(Exe, new[] { "codesend", "x" }).ExitCode);   // op names are case-sensitive
			Assert.Equal(3, ExeRunner.Run(Exe, new[] { "CodeSend" }).ExitCode);        // no job INI
			Assert.Equal(1, ExeRunner.Run(Exe, new[] { "CodeSend", missing }).ExitCode); // FileDoesNotExist
		}

		// A nest request may give numbers as strings; both forms bind to the machine configuration.
		[Fact]
		public void NestRequest_ReadsThicknessGivenAsText()
		{
			var req = ALNOLIO.Schema.Ext.ParseJson<ALNOLIO.Schema.NestRequest>(
				"{ \"Machines\": { \"MachineConfigurations\": [ { \"Machine\": \"M\", \"Thickness\": \"2.5\", \"Strategies\": [\"A/B\"] }, { \"Machine\": \"N\", \"Thickness\": 3 } ] } }");
			Assert.Equal(new[] { 2.5, 3.0 }, req.Machines.MachineConfigurations.Select(m => m.Thickness));
			Assert.Equal("A/B", req.Machines.MachineConfigurations[0].Strategies.Single());
		}
	}
}
