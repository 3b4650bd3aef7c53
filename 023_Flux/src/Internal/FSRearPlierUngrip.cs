/*
 * Reverses the rear plier grip. The jaw opens during the first quarter of lie. Starting from the
 * previous step's final gripper position, remapped by LieOn(0.25, 0.75), the gripper moves forward
 * in Y and then down in Z by RearPliersPosZ+10.
 */
namespace Flux.Internal;

internal class FSRearPlierUngrip(FLoadStage stage): FoldStep(stage, EFPhase.RearPlierUngrip)
{
  public override float Duration => 2;

  public override Point3 GripperPos(double lie)
  {
    var fm7k=(FoldMachine7K)mMC;
    if (mP0.IsNil)
      mP0=mPrev.GripperPosEx(1);
    var p=mP0;
    lie=lie.LieOn(0.25, 0.75);
    p.Y+=(lie*2).Clamp()*(fm7k.RearPlierDisengage+fm7k.RearPliersDepth);
    p.Z+=(lie*2-1).Clamp()*-(fm7k.RearPliersPosZ+10);
    return p;
  }

  public override Point3 GripperPosEx(double lie)
  => GripperPos(lie);
  private Point3 mP0=Point3.Nil;

  public override double PlierJaw(double lie)
  => (1-(lie*4).Clamp())*-0.75;

  public override Matrix3 PartShift(double lie)
  => mShift??=(mPrev.PartShift(1));
  private Matrix3? mShift;
}
