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

	// API mode stays behind the licence check.
	[Fact]
	public void ApiModeNeedsLicence()
	{
		var e = Assert.Throws<APIException>(() => Library.Init(ELib.SDK, null, Path.GetTempPath()));
		Assert.Equal(EResult.NoLicense, e.Code);
	}
}
