/*
 * Lowers the gripper clear of the part and keeps the previous step's part shift. For front,
 * horizontal and vertical grips it first retreats 100 in Y while lie*2 runs 0..1, then drops Z to
 * -10 while lie*2-1 runs 0..1. Other grips drop Z over the whole lie.
 */
namespace Flux.Internal;

internal class FSGripperSink(FUnloadStage stage)
: FoldStep(stage, EFPhase.GripperSink)
{
  public override float Duration => MoveBack?1.5f: 0.5f;
  public override string DumpExtra => MoveBack?"MoveBack":"";
  public override Matrix3 PartShift(double lie) => mShift??=(mPrev.PartShift(1));
  private Matrix3? mShift;

  public override Point3 GripperPos(double lie)
  => GetPos(mGripperPos, lie);

  public override Point3 GripperPosEx(double lie)
  => GetPos(mGripperPosEx, lie);

  bool MoveBack => mOp.Section.GripType is FZCode.EGrip.Front or FZCode.EGrip.Horizontal or FZCode.EGrip.Vertical;

  public override Point3 Rotor(double lie)
  => lie.Along(mRotor, mRotor.WithZ(mTech.Centering.RotorZMax));

  Point3 GetPos(Point3 p1, double lie)
  {
    if (MoveBack)
    {
      // Retreat towards us in Y then down in Z.
      return new(p1.X, p1.Y-100*(lie*2).Clamp(), ((lie*2)-1).Clamp().Along(p1.Z, -10));
    }

    return lie.Along(p1, p1.WithZ(-10));
  }
}
