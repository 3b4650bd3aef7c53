using Flux.API;
using Xunit;

public class LibraryJobTests
{
	static LibraryJobTests()
	{
		// Without a licence the engine asks the UI to show the licence dialog; here the user closes it.
		Flux.Hub.RunAegisDlg = _ => { };
		Library.Init(ELib.FluxTest);
	}

	// Tool library query: a tool is found by name in the installed libraries of the data store.
	[Fact]
	public void ToolIsFoundInTheInstalledLibrary()
	{
		var die = Assert.IsType<BDie>(BToolLibrary.FindTool("D12"));
		Assert.Equal(12, die.VWidth, 3);
		var lib = BToolLibrary.Get(1);
		Assert.Equal("Standard tools", lib.Name);
		Assert.Contains(lib.Tools, t => t.Name == "P88" && t is BPunch);
	}
}
