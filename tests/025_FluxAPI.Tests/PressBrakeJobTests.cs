using System.Globalization;
using System.Text;
using Flux.API;
using Xunit;

/// <summary>
/// Bending on press brake 400001 with tool library 1 of the data stores, behind the Bend licence: each test begins
/// where Part.DoSwitchToBending goes on once its Permit.Bend check let it, and writes NC as ProgOutput.GenBendCode
/// does, through the Flux.API writers that Library.Init hooks into Hub.GenerateNC.
/// </summary>
public class PressBrakeJobTests
{
	static PressBrakeJobTests()
	{
		// Without a licence the engine asks the UI to show the licence dialog; here the user closes it.
		Flux.Hub.RunAegisDlg = _ => { };
		Library.Init(ELib.FluxTest);
	}

	/// <summary>A 160 x 110 Steel 2 mm plate with a hole and two bendlines "A90 R2 K0.4" at y = 20 and y = 90, tooled
	/// on the press brake given (400001 unless named). The machine is read from its store as Machine.Get reads it before
	/// its own licence check, and tool library 1 is installed as Machine.Install installs it.</summary>
	internal static Flux.Part Tooled(out string dir, string machine = "400001")
	{
		dir = Path.Combine(Path.GetTempPath(), "fluxapi-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		var sb = new StringBuilder();
		void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
		G(0, "SECTION"); G(2, "ENTITIES");
		G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
		foreach (var (x, y) in new[] { (0, 0), (160, 0), (160, 110), (0, 110) }) { G(10, x); G(20, y); }
		G(0, "CIRCLE"); G(8, "0"); G(10, 80); G(20, 55); G(30, 0); G(40, 10);
		foreach (var y in new[] { 20, 90 })
		{
			G(0, "LINE"); G(8, "0"); G(10, 0); G(20, y); G(30, 0); G(11, 160); G(21, y); G(31, 0);
			G(0, "TEXT"); G(8, "0"); G(10, 80); G(20, y + 1); G(30, 0); G(40, 2); G(1, "A90 R2 K0.4");
		}
		G(0, "ENDSEC"); G(0, "EOF");
		File.WriteAllText(Path.Combine(dir, "plate.dxf"), sb.ToString());

		var part = Flux.FX.LoadPart(Path.Combine(dir, "plate.dxf"));
		part.Info.MatlName = "Steel";
		part.Info.Thickness = 2;
		Flux.BendMachine bmc;
		using (var s = Flux.BA.OpenRead($"mc:{machine}/machine.curl"))
			bmc = (Flux.BendMachine)Flux.AuCurl.Load(s);
		bmc.Id = machine;
		if (Flux.BTLIndex.Installed.All(a => a.Id != 1))
			Flux.BToolLibrary.Install(1);

		Assert.Equal(Flux.EResult.OK, part.DoSyncCheck(Flux.EDoFlags.Default));
		Assert.Equal(Flux.EResult.OK, part.DoSwitchTo3D());
		Assert.Equal(Flux.EResult.OK, Flux.BendTech.Make(part, bmc));
		Assert.Equal(Flux.EResult.OK, part.DoBendTooling());
		// GenBendCode names the code file before it asks for the NC.
		part.Info.Dict["CodeFileName"] = Path.Combine(dir, "plate.nc");
		return part;
	}

	// Tooling: both bends get the punch and die of the library in one setup, a gauge on the 20 mm flange, no error.
	[Fact]
	public void Tooling_GivesToolsGaugeAndSequence()
	{
		var tech = Tooled(out _).BendTech;

		Assert.Equal(new[] { 0, 1 }, tech.Ops.Select(a => (int)a.SeqNo));
		Assert.All(tech.Ops, op =>
		{
			Assert.Equal(Flux.EBStatus.OK, op.State);
			Assert.Equal(("P88", "D12"), (op.UsedPunch.Name, op.UsedDie.Name));
			Assert.Equal(20, op.Gauges[0].Vec.Y, 3);
		});
		var setup = Assert.Single(tech.Setups);
		Assert.All(setup.Mounts, m => Assert.True(m.Length >= 160));
	}

	// ESA: one "Piega" block per bend with the bend length, thickness, tools and angle of the part.
	[Fact]
	public void NC_Esa_WritesEachBend()
	{
		var lines = ((string)Flux.Hub.GenerateNC(Tooled(out _), "esa")).Split('\n').Select(a => a.TrimEnd('\r')).ToList();

		Assert.Equal(2, lines.Count(a => a == "Piega"));
		var at = lines.IndexOf("Dati Generali");
		Assert.Equal(new[] { "160", "2" }, lines.Skip(at + 1).Take(2));
		Assert.Contains(@"\Kvfile\Mat\D12", lines);
		Assert.Contains(@"\Kvfile\Pnz\P88", lines);
		Assert.Equal(new[] { "90", "90" }, lines.Skip(lines.IndexOf("0.400000", at) + 1).Take(2));
	}

	// ESA: the tool table has four stations whatever the punch count, so a second punch leaves the header's length
	// (and the bend count and flat size after its stations) where one punch has them.
	[Fact]
	public void NC_Esa_TwoPunchMounts_KeepTheHeaderLength()
	{
		var part = Tooled(out _);
		var setup = part.BendTech.Setups[0];
		var punch = setup.Mounts.First(a => a.Tool is Flux.BPunch);
		setup.Mounts.Add(new Flux.BendMount(setup, punch.Tool, punch.Pieces, Flux.Geo.P3(punch.MountPt.X + 400, punch.MountPt.Y, punch.MountPt.Z), false));

		var lines = ((string)Flux.Hub.GenerateNC(part, "esa")).Split('\n').Select(a => a.TrimEnd('\r')).ToList();

		Assert.Equal(50, lines.IndexOf("Piega"));
		Assert.Equal("2", lines[34]);
	}

	// BNC: the part, tool and bend-step tables, with the material, thickness, tools and gauge of the part.
	[Fact]
	public void NC_Bnc_WritesPartToolsAndSteps()
	{
		var text = (string)Flux.Hub.GenerateNC(Tooled(out _), "cell5k");

		Assert.Contains("'Steel',2.00,", text);
		Assert.Contains("DA,'Wzg001','P88'", text);
		var steps = text.Substring(text.IndexOf("BEGIN_BIEGESCHRITTDATEN"));
		Assert.Contains("ZA,DA,2", steps);
		var gauge = text.Substring(text.IndexOf("DA,'Backgauge001'")).Split(',');
		Assert.Equal("20.00", gauge[3]);
	}

	// Lua sequence control on a press brake without a robot cell (400002, two gauge fingers): each bend stage is
	// written with its bend data and no robot data. The machine's template is read from a data folder of the test's own.
	[Fact]
	public void NC_Lua_WithoutRobotCell_WritesStagesWithoutRobotData()
	{
		var part = Tooled(out var dir, "400002");
		Directory.CreateDirectory(Path.Combine(dir, "Machine", "400002"));
		File.WriteAllText(Path.Combine(dir, "Machine", "400002", "seqcontrol.template"), "$homingData\n$bendingData");
		var dataDir = typeof(Flux.FX).GetField("mDataDir", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
		var shared = dataDir.GetValue(null);
		dataDir.SetValue(null, dir);
		try
		{
			var text = (string)Flux.Hub.GenerateNC(part, "lua");

			Assert.Equal(2, text.Split('\n').Count(a => a.Trim() == "bendData = {"));
			Assert.DoesNotContain("robotData", text);
		}
		finally { dataDir.SetValue(null, shared); }
	}

	// Cybelec: the program written beside the part's code file holds each bend's length, angle and gauge.
	[Fact]
	public void NC_Cybelec_WritesProgramFile()
	{
		var part = Tooled(out var dir);

		Assert.Equal(0, Flux.Hub.GenerateNC(part, "cybelec"));

		var text = File.ReadAllText(Path.Combine(dir, "plate.nc"));
		Assert.Contains("{  Thickness[  1]=}  2;", text);
		foreach (var n in new[] { 1, 2 })
		{
			Assert.Contains($"{{ BendLength[  {n}]=}}  160;", text);
			Assert.Contains($"{{      Angle[  {n}]=}}  90;", text);
			Assert.Contains($"{{      BG1.Y[  {n}]=}}  20;", text);
		}
	}

	// Saved as .fx and opened again: the folded model comes back whole, and the bending read from the file as
	// Part.LoadFX reads it keeps both ops with their punch, die and gauge; given its machine as a licensed caller
	// gets it (the licence refuses it here), it writes the same ESA NC as the part that was saved.
	[Fact]
	public void SavedTooledPart_LoadsBackWithItsOpsToolsGaugesAndNC()
	{
		var part = Tooled(out var dir);
		var nc = (string)Flux.Hub.GenerateNC(part, "esa");
		var fx = Path.Combine(dir, "plate.fx");
		Assert.True(part.SaveFX(fx, Flux.ESaveFX.NoThumbnail));

		var back = Flux.FX.LoadPart(fx);
		Assert.Equal(part.Model.Entities.Select(a => a.GetType()), back.Model.Entities.Select(a => a.GetType()));
		Flux.BendTech tech;
		using (var zip = System.IO.Compression.ZipFile.OpenRead(fx))
			tech = (Flux.BendTech)Flux.ZipArchiveExtensions.GetObject(zip, "Data\\BendTech", back);
		tech.BMachine = part.BendTech.BMachine;
		back.BendTech = tech;

		Assert.Equal(part.BendTech.Ops.Select(a => (a.SeqNo, a.UsedPunch.Name, a.UsedDie.Name, a.Gauges[0].Vec)),
			tech.Ops.Select(a => (a.SeqNo, a.UsedPunch.Name, a.UsedDie.Name, a.Gauges[0].Vec)));
		Assert.Single(tech.Setups);
		Assert.Equal(nc, (string)Flux.Hub.GenerateNC(back, "esa"));
	}

	// Simulation tree: a robot axis node posed on a step without a robot pose (no cell here) keeps its joint where it was.
	[Fact]
	public void SimBit_RobotAxisWithoutRobotPose_KeepsItsJoint()
	{
		var tech = Tooled(out _, "400002").BendTech;
		var root = new Flux.SimBit(Flux.SimBit.E.BendTech, tech, null);
		var mech = tech.SimMechanism.FindChild("Beam");
		mech.JValue = 7;

		new Flux.SimBit(Flux.SimBit.E.AxisX, mech, root).UpdateXfm();

		Assert.Equal(7, mech.JValue);
	}

	// Bend report: GenBendReport renders the shipped template that the settings name to HTML beside the part.
	[Fact]
	public void Report_RendersTheShippedBendTemplate()
	{
		var part = Tooled(out var dir);

		var po = Flux.ProgOutput.GenBendReport(part, -1, Path.Combine(dir, "plate-report"), Flux.Sheaf.ERepFormat.HTML);

		Assert.Equal(Flux.ProgOutput.EStatus.OK, po.Status);
		Assert.Contains("Bend report</p>", File.ReadAllText(po.OutputFile));
	}
}
