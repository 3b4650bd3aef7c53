namespace Flux;

/// <summary>
/// The folding counterpart of IBSimStep; every query is sampled at lie.
/// </summary>
public interface IFSimStep : DorlaNiaStep
{
	double FoldLie(double lie);
	CoordSystem HubPosition(double lie);
	FoldOp Op { get; }                // the operation step this came from
	Matrix3 PartShift(double lie);
	EFPhase Phase { get; }
	Point3 GripperPos(double lie);
	/// <summary>
	/// An extended form of GripperPos.
	/// </summary>
	Point3 GripperPosEx(double lie);
}
