/*
 * Gripper-grip fold step, with each motion given as a function of lie from 0 to 1. The part stays
 * at the previous step's final shift. The jaw closes onto the sheet. The gripper rises to the op's
 * gripper Z, set back in Y by the section's grip retract. When LiftRotor is set, the rotor rises
 * afterwards.
 */
using Flux;
using static Flux.MiscExtensions;
using static Flux.MiscExtensions1;
using static Flux.DoubleExtensions;
using static Flux.Geo;

namespace Flux.Internal
{
  /// <summary>Closes gripper and lifts it to picking-up height.</summary>
  class FSGripperGrip : FoldStep
  {
    public bool ENWEngaged, DontLowerJaw;
    public bool LiftRotor;


    public FSGripperGrip(FoldOp op)
      : base(op, EFPhase.GripperGrip)
    {
      LiftRotor = op.Tech.Rotary; // 2012.273
    }


    /// <summary>Switch machine cycle issues.</summary>
    public override float Duration => 3; // Avoid switch errors despite small amounts of travel.


    public override Matrix3 PartShift(double lie) =>
      mPrev.PartShift(1); // Important for unclamping and moving to the fold


    public override double JawPos(double lie)
    {
      if (DontLowerJaw) return mJawPos;
      var c = mOp.Thickness;
      // Assume ENW holder falls in a stack
      if (Op.PrevOp != null && Op.PrevOp.UsesENWTool || ENWEngaged) c += mOp.ENWHeight;
      // The jaw reaches its target by lie 0.5 and then holds; at lie 0.25 it is halfway between
      // the current jaw and the target.
      return (lie * 2).Clamp().Along(mJawPos, c);
    }


    public override bool Holding => false;


    public override Point3 GripperPos(double lie)
    {
      var gfinal = mGripperPos;
      var raised = gfinal; raised.Z = mOp.GripperPos.Z;
      raised.Y += Op.Section.GripRetractBeforeLift; // Avoid seam-sheet interference (2014.160)

      // Scaling by 5/3 finishes the gripper path at lie 0.6, before the rotor starts rising at lie
      // 0.75.
      if (LiftRotor) lie = (lie * 5 / 3).Clamp(); // 2012.273

      // Order of representation: (Z, X/Y in current).
      if (mOp.Section.GripType == FZCode.EGrip.Vertical && !mOp.Section.ErrNoGrip) {
        var atSeam = Geo.P3(gfinal.X, gfinal.Y, raised.Z + 10);
        var afterSeam = Geo.P3(raised.X, raised.Y, raised.Z + 10);
        // For a vertical grip, each third of lie is one move: rise to 10 above the raised height,
        // cross to the raised X/Y, then drop 10.
        if (lie < 1.0 / 3)
          return (lie * 3).Along(gfinal, atSeam);
        else if (lie < 2.0 / 3)
          return (lie * 3 - 1).Along(atSeam, afterSeam);
        return (lie * 3 - 2).Along(afterSeam, raised);
      }
      if (lie < 0.5) return (lie * 2).Along(gfinal, P3(gfinal.X, gfinal.Y, raised.Z));
      return (lie * 2 - 1).Along(P3(gfinal.X, gfinal.Y, raised.Z), raised);
    }


    public override Point3 GripperPosEx(double lie) =>
        GripperPos(lie);


    public override Point2[] BGaugePos(double lie) =>
      mPrev != null ? mPrev.BGaugePos(lie) : new[] { Point2.Zero, Point2.Zero };


    public override Point3 Rotor(double lie)
    {
      if (LiftRotor) {
        lie = (lie * 4 - 3).Clamp();
        var a = mRotor; a.Z = lie.Along(mOp.Thickness, mOp.Tech.Centering.RotorZMax);
        return a;
      }
      return mRotor;
    }
  }
}
