using System;
using Flux;
using static Flux.MiscExtensions;
using static Flux.MiscExtensions1;
using static Flux.DoubleExtensions;
using static Flux.Geo;

namespace Flux.Internal
{
  /// <summary>Open gripper sufficiently to clear start of sheet.</summary>
  class FSGripperOut : FoldStep
  {
    public double YShift = double.NaN;
    /// <summary>
    /// These targets are set only for GripperOut and GripperOutAfterCentering; other phases leave
    /// them at 0.
    /// </summary>
    readonly double YTargetGrip;
    // Target to the hub is one-to-one, but to the gripper it is offset (unlike the MC65).
    readonly double YTargetHub;
    /// <summary>
    /// NaN means the rotor stays where the previous step left it.
    /// </summary>
    double mRotorY = double.NaN;

    // 2017.102: Heelhem trailing shift by heelhem distance (which has been computed already)
    public double HeelHemDist;
    public double HeelFlangeHeight;

    readonly double mGripFrontY;
    readonly bool mRelease;
    readonly FoldSection mAltSection;


    public FSGripperOut(FSimStage stage, EFPhase phase, FoldSection section = null)
      : base(stage, phase)
    {
      var grip = mOp.Tech.FMachine.Grip;
      mGripFrontY = mOp.Tech.Sections.MaxOrDefault(a => a.Gripper.FrontY);

      mAltSection = section;

      // Compute grip movement
      DRange rotStroke;  // 2012.269 Don't lock gripper to spindle in 5000
      // Only the 7K limits the rotor Y to its stroke; other machines get a range wide enough not
      // to clamp.
      if (mMC is FoldMachine7K)
        rotStroke = mTech.RotorYStroke;
      else rotStroke = new DRange(-10000, 10000);

      // geometry doesn't change over main part of fold
      var gripY = (mOp.Section.GripPosition * mOp.OnePoseSheet[(E3Thick)mOp.Section.GripPlane].XfmToMC).Y;
      // This offset converts between hub and gripper targets: grip = hub + dh.
      var dh = gripY - mOp.HubAt1.Org.Y; // Distance of Y in sheet from rotor center

      if (mPhase == EFPhase.GripperOut) {  // Was WorldFoldGripOut
        if (mOp.Tech.Rotary) {
          // Adjust target grip pos depending on whether the new op is rotary.
          // If it is, we will be centering at that stage & are going to need more
          // clearance for rotation.  In the 5000 always maintain grip position, because
          // the axis angle of the gripper is different.
          var thisSect = mOp.Section;
          var nextOp = thisSect.Ops.Final().NextOp;
          // A missing or skipped next op counts as the last fold.
          var lastOp = nextOp == null || nextOp.IsSkipped;
          if (lastOp) { // last fold
            var rotyTarg = FoldUtil7K.HubYForRelease(mOp.Tech);
            // 2013.037 machine isn't regripping (see FSMove)
            if (!mOp.Tech.Unloading.UsingRegrip) mRelease = true;
            else mRotorY = rotyTarg = mTech.RotorYStroke.Min;
            YTargetHub = rotyTarg;
          }
          else {
            var s2 = nextOp.Section; // Factor in rotation
            mRotorY = s2.Centering.RotorY;
            if (!s2.NeedsTwoRotations) {
              double rot = s2.Centering.Theta - thisSect.Centering.Theta;
              var cen = s2.Centering.CenterShift;
              // The next centering shift is turned back by the relative angle so it is expressed
              // in this section's frame.
              var cen2 = cen.Rotated(-rot);
              YTargetHub = mRotorY - cen2.Y;
            }
            else {
              // Need two rotations:
              s2.Centering.Compute2StageRotation(out double theta1, out var theta2,
                  thisSect);
              // If the first rotation falls in the present range, do it now.
              if (theta1 > 0 && !s2.UseInterCenter) {
                // The first of the two rotations is applied now and clamped to the rotor stroke.
                mRotorY = (mRotorY - theta1).Clamp(rotStroke);
              }
              YTargetHub = mRotorY - thisSect.Centering.CenterShift.Y;
              // YTargetGrip will be corrected if necessary below.
            }
          }
          YTargetGrip = YTargetHub + dh;
          // Changed the 4.0 beta: Add adjustment to avoid gripper crash.
          if (lastOp) YTargetGrip = Math.Max(YTargetGrip, grip.YStroke.Min + mGripFrontY);
          // 2014.232: Ninja revision. Was just YTarget, but that caused errors after ninja
          // 2014.231: Ninja revision: note dh was failing to account for the different gripper axis,
          // so this works better with gripper angle axis.
          YTargetHub = YTargetGrip - dh;  // *this* should always start from 0 gripper pos.
        }
        else {  // Not rotary
          // 2013.081: Filed bug. This used to only be while doing ninja, but the target
          // is pretty barbaric if it was not also left at the gripper's FrontY.
          YTargetGrip = Math.Min(mGripperPos.Y, grip.YStroke.Min + mGripFrontY);
          YTargetHub = YTargetGrip - dh; // should always start from 0 gripper pos
        }
      }

      if (mPhase == EFPhase.GripperOutAfterCentering) {
        // 2012.307 Target for gripper after centering. See FoldAxis.
        // 2017.104: primaried this to ZeroPoseSheet
        var zbound = mOp.ZeroPoseSheet.Bound;
        // Rests the sheet half its bounding diagonal plus 100 in front of the rotor.
        mRotorY = -zbound.Diagonal / 2 - 100; // Resting Y-pos of sheet on rotor
        if (FoldSection.NeedsTwoRotationsImp(mAltSection, mOp.Section)) {
          // Revert to previous rotor pos for second stage.
          mOp.Section.Centering.Compute2StageRotation(out double theta1, out var _,
              mAltSection);
          if (theta1 > 0) {
            mRotorY -= theta1;
          }
          else mRotorY = mRotorY.Clamp(rotStroke.Min - theta1, rotStroke.Max);
          // It'll be the same for the gripper
        }
        // 2017.104: acting strange with full diagonal as displacement, don't know why
        // the transformations don't seem to reflect our computation of movements in this
        // case. Now fixed these issues, but taking a safer distance just in case.
        mRotorY = mRotorY.Round(0).Clamp(rotStroke);
        // mAltSection must be given for this phase; it is dereferenced here without a check.
        YTargetHub = mRotorY - mAltSection.CenterShift.Y;
        YTargetGrip = YTargetHub + FoldUtil7K.GripperYRelativeToHub(mAltSection);
      }
    }


    /// <summary>
    /// A release needs twice the normal time.
    /// </summary>
    public override float Duration => mRelease ? 2 * base.Duration : base.Duration;


    public override Point3 GripperPos(double lie)
    {
      switch (mPhase) {
      case EFPhase.GripOutForHem:
        if (YShift.IsNaN())
          YShift = -mOp.HemData.GripDYHem;
        return lie.Along(mGripperPos, P3(0, mOp.GripperPos.Y + YShift, mGripperPos.Z));

      case EFPhase.GripperOutAfterCentering:
      case EFPhase.GripperOut:
        return lie.Along(mGripperPos, P3(0, YTargetGrip, mGripperPos.Z));

      case EFPhase.GripperBackForGaugeRetract:
        // Always moves back at least 1, during the second half of the step only.
        double dx = Math.Max(mOp.Section.GripperOutAfterGauging, 1);
        return (lie * 2 - 1).Clamp().Along(mGripperPos, P3(0, mGripperPos.Y - dx, mGripperPos.Z));

      default:
        throw new NotImplementedException();
      }
    }


    public override CoordSystem HubPosition(double lie)
    {
      switch (mPhase) {
      case EFPhase.GripOutForHem:
        if (YShift.IsNaN())
          YShift = -mOp.HemData.GripDYHem;
        var targetY = mOp.HubAt1.Org.Y + YShift;
        var hp = mPrev.HubPosition(1);
        return hp.WithOrg(lie.Along(hp.Org, hp.Org.WithY(targetY)));

      case EFPhase.GripperOutAfterCentering:
      case EFPhase.GripperOut:
        // Turns the absolute hub target into an offset from the previous hub position.
        var YTargHub = YTargetHub - mPrev.HubPosition(1).Org.Y;
        return mPrev.HubPosition(1) + V3(0, YTargHub * lie, 0);

      case EFPhase.GripperBackForGaugeRetract:
        var backShift = -Math.Max(mOp.Section.GripperOutAfterGauging, 1);
        // Same timing as the gripper: nothing moves in the first half.
        lie = (lie * 2 - 1).Clamp();
        return mPrev.HubPosition(1) + V3(0, backShift * lie, 0);

      default:
        return base.HubPosition(lie);
      }
    }


    public override Matrix3 PartShift(double lie)
    {
      if (mPrev == null || mPhase != EFPhase.GripperOutAfterCentering)
        return base.PartShift(lie);
      // Otherwise, the hub hasn't snapped yet, so the action is preshifting the part
      // based on what the new part position will be after the gripper snaps.
      return mPrev.PartShift(lie) * Matrix3.Translation(GripperPos(lie) - mPrev.GripperPos(1));
    }


    public override Point3 Rotor(double lie)
    {
      // While the rotor holds the part, its motion comes from the base step.
      if (mOp.HoldWithRotor) return base.Rotor(lie);
      var prev = mPrev.Rotor(1);
      return mRotorY.IsNaN() ? prev : Geo.P3(prev.X, lie.Along(prev.Y, mRotorY), prev.Z);
    }
  }
}
