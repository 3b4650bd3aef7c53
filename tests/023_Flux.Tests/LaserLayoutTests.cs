using Flux;
using System.Globalization;
using System.Text;
using Xunit;

namespace Flux.Tests
{
	/// <summary>
	/// A 150 x 90 plate of Steel 2 mm laser cut on machines 97 and 130001 with their shipped data, past the licence: each
	/// machine and its laser book are read from the store as Machine.Get and the book's loading read them, and the
	/// machine is kept where Machine.Get keeps it once its licence check has passed, so that the book's page reaches
	/// the machine's settings and the factory's. The part is then tooled as Part.DoCutTooling goes on after its check.
	/// </summary>
	public class LaserLayoutTests : IDisposable
	{
		public LaserLayoutTests() => Engine.Start();

		public void Dispose()
		{
			Machine.Reload("97");
			Machine.Reload("130001");
		}

		/// <summary>The cut machine read from its store as Machine.Get reads it, with its options, and kept where
		/// Machine.Get keeps it once its licence check has passed.</summary>
		public static CutMachine KeptMachine(string machine)
		{
			CutMachine mc;
			using (var s = BA.OpenRead($"mc:{machine}/machine.curl"))
				mc = (CutMachine)AuCurl.Load(s);
			mc.Id = machine;
			mc.LoadOptions();
			Kept.Keep(mc);
			return mc;
		}

		/// <summary>Steel 2 mm on the cut machine given, its laser page in a book that names the machine.</summary>
		public static CutConfig Config(string machine)
		{
			var mc = KeptMachine(machine);
			LaserDBBook loaded;
			using (var s = BA.OpenRead($"mc:{machine}/cutdbFactory.curl"))
				loaded = (LaserDBBook)AuCurl.Load(s);
			var book = new LaserDBBook(machine, loaded.CCField, loaded.PCField, loaded.ECField);
			foreach (var page in loaded.Pages)
			{
				page.Owner = book;
				book.Pages.Add(page);
			}
			return new CutConfig("Steel", 2, mc, Sheaf.EFilm.None, Sheaf.ETreatment.None) { LaserPage = book.Pages.First(a => a.Thickness == 2) };
		}

		/// <summary>Machine.Get's store of the machines it has read.</summary>
		internal class Kept : CutMachine
		{
			public static void Keep(Machine mc) => All[mc.Id] = mc;
		}

		/// <summary>A 150 x 90 plate with holes of radius 8 at (40, 45) and (110, 45), and a POINT at (75, 70).</summary>
		public static string PlateDxf(string dir)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
			foreach (var (x, y) in new[] { (0, 0), (150, 0), (150, 90), (0, 90) }) { G(10, x); G(20, y); }
			foreach (var x in new[] { 40, 110 }) { G(0, "CIRCLE"); G(8, "0"); G(10, x); G(20, 45); G(30, 0); G(40, 8); }
			G(0, "POINT"); G(8, "0"); G(10, 75); G(20, 70); G(30, 0);
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, "plate.dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}

		/// <summary>The part of the file tooled for laser cutting with the config: the steps after DoCutTooling's licence check.</summary>
		public static Part Tooled(string file, CutConfig config)
		{
			var part = FX.LoadPart(file);
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			part.Dwg.PrepareForCAM();
			part.CutTech = new FlatTech(part.Dwg, config);
			Assert.Equal(EResult.OK, new LaserAutotooler(part).DoTooling());
			return part;
		}

		/// <summary>The config with normal lead-ins of 6 mm, as a user sets them.</summary>
		public static CutConfig WithLeadIns(CutConfig config)
		{
			config.SettingsLaserCAM.ApproachTypes = new[] { Sheaf.EAppType.Normal };
			config.SettingsLaserCAM.AppLength = 6;
			return config;
		}

		// As Flux.API's Layout.GenerateOutputs(dir): both destinations set, then every output made anew.
		[Theory]
		[InlineData("97", "DIN")]
		[InlineData("130001", "nc")]
		public void GenerateOutputs_WritesTheLayoutsNCAndItsReport(string machine, string ext)
		{
			var dir = Engine.Dir;
			var lay = new Layout(Tooled(PlateDxf(dir), Config(machine)), true);
			lay.Config.Settings.Outputs.LayoutCodeDestination = dir;
			lay.Config.Settings.Outputs.LayoutRepDestination = dir;
			// The host (Flux.API) wraps the report's sources here; the engine's own layout stands for it.
			Hub.APIWrapper ??= source => source;

			lay.GenAllOutputs(true);

			Assert.Equal(new[] { (ProgOutput.EKind.LayoutCode, ProgOutput.EStatus.OK), (ProgOutput.EKind.Report, ProgOutput.EStatus.OK) },
				lay.Outputs.Select(o => (o.Kind, o.Status)));
			Assert.Equal(new[] { Path.Combine(dir, "plate." + ext), Path.Combine(dir, "plate.html") }, lay.Outputs.Select(o => o.OutputFile));
			Assert.Contains("M14", File.ReadAllLines(lay.Outputs.First().OutputFile));
			// Under Mono the template's labels render, its fields (measured with WPF) don't.
			Assert.Contains(">Layout report</p>", File.ReadAllText(lay.Outputs.Last().OutputFile));
		}

		// A marking rule puts the text on the part; the DIN writes it as the Simplex strokes it is etched in (at 0.75 of
		// its height), each one with the laser on under the page's marking path condition (CM 3..).
		[Fact]
		public void MarkingText_IsEtchedAsTextStrokes()
		{
			var config = Config("97");
			config.SettingsLaserCAM.MarkingRules = new[] { new TextMarkRule { TextExp = "A-1", Height = 8 } };
			var part = Tooled(PlateDxf(Engine.Dir), config);

			var text = Assert.Single(part.CutTech.AllSteps.OfType<LaserText>());
			Assert.Equal("A-1", text.CleanedText);
			// Its box, measured with the character table, holds the strokes.
			var etched = new E2Text("A-1", Point2.Zero, 8 * 0.75, "Simplex");
			Assert.InRange(etched.Width, 1, text.Size.X);
			var nc = new Layout(part, true).GenerateCode(Path.Combine(Engine.Dir, "plate.DIN")).Split('\n').Select(a => a.Trim());
			Assert.Equal(etched.Plines.Count(), nc.Count(a => a == "CM=300.000"));
		}

		// The drawing's POINT gets a marking pierce: the page's point condition for marking, which the DIN (97) writes
		// as pierce type 30.
		[Theory]
		[InlineData("97")]
		[InlineData("130001")]
		public void DrawingPoint_IsMarkedNotPierced(string machine)
		{
			var part = Tooled(PlateDxf(Engine.Dir), Config(machine));

			var point = Assert.Single(part.CutTech.AllSteps.OfType<PointCut>());
			Assert.True(point.IsMarking);
			Assert.Equal((LaserCondition.EKind.Point, (short)EPierce.Mark), (point.PierceCondition.Kind, point.PierceCondition.LaserOp));
			if (machine == "97")
				Assert.Contains("PM=30.000", new Layout(part, true).GenerateCode(Path.Combine(Engine.Dir, "plate.DIN")).Split('\n').Select(a => a.Trim()));
		}

		// With laser macros for inner contours on a machine that takes circles, the holes are macro cuts that start
		// on the circle's vertex, the entry the autotooler chose for round shapes.
		[Fact]
		public void CircleHoles_WithLaserMacros_AreMacroCutFromTheirVertex()
		{
			var config = Config("97");
			config.Machine.Cut.SplShapeMask = ESplShapeMask.Circle;
			config.SettingsLaserCAM.UseLaserMacros = Sheaf.ELaserMacro.Inner;

			var cuts = Tooled(PlateDxf(Engine.Dir), config).CutTech.AllSteps.OfType<MacroCut>().ToArray();

			Assert.Equal(2, cuts.Length);
			Assert.All(cuts, a => Assert.Equal(a.EntityPline.Pline.P1, a.Start));
		}

		// With its pierce set to None the point has no pierce condition, and so is not marked.
		[Fact]
		public void DrawingPoint_WithPierceNone_IsNotMarking()
		{
			var point = Assert.Single(Tooled(PlateDxf(Engine.Dir), Config("97")).CutTech.AllSteps.OfType<PointCut>());

			point.Pierce = EPierce.None;

			Assert.False(point.IsMarking);
		}

		// The layout's machining time, Leto's estimate within the table's axis dynamics: three pierces of 0.5 s, the cut
		// (lengths in µm, times in ms) at the page's 3 m/min (50 µm/ms) slowed only by the axes' ramps, the traverses
		// and the point's mark; the DIN header gives it in minutes.
		[Fact]
		public void MachiningTime_HoldsPiercesCutAtThePagesSpeedAndTraverses_InTheDinHeader()
		{
			var lay = new Layout(Tooled(PlateDxf(Engine.Dir), Config("97")), true);
			var header = lay.GenerateCode(Path.Combine(Engine.Dir, "plate.DIN")).Split('\n').Single(a => a.StartsWith("MachiningTime = "));

			var est = lay.Estimate;
			Assert.Equal(1500, est[EST.PierceTime]);
			Assert.InRange(est[EST.CutTime], est[EST.CutLength] / 50, est[EST.CutLength] / 50 * 1.05);
			Assert.InRange(est[EST.TraverseTime], 1, est[EST.CutTime]);
			Assert.Equal(lay.MachiningTime / 60, double.Parse(header.Substring(16), CultureInfo.InvariantCulture), 3);
		}

		/// <summary>The page given as another page of the book given, with that id and name.</summary>
		static LaserDBPage Page(LaserDBPage page, LaserDBBook book, int id, string name) =>
			page.WithOptions(id, book, name, Material.Find(page.Material), page.Thickness, page.SurfaceTreatment, page.Film,
				page.GasType, page.ProcType, page.FocalLength, page.Lense, page.ProcOptions);

		// A book synched with a reference book of pages 1 to 3 that holds only the first of its pages: its new page is
		// numbered above every id of the reference, so it takes no other page's settings.
		[Fact]
		public void SynchIds_WithAPageTheReferenceLacks_NumbersItAboveEveryReferenceId()
		{
			var page = Config("130001").LaserPage;
			var reference = new LaserDBBook("130001", null, null, null);
			reference.Pages.AddRange(new[] { "A", "B", "C" }.Select((name, i) => Page(page, reference, i + 1, name)));
			var book = new LaserDBBook("130001", null, null, null);
			book.Pages.Add(Page(page, book, 7, "A"));
			book.Pages.Add(Page(page, book, 8, "New"));

			book.SynchIds(reference);

			Assert.Equal(new[] { 1, 4 }, book.Pages.Select(a => a.Id));
		}

		// Renest nests the layout's tooled part anew: its lead-ins (normal ones, 6 mm, longer than the part gap) are
		// widened by the part gap (with the PresentationCore stand-in under Mono) into the part's nest outline, and the
		// placement keeps the part's cuts.
		[Fact]
		public void Renest_OfATooledPart_PlacesItAgainWithItsCuts()
		{
			var part = Tooled(PlateDxf(Engine.Dir), WithLeadIns(Config("97")));
			var lay = new Layout(part, true);

			Assert.True(lay.Renest(false));

			var placed = Assert.Single(lay.Children);
			Assert.Equal(3, placed.Tech.AllSteps.OfType<PlineCut>().Count());
			Assert.Single(placed.Tech.AllSteps.OfType<PointCut>());
		}
	}
}
