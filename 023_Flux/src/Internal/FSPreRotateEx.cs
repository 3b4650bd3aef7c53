/*
 * Prepares a rotate. During the first 70% of lie, the hub Y moves to the plan's initial hub Y and
 * the rotor Y moves to the plan's RotorY. Over the remaining 30%, the rotor Z moves to
 * FTech.Thickness.
 */
namespace Flux.Internal;

internal class FSPreRotateEx: FoldStep
{
  public FSPreRotateEx(FLoadStage stage, EFPhase phase=EFPhase.PrepareForRotate)
  : base (stage, phase)
  {
    mPlan=stage.Plan;
  }
  public FSPreRotateEx(FUnloadStage stage, EFPhase phase)
  : base (stage, phase)
  {
    mPlan=stage.Tech.Unloading.Plan!;
  }

  private readonly FoldRotatePlan mPlan;

  public override float Duration => 2;

  public override CoordSystem HubPosition(double lie)
  {
    lie=lie.LieOn(0.0, 0.7).Clamp();
    var hp=mPrev.HubPosition(1);
    return hp.WithOrg(hp.Org.WithY(lie.Along(hp.Org.Y, mPlan.HubInitial.Y)));
  }

  public override Point3 Rotor(double lie)
  {
    var res=mRotor;
    res.Y=lie.LieOn(0, 0.7).Clamp().Along(res.Y, mPlan.RotorY);
    res.Z=lie.LieOn(0.7, 1.0).Clamp().Along(res.Z, mSect.FTech.Thickness);
    return res;
  }
}
