using Flux;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Flux.Tests
{
	/// <summary>What a part's .fx file keeps of its cutting and of its bend lines.</summary>
	public class FxToolingTests : IDisposable
	{
		public FxToolingTests() => Engine.Start();

		public void Dispose()
		{
			Machine.Reload("97");
			Machine.Reload("130001");
		}

		// A 160 x 100 Steel 2 mm plate with a row of four 8 x 8 holes (stitch cut 20 apart), a 40 x 30 hole (scrap-cut
		// by a finishing rule) and a point at 110,30 (marked), with the part's name marked by a marking rule, laser-tooled
		// on the machine given (got and kept as a licensed caller gets it) as DoCutTooling tools past its check.
		static Part LaserTooled(string dir, string id, out CutMachine mc, out LaserDBPage page)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			void Rect(int x0, int y0, int x1, int y1)
			{
				G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
				G(10, x0); G(20, y0); G(10, x1); G(20, y0); G(10, x1); G(20, y1); G(10, x0); G(20, y1);
			}
			G(0, "SECTION"); G(2, "ENTITIES");
			Rect(0, 0, 160, 100);
			for (int i = 0; i < 4; i++)
				Rect(20 + 20 * i, 66, 28 + 20 * i, 74);
			Rect(20, 10, 60, 40);
			G(0, "POINT"); G(8, "0"); G(10, 110); G(20, 30); G(30, 0);
			G(0, "ENDSEC"); G(0, "EOF");
			var dxf = Path.Combine(dir, "plate.dxf");
			File.WriteAllText(dxf, sb.ToString());

			var part = FX.LoadPart(dxf);
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			var config = LaserLayoutTests.Config(id);
			mc = (CutMachine)config.Machine;
			page = config.LaserPage;
			part.Dwg.PrepareForCAM();
			part.CutTech = new FlatTech(part.Dwg, config);
			config.SettingsLaserCAM.StitchCutDist = 20;
			config.SettingsLaserCAM.MarkingRules = new[] { new TextMarkRule { TextExp = "$partname" } };
			new CutCAMSettings(config).FinishRules = new[] { new FinishRule { ContFlags = FinishRule.EContourFlags.Inner, Size = new Size2(50, 50), Action = EAfterCut.ScrapCut } };
			// The page cuts no fly lines, so the stitch pass runs on its own first, as the tooling runs it for such pages.
			Assert.Equal(EResult.OK, new LaserAutotooler(part).DoTooling(ECutAuto.Stitch));
			Assert.Equal(EResult.OK, new LaserAutotooler(part).DoTooling());
			return part;
		}

		// Each step of the sequence in order: its kind, where it starts and ends, what it holds, and where its atom starts.
		static IEnumerable<string> Steps(IStepCollection tech) => tech.Sequence.Select(a => (a.Step switch
		{
			StitchCut sc => $"stitch {sc.Start} {sc.End} {sc.ContourCount} {sc.Trace.Count}",
			PlineCut pc => $"cut {pc.Start} {pc.End} {pc.CutLength:F3} {(tech.IsScrapped((E2Pline)pc.Entity) ? "scrapped" : "-")}",
			PointCut pt => $"point {pt.Start} {pt.Pierce}",
			LaserText lt => $"text {lt.Position} {lt.Text} {lt.FontHeight}",
			var s => $"{s.GetType().Name} {s.Start} {s.End}",
		}) + $" @{a.Start}{(a.IsGrouped ? " grouped" : "")}");

		// Saved as .fx and opened again: the cutting names its machine, which the licence refuses here. Read from the
		// file as Part.LoadFX reads it, and given its machine and page as a licensed caller gets them, the cutting has
		// the same steps at the same places and writes the same NC as the part that was saved; so have a layout of two
		// of it (a common-line group) saved as .fxlyt and a nest job of that layout saved as .fxjob.
		[Theory]
		[InlineData("97")]
		[InlineData("130001")]
		public void SavedLaserTooledPart_LayoutAndJob_OpenWithTheSameSteps(string id)
		{
			var dir = Engine.Dir;
			var part = LaserTooled(dir, id, out var mc, out var page);
			var steps = Steps(part.CutTech).ToList();
			string Nc(Layout lay) => lay.GenerateCode(Path.Combine(dir, "plate.nc"));
			var nc = Nc(new Layout(part, true));
			var fx = Path.Combine(dir, "plate.fx");
			using (var stm = File.Create(fx))
				part.SaveFX(stm, ESaveFX.NoThumbnail);

			// Each file is opened with the machine dropped from Machine.Get's store, as a caller without the licence
			// opens it, and the machine is kept there again to write the NC.
			Machine.Reload(id);
			Machine.Missing = null;
			var back = FX.LoadPart(fx);
			Assert.Null(back.CutTech);
			Assert.Contains(id, Machine.Missing);
			FlatTech[] techs;
			using (var zip = ZipFile.OpenRead(fx))
				techs = (FlatTech[])zip.GetObject("Data\\CutTech", back);
			var cut = techs[0];
			cut.Config.Machine = mc;
			cut.Config.LaserPage = page;
			back.CutTech = cut.RelinkDwg(back.Dwg);
			LaserLayoutTests.Kept.Keep(mc);

			Assert.Contains(steps, a => a.StartsWith("point 110,30 Mark"));
			Assert.Contains(steps, a => a.StartsWith("stitch"));
			Assert.Contains(steps, a => a.StartsWith("cut") && a.Contains("scrapped"));
			Assert.Contains(steps, a => a.StartsWith("text") && a.Contains(" plate "));
			Assert.Equal(steps, Steps(back.CutTech));
			Assert.Equal(nc, Nc(new Layout(back, true)));

			// The part's own layout with a second one placed a kerf beside it, so that the two make a common-line group,
			// saved as .fxlyt, refused here for its machine, read as Layout.Load reads it.
			var lay = new Layout(part, true) { Filename = Path.Combine(dir, "plate.fxlyt") };
			var first = lay.Children.Single();
			lay.Children.Add(new FlatArranger.Placement(part.CutTech, new Point2(first.Pt.X + 160 + page.StdKerfWidth, first.Pt.Y), 0));
			Assert.Contains(Steps(lay), a => a.StartsWith("CLLaserCut") && a.EndsWith("grouped"));
			var layNc = Nc(lay);
			Assert.True(lay.SaveFX(ESaveFX.NoThumbnail));
			Machine.Reload(id);
			Assert.Null(Layout.LoadFX(lay.Filename, true));
			LayPackage pack;
			using (var zip = ZipFile.OpenRead(lay.Filename))
				pack = (LayPackage)zip.GetObject("Layout");
			Licensed(pack.Lay, mc, page);
			LaserLayoutTests.Kept.Keep(mc);
			Assert.IsType<CLGroup>(pack.Lay.Children.Single().Tech);
			Assert.Equal(Steps(lay), Steps(pack.Lay));
			Assert.Equal(layNc, Nc(pack.Lay));

			// A nest job made of that layout, as the engine makes one of a layout, saved as .fxjob, refused here for its
			// machine, read as NestJob.LoadFX reads it (its PostLoad run as LoadFX runs it past the machine check).
			var job = new NestJob(lay, true, false) { Filename = Path.Combine(dir, "plate.fxjob") };
			var jobSteps = job.Patterns.SelectMany(a => Steps(a.Layout)).ToList();
			var jobNc = job.Patterns.Select(a => Nc(a.Layout)).ToList();
			Assert.True(job.SaveFX(ESaveFX.NoThumbnail));
			Machine.Reload(id);
			Assert.Null(NestJob.LoadFX(job.Filename, true));
			NestJob backJob;
			using (var zip = ZipFile.OpenRead(job.Filename))
				backJob = (NestJob)zip.GetObject("Job");
			backJob.Config.Machine = mc;
			backJob.Config.LaserPage = page;
			typeof(NestJob).GetMethod("PostLoad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(backJob, null);
			foreach (var p in backJob.Patterns)
				Licensed(p.Layout, mc, page);
			LaserLayoutTests.Kept.Keep(mc);
			Assert.Equal(2, jobSteps.Count(a => a.StartsWith("point 110,30 Mark")));
			Assert.Equal(jobSteps, backJob.Patterns.SelectMany(a => Steps(a.Layout)));
			Assert.Equal(jobNc, backJob.Patterns.Select(a => Nc(a.Layout)));
		}

		// Gives the layout's cut configs the machine and page as a licensed caller gets them.
		static void Licensed(Layout lay, CutMachine mc, LaserDBPage page)
		{
			foreach (var config in lay.Children.Select(a => a.Tech.Config).Append(lay.Config).Distinct())
			{
				config.Machine = mc;
				config.LaserPage = page;
			}
		}

		// The plate's bend line made a Z bend with a prebend, a lateral shift, its place in the sequence and its tools:
		// saved as .fx and opened again, and copied as the engine copies an entity, it keeps them all.
		[Fact]
		public void BendLine_KeepsKindPrebendShiftSequenceAndTools_ThroughFxAndClone()
		{
			var dir = Engine.Dir;
			var part = FX.LoadPart(Engine.Dxf(dir));
			var bl = Assert.Single(part.Dwg.Bendlines);
			bl.Kind = E2Bendline.EKind.ZBend;
			bl.PrebendAngle = Math.PI / 4;
			bl.LateralShift = 1.5;
			bl.SeqNo = 3;
			bl.PunchName = "P-88";
			bl.DieName = "D-V12";
			string Bend(E2Bendline b) => $"{b.Kind} {b.PrebendAngle:F6} {b.LateralShift} {b.SeqNo} {b.PunchName} {b.DieName}";
			var fx = Path.Combine(dir, "plate.fx");
			using (var stm = File.Create(fx))
				part.SaveFX(stm, ESaveFX.NoThumbnail);

			Assert.Equal(Bend(bl), Bend(Assert.Single(FX.LoadPart(fx).Dwg.Bendlines)));
			Assert.Equal(Bend(bl), Bend(BA.Clone(bl)));
		}

		// A 50 long slot punched with a 20 long tool, a minimum overhang of 1 and overlaps of at least 2: three hits
		// spread so that together they reach the slot plus the minimum overhang.
		[Fact]
		public void PunchSlot_OfSeveralHits_ReachesTheSlotPlusTheMinimumOverhang()
		{
			var config = new CutConfig("1.0038", 1.5, new CutMachine(), Sheaf.EFilm.None, Sheaf.ETreatment.None);
			new PunchMetrics(config) { MinOverhang = 1, MinPunchOverlap = 2, MaxPunchOverlap = 0.9f };

			var count = config.SettingsPunchCAM.GetSlotPunchCount(50, 20, 5, out double punchLen);

			Assert.Equal(3, count);
			Assert.Equal(51, punchLen, 2);
		}
	}
}
