using System;
using System.IO;
using System.Reflection;
using Flux;
using Tests.Common;
using Xunit;

namespace FNester.Tests
{
	public class FNesterTests
	{
		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "fnester-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// A 100 x 50 plate with a 20 mm hole, and a request nesting six of them on one 500 x 300 sheet.
		static string WriteRequest(string dir)
		{
			File.WriteAllText(Path.Combine(dir, "plate.dxf"), string.Join("\r\n",
				"0", "SECTION", "2", "ENTITIES",
				"0", "LINE", "8", "0", "10", "0", "20", "0", "11", "100", "21", "0",
				"0", "LINE", "8", "0", "10", "100", "20", "0", "11", "100", "21", "50",
				"0", "LINE", "8", "0", "10", "100", "20", "50", "11", "0", "21", "50",
				"0", "LINE", "8", "0", "10", "0", "20", "50", "11", "0", "21", "0",
				"0", "CIRCLE", "8", "0", "10", "30", "20", "25", "40", "10",
				"0", "ENDSEC", "0", "EOF") + "\r\n");
			var ini = Path.Combine(dir, "request.ini");
			File.WriteAllLines(ini, new[] {
				"[Header]", "Sheets=1", "Parts=1", "StartCorner=0",
				"[Sheet1]", "Size=500x300", "Margin=10,10,10,10", "Quantity=1", "Priority=1",
				"[Part1]", "Filename=" + Path.Combine(dir, "plate.dxf"), "Rotate=90", "Name=Plate", "Quantity=6",
				"Filler=0", "KerfWidth=0.2", "Bridge=5" });
			return ini;
		}

		[Fact]
		public void MetacamNest_WithoutLicence_StopsAtTheLicenceCheck()
		{
			var dir = TempDir();
			var ini = WriteRequest(dir);

			var (code, output, error) = ExeRunner.Run("FNester.exe", new[] { "metacam", ini }, workDir: dir);

			// No licence here: the engine's Permit asks for a registration in its WPF window, which cannot load on
			// Mono, so the program ends in Permit's start before any part is loaded, and nothing is written.
			Assert.NotEqual(0, code);
			Assert.Contains("Flux.Permit", output + error);
			Assert.False(File.Exists(Path.Combine(dir, "output.ini")));
		}

		static void WriteRect(string file, int w, int h) => File.WriteAllText(file, string.Join("\r\n",
			"0", "SECTION", "2", "ENTITIES",
			"0", "LWPOLYLINE", "8", "0", "90", "4", "70", "1", "10", "0", "20", "0", "10", w.ToString(), "20", "0",
			"10", w.ToString(), "20", h.ToString(), "10", "0", "20", h.ToString(),
			"0", "ENDSEC", "0", "EOF") + "\r\n");

		// Behind the licence: the engine is started as FNester starts it, with its own locator and resources, while
		// the licence dialog (the host's) is closed unanswered; the licence stays refused. Then Main's next call, and
		// what output.ini holds: the quantity nested of each part, and the sheet of each pattern.
		static (int[] Nested, int[] Sheets) NestBehindTheLicence(string ini, int parts)
		{
			Hub.RunAegisDlg = _ => { };
			var type = Assembly.Load("FNester").GetType("FNester.FluxNester");
			type.GetMethod("Init").Invoke(null, null);

			type.GetMethod("Process").Invoke(null, new object[] { new[] { "metacam", ini } });

			var output = new IniFile(Path.Combine(Path.GetDirectoryName(ini), "output.ini"), "Header");
			var nested = new int[parts];
			var sheets = new int[output.GetN("Patterns")];
			for (int i = 1; i <= sheets.Length; i++)
			{
				output.Section = "Pattern" + i;
				sheets[i - 1] = output.GetN("Sheet");
				for (int j = 1; j <= output.GetN("Cells"); j++)
				{
					// part index, x, y, angle, columns, rows, column pitch, row pitch
					var cell = output.GetS("Cell" + j).Split(',');
					nested[int.Parse(cell[0])] += output.GetN("Quantity") * int.Parse(cell[4]) * int.Parse(cell[5]);
				}
			}
			return (nested, sheets);
		}

		[Fact]
		public void MetacamNest_BehindTheLicence_WritesThePatternsOfBothParts()
		{
			var dir = TempDir();
			WriteRect(Path.Combine(dir, "a.dxf"), 100, 60);
			WriteRect(Path.Combine(dir, "b.dxf"), 80, 50);
			var ini = Path.Combine(dir, "request.ini");
			File.WriteAllLines(ini, new[] {
				"[Header]", "Sheets=1", "Parts=2",
				"[Sheet1]", "Size=400x300", "Margin=10,10,10,10", "Quantity=5",
				"[Part1]", "Filename=" + Path.Combine(dir, "a.dxf"), "Rotate=90", "Name=A", "Quantity=5", "KerfWidth=0.2", "Bridge=5",
				"[Part2]", "Filename=" + Path.Combine(dir, "b.dxf"), "Rotate=90", "Name=B", "Quantity=4", "KerfWidth=0.2" });

			var (nested, sheets) = NestBehindTheLicence(ini, 2);

			Assert.False(Permit.Valid);
			Assert.All(sheets, sheet => Assert.Equal(0, sheet));
			Assert.Equal(new[] { 5, 4 }, nested);
		}

		// The plate is drawn as four LINEs and a CIRCLE: the import stitches the lines into its outline.
		[Fact]
		public void MetacamNest_PlateDrawnAsLines_NestsAllSix()
		{
			var ini = WriteRequest(TempDir());

			var (nested, _) = NestBehindTheLicence(ini, 1);

			Assert.Equal(new[] { 6 }, nested);
		}

		// An L of 120 x 90 holding a 50 mm slit, an open line (6 off), and a disc with a hole (3 off) on two sheet sizes:
		// patterns under 60% full are laid out again while the job holds both parts, on FNester's machine, which has no
		// table and no cut definition.
		[Fact]
		public void MetacamNest_TwoSheetSizes_WritesTheQuantitiesOfBothParts()
		{
			var dir = TempDir();
			File.WriteAllText(Path.Combine(dir, "l.dxf"), string.Join("\r\n",
				"0", "SECTION", "2", "ENTITIES", "0", "LWPOLYLINE", "8", "0", "90", "6", "70", "1",
				"10", "0", "20", "0", "10", "120", "20", "0", "10", "120", "20", "30",
				"10", "30", "20", "30", "10", "30", "20", "90", "10", "0", "20", "90",
				"0", "LINE", "8", "0", "10", "10", "20", "15", "11", "60", "21", "15",
				"0", "ENDSEC", "0", "EOF") + "\r\n");
			File.WriteAllText(Path.Combine(dir, "disc.dxf"), string.Join("\r\n",
				"0", "SECTION", "2", "ENTITIES", "0", "CIRCLE", "8", "0", "10", "40", "20", "40", "40", "40",
				"0", "CIRCLE", "8", "0", "10", "40", "20", "40", "40", "15", "0", "ENDSEC", "0", "EOF") + "\r\n");
			var ini = Path.Combine(dir, "request.ini");
			File.WriteAllLines(ini, new[] {
				"[Header]", "Sheets=2", "Parts=2",
				"[Sheet1]", "Size=300x200", "Margin=10,10,10,10", "Quantity=3",
				"[Sheet2]", "Size=250x250", "Margin=10,10,10,10", "Quantity=2",
				"[Part1]", "Filename=" + Path.Combine(dir, "l.dxf"), "Rotate=90", "Name=L", "Quantity=6", "KerfWidth=0.2", "Bridge=5",
				"[Part2]", "Filename=" + Path.Combine(dir, "disc.dxf"), "Rotate=90", "Name=Disc", "Quantity=3", "KerfWidth=0.2" });

			var (nested, _) = NestBehindTheLicence(ini, 2);

			Assert.Equal(new[] { 6, 3 }, nested);
		}

		[Fact]
		public void RotateStep_MapsByThresholdToTheEngineRotationConstraint()
		{
			var nester = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FNester.exe")).GetType("FNester.FluxNester");
			var getRotate = nester.GetMethod("GetRotate", BindingFlags.NonPublic | BindingFlags.Static);
			Func<int, object> rotate = step => getRotate.Invoke(null, new object[] { step });

			Assert.Equal(NestPart.ERotationConstraints.Free, rotate(89));
			Assert.Equal(NestPart.ERotationConstraints.D90, rotate(90));
			Assert.Equal(NestPart.ERotationConstraints.D180, rotate(180));
			Assert.Equal(NestPart.ERotationConstraints.D180, rotate(359));
			Assert.Equal(NestPart.ERotationConstraints.D360, rotate(360));
		}
	}
}
