using Flux;
using Xunit;

/// <summary>
/// The program's start hands every argument to CmdProcessor.HandleFXCmd before anything else;
/// each command file (*.fxcmd, *.cmd) among them is run by CmdProcessor.Process.
/// </summary>
public class CommandFileTests
{
	static string CmdFile(string body)
	{
		var file = Path.Combine(Path.GetTempPath(), "fluxapp-" + Guid.NewGuid().ToString("N") + ".fxcmd");
		File.WriteAllText(file, body);
		return file;
	}

	// A message for a running copy is not run here: the start forwards it (single instance).
	[Fact]
	public void MessageForARunningCopyIsNotRunHere()
	{
		var file = CmdFile("[Header]\nType=FLUXCOMMANDFILE\n[Command]\nType=DISPLAYMESSAGE\nMessage=hello\n");
		bool ok = CmdProcessor.Process(file, out bool interactive, out bool dontStart);
		Assert.False(ok);
		Assert.True(interactive);
		Assert.True(dontStart);
	}
}
