namespace Flux.Internal;

/// <summary>
/// A punch tool that can be used for a contour: the tool, the angles it is mounted at (any angle
/// when its station indexes), and whether the autotooler has used it yet.
/// </summary>
public class PToolUsable
{
	public PTool Tool;
	public double[] Angles;
	public bool Indexing;
	public bool Used;
}
