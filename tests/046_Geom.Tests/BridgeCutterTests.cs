using System.Linq;
using Xunit;
using static Geom.Tests.Shapes;

namespace Geom.Tests
{
	public class BridgeCutterTests
	{
		static PlineSet Parts() => Set(Rect(0, 0, 100, 50), Rect(105, 0, 100, 50), Rect(500, 500, 10, 10));

		[Fact]
		public void Process_JoinsNeighboursWithABridgeOfTheGivenWidth()
		{
			var bc = new BridgeCutter();
			bc.SetParameters(1000, 1000, 2, 10, 5);

			var result = bc.Process(Parts());

			Assert.Equal(1, result.Count);
			Assert.False(result.GetPline(0).Open);
			Assert.Equal(new[] { "105,24", "105,0", "205,0", "205,50", "105,50", "105,26", "100,26", "100,50", "0,50", "0,0", "100,0", "100,24", "105,24" },
				Points(result.GetPline(0)));
			Assert.True(bc.IsBridged(0));
			Assert.True(bc.IsBridged(1));
			Assert.False(bc.IsBridged(2));
		}

		[Fact]
		public void Process_DoesNotBridgeBeyondTheBlockSize()
		{
			var bc = new BridgeCutter();
			bc.SetParameters(150, 1000, 2, 10, 5);

			Assert.Equal(0, bc.Process(Parts()).Count);
			Assert.False(bc.IsBridged(0));
		}
	}
}
