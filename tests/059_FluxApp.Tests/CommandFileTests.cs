using System.Xml.Linq;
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

	// Flux.exe's start (AppCore) is FX.Init, which opens the data stores (*.wad) beside the program, then the command
	// files. The command file runs here on this folder's stores, which Flux.exe's build folder holds too.
	[Fact]
	public void DxfToModelPathCommandFile_RunsOnTheStoresBesideFluxExe()
	{
		var dir = Path.Combine(Path.GetTempPath(), "fluxapp-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		var dxf = Path.Combine(dir, "plate.dxf");
		File.WriteAllText(dxf, string.Join("\n", "0", "SECTION", "2", "ENTITIES", "0", "LWPOLYLINE", "8", "0", "90", "4", "70", "1",
			"10", "0", "20", "0", "10", "100", "20", "0", "10", "100", "20", "60", "10", "0", "20", "60", "0", "ENDSEC", "0", "EOF") + "\n");
		var xml = Path.Combine(dir, "plate.xml");
		var file = CmdFile($"[Header]\nType=FLUXCOMMANDFILE\n[Command]\nType=DXFTOMODEL2DPATH\nInput={dxf}\nOutput={xml}\n");
		// The host's licence dialog, closed unanswered: the licence stays refused.
		Hub.RunAegisDlg = _ => { };
		FX.Init();

		CmdProcessor.Process(file, out _, out _);

		Assert.Contains("Status=0, OK", File.ReadAllText(file));
		Assert.Equal("Drawing", XDocument.Load(xml).Root.Name.LocalName);
		var exeDir = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fluxapp.dir")).Trim();
		var stores = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.wad").Select(Path.GetFileName);
		Assert.Equal(stores.OrderBy(a => a), Directory.GetFiles(exeDir, "*.wad").Select(Path.GetFileName).OrderBy(a => a));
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
