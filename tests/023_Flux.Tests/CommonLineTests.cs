using Flux;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace Flux.Tests
{
	/// <summary>Common lines: the check of a nest cell's common-line length and the nodes of a common-line group.</summary>
	public class CommonLineTests : IDisposable
	{
		public CommonLineTests() => Engine.Start();

		public void Dispose() => Machine.Reload("97");

		static readonly Type Validator = typeof(NestCell).Assembly.GetType("Flux.CLValidator");

		// Edges of the scan as the nest's check makes them: a straight edge of the nest copy given.
		static object Edge(Point2 a, Point2 b) =>
			Activator.CreateInstance(Validator.GetNestedType("PEdge"), new Segment(a, b), (short)0, (short)-1);

		// Two level edges on one line running opposite ways, 0..100 and 120 back to 50: they share 50..100.
		[Fact]
		public void Overlap_OfOppositeCollinearEdges_IsTheSharedStretch()
		{
			var args = new object[] { Edge(Geo.P2(120, 0), Geo.P2(50, 0)), null, null };

			Assert.True((bool)Validator.GetNestedType("PEdge").GetMethod("GetOverlap").Invoke(Edge(Geo.P2(0, 0), Geo.P2(100, 0)), args));

			Assert.Equal(Geo.P2(50, 0), (Point2)args[1]);
			Assert.Equal(Geo.P2(100, 0), (Point2)args[2]);
		}

		// Two level edges on one line with a gap of 10, 0..100 and 200 back to 110: they lie 10 apart.
		[Fact]
		public void Distance_OfCollinearEdgesWithAGap_IsTheGap()
		{
			var other = Edge(Geo.P2(200, 0), Geo.P2(110, 0));

			var (dist, _) = ((double, Point2))Validator.GetNestedType("PEdge").GetMethod("GetDistance").Invoke(Edge(Geo.P2(0, 0), Geo.P2(100, 0)), new[] { other });

			Assert.Equal(10, dist, 6);
		}

		// A 100 x 100 part whose bottom runs 10..50 and then rounds up (radius 50) to its right side, with its left side
		// leaning out to 0 at the top; stacked 100 apart (and 150 apart across), each part's bottom shares 40 with the
		// top of the one below, and its rounding starts on that top, at the common line's end. Kerf 0.2, part gap 2.
		[Fact]
		public void CommonlineLength_OfARoundingStartingOnTheCommonLine_CountsTheCommonLines()
		{
			var part = new Pline();
			part.Add(Geo.P2(10, 0)).Add(Geo.P2(50, 0), Geo.P2(50, 50), true).Add(Geo.P2(100, 50)).Add(Geo.P2(100, 100)).Add(Geo.P2(0, 100));
			part.IsClosed = true;
			// The cell's owner only numbers it.
			var cell = new NestCell((NestData)FormatterServices.GetUninitializedObject(typeof(NestData)), 100, 100, 150, 100, 1, NestCell.EKind.Array, true)
			{
				Units = new[] { new NestCell.Unit(0, Point2.Zero) }
			};
			var validator = Activator.CreateInstance(Validator, 0.2, 2.0);

			var length = (double)Validator.GetMethod("GetCommonlineLength").Invoke(validator, new object[] { cell, new Outline(part) });

			// Two common lines of 40 over the cell's four copies.
			Assert.Equal(20, length, 6);
		}

		// Two 2500 x 100 plates a kerf apart make a common-line group over 5000 wide: a point on the second plate's
		// bottom, beside the junction where the common line meets it, is no junction.
		[Fact]
		public void JunctionPoint_OfAWideGroup_IsOnlyWhereTheCommonLineMeetsTheOuter()
		{
			var file = Engine.OutlineDxf(Engine.Dir, "wide", new[] { (0, 0), (2500, 0), (2500, 100), (0, 100) });
			var config = LaserLayoutTests.Config("97");
			var lay = new Layout(LaserLayoutTests.Tooled(file, config), true);
			var first = lay.Children.Single();
			lay.Children.Add(new FlatArranger.Placement(first.Tech, new Point2(first.Pt.X + 2500 + config.LaserPage.StdKerfWidth, first.Pt.Y), 0));
			Assert.NotEmpty(lay.Sequence);
			var group = Assert.Single(lay.Children.Select(a => a.Tech).OfType<CLGroup>());
			var isJunction = typeof(CLGroup).GetMethod("IsJunctionPoint", BindingFlags.NonPublic | BindingFlags.Instance);
			bool IsJunction(Point2 pt) => (bool)isJunction.Invoke(group, new object[] { config.SettingsLaserCAM.OuterCCW ? pt : pt * Matrix2.VMirror });

			var junction = group.Nodes.First(a => a.IsJunctionNode).Pt;

			Assert.True(IsJunction(junction));
			Assert.False(IsJunction(junction + new Vector2(100, 0)));
		}
	}
}
