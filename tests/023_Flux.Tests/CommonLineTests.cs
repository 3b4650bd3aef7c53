using Flux;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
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
	}
}
