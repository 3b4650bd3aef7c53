using System;
using Flux;
using static Flux.MiscExtensions;
using static Flux.MiscExtensions1;
using static Flux.DoubleExtensions;
using static Flux.Geo;

namespace Flux.Internal
{
  /// <summary>Moves grip back onto sheet.</summary>
  class FSGripperIn : FoldStep
  {
    /// <summary>
    /// NaN means no explicit shift was set; GripInToClearJaw then falls back to its computed
    /// margin, while the heel-hem phases add it as is.
    /// </summary>
    public double YShift = double.NaN;
    /// <summary>
    /// Null leaves the ENW position to the base step; true puts it at the origin, false at the
    /// machine's park position.
    /// </summary>
    public bool? ENWEngaged;
    public double HeelHemDist;
    private double mGripInClearance;


    public FSGripperIn(FoldOp op, EFPhase phase)
        : base (op, phase)
    {
      // Read once at construction and used as the GripInAtSideEnd margin in GripperPos.
      mGripInClearance = op.Section.ExtraPushInAtEnd;
      // Entering for ENW insertion starts with the ENW parked, not engaged.
      if (phase == EFPhase.GripInForENWIn) ENWEngaged = false;

      // Because the shift can be very small if the grip is closed for other reasons, but
      // the translation should still be reported.
      GripperTracksHub = true;
    }


    public override Point3 ENWPos(double lie)
    {
      // Only a non-null value overrides the base position.
      if (ENWEngaged != null)
        return ENWEngaged.Value ? Point3.Zero : mMC.ENWParkPos;
      return base.ENWPos(lie);
    }


    public override CoordSystem HubPosition(double lie)
    {
      // Don't leave the hub behind
      // 2014.158: Required to avoid tearing sheet at end of fold
      // Note New1FS - Hub reaches all the way to end because this stop is on.
      CoordSystem InterpP(double shift) =>
          mPrev.HubPosition(1) + V3(0, shift * lie, 0);

      switch (mPhase) {

      case EFPhase.GripInAtSideEnd:
        // 2014.158 Small backoff before downward fold. See notes.
        return InterpP(mOp.Section.ExtraPushInAtEnd + mOp.Section.PushInAtEnd);

      case EFPhase.GripInToAllowJawUngrip:  // For core holding fold
        // 2014.158 In typical manual or machine fold, jaw to ungrip won't overlap so
        // long as the jaw is open enough. But keep hub coordinated with gripper, as
        // stroke is exaggerated in 7K+ libraries resulting in odd particle motion.
        return InterpP(mOp.JawUngripDZ);

      case EFPhase.GripInToFolding:  // Hub tracks gripper completely.
        // Starts from the previous hub origin and changes only Y, ending at the op's starting hub
        // Y.
        var initp = mPrev.HubPosition(1.0).Org;
        var endp = initp.WithY(mOp.HubAt0.Org.Y);
        return mOp.HubAt0.WithOrg(lie.Along(initp, endp));

      case EFPhase.GripInToClearJaw:  // Hub doesn't move.
        // Mirrors the gripper's margin: 5 plus the amount FoldedBound.YMin lies below zero, e.g.
        // YMin=-12 gives 17.
        return YShift.IsNaN() ? InterpP(5 - Math.Min(Op.FoldedBound.YMin, 0)) :
            HubPrevToThisShift(YShift, lie);

      case EFPhase.GripInForENWIn: {
          var hubDisp = mOp.DYBeforeENWInsert;
          // A down-radius ENW needs a further 9.5 of hub travel on top of the insert distance.
          if (mOp.ENWDownRadius) hubDisp += 9.5f;
          return InterpP(hubDisp);
        }

      case EFPhase.GripInAfterHeelHem:
      case EFPhase.GripInToHeelHem: // Later ops appear aligned, but can't skip the shift, because of
        // what appears to be simulator roundoff error.
        return HubPrevToThisShift(YShift, lie);
      }
      return base.HubPosition(lie);
    }


    public override Point3 GripperPos(double lie)
    {
      switch (mPhase) {
      case EFPhase.GripInForENWIn: // Toward pick-up
        var pos = mGripperPos.Y + mOp.DYBeforeENWInsert;
        return lie.Along(mGripperPos, P3(0, pos, mGripperPos.Z));

      case EFPhase.GripInToFolding:
        // Radius bends end the gripper a flat width short of the op's gripper Y.
        var b = mOp.IsRadiusBend ? mOp.FlatWidth : 0; // R-bends fold towards jaw
        return lie.Along(mGripperPos, P3(0, mOp.GripperPos.Y - b, mGripperPos.Z));

      case EFPhase.GripInToAllowJawUngrip:   // For core holding fold
        // 2014.158 To avoid sheet tear, using same target as hub.
        return lie.Along(mGripperPos, P3(0, mGripperPos.Y + mOp.JawUngripDZ, mGripperPos.Z));

      case EFPhase.GripInToClearJaw:
      case EFPhase.GripInAtSideEnd:
        bool backShift = mPhase == EFPhase.GripInAtSideEnd;
        // At the side end the margin is the section's extra push-in; clearing the jaw uses a fixed
        // 5.
        var margin = backShift ? mGripInClearance : 5;
        // Clearing the jaw backs off by how far the folded part reaches below Y=0; a positive YMin
        // adds nothing.
        double backshift = backShift ? mOp.Section.PushInAtEnd : -Math.Min(mOp.FoldedBound.YMin, 0);
        double interp = mGripperPos.Y + backshift + margin;
        // An explicit YShift replaces the computed target and is measured from the op's gripper Y,
        // not the current position.
        if (!YShift.IsNaN()) interp = mOp.GripperPos.Y + YShift;
        return lie.Along(mGripperPos, P3(0, interp, mGripperPos.Z));

      case EFPhase.GripInToHeelHem:
        return lie.Along(mGripperPos, P3(0, mOp.GripperPos.Y + YShift, mGripperPos.Z));

      case EFPhase.GripInAfterHeelHem:
        return lie.Along(mGripperPos, P3(0, mOp.GripperPos.Y + YShift, mGripperPos.Z));

      default:
        // Phases not listed have no gripper motion defined here.
        throw new NotImplementedException();
      }
    }
  }
}
