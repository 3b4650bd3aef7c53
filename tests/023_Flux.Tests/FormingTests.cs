using Flux;
using Xunit;

namespace Flux.Tests
{
	public class FormingTests
	{
		public FormingTests() => Engine.Start();

		[Fact]
		public void Height_OfAFormingWithoutOwner_IsItsFullDepth()
		{
			// A cylinder wall of radius 5 reaching 2 deep, as a forming of the library holds it: no plane owns it.
			var wall = new Cylinder(new Line3(Geo.P3(0, 0, 0), Geo.P3(0, 0, 2)), new Line3(Geo.P3(5, 0, 0), Geo.P3(5, 0, 2)), 0, Math.PI);
			var forming = new Forming(null, new Surface[] { wall }, new Pline[0], "", CoordSystem.World, 1);
			Assert.Equal(2, forming.Height, 3);
		}
	}
}
