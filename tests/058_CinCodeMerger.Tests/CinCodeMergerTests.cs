using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tests.Common;
using Xunit;

namespace CinCodeMerger.Cmd.CF.Tests
{
	public class CinCodeMergerTests
	{
		const string Exe = "CinCodeMerger.Cmd.CS.exe";
		static readonly Dictionary<string, string> Env = new Dictionary<string, string> { ["MONO_IOMAP"] = "all" };

		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "cincodemerger-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// A cut program with its main body :100 and one subprogram :<sub>.
		static string Program(string material, string sub) => string.Join("\n",
			"%", $"(MATERIAL={material})", $"G89 P {material}.lib", ":100", "G90", $"M98 P{sub}", "M30", $":{sub} (CONTOUR)", "G01 X10", "M99", "%");

		// Two programs P1 (2 copies) and P2 on different materials, their NC in <dir>/src/<name>.
		static string WriteJob(string dir, string sub1 = "5", string sub2 = "5")
		{
			var progs = new[] { ("P1", "CRS-10", sub1, 2), ("P2", "AL-12", sub2, 1) };
			var lines = new List<string> { "[Header]", "ProgramCount=2", "NCExt=nc", "ReportExt=pdf", "PkgName=Pkg_1", "Path=" + Path.Combine(dir, "src") };
			for (int i = 0; i < progs.Length; i++)
			{
				var (name, mat, sub, copies) = progs[i];
				Directory.CreateDirectory(Path.Combine(dir, "src", name));
				File.WriteAllText(Path.Combine(dir, "src", name, name + ".nc"), Program(mat, sub));
				File.WriteAllText(Path.Combine(dir, "src", name, name + ".pdf"), "pdf");
				lines.AddRange(new[] { $"[Program{i + 1}]", "Name=" + name, "JobNumber=J", "Copies=" + copies, "Shelf=", "SheetSize=S|3000x1500" });
			}
			var ini = Path.Combine(dir, "CodeSend-4.ini");
			File.WriteAllLines(ini, lines);
			return ini;
		}

		static (int, string) Run(params string[] args)
		{
			var (code, output, _) = ExeRunner.Run(Exe, args, env: Env);
			return (code, output);
		}

		[Fact]
		public void CodeSend_CopiesAndMergesTheJobIntoOnePackage()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			var nc = Path.Combine(dir, "nc");

			var (code, output) = Run("CodeSend", "-NCPath=" + nc, "-ReportPath=" + Path.Combine(dir, "rep"), "-CreatePkg=true", ini);

			Assert.True(code == 0, output);
			Assert.True(File.Exists(Path.Combine(nc, "P2.nc")));
			Assert.True(File.Exists(Path.Combine(dir, "rep", "P1.pdf")));
			var pkg = File.ReadAllLines(Path.Combine(nc, "Pkg_1.CNC"));
			Assert.Equal(new[] { "%", "(Pkg_1)" }, pkg.Take(2));
			Assert.Equal(new[] { "N1M98P100 ( Sheet 1-1 / 3 )", "N2M98P100 ( Sheet 2-1 / 3 )", "N3G89 P AL-12.lib", "N4M98P101 ( Sheet 3-2 / 3 )" },
				pkg.Where(l => l.StartsWith("N")));
			// Both programs' subprogram 5 get their own numbers, and their calls follow.
			Assert.Equal(new[] { ":100", ":1000 (CONTOUR)", ":101", ":1001 (CONTOUR)" }, pkg.Where(l => l.StartsWith(":")));
			Assert.Equal(new[] { "M98 P1000", "M98 P1001" }, pkg.Where(l => l.StartsWith("M98 ")));
			Assert.Equal("%", pkg.Last());
		}

		// A subprogram numbered 1 (or 10) leaves the main body :100 alone.
		[Fact]
		public void CodeSend_SubprogramOneKeepsTheMainBody()
		{
			var dir = TempDir();
			var nc = Path.Combine(dir, "nc");

			Assert.Equal(0, Run("CodeSend", "-NCPath=" + nc, "-CreatePkg=true", WriteJob(dir, "1", "10")).Item1);

			Assert.Equal(new[] { ":100", ":1000 (CONTOUR)", ":101", ":1001 (CONTOUR)" },
				File.ReadAllLines(Path.Combine(nc, "Pkg_1.CNC")).Where(l => l.StartsWith(":")));
		}

		[Fact]
		public void CodeSend_TwoSubprogramsInOneProgramAreEachRenumberedOnce()
		{
			var dir = TempDir();
			var nc = Path.Combine(dir, "nc");
			var ini = WriteJob(dir);
			File.WriteAllText(Path.Combine(dir, "src", "P1", "P1.nc"), string.Join("\n",
				"%", "(MATERIAL=CRS-10)", "G89 P CRS-10.lib", ":100", "M98 P1", "M98 P2", "M30", ":1", "M99", ":2", "M99", "%"));

			Assert.Equal(0, Run("CodeSend", "-NCPath=" + nc, "-CreatePkg=true", ini).Item1);

			var pkg = File.ReadAllLines(Path.Combine(nc, "Pkg_1.CNC"));
			Assert.Equal(new[] { ":100", ":1000", ":1001", ":101", ":1002 (CONTOUR)" }, pkg.Where(l => l.StartsWith(":")));
			Assert.Equal(new[] { "M98 P1000", "M98 P1001", "M98 P1002" }, pkg.Where(l => l.StartsWith("M98 ")));
		}

		[Fact]
		public void DeleteOutputs_RemovesTheProgramsFiles()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			var nc = Path.Combine(dir, "nc");
			Directory.CreateDirectory(nc);
			File.WriteAllText(Path.Combine(nc, "P1.nc"), "");
			File.WriteAllText(Path.Combine(nc, "P9.nc"), "");

			Assert.Equal(0, Run("DeleteOutputs", "-NCPath=" + nc, ini).Item1);

			Assert.Equal(new[] { "P9.nc" }, Directory.GetFiles(nc).Select(Path.GetFileName));
		}

		[Fact]
		public void Version_PrintsVersionAndCuttingKind()
		{
			var (code, output) = Run("Version");
			Assert.Equal(0, code);
			Assert.Equal(new[] { "1", "CodeSend=Cutting" }, output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void WrongCalls_GiveTheirExitCodes()
		{
			var dir = TempDir();
			var ini = WriteJob(dir);
			File.WriteAllText(ini, File.ReadAllText(ini).Replace("SheetSize=S|", "SheetSize="));

			Assert.Equal(3, Run("PreDelete", ini).Item1);                                                   // UnsupportedCommand
			Assert.Equal(4, Run("CodeSend", "-NCPath=" + Path.Combine(dir, "nc"), "-CreatePkg=true", ini).Item1); // sheet size without label
		}
	}
}
