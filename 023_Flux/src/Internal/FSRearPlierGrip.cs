/*
 * Hands the part to the rear pliers. lie is stretched so the gripper finishes moving at 0.75: it
 * first rises by RearPliersPosZ, then retreats in Y by RearPlierDisengage plus RearPliersDepth.
 */
namespace Flux.Internal;

internal class FSRearPlierGrip(FLoadStage stage): FoldStep(stage, EFPhase.RearPlierGrip)
{
  public override float Duration => 2;
  /// <summary>
  /// lie*4-3 runs 0..1 only over the last quarter, so the jaw closes to -0.75 after the gripper has
  /// stopped.
  /// </summary>
  public override double PlierJaw(double lie)
  => (lie*4-3).Clamp()*-0.75;

  public override Matrix3 PartShift(double lie)
  => mShift??=(mPrev.PartShift(1));
  private Matrix3? mShift;

  public override Point3 GripperPos(double lie)
  {
    var fm7k=(FoldMachine7K)mMC;
    var p=mGripperPos;
    lie=(lie/0.75).Clamp();
    p.Z+=(lie*2).Clamp()*fm7k.RearPliersPosZ;
    p.Y+=(lie*2-1).Clamp()*-(fm7k.RearPlierDisengage+fm7k.RearPliersDepth);
    return p;
  }

  public override Point3 GripperPosEx(double lie)
  => GripperPos(lie);

  public override Point2[] FGaugePos(double lie)
  {
    var fpc=mTech.Centering;
    var @out=Geo.V2(-fpc.ROffset.X, 0);
    return [fpc.Left+@out, fpc.Right+@out];
  }
}
