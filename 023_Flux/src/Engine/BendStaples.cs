namespace Flux;

/// <summary>
/// The values a bend calculator (StdBendCalc, TBSBendCalc) gives for one bend: force, deduction,
/// stroke, springback and the radius the bend actually takes.
/// </summary>
public struct BendStaples
{
	public float Force;
	public float Deduction;
	public float BendStroke;
	public float SpringbackD;
	public float ActualRadius;
	public bool Custom;
	public bool DINFormula;
}
