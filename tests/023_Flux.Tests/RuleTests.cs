using Flux;
using System.Net;
using Xunit;

namespace Flux.Tests
{
	public class RuleTests
	{
		public RuleTests() => Engine.Start();

		[Fact]
		public void Nesting_ArrayNester_FillsTheSheetAtLeastAsWellAsOnePlainArray()
		{
			// 1000 x 500 sheet, part bound 100 x 60, pitch 110 x 70: the plain array holds 9 x 7.
			var nester = new OnePartNester(1000, 500, 100, 60, 110, 70);
			var plain = nester.DoOneArray(false);
			Assert.Equal((9, 7), (plain.Cols, plain.Rows));

			var blocks = nester.DoNesting();

			Assert.True(blocks.Sum(b => b.Cols * b.Rows) >= 63);
			foreach (var b in blocks)
			{
				var (w, h) = b.Rotate ? (70.0, 110.0) : (110.0, 70.0);
				Assert.True(b.Pt.X + b.Cols * w - 10 <= 1000 + 1e-6 && b.Pt.Y + b.Rows * h - 10 <= 500 + 1e-6);
			}
		}

		[Fact]
		public void Nesting_ArrayNester_PartWithUnequalGaps_KeepsEveryBlockOnTheSheet()
		{
			// 1000 x 1000 sheet, part bound 300 x 100, pitch 300 x 200: a row of turned parts takes 300 of height.
			var nester = new OnePartNester(1000, 1000, 300, 100, 300, 200);

			var blocks = nester.DoNesting();

			Assert.Equal(18, blocks.Sum(b => b.Cols * b.Rows));
			foreach (var b in blocks)
			{
				var (w, h) = b.Rotate ? (200.0, 300.0) : (300.0, 200.0);
				var (gw, gh) = b.Rotate ? (100.0, 0.0) : (0.0, 100.0);
				Assert.True(b.Pt.X + b.Cols * w - gw <= 1000 + 1e-6 && b.Pt.Y + b.Rows * h - gh <= 1000 + 1e-6);
			}
		}

		[Fact]
		public void BendDeduction_StandardCalc_PicksDieWidthForThickness()
		{
			StdBendCalc.It.GetDieVRange(2.0, out var min, out var max);
			Assert.Equal((9, 27), (min, max));

			var v = StdBendCalc.It.SuggestDieWidth(2.0, 2.0, Math.PI / 2);
			Assert.InRange(v, min, max);
		}

		// The 3D readers join a face's edges end to start and turn round those that run the other way: each kind of
		// curve they make (IGES 110, 100, 126, 106, 104 and 112), flipped, runs back over the same points.
		[Fact]
		public void Curves_Flipped_RunFromTheOldEndToTheOldStartThroughTheSameMidpoint()
		{
			var curves = new Curve3[]
			{
				new Line3(Geo.P3(100, 0, 0), Geo.P3(0, 0, 0)),
				new Arc3(Matrix3.Translation(96, 0, 4), 4, Math.PI / 2),
				new NurbCurve3(new[] { Geo.P3(0, 0, 0), Geo.P3(10, 0, 0), Geo.P3(10, 10, 0) }, new double[] { 0, 0, 0, 1, 1, 1 }, new[] { 1, Math.Sqrt(0.5), 1 }),
				new NurbCurve3(new[] { Geo.P3(0, 0, 0), Geo.P3(10, 0, 0), Geo.P3(10, 5, 3) }, new double[] { 0, 0, 1, 2, 2 }),
				new ConicCurve3(new double[] { 1, 0, 4, 0, 0, -400, 0, 20, 0, 0, 10 }, 1),
				new PiecewiseCubic3(new double[] { 0, 1, 2 }, new double[] { 0, 10, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 10, 10, 0, 0, 1, 2, 1, 0, 0, 0, 0, 0 }),
			};

			foreach (var c in curves)
			{
				var f = c.Flipped();
				Assert.True(f.Start.DistTo(c.End) < 1e-9 && f.End.DistTo(c.Start) < 1e-9 && f.Midpoint.DistTo(c.Midpoint) < 1e-9,
					$"{c.GetType().Name} from {c.Start} via {c.Midpoint} to {c.End}, flipped from {f.Start} via {f.Midpoint} to {f.End}");
			}
		}

		[Fact]
		public void BackGaugePath_FromTheColdZoneIntoTheHotZone_RaisesTheRulersBeforeEnteringAndEndsAtTheTarget()
		{
			// Warm edge at Y 100, cold edge at Y 200, safety height Z 150: two rulers go from Y 300 to Y 50 at a new X,
			// both at Z 50.
			var data = new BGPathData(100, 200, 150, 10);
			var from = new[] { Geo.P3(500, 300, 50), Geo.P3(900, 300, 50) };
			var to = new[] { Geo.P3(400, 50, 50), Geo.P3(800, 50, 50) };

			var path = data.GetPath(from, to).Take(20).ToList();

			var steps = string.Join(" | ", path.Select(s => string.Join("; ", s)));
			Assert.True(path.Count < 20 && path.Last().EQ(to), steps);
			// A ruler crosses into the hot zone (Y 100 or less) only at the safety height.
			var prev = from;
			foreach (var step in path)
			{
				for (int i = 0; i < step.Length; i++)
					if (prev[i].Y > 100 && step[i].Y <= 100)
						Assert.True(prev[i].Z == 150 && step[i].Z == 150, steps);
				prev = step;
			}
		}

		[Fact]
		public void Analytics_WithoutCredentials_SendsNothing()
		{
			HttpListener listener = null;
			var got = false;
			try
			{
				listener = new HttpListener();
				listener.Prefixes.Add("http://localhost:12001/");
				listener.Start();
				listener.BeginGetContext(_ => got = true, null);
			}
			catch (HttpListenerException)
			{
				listener = null;
			}
			try
			{
				ValdanoAnalytics.AppStarted();
				Thread.Sleep(300);
				Assert.False(got);
			}
			finally
			{
				listener?.Close();
			}
		}
	}
}
