using Flux;
using static Flux.MiscExtensions;
using static Flux.Geo;
using static Flux.DoubleExtensions;
using static Flux.MiscExtensions1;
using System;
using System.Linq;
using static Flux.LinqExtensions;


namespace Flux.Internal
{
  /// <summary>Opens jaw - entire machine travel - to eject the sheet or retreat by some amount to clear gripper path.</summary>
  class FSJawOpen : FoldStep
  {
    public bool LHornIn, RHornIn;
    public double JawZ = double.NaN;
    public bool BeforeGrip;
    public bool AfterRelease;


    public FSJawOpen(FoldOp op, EFPhase phase)
        : base(op, phase)
    {
      // Because the shift can be very small if the grip is closed for other reasons, but
      // the translation should still be reported.
      GripperTracksHub = true;
    }


    /// <summary>Switch machine cycle issues.</summary>
    public override float Duration
    {
      get
      {
        // Actual switch-on time is 0.4s, but can shorten if no actuation is needed. This is fewer
        // milliseconds, and less important, than shortening the body of fold, but avoids some
        // apparent jerky motions in the 7K really needing back table to drop due to engagement of
        // ENW heater, and other operations like undraping ENW plate.
        if (mPhase == EFPhase.JawOpenBladeFixed || mPhase == EFPhase.JawOpen) {
          // The jaw is already above extraction height, so no real move is needed.
          if (mJawPos > mOp.Section.JawZExtraction + mOp.ENWHeight) // Placing ENW plate: no ENW
            return 0.01f;
        }

        if (mPhase == EFPhase.JawUngrip) return 0.5f;

        return base.Duration;
      }
    }


    /// <summary>Handle lowering and raising jaw &amp; blade.</summary>
    public override Point3 BladePos(double lie)
    {
      Point3 b;
      switch (mPhase) {
      case EFPhase.JawUngrip:
      case EFPhase.JawOpen:
      case EFPhase.JawOpenBladeFixed:
        b = mBladePos;
        // Exactly one of down-fold and two-phase selects the raise; otherwise the blade is lowered
        // unless it is held fixed.
        if (mOp.IsDownFold ^ mOp.IsTwoPhaseFold)
          b.Z = Math.Max(b.Z, 3 - mMC.BladeGapZ + mOp.ZBWHeight); // Up fold: raise blade
        else if (mPhase != EFPhase.JawOpenBladeFixed)
          b.Z = Math.Min(b.Z, -3 - mOp.ZBWHeight); // Down fold: lower blade

        // The next op's air gap is used, or this op's when there is none.
        b.Y = (mOp.NextOp ?? mOp).AirGap; // Prepare for next fold

        // 2011.288 Open gap before ungrip. Early stroke ends avoid experimentally noted slowdown
        // (up to 0.050) that occurs only in a down fold that falls at the *end* of core's fold.
        // Correct behavior is maintained because corresponding hub shift is unchanged.
        if (mOp.IsDownFold != (mOp.NextOp ?? mOp).IsDownFold)  // Up to down: shorten stroke, jaw does less travel
          b.Y = mOp.AirGap;

        return lie.Along(mBladePos, b);

      case EFPhase.JawOpenManualExtract:
      case EFPhase.JawOpenForENWIn:
      case EFPhase.JawOpenForPack:
      case EFPhase.JawOpenForNewCore:
      case EFPhase.JawOpenForENWOut:
      case EFPhase.JawOpenForTmpENWOut:
      case EFPhase.JawOpenForTmpENWIn:
        // Clears the blade to the maximum air gap and 40 below.
        b = P3(0, mMC.MaxAirGap, -40); // Take blade out of range
        if (!mOp.IsDownFold) b.Z = Math.Min(b.Z, -3 - mOp.ZBWHeight);
        return lie.Along(mBladePos, b);

      case EFPhase.JawToHemOpen: // just before gripper comes out
        // Only down-folds. Blade needs to reposition and stay aligned with jaw exactly, to avoid catching in bend.
        if (mOp.IsDownFold && !mOp.IsTwoBladeFold)
          return mBladePos + V3(0, 0, lie * (JawPos(1) - JawPos(0)));

        // Other cases hold the blade where it is.
        goto case EFPhase.JawOpenAfterHem;  // The next part needs to stay put

      case EFPhase.JawOpenExtractRoute: // if not one way out
      case EFPhase.JawUngripBladeFixed:
      case EFPhase.JawOpenAfterHem: // The next part needs to stay put
        return mBladePos;

      default: throw new NotImplementedException();
      }
    }


    /// <summary>If we move the jaw down just before gripper comes out, it velocity between it and the hole large enough to smash fold</summary>
    public override Point3 GripperPos(double lie)
    {
      switch (mPhase) {
      case EFPhase.JawToHemOpen: // just before gripper comes out
        // Only down-folds.
        if (mOp.IsDownFold) {
          // Drops the same distance the hub does in this phase, so part and gripper stay together.
          return lie.Along(mGripperPos, P3(0, mGripperPos.Y, mGripperPos.Z + JawPos(1) - mOp.ENWHeight - 5 - 1));
        }
        goto default;

      default:
        return mGripperPos;
      }
    }


    /// <summary>Free the horns while opening the jaw.</summary>
    public override (float,float) HornPos(double lie)
    {
      if (!LHornIn && !RHornIn) return sZHorn;

      // With the ENW tool the horns stay put while the jaw opens.
      if ((mPhase == EFPhase.JawOpenBladeFixed
         || mPhase == EFPhase.JawOpen) && mOp.UsesENWTool) return sZHorn;

      double h = ((JawPos(lie) - mOp.Thickness - mOp.JawUngripDZ) * Math.Sqrt(2)).Clamp(0.0, mMC.HornStroke);
      return ((float)(LHornIn ? h : 0),(float)(RHornIn ? h : 0));
    }


    public override Matrix3 PartShift(double lie)
    {
      // Before grip or after release, the part keeps the previous step's final shift.
      if (BeforeGrip || AfterRelease)
        return mPrev.PartShift(1);

      if (mPhase == EFPhase.JawOpenManualExtract) return mPrev.PartShift(1);

      return base.PartShift(lie);   // Typical behavior.
    }


    public override CoordSystem HubPosition(double lie)
    {
      if (BeforeGrip || AfterRelease)
        return mPrev.HubPosition(1);

      if (mPhase == EFPhase.JawToHemOpen && mOp.IsDownFold) {
        var gap = JawPos(1) - mOp.ENWHeight - 5 - 1;
        return mPrev.HubPosition(1) + V3(0, 0, gap*lie);
      }

      return base.HubPosition(lie);
    }


    public override Point3 ENWPos(double lie) =>
        mPhase == EFPhase.SplitJaw
      || mPhase == EFPhase.JawOpenForENWOut
      || mPhase == EFPhase.JawOpenForTmpENWOut
      || mPhase == EFPhase.JawOpenForTmpENWIn
      ? mMC.ENWParkPos : base.ENWPos(lie);


    public override Point2[] BGaugePos(double lie)
    {
      // Before the grip the back gauge stays at its final position from the previous step.
      if (BeforeGrip)
        return mPrev.BGaugePos(1);
      return base.BGaugePos(lie);
    }


    public override double JawPos(double lie)
    {
      switch (mPhase) {

      case EFPhase.JawToHemOpen: // section removal, to free blades & clear ENW plate
      case EFPhase.JawOpenAfterHem: // jaw clears gripper path
        if (!JawZ.IsNaN()) return lie.Along(mJawPos, JawZ);
        double extremes = mOp.IsDownFold ? -mOp.FoldedBound.ZMin : mOp.FoldedBound.ZMax;
        // Clears the folded part's extreme height plus 5 and the ENW height.
        return lie.Along(mJawPos, extremes +  5 + mOp.ENWHeight);

      case EFPhase.JawOpen: // full travel so that sheet can be ejected from machine easily OR the next op moves in a section that is taller than MIN(+z),MIN(-z)
      case EFPhase.JawOpenBladeFixed:
        // Never lowers the jaw; it only rises up to the extraction height if below it.
        return lie.Along(mJawPos, Math.Max(mJawPos, mOp.Section.JawZExtraction + mOp.ENWHeight));
      case EFPhase.JawOpenManualExtract: // must be always the same
        // Always opens another 100 above where it is.
        return lie.Along(mJawPos, 100 + mJawPos);
      case EFPhase.JawOpenForENWIn: // full travel so that ENW tool can be placed on the gripper easily
      case EFPhase.JawOpenForNewCore:
      case EFPhase.JawOpenForENWOut:
      case EFPhase.JawOpenForTmpENWOut:
      case EFPhase.JawOpenForTmpENWIn:
        return lie.Along(mJawPos, mMC.OpenHeight);
      case EFPhase.JawOpenForPack:
        // Packing opens only half the machine height.
        return lie.Along(mJawPos, mMC.OpenHeight / 2);

      case EFPhase.JawUngrip: // Open N mm to open gap
      case EFPhase.JawUngripBladeFixed:
        return lie.Along(mJawPos, mJawPos + mOp.JawUngripDZ);

      case EFPhase.JawOpenExtractRoute: // Too much shear on flanges if we go full-go, so we go taking account of route required to clear the flanges
        // Rises only by the first extract-route point's Y; an empty route would fail here.
        return lie.Along(mJawPos, mJawPos + mOp.Section.ExtractRoute[0].Y);
      default: throw new NotImplementedException();
      }
    }
  }
}
