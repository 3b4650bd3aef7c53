namespace Flux;

/// <summary>
/// A corner of a cut contour picked in the flat view, with its corner treatment.
/// </summary>
public class CornerInstance
{
	public CornerInstance(CornerData corner, PlineCut cut, IStepCollection tech)
	{
		Corner = corner;
		Cut = cut;
		Tech = tech;
	}

	/// <summary>The corner's data (node, treatment).</summary>
	public CornerData Corner { get; }

	/// <summary>The cut whose contour holds the corner.</summary>
	public PlineCut Cut { get; }

	/// <summary>The step collection the corner was picked in.</summary>
	public IStepCollection Tech { get; }

	/// <summary>The placement of the tech the corner was picked in (set by the arranger).</summary>
	public FlatArranger.Placement TechPcmt;
}
