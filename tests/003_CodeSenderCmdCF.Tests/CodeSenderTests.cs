using System;
using System.IO;
using System.Linq;
using Tests.Common;
using Xunit;

namespace CodeSender.Cmd.CF.Tests
{
	public class CodeSenderTests
	{
		const string Exe = "ReportSender.Cmd.CS.exe";
		// The copy and package jobs first start the Dradetor library (Dradetor.API.Lib.Init). It loads the metadata from
		// dradetor.wad beside the program, then starts Dradetor.UI (UI.Init), a WPF library: under Mono, which has no
		// WPF (PresentationCore), the program ends there.
		const string NoWpf = "the Dradetor start (Lib.Init) goes on to Dradetor.UI, which needs WPF (PresentationCore): not under Mono";
		const string NoMetadata = "Unable to load Dradetor metadata.";

		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "reportsender-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// A job of two programs P1 and P2 whose NC, report and CSV files sit in <dir>/src/<name>, as the Dradetor
		// desktop writes it.
		static string WriteJob(string dir, string sheet1 = "S1|3000x1500")
		{
			foreach (var name in new[] { "P1", "P2" })
			{
				Directory.CreateDirectory(Path.Combine(dir, "src", name));
				// The NC file's plan block has the shelf as its second attribute (200).
				File.WriteAllLines(Path.Combine(dir, "src", name, name + ".lst"), new[] { "NC " + name, "BEGIN_EINRICHTEPLAN_INFO",
					"MM,AT,1, 10,1,1,,'Program',,'',T", "MM,AT,1,200,1,1,,'Shelf',,'',T", "DA,'" + name + "',''", "ENDE_EINRICHTEPLAN_INFO" });
				File.WriteAllText(Path.Combine(dir, "src", name, name + ".html"), "<html/>");
				File.WriteAllText(Path.Combine(dir, "src", name, name + ".csv"), "a,b");
			}
			var ini = Path.Combine(dir, "CodeSend-7.ini");
			File.WriteAllLines(ini, new[] {
				"[Header]", "ProgramCount=2", "NCExt=lst", "ReportExt=html", "PkgName=Pkg_1", "Path=" + Path.Combine(dir, "src"),
				"[Program1]", "Name=P1", "ID=11", "JobNumber=J1", "Copies=2", "Shelf=A1", "SheetSize=" + sheet1,
				"[Program2]", "Name=P2", "ID=12", "JobNumber=J2", "Copies=1", "SheetSize=S1|2000x1000" });
			return ini;
		}

		static string[] Args(string dir, string op, string ini, params string[] more) =>
			new[] { op, "-NCPath=" + Path.Combine(dir, "nc"), "-ReportPath=" + Path.Combine(dir, "rep"), "-CSVPath=" + Path.Combine(dir, "csv") }
				.Concat(more).Concat(new[] { ini }).ToArray();

		[Fact(Skip = NoWpf)]
		public void CodeSend_CopiesTheProgramsAndWritesThePackage()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);

			var (code, output, _) = ExeRunner.Run(Exe, Args(dir, "CodeSend", ini, "-CreatePkg=true", "-SortPrgms=Sheet"));

			Assert.True(code == 0, output);
			Assert.Contains("DA,'P1','A1'", File.ReadAllLines(Path.Combine(dir, "nc", "P1.lst")));
			Assert.True(File.Exists(Path.Combine(dir, "rep", "P2.html")));
			Assert.True(File.Exists(Path.Combine(dir, "csv", "P2.csv")));
			var pkg = File.ReadAllLines(Path.Combine(dir, "nc", "Pkg_1.lst"));
			Assert.Equal("BD", pkg[0]);
			// Sorted by sheet size: the 2000x1000 sheet of P2 comes first.
			Assert.Equal(new[] { "DA,'J2','P2','0','P2','1',''", "DA,'J1','P1','0','P1','2','A1'" }, pkg.Where(l => l.StartsWith("DA,'J")));
			Assert.Equal(new[] { "NC P2", "NC P1" }, pkg.Where(l => l.StartsWith("NC ")));
		}

		// The program's own outputs go before the Dradetor start; the start then loads the metadata from the data store.
		// (Stamping the package name on the layouts after it needs the Dradetor server.)
		[Fact]
		public void DeleteOutputs_RemovesTheProgramsFiles()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			Directory.CreateDirectory(Path.Combine(dir, "nc"));
			File.WriteAllText(Path.Combine(dir, "nc", "P1.lst"), "");
			File.WriteAllText(Path.Combine(dir, "nc", "P3.lst"), "");

			var (_, output, _) = ExeRunner.Run(Exe, Args(dir, "DeleteOutputs", ini));

			Assert.DoesNotContain(NoMetadata, output);
			Assert.Equal(new[] { "P3.lst" }, Directory.GetFiles(Path.Combine(dir, "nc")).Select(Path.GetFileName));
		}

		// The package and shelf steps of CodeSend, past the Dradetor start (which needs WPF): the shelf goes into each
		// program's plan block, and the package (as regenerated, without the layout update) lists the programs sorted by
		// sheet, then holds their code.
		[Fact]
		public void Package_StampsTheShelfAndSortsTheProgramsBySheet()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			var asm = System.Reflection.Assembly.Load("ReportSender.Cmd.CS");
			var prog = asm.GetType("CodeSender.Cmd.CF.Program");
			object Call(string name, params object[] args) =>
				prog.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
			var programs = (System.Collections.IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(asm.GetType("CodeSender.Cmd.CF.ProgramInfo")));
			foreach (var (i, name, shelf) in new[] { (1, "P1", "A1"), (2, "P2", "") })
			{
				var nc = Path.Combine(dir, "src", name, name + ".lst");
				if (shelf != "") Call("UpdateNCPlanInfo", nc, shelf);
				var sheet = Call("GatherShtProps", Activator.CreateInstance(asm.GetType("Dradetor.API.INI"), ini, "Program" + i));
				programs.Add(Activator.CreateInstance(asm.GetType("CodeSender.Cmd.CF.ProgramInfo"), 10 + i, nc, name, "J" + i, 3 - i, shelf, sheet));
			}

			Call("GeneratePkg", ini, dir, Call("SortPrograms", programs, 1), false);

			Assert.Contains("DA,'P1','A1'", File.ReadAllLines(Path.Combine(dir, "src", "P1", "P1.lst")));
			var pkg = File.ReadAllLines(Path.Combine(dir, "Pkg_1.lst"));
			Assert.Equal("BD", pkg[0]);
			Assert.Equal(new[] { "DA,'J2','P2','0','P2','1',''", "DA,'J1','P1','0','P1','2','A1'" }, pkg.Where(l => l.StartsWith("DA,'J")));
			Assert.Equal(new[] { "NC P2", "NC P1" }, pkg.Where(l => l.StartsWith("NC ")));
		}

		// A job without programs only makes the export folders.
		[Fact]
		public void CodeSend_WithoutProgramsMakesTheExportFolders()
		{
			var dir = TempDir();
			var ini = Path.Combine(dir, "CodeSend-7.ini");
			File.WriteAllLines(ini, new[] { "[Header]", "ProgramCount=0" });

			Assert.Equal(0, ExeRunner.Run(Exe, Args(dir, "CodeSend", ini)).ExitCode);

			Assert.True(Directory.Exists(Path.Combine(dir, "nc")) && Directory.Exists(Path.Combine(dir, "rep")) && Directory.Exists(Path.Combine(dir, "csv")));
		}

		[Fact]
		public void Version_PrintsVersionAndCuttingKind()
		{
			var (code, output, _) = ExeRunner.Run(Exe, new[] { "Version" });
			Assert.Equal(0, code);
			Assert.Equal(new[] { "5", "CodeSend=Cutting" }, output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}

		// A sheet size without its "label|" part fails the package build: the message and FailedWithUnknownError.
		[Fact(Skip = NoWpf)]
		public void CodeSend_SheetSizeWithoutLabelFails()
		{
			var dir = TempDir();
			var ini = WriteJob(dir, "3000x1500");
			Assert.Equal(4, ExeRunner.Run(Exe, Args(dir, "CodeSend", ini, "-CreatePkg=true")).ExitCode);
		}

		[Fact]
		public void WrongCalls_GiveTheirExitCodes()
		{
			Assert.Equal(0, ExeRunner.Run(Exe, new string[0]).ExitCode);
			Assert.Equal(3, ExeRunner.Run(Exe, new[] { "PreDelete", "x.ini" }).ExitCode);   // UnsupportedCommand
		}
	}
}
