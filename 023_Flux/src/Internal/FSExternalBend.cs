/*
 * Runs the external bend with fold progress 1.3 times faster, so the fold completes near lie 0.77.
 * Hub and part shift start from the last non-skipped op's final step, preferring its last
 * gripper-out step, then manual extract, then its last step. They then move by the offset between
 * the tech bound midpoint and that op's folded-bound midpoint.
 */
using System.Linq;

namespace Flux.Internal;

//(External Bend) ExternalBend
internal class FSExternalBend : FoldStep
{
	public FSExternalBend(FoldOp op)
	 : base(op,EFPhase.ExternalBend)
	{
		GripperFixed = true;
	}

	public override float Duration => 2.5f;
	public override double FoldLie(double lie)
		=> (lie * 1.3).Clamp();

	public override bool Holding => false;
	public override CoordSystem HubPosition(double lie)
	{
		var last = mOp.Tech.Ops.Last(a => !a.IsSkipped);
		var lastLast = last.Steps.LastOrDefault(a=>a is FSGripperOut);
		lastLast ??= last.Steps.LastOrDefault(a=>a is FSManualExtract);
		lastLast ??= last.Steps[^1];
		var z0 = lastLast.HubPosition(1);
		var r = (Vector3)(mOp.Tech.Bound.Midpoint - last.FullFoldedBound.Midpoint);
		// When the previous op is not the last one, the full offset applies at once.
		if (mOp.PrevOp != last) lie = 1; //revolve to center
		else lie = (lie * 1.3).Clamp();
		return z0 * Matrix3.Translation(-r * lie);
	}

	public override Matrix3 PartShift(double lie)
	{
		var last = mOp.Tech.Ops.Last(a => !a.IsSkipped);
		var z = last.Steps.LastOrDefault(a=>a is FSGripperOut);
		z ??= last.Steps.LastOrDefault(a=>a is FSManualExtract);
		z ??= last.Steps[^1];
		var z0 = z.PartShift(1);

		// Subtracts the translation already in the start shift, so the result ends at the target
		// midpoint offset.
		var r = (Vector3)(mOp.Tech.Bound.Midpoint - last.FullFoldedBound.Midpoint) - z0.TranslateComponent;
		if (mOp.PrevOp != last) lie = 1; //revolve to center
		else lie = (lie * 1.3).Clamp();
		return z0 * Matrix3.Translation(r * lie);
	}
}
