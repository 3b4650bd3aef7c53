using Flux;
using Xunit;

namespace Flux.Tests
{
	public class BToolListsTests
	{
		public BToolListsTests() => Engine.Start();

		[Fact]
		public void Import_OfAFileNamingNoKnownTool_ReturnsNull()
		{
			var file = Path.Combine(Engine.Dir, "shop.btools");
			File.WriteAllText(file, "NoSuchPunch\nNoSuchDie\n");
			Assert.Null(BToolLists.Import(file));
		}
	}
}
