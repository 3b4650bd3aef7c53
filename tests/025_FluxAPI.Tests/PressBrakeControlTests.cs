using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// NC for the other press-brake controls, behind the Bend licence as PressBrakeJobTests: the plate of
/// PressBrakeJobTests.Tooled, tooled the same way on press brake 400002 (two back gauges, clamps, tool numbers, the
/// control keys and program templates), and written as ProgOutput.GenBendCode writes the program of its one setup.
/// </summary>
public class PressBrakeControlTests
{
	// Each control writes both bends of the plate with their angle (90) and length (160) and the tools P88 and D12,
	// by name or by the tool number 400002 gives them (P88 1, D12 2; Beldavex adds the order number, 1001 and 1002).
	// Cincinnati writes inches (160 mm = 6.299").
	[Theory]
	[InlineData("accurpress", "<bend_angle>90</bend_angle>", "<bend_length>160</bend_length>", "<id>P88</id>", "<id>D12</id>")]
	[InlineData("beldavex", "\"BendingAngle\": 90.0", "\"BendingLength\": 160.0", "\"BendingToolUniqueId\": \"1 (1001)\"", "\"BendingToolUniqueId\": \"2 (1002)\"")]
	[InlineData("cincinnati", "RevAngle=\"90\"", "BendLen=\"6.299\"", "<ToolSetup Name=\"1\"", "<ToolSetup Name=\"2\"")]
	[InlineData("trumpfdlc", " A90.00 ", " K160.0 ", " T1 ", " W2 ")]
	[InlineData("trumpfdld", "<BendAngle unit=\"Degrees\" value=\"90\" />", "<BendLength unit=\"MilliMeter\" value=\"160\" />", "<ToolName unit=\"Text\" value=\"1\" />", "<ToolName unit=\"Text\" value=\"2\" />")]
	[InlineData("delemdld", "<BendAngle unit=\"Degrees\" value=\"90\" />", "<BendLength unit=\"MilliMeter\" value=\"160\" />", "<ToolName unit=\"Text\" value=\"1\" />", "<ToolName unit=\"Text\" value=\"2\" />")]
	[InlineData("komatsu", "Angle:90 ", "Length:160 ", "Tool = 1:'P88'  Type:2", "Tool = 2:'D12'  Type:3")]
	[InlineData("muratec", "<BendingAngle>90</BendingAngle>", "<Width>160</Width>", "<Punch>P88</Punch>", "<Die>D12</Die>")]
	[InlineData("safanpbp", "<Alfa>90</Alfa>", "<BendLength>160</BendLength>", "<PunchTypeName>1</PunchTypeName>", "<DieTypeName>2</DieTypeName>")]
	[InlineData("telnevel", " ANGLE 90 ", " LENGTH 160 ", " PUNCH P88 ", " DIE D12")]
	public void NC_OtherControls_WriteBothBendsWithTheirTools(string post, string angle, string length, string punch, string die)
	{
		var part = PressBrakeJobTests.Tooled(out var dir, "400002");
		// GenBendCode asks a machine with a program per setup for each setup's program: here the first.
		part.BendTech.NCIndex = 0;

		var text = Text(Flux.Hub.GenerateNC(part, post), dir);

		Assert.Equal(2, Regex.Matches(text, Regex.Escape(angle)).Count);
		Assert.Equal(2, Regex.Matches(text, Regex.Escape(length)).Count);
		Assert.Contains(punch, text);
		Assert.Contains(die, text);
	}

	// Safan PBP copies the Y-axis correction keys from the template once per bend step: each key twice for the two bends.
	[Fact]
	public void NC_SafanPbp_WritesEachCorrectionKeyOncePerBend()
	{
		var part = PressBrakeJobTests.Tooled(out var dir, "400002");
		part.BendTech.NCIndex = 0;

		var text = Text(Flux.Hub.GenerateNC(part, "safanpbp"), dir);

		Assert.Equal(2, Regex.Matches(text, "<MCPCorrectionY1>").Count);
		Assert.Equal(2, Regex.Matches(text, "<MCPCorrectionY2>").Count);
	}

	// The DLD controls write each gauge axis's speed as its share (percent) of the machine's own speed for the axis, the
	// shipped one (500 mm/s): the part's X speed set to 250 writes 50 for both X axes (which the DLD names Z), each other
	// axis 100, in both bends.
	[Theory]
	[InlineData("trumpfdld")]
	[InlineData("delemdld")]
	public void NC_Dld_WritesEachGaugeAxisSpeedAsItsShareOfTheMachines(string post)
	{
		var part = PressBrakeJobTests.Tooled(out _, "400002");
		part.BendTech.NCIndex = 0;
		part.BendTech.Settings.OpDefault.BGXSpeed = 250;

		var axes = XDocument.Parse((string)Flux.Hub.GenerateNC(part, post)).Descendants("GaugeSystemState").Elements()
			.Where(a => a.Element("AxisSpeed") != null)
			.Select(a => ((string)a.Element("AxisName").Attribute("value"), (string)a.Element("AxisSpeed").Attribute("value"))).ToList();

		Assert.Equal(12, axes.Count);
		Assert.All(axes, a => Assert.Equal(a.Item1.StartsWith("Z") ? "50" : "100", a.Item2));
	}

	// Komatsu: the first bend's process block takes the right flip of its op as face sense 1; only the flat pose
	// before it has none.
	[Fact]
	public void NC_Komatsu_FirstBendWithARightFlip_WritesFaceSenseOne()
	{
		var part = PressBrakeJobTests.Tooled(out var dir, "400002");
		part.BendTech.NCIndex = 0;
		part.BendTech.Ops[0].PartFlip = Flux.EHandlingFlip.RotateR;

		var text = Text(Flux.Hub.GenerateNC(part, "komatsu"), dir);

		Assert.Contains("FaceSense:1", Regex.Match(text, @"\$1 .*").Value);
	}

	// Cincinnati: with the right gauge unused (surface -1) each bend is gauged on the left alone, which a 6-axis gauge
	// system selects as finger code 6.
	[Fact]
	public void NC_Cincinnati_RightGaugeUnused_WritesLeftOnlyFingerSelect()
	{
		var part = PressBrakeJobTests.Tooled(out _, "400002");
		part.BendTech.NCIndex = 0;
		part.BendTech.BMachine.BGSystem = Flux.BendMachine.EBGSystem.T6Axis;
		foreach (var g in part.BendTech.Ops.Select(a => a.Gauges[1]))
			g.Set(g.Vec, -1, (Flux.Vector3)g.Pullback, false, false, 0);

		var text = (string)Flux.Hub.GenerateNC(part, "cincinnati");

		Assert.Equal(new[] { "6", "6" }, Regex.Matches(text, "FingerSel=\"(\\d+)\"").Cast<Match>().Select(a => a.Groups[1].Value));
	}

	// The program as text: Beldavex and Safan PBP programs are zips (their entries), Komatsu's is binary (as the
	// engine's MCB dump shows it).
	static string Text(object nc, string dir)
	{
		if (nc is string s)
			return s;
		var bytes = (byte[])nc;
		if (bytes[0] != 'P' || bytes[1] != 'K')
		{
			var file = Path.Combine(dir, "plate.mcb");
			File.WriteAllBytes(file, bytes);
			return Flux.Hub.MCBtoTXT(file);
		}
		var sb = new StringBuilder();
		using (var zip = new ZipArchive(new MemoryStream(bytes)))
			foreach (var entry in zip.Entries)
				using (var r = new StreamReader(entry.Open()))
					sb.Append(r.ReadToEnd());
		return sb.ToString();
	}
}
