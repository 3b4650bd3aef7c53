using Flux;
using System.Globalization;
using System.Text;
using Xunit;

namespace Flux.Tests
{
	public class DrawingTests
	{
		public DrawingTests() => Engine.Start();

		/// <summary>Two 100 x 60 plates side by side, each holding its part number as a TEXT.</summary>
		static string TwoPlatesDxf(string dir)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			foreach (var (x, pn) in new[] { (0, "A1"), (150, "B2") })
			{
				G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
				foreach (var (px, py) in new[] { (x, 0), (x + 100, 0), (x + 100, 60), (x, 60) }) { G(10, px); G(20, py); }
				G(0, "TEXT"); G(8, "0"); G(10, x + 20); G(20, 30); G(30, 0); G(40, 5); G(1, "PN: " + pn);
			}
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, "plates.dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}

		[Fact]
		public void ExplodeDrawing_TwoPlatesWithPnTexts_GivePartsA1AndB2KeepingTheirTexts()
		{
			var dwg = FX.LoadPart(TwoPlatesDxf(Engine.Dir)).Dwg;

			var parts = dwg.ExplodeDrawing().OrderBy(p => p.Info.Name).ToList();

			Assert.Equal(new[] { "A1", "B2" }, parts.Select(p => p.Info.Name));
			Assert.All(parts, p => Assert.Equal("PN: " + p.Info.Name, Assert.Single(p.Dwg.Entities.OfType<E2Text>()).Text));
		}

		/// <summary>What a drawing shows of an entity: its kind, outline points, distance to a probe point, and what geometry does not show.</summary>
		static string Look(Entity2 e)
		{
			var pts = string.Join(" ", e.GetOuterPoints().Select(p => FormattableString.Invariant($"{p.X:F4},{p.Y:F4}")));
			var more = e switch
			{
				E2Text t => t.Text,
				E2Point p => p.Mode.ToString(),
				E2Dimension d => d.Text,
				_ => ""
			};
			return FormattableString.Invariant($"{e.GetType().Name} [{pts}] {e.DistTo(new Point2(7, 3)):F4} {more}");
		}

		[Fact]
		public void CopiedEntities_OfEachKindTheReadersMake_EqualTheirSources()
		{
			var src = new Drawing2();
			src.Blocks.Add(new Block2("B", new Point2(1, 1), new Entity2[] { new E2Pline(Pline.MakeCircle(new Point2(9, 5), new Point2(5, 5))) }));
			var dimBlock = new Block2("*D1", Point2.Zero, new Entity2[] { new E2Pline(Pline.MakeLine(new Point2(0, 0), new Point2(40, 0))), new E2Text("40", new Point2(20, 1), 3, "simplex") });
			var ents = new Entity2[]
			{
				new E2Text("PN: A1", new Point2(10, 20), 5, "simplex", 0.3) { Oblique = 0.2, XScale = 0.8, DYExtra = 1, Alignment = ETextAlign.MiddleCenter },
				new E2Point(new Point2(3, 4)) { Mode = EPDMode.Cross },
				new E2Spline(new Spline2(new[] { new Point2(0, 0), new Point2(10, 20), new Point2(30, 0) }, new double[] { 0, 0, 0, 1, 1, 1 }, new[] { 1, 0.6, 1 })),
				new E2Solid(new[] { new Point2(0, 0), new Point2(4, 0), new Point2(0, 3), new Point2(4, 3) }),
				new E2Insert("B") { Pt = new Point2(50, 10), XScale = 2, YScale = 1.5, Angle = 0.4 },
				new E2Dimension(dimBlock) { InsPt = new Point2(5, 40) },
				new E2Dim2P(new Point2(0, 0), new Point2(100, 0), new Point2(50, -12), 0, "") { ArrowSize = 4 },
				new E2DimOrd(new Point2(30, 20), new Point2(0, 0), new Point2(40, 35), 0, "", ETextAlign.CenterCenter),
				new E2DimAngle(new Point2(0, 0), new Point2(20, 0), new Point2(0, 20), new Point2(15, 15), "", true, false),
				new E2DimRad(new Point2(20, 15), 5, new Point2(35, 25), E2DimRad.EKind.Diameter, "", true),
				new E2DimCallout(new Point2(60, 30), new Point2(80, 45), "NOTE"),
				new E2Leader(new[] { new Point2(70, 10), new Point2(85, 20), new Point2(95, 20) }, true),
			};
			// Dimension texts 3 high (the settings give dimensions no text size).
			ents.OfType<E2Dimension>().ForEach(d => d.TxtSize = 3);
			ents.ForEach(src.Entities.Add);

			// A part drawing gets copies of the entities, as ExplodeDrawing and the nesting's block parts make them.
			var copy = new Drawing2();
			copy.Blocks.AddRange(src.Blocks);
			src.Entities.ForEach(e => copy.Entities.Add(BA.Clone(e)));

			Assert.Equal(src.Entities.Select(Look), copy.Entities.Select(Look));
		}

		// A linear dimension without its own text shows what it measures: scaled with the drawing, it shows the new length.
		[Fact]
		public void ScaledDrawing_LinearDimensionWithoutText_ShowsTheNewLength()
		{
			var dwg = new Drawing2();
			var dim = new E2Dim2P(new Point2(0, 0), new Point2(100, 0), new Point2(50, -12), 0, "");
			dwg.Entities.Add(dim);
			dim.TxtSize = 3;
			Assert.NotEmpty(dim.GetOuterPoints());
			Assert.Equal(100, double.Parse(dim.Text, CultureInfo.InvariantCulture));

			dwg.XForm(Matrix2.Scaling(Point2.Zero, 2, 2));

			Assert.NotEmpty(dim.GetOuterPoints());
			Assert.Equal(200, double.Parse(dim.Text, CultureInfo.InvariantCulture));
		}
	}
}
