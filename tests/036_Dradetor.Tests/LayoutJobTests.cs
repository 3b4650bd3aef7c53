using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// The engine's state is static (machines, settings): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TS247PoC.Tests
{
	/// <summary>
	/// The engine as the code sender starts it: its Main runs CodeSend -Testing on a job of no programs, which starts
	/// the engine with the code sender's own flavour and installs the TruLaser machines. Layouts are then made as
	/// Dradetor's Flux nesting makes them: two parts nested on a cut machine.
	/// </summary>
	static class Engine
	{
		static Engine()
		{
			var dir = TempDir();
			var ini = Path.Combine(dir, "job.ini");
			File.WriteAllLines(ini, new[] { "[Header]", "DradetorDataDir=" + Path.Combine(dir, "data"), "OutputDir=" + Path.Combine(dir, "out") });
			var main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TS247PoC.Cmd.CS.exe"))
				.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.Equal(0, main.Invoke(null, new object[] { new[] { "CodeSend", "-Testing", ini } }));
		}

		public static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "ts247poc-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		static string Plate(string dir, string name, int w, int h, bool hole)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
			foreach (var (x, y) in new[] { (0, 0), (w, 0), (w, h), (0, h) }) { G(10, x); G(20, y); }
			if (hole) { G(0, "CIRCLE"); G(8, "0"); G(10, 20); G(20, 15); G(30, 0); G(40, 5); }
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, name + ".dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}

		/// <summary>A 100 x 60 plate with a hole of radius 5 (two off) and an 80 x 50 plate (one off), nested on
		/// 400 x 300 sheets of Steel 2 mm with 10 mm margins on the machine given; then the layout's parts are tooled
		/// for laser cutting (Part.DoCutTooling: their cut technology through the laser autotooler).</summary>
		public static Flux.Layout Layout(string dir, string machine)
		{
			var job = new Flux.NestJob("job", new Flux.CutConfig("Steel", 2, Flux.CutMachine.Get(machine), Flux.Sheaf.EFilm.None, Flux.Sheaf.ETreatment.None));
			job.Sheets.Add(new Flux.NestSheet { Size = new Flux.Size2(400, 300), Margin = new Flux.Margin2("10,10,10,10"), Qty = 5 });
			var a = job.CheckAndAddPart(Plate(dir, "a", 100, 60, true), false).part;
			var b = job.CheckAndAddPart(Plate(dir, "b", 80, 50, false), false).part;
			a.Quantity.Min = a.Quantity.Max = 2;
			b.Quantity.Min = b.Quantity.Max = 1;
			job.DoNesting();
			var lay = Assert.Single(job.Patterns).Layout;
			foreach (var part in lay.PartsOnLayout)
				Assert.Equal(Flux.EResult.OK, part.DoCutTooling());
			return lay;
		}
	}

	public class LayoutJobTests
	{
		// Saved as .fxlyt and loaded back: the same placements (part, point, angle), sheet size and margin, material,
		// thickness, machine and laser page, and the parts' cut steps (five contours in the sequence).
		[Fact]
		public void Fxlyt_SavedAndLoadedBack_KeepsPlacementsSheetAndMaterial()
		{
			var dir = Engine.TempDir();
			var lay = Engine.Layout(dir, "130001");
			lay.Filename = Path.Combine(dir, "job_1.fxlyt");

			Assert.True(lay.SaveFX(Flux.ESaveFX.NoThumbnail));
			var back = Flux.Layout.LoadFX(lay.Filename);

			string Part(Flux.FlatArranger.Placement p) => p.Tech.Dwg.Owner.Info.Name;
			Assert.Equal(new[] { "a", "a", "b" }, back.Children.Select(Part).OrderBy(n => n));
			Assert.Equal(lay.Children.Select(p => (Part(p), p.Pt, p.Angle)), back.Children.Select(p => (Part(p), p.Pt, p.Angle)));
			Assert.Equal((400.0, 300.0), (back.SheetSize.X, back.SheetSize.Y));
			Assert.Equal("10,10,10,10", back.SheetMargin.ToString());
			Assert.Equal(("Steel", 2.0, "130001", "Steel-2"), (back.Config.MaterialName, back.Config.Thickness, back.Config.Machine.Id, back.Config.LaserPage.PageName));
			Assert.Equal(5, back.Sequence.Length);
		}

		// Machine 97's generator (DIN), through the program's own output: the sheet and the laser page, then each placed
		// contour cut with the laser on (5: two plates with a hole, one without) and the kerf offset away from the part,
		// to the left of the outlines and to the right of the holes, as each is cut clockwise; each plate's corners
		// where its placement puts them.
		[Fact]
		public void LayoutCode_OnTheDinMachine_CutsEachPlacedContour()
		{
			var dir = Engine.TempDir();
			var lay = Engine.Layout(dir, "97");
			lay.Config.Settings.Outputs.LayoutCodeDestination = dir;

			var nc = Flux.ProgOutput.GenerateLayoutCode(lay).OutputFile;

			Assert.Equal(Path.Combine(dir, "job_1.DIN"), nc);
			var lines = File.ReadAllLines(nc);
			Assert.Contains("Sheet_Size_X = 400", lines);
			Assert.Contains("G253 F=\"TT:Steel-2\" E0", lines);
			Assert.Equal(5, lines.Count(l => l == "M14"));
			Assert.Equal((3, 2), (lines.Count(l => l.StartsWith("G41 ")), lines.Count(l => l.StartsWith("G42 "))));
			string F(double v) => (Math.Round(v, 3) + 0.0).ToString(CultureInfo.InvariantCulture);
			foreach (var p in lay.Children)
			{
				var b = p.Tech.Dwg.Bound;
				foreach (var c in new[] { new Flux.Point2(b.XMin, b.YMin), new Flux.Point2(b.XMax, b.YMin), new Flux.Point2(b.XMax, b.YMax), new Flux.Point2(b.XMin, b.YMax) })
				{
					var at = c * p.Xfm;
					Assert.Contains($"G01 X{F(at.X)} Y{F(at.Y)}", lines);
				}
			}
		}
	}
}
