using Flux.API;
using Xunit;

public class BendJobTests
{
	// Tool library: a die built from its fields carries them into the engine tool.
	[Fact]
	public void ToolBuilderMakesDie()
	{
		var b = new BToolBuilder(BTool.EKind.Die) { Name = "D12-88", Height = 100, VWidth = 12, Angle = 88, Radius = 1 };
		var die = Assert.IsType<BDie>(b.Create());
		Assert.Equal("D12-88", die.Name);
		Assert.Equal(BTool.EKind.Die, die.Kind);
		Assert.Equal(100, die.Height, 3);
	}

	// Unattended bend job: a missing geometry file ends the run with a FileMissing error message.
	[Fact]
	public void BendBoostReportsMissingGeometry()
	{
		var file = Path.Combine(Path.GetTempPath(), "fluxapi-missing-" + Guid.NewGuid() + ".fx");
		var job = new BendBoost { GeometryFile = file };
		Assert.False(job.DoAutoCompute());
		var msg = Assert.Single(job.Messages);
		Assert.True(msg.Error);
		Assert.Equal(FBoost.E.FileMissing, msg.E);
		Assert.Equal(file, msg.Args[0]);
	}

	// Bend-cell report: each arm of a regrip station shows the cup type mounted on it (cup i sits on arm i).
	[Fact]
	public void RegripStnArm_ReportsTheCupOfItsOwnArm()
	{
		var stn = new Flux.BRegripStn { YPins = new float[] { 0, 100 }, ArmStroke = new Flux.DRange(250, 350) };
		var comp = new Flux.BCComponent(null, stn, Flux.Matrix3.Identity) { CupTypes = System.Collections.Immutable.ImmutableArray.Create("FSGA16", "SAXM50") };
		var type = typeof(Library).Assembly.GetType("Flux.API.BRegripStnArm");

		var arm = Activator.CreateInstance(type, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new object[] { comp, 1 }, null);

		Assert.Equal("SAXM50", type.GetProperty("Cup").GetValue(arm));
	}

	// API mode stays behind the licence check.
	[Fact]
	public void ApiModeNeedsLicence()
	{
		var e = Assert.Throws<APIException>(() => Library.Init(ELib.SDK, null, Path.GetTempPath()));
		Assert.Equal(EResult.NoLicense, e.Code);
	}
}
