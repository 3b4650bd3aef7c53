namespace Flux;

/// <summary>
/// View model that draws one cut step; Make picks the view model class for the kind of step.
/// </summary>
public class CutStepVM : VModel
{
	public CutStepVM(CutStep step) : base(step)
	{
		Cut = step;
	}

	public CutStep Cut { get; }

	/// <summary>The placement of the tech the step was picked in (one view model serves all placements).</summary>
	public FlatArranger.Placement TechPcmt;

	/// <summary>The step collection the view model was picked in, kept for a later edit.</summary>
	public IStepCollection Tech;

	public static CutStepVM Make(CutStep step, bool iDrawWirejoints = true, bool dontDrawApproachIfAutojoint = false) => step switch
	{
		ScrapCut sc => new ScrapCutVM(sc),
		PlineCut pc => new PlineCutVM(pc, iDrawWirejoints, dontDrawApproachIfAutojoint),
		TraceCut tc => new TraceCutVM(tc, iDrawWirejoints),
		CLLaserCut cl => new CLLaserCutVM(cl),
		SliceCut sl => new SliceCutVM(sl),
		StitchCut st => new StitchCutVM(st),
		PointCut pt => new PointCutVM(pt),
		LaserText lt => new LaserTextVM(lt),
		LinePunch lp => new LinePunchVM(lp),
		PunchStep ps => new PunchStepVM(ps),
		_ => new CutStepVM(step),
	};
}
