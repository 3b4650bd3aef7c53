using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Flux;
using Xunit;

/// <summary>
/// BULKTOOLMANIFEST as the program's command processor runs it: first its hidden rendering window, whose GL surface
/// draws the part and tool pictures, then each part loaded from its .fx.
/// </summary>
public class ToolManifestCommandTests
{
	// The GL surface is a Windows Forms control, which needs a display off Windows: without one, an X server of its own
	// (with its access key), which ends with the test run (xvfb-run stops it when its command, reading this process's
	// pipe, ends).
	static Process sDisplay;

	static void Display()
	{
		if (Environment.OSVersion.Platform == PlatformID.Win32NT || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || sDisplay != null)
			return;
		sDisplay = Process.Start(new ProcessStartInfo("xvfb-run", "-a sh -c \"echo $DISPLAY; echo $XAUTHORITY; exec cat\"")
		{
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		});
		Environment.SetEnvironmentVariable("DISPLAY", sDisplay.StandardOutput.ReadLine());
		Environment.SetEnvironmentVariable("XAUTHORITY", sDisplay.StandardOutput.ReadLine());
	}

	// A bent plate tooled on press brake 400001 (read from its store as Machine.Get reads it before its licence check),
	// keeping its flat size as a caller without prompts does, and saved as .fx; and a command file that asks for its
	// tool manifest.
	static (string fx, string cmd, BendMachine bmc) ManifestOfTooledPlate(string dir)
	{
		Display();
		Hub.RunAegisDlg = _ => { };
		FX.Init();
		var part = FX.LoadPart(PlateDxf(dir));
		part.Info.MatlName = "Steel";
		part.Info.Thickness = 2;
		Assert.Equal(EResult.OK, part.DoSwitchTo3D(EDoFlags.Default));
		BendMachine bmc;
		using (var s = BA.OpenRead("mc:400001/machine.curl"))
			bmc = (BendMachine)AuCurl.Load(s);
		bmc.Id = "400001";
		if (BTLIndex.Installed.All(a => a.Id != 1))
			BToolLibrary.Install(1);
		Assert.Equal(EResult.OK, BendTech.Make(part, bmc, EDoFlags.Default));
		part.BendTech.Inventory = bmc.Inventory;
		BendTooler.Process(part.BendTech, EDoFlags.FirstCut | EDoFlags.HonorFlatSize);
		Assert.NotNull(part.BendTech.Ops.Single().UsedPunch);
		var fx = Path.Combine(dir, "plate.fx");
		Assert.True(part.SaveFX(fx, ESaveFX.NoThumbnail));
		var file = Path.Combine(dir, "job.fxcmd");
		File.WriteAllText(file, $"[Header]\nType=FLUXCOMMANDFILE\n[Command]\nType=BULKTOOLMANIFEST\nOutputFolder={Path.Combine(dir, "manifest")}\nPartCount=1\nPart1={fx}\n");
		return (fx, file, bmc);
	}

	static string NewDir()
	{
		var dir = Path.Combine(Path.GetTempPath(), "fluxapp-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	// The command opens its hidden rendering window, whose GL surface gets its OpenGL context, then loads the .fx
	// without its bending, since the licence refuses the press brake the bending names, and answers that the part has
	// no bend-tech.
	[Fact]
	public void BulkToolManifestCommandFile_OpensItsRenderingWindowThenMeetsTheLicenceOnThePartsBending()
	{
		var (fx, file, bmc) = ManifestOfTooledPlate(NewDir());

		Assert.False(CmdProcessor.Process(file, out _, out _));

		Assert.Contains($"Status=2, Part has no bend-tech ({fx})", File.ReadAllLines(file));
		Assert.True(Lux.Ready);
		Assert.NotNull(LuxPanel.It);
		Assert.False(bmc.IsInstallable);
	}

	// Past the licence, with the press brake kept as Machine.Get keeps it right after its check: the .fx opens with its
	// bending, and the manifest holds the part, its bend's tools and the pictures drawn through the GL surface.
	[Fact]
	public void BulkToolManifestCommandFile_PastTheLicence_WritesPartsToolsAndTheirPictures()
	{
		var dir = NewDir();
		var (_, file, bmc) = ManifestOfTooledPlate(dir);
		Kept.Keep(bmc);
		try
		{
			Assert.True(CmdProcessor.Process(file, out _, out _), File.ReadAllText(file));
		}
		finally
		{
			Machine.Reload(bmc.Id);
		}

		var manifest = Path.Combine(dir, "manifest");
		var bend = XDocument.Load(Path.Combine(manifest, "part", "parts.xml")).Descendants("Bend").Single();
		Assert.Equal(("P88", "D12"), ((string)bend.Attribute("Punch"), (string)bend.Attribute("Die")));
		var tools = XDocument.Load(Path.Combine(manifest, "tool", "tools.xml")).Descendants("Tool").Select(a => (string)a.Attribute("Name"));
		Assert.Equal(new[] { "P88", "D12" }, tools);
		// The part's picture shows its shaded faces and edges; each tool's, named by its order number, its outline.
		Assert.True(Drawn(Path.Combine(manifest, "part", "plate.png")) > 1000);
		Assert.Equal(new[] { "1001.png", "1002.png" }, Directory.GetFiles(Path.Combine(manifest, "tool"), "*.png").Select(Path.GetFileName).OrderBy(a => a));
		Assert.All(new[] { "1001.png", "1002.png" }, a => Assert.True(Drawn(Path.Combine(manifest, "tool", a)) > 100));
	}

	/// <summary>The count of pixels the picture draws on its transparent background.</summary>
	static int Drawn(string png)
	{
		using var bmp = new System.Drawing.Bitmap(png);
		var n = 0;
		for (var y = 0; y < bmp.Height; ++y)
			for (var x = 0; x < bmp.Width; ++x)
				if (bmp.GetPixel(x, y).A != 0)
					++n;
		return n;
	}

	class Kept : CutMachine
	{
		public static void Keep(Machine mc) => All[mc.Id] = mc;
	}

	/// <summary>A 100 x 60 plate with a 90° bend across it at y = 30.</summary>
	static string PlateDxf(string dir)
	{
		var sb = new StringBuilder();
		void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
		G(0, "SECTION"); G(2, "ENTITIES");
		G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
		foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 60), (0, 60) }) { G(10, x); G(20, y); }
		G(0, "LINE"); G(8, "0"); G(10, 0); G(20, 30); G(30, 0); G(11, 100); G(21, 30); G(31, 0);
		G(0, "TEXT"); G(8, "0"); G(10, 50); G(20, 31); G(30, 0); G(40, 2); G(1, "A90 R1 K0.5");
		G(0, "ENDSEC"); G(0, "EOF");
		var file = Path.Combine(dir, "plate.dxf");
		File.WriteAllText(file, sb.ToString());
		return file;
	}
}
