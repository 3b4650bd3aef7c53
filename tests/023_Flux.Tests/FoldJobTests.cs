using Flux;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Flux.Tests
{
	/// <summary>
	/// Folding on panel bender 110001 of the data stores, behind the Fold licence: the test begins where
	/// Part.DoSwitchToFolding goes on once its Permit.Fold check let it, and writes the program as the
	/// FOLDNCCODE command does (ProgOutput.GenFoldCode).
	/// </summary>
	public class FoldJobTests
	{
		public FoldJobTests() => Engine.Start();

		/// <summary>A box of Steel 1 mm: a 300 x 200 base (between its bendlines) with a 20 mm flange on each side,
		/// bent up "A90 R1 K0.5", its corners notched 25 x 25.</summary>
		static string BoxDxf(string dir)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			var outline = new[] { (25, 0), (315, 0), (315, 25), (340, 25), (340, 215), (315, 215), (315, 240), (25, 240), (25, 215), (0, 215), (0, 25), (25, 25) };
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, outline.Length); G(70, 1);
			foreach (var (x, y) in outline) { G(10, x); G(20, y); }
			foreach (var (x1, y1, x2, y2) in new[] { (25, 20, 315, 20), (25, 220, 315, 220), (20, 25, 20, 215), (320, 25, 320, 215) })
			{
				G(0, "LINE"); G(8, "0"); G(10, x1); G(20, y1); G(30, 0); G(11, x2); G(21, y2); G(31, 0);
				G(0, "TEXT"); G(8, "0"); G(10, (x1 + x2) / 2); G(20, (y1 + y2) / 2); G(30, 0); G(40, 2); G(1, "A90 R1 K0.5");
			}
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, "box.dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}

		// Each side gets one fold up to 90°, gauged 10 inside its flange, with no fault; the program holds the
		// box's finished size and, per side, the flange height (20 - 1.18 + R + t) and the angle.
		/// <summary>The box switched to 3D and tooled for folding on 110001.</summary>
		static Part FoldedBox(string dir, out FoldMachine fmc)
		{
			var part = FX.LoadPart(BoxDxf(dir));
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 1;
			// The machine as Machine.Get reads it, before its own licence check.
			using (var s = BA.OpenRead("mc:110001/machine.curl"))
				fmc = (FoldMachine)AuCurl.Load(s);
			fmc.Id = "110001";

			var flags = EDoFlags.Default | EDoFlags.PrepareForFold;
			Assert.Equal(EResult.OK, part.DoSwitchTo3D(flags));
			Assert.Equal(EResult.OK, FoldTech.PreBuildCheck(part, fmc));
			part.FoldTech = new FoldTech(part, fmc);
			Assert.Equal(EResult.OK, new FTooler(part.FoldTech).DoTooling(flags));
			return part;
		}

		[Fact]
		public void Folding_ToolsEachSideAndProgramHoldsItsFold()
		{
			var dir = Engine.Dir;
			var part = FoldedBox(dir, out _);

			var ops = part.FoldTech.Ops;
			Assert.Equal(4, ops.Select(a => a.Section).Distinct().Count());
			Assert.All(ops, op =>
			{
				Assert.Equal(EFStatus.OK, op.State);
				Assert.False(op.IsDownFold);
			});

			var sides = XDocument.Load(ProgOutput.GenFoldCode(part, dir, null).OutputFile).Root;
			Assert.Equal(("Steel", "1"), ((string)sides.Element("Materiale"), (string)sides.Element("Spessore")));
			Assert.Equal(("301.64", "201.64"), ((string)sides.Element("LunghezzaFinito"), (string)sides.Element("LarghezzaFinito")));
			var lati = sides.Element("Lati").Elements("Lato").ToList();
			Assert.Equal(new[] { "85", "85", "135", "135" }, lati.Select(a => (string)a.Element("XSx")));
			Assert.All(lati, lato =>
			{
				var fold = Assert.Single(lato.Descendants("FZ"), a => (int)a.Element("NumeroFz") == 1);
				Assert.Equal(("20.82", "90"), ((string)fold.Element("Par1"), (string)fold.Element("Par3")));
			});
		}

		// A narrower left jaw gap on the first fold is sent once, as the absolute split of that fold; the side's
		// referencing only looks at the jaw and writes nothing.
		[Fact]
		public void Folding_CustomJawGapOfTheFirstFoldIsSentOnce()
		{
			var dir = Engine.Dir;
			var part = FoldedBox(dir, out _);
			var op0 = part.FoldTech.Ops[0];
			op0.LeftGap -= 10;
			Assert.True(op0.HasCustomJawGap);

			var sides = XDocument.Load(ProgOutput.GenFoldCode(part, dir, null).OutputFile).Root;
			Assert.Single(sides.Descendants("FZ"), a => (int)a.Element("NumeroFz") == 12);
		}

		// Saved as .fx and opened again: the folded model comes back, and the folding names its machine, which the
		// licence refuses here. Read from the file as Part.LoadFX reads it, and given the machine as a licensed caller
		// gets it, the folding keeps each fold step (side, order, direction, flexes) and writes the same program.
		[Fact]
		public void SavedFoldedBox_LoadsBackWithItsFoldSteps()
		{
			var dir = Engine.Dir;
			var part = FoldedBox(dir, out var fmc);
			var program = File.ReadAllText(ProgOutput.GenFoldCode(part, dir, null).OutputFile);
			var fx = Path.Combine(dir, "box.fx");
			using (var stm = File.Create(fx))
				part.SaveFX(stm, ESaveFX.NoThumbnail);

			Machine.Missing = null;
			var back = FX.LoadPart(fx);
			Assert.Equal(part.Model.Entities.Count, back.Model.Entities.Count);
			Assert.Null(back.FoldTech);
			Assert.Contains("110001", Machine.Missing);
			FoldTech tech;
			using (var zip = System.IO.Compression.ZipFile.OpenRead(fx))
				tech = (FoldTech)zip.GetObject("Data\\FoldTech", back);
			tech.FMachine = fmc;
			back.FoldTech = tech;

			string Step(FoldOp op) => $"{op.Section.Name} {op.SeqNo} {op.IsDownFold} {string.Join(",", op.Flexes.Select(a => a.UID))}";
			Assert.Equal(part.FoldTech.Ops.Select(Step), tech.Ops.Select(Step));
			Assert.Equal(program, File.ReadAllText(ProgOutput.GenFoldCode(back, dir, null).OutputFile));
		}
	}
}
