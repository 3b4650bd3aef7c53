using System;
using Flux;
using static Flux.MiscExtensions;
using static Flux.MiscExtensions1;
using static Flux.DoubleExtensions;
using static Flux.Geo;

namespace Flux.Internal
{
  /// <summary>Lower jaw to touch part, or lower jaw to full travel (without gripping).</summary>
  class FSJawClose : FoldStep
  {
    public double JawZ = double.NaN;
    public bool LHornOut, RHornOut;
    public double HemZ;  // specific depth of hem used only on down folds


    public FSJawClose(FoldOp op, EFPhase phase)
        : base(op, phase)
    {
      // Because the shift can be very small if the grip is closed for other reasons, but
      // the translation should still be reported.
      GripperTracksHub = true;
    }


    public override double FoldLie(double lie)
    {
      switch (mPhase) {
      case EFPhase.JawToHemClose: // hold down fold
        // The fold progress starts at 135 degrees, given in radians, as a fraction of the op angle
        // and reaches 1.
        return lie.Along(2.3561944902 / Op.Angle, 1);
      default: return mFoldLie;
      }
    }


    public override float Duration
    {
      get
      {
        if (mPhase == EFPhase.JawClamp)
        {
          // Actual on/off switch time is 0.5s, but if no force needed, shorten to practically none.
          // Shortening the time may mess up things like inter-core time (2012.300), but didn't see
          // any big stretch in the timing as measured on 7K at present.
          if (mJawPos.EQ(mOp.Thickness + mOp.Tech.ENWHeight))
            return 0.01f;
        }
        return base.Duration;
      }
    }


    public override CoordSystem HubPosition(double lie)
    {
      // Hold-down fold. Hub follows jaw but shift doesn't have to match up with jaw precisely.
      if (mOp.IsDownFold && mPhase == EFPhase.JawToHemClose)
        return mPrev.HubPosition(1) + V3(0, 0, lie * (JawPos(1) - JawPos(0)));

      if (mPhase == EFPhase.JawClamp) { // Between steps, so that gripper drag doesn't mess up fixture
        // Returns the hub to its fold start position during the clamp.
        return mOp.HubAt0.WithOrg(lie.Along(mPrev.HubPosition(1).Org, mOp.HubAt0.Org));
      }
      return base.HubPosition(lie);
    }


    public override Point3 GripperPos(double lie)
    {
      Point3 gp;
      switch (mPhase) {
      case EFPhase.JawToHemTouch: // protects sheet as long as angle >= 45D
        if (mOp.IsDownFold) {
          gp = lie.Along(mGripperPos,
              P3(0, mGripperPos.Y, JawPos(1) - mOp.ENWHeight - mOp.Thickness + mOp.GripperPos.Z));
        } else goto default;
        break;

      case EFPhase.JawToHemClose: // actuate 0 - 90 for compensating R-bends
          if (mOp.IsDownFold) {
          // A zero HemZ means no specific depth was given, and the flattening height less
          // thickness is used.
          var engageZ = (HemZ.IsZero() ? mOp.FlatteningHeight - mOp.Thickness : HemZ)
              + mOp.GripperPos.Z;
          gp = lie.Along(mGripperPos, P3(0, mGripperPos.Y, engageZ));
        }
        else goto default;
        break;

      case EFPhase.JawClamp:
        /* Must stop at mop height AND Z-tab height so that part (starting on the
         * tab) stops gripper from tracking jaw. */
        gp = lie.Along(mGripperPos, P3(0, mGripperPos.Y, mOp.GripperPos.Z));
        break;

      default:
        gp = mGripperPos;
        break;
      }
      return gp;
    }


    public override (float,float) HornPos(double lie)
    {
      // The ENW tool keeps the horns in their default position during the clamp.
      if (mPhase == EFPhase.JawClamp && mOp.UsesENWTool) return sZHorn;

      if (!LHornOut && !RHornOut) return sZHorn;
      // Obtained empirically from some 3000 operational data.
      double h = ((JawPos(lie) - mOp.Thickness - mOp.JawUngripDZ) * Math.Sqrt(2)).Clamp(0.0, mMC.HornStroke);
      return ((float)(LHornOut ? h : 0),(float)(RHornOut ? h : 0));
    }


    /// <summary>Do we reach hem zone or just the sheet?</summary>
    public override double JawPos(double lie)
    {
      switch (mPhase) {
      case EFPhase.JawClamp:
        return lie.Along(mJawPos, mOp.Thickness + mOp.ENWHeight);


      case EFPhase.JawToHemTouch:
      case EFPhase.JawCloseAfterHeelHem:
        if (!JawZ.IsNaN()) return lie.Along(mJawPos, JawZ);
        // Touch plane (and 7K known touch clearance) required
        var jawExtremeZ = mOp.IsDownFold ? -mOp.FoldedBound.ZMin : mOp.FoldedBound.ZMax;
        var touchZ = jawExtremeZ + mOp.ENWHeight; // Skip the rubber layer, approach towards sheet's rubber layer
        // Ends 5 above the touch plane, approaching from there as lie rises, but this ignores the
        // start jaw position.
        return touchZ + 5 * (1 - lie);

      case EFPhase.JawToHemClose:
        var jawZ = mOp.FlatteningHeight + mOp.ENWHeight * (mOp.IsHeelHem ? 0 : 1);
        // ENW300 hems add 109 plus the machine's plate height.
        if (mOp.HemWithENW300) jawZ += 109 + mOp.Tech.FMachine.ENWPlateHeight;
        return lie.Along(mJawPos, jawZ);


      case EFPhase.JawCloseAfterEngageENW: {
          double distAboveBP = mOp.PartRetractZBWEngage && !mOp.IsSectionStart
              && mOp.PrevOp.PartRetractZBWDisengage ? mOp.FoldedBoundAboveBP.ZMax : 0;
          var st = mOp.ENWDownRadius ? 1 : 3; // radius touch on sheet or upper panel (2014.321, manual 9-070)
          return lie.Along(mJawPos,
              mOp.Thickness + mOp.Tech.ENWHeight + st + distAboveBP);
        }

      default:
        throw new NotImplementedException();
      }
    }
  }
}
