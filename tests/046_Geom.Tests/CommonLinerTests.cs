using System.Linq;
using Xunit;
using static Geom.Tests.Shapes;

namespace Geom.Tests
{
	public class CommonLinerTests
	{
		// Two 100 x 50 parts side by side share the edge x = 100; a third part stands alone.
		static CommonLiner Marked()
		{
			var cl = new CommonLiner();
			cl.SetInput(Set(Rect(0, 0, 100, 50), Rect(100, 0, 100, 50), Rect(300, 0, 50, 50)));
			cl.MarkCommon();
			return cl;
		}

		[Fact]
		public void MarkCommon_FindsTheSharedPair()
		{
			var cl = Marked();

			Assert.True(cl.HasCommonLines(0));
			Assert.True(cl.HasCommonLines(1));
			Assert.False(cl.HasCommonLines(2));
			Assert.Equal((0u << 16) + 1, cl.GetSharePair(0));
			Assert.Equal(0u, cl.GetSharePair(1));
		}

		[Fact]
		public void GetSharePair_BeforeMarkCommon_LeavesTheCommonCutAsItWas()
		{
			var cl = new CommonLiner();
			cl.SetInput(Set(Rect(0, 0, 100, 50), Rect(100, 0, 100, 50), Rect(300, 0, 50, 50)));
			Assert.Equal((0u << 16) + 1, cl.GetSharePair(0));
			cl.MarkCommon();

			var paths = All(cl.PostProcess(0)).Select(Points).ToList();

			Assert.Equal(All(Marked().PostProcess(0)).Select(Points), paths);
		}

		[Theory]
		[InlineData(0)] // common cut
		[InlineData(1)] // notch hole
		[InlineData(3)] // part by part
		public void PostProcess_CutsSharedEdgeOnceAndOuterContourOnce(int mode)
		{
			var cl = Marked();
			cl.GetSharePair(0);

			var paths = All(cl.PostProcess(mode)).Select(Points).ToList();

			// the lone part has nothing in common and is left out
			Assert.Equal(2, paths.Count);
			Assert.Contains(new[] { "100,-5", "100,0", "100,50", "100,55" }, paths);
			Assert.Contains(new[] { "205,25", "200,25", "200,0", "0,0", "0,50", "100,50", "200,50", "200,25", "205,25" }, paths);
		}

		[Fact]
		public void PostProcess_OuterShapeCutsEachPartAndSkipsTheCommonEdgeSecondTime()
		{
			var cl = Marked();

			var paths = All(cl.PostProcess(2)).Select(Points).ToList();

			Assert.Equal(2, paths.Count);
			Assert.Equal(new[] { "50,-5", "50,0", "0,0", "0,50", "100,50", "100,0", "50,0", "50,0" }, paths[0]);
			Assert.Equal(new[] { "100,45", "100,50", "200,50", "200,0", "100,0", "100,5" }, paths[1]);
		}
	}
}
