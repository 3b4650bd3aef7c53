using System;
using Flux;
using static Flux.MiscExtensions;
using static Flux.MiscExtensions1;
using static Flux.DoubleExtensions;
using static Flux.Geo;
using static Flux.LinqExtensions;

namespace Flux.Internal
{
  /// <summary>Moving the part away from the blade.</summary>
  class FSGripperLift : FoldStep
  {
    private double mdz = double.NaN;


    public FSGripperLift(FoldOp op, EFPhase phase)
      : base(op, phase)
    {
      // Because the shift can be very small if the grip is closed for other reasons, but
      // the translation should still be reported.
      GripperTracksHub = true;
    }


    /// <summary>R-folds must track blade to clear at the end or compensate at the end.</summary>
    public override Point3 BladePos(double lie)
    {
      var bpos = mBladePos;
      // Applies only when exactly one of down-fold and two-blade is true.
      if (mOp.IsDownFold ^ mOp.IsTwoBladeFold) {
        // Captures the blade-to-gripper Z offset on first use and keeps it for the rest of the
        // step.
        if (mdz.IsNaN()) mdz = mBladePos.Z - GripperPos(0).Z;
        // The blade follows the gripper in Z but never rises above 0.
        bpos.Z = Math.Min(GripperPos(lie).Z + mdz, 0);
      }

      return bpos;
    }


    public override CoordSystem HubPosition(double lie)
    {
      // Currently pulls the hub back all the way to the front extent. We do this
      // because it seemed to reduce the particle velocity by a lot in one
      // testcase. But we should revisit this.
      // Also, we want to keep the fold at the front to avoid collisions or coverage
      // distortion (even though we don't check this now.) But by all means compare
      // 'After' output with 'Before' to be sure this step doesn't take the part in
      // the wrong direction.
      var hub = mPrev.HubPosition(1).Org;
      // Lifts the hub by the part's depth below zero plus 10, the same lift given to the gripper.
      var retract = hub + V3(0, 0, -mOp.Section.FoldedBound.ZMin + 10);
      return mOp.HubAt1.WithOrg(lie.Along(hub, retract));
    }


    public override Point3 GripperPos(double lie)
    {
      switch (mPhase) {
      case EFPhase.GripperLift:
        // Rises by the folded part's depth below zero plus 10, with X set to 0.
        return lie.Along(mGripperPos, P3(0, mGripperPos.Y, -mOp.Section.FoldedBound.ZMin + mGripperPos.Z + 10));

      default:
        throw new NotImplementedException();
      }
    }
  }
}
