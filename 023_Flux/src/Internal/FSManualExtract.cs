/*
 * Manual-extract fold step that keeps the part at the previous step's final shift while the
 * gripper moves to the front of its Y stroke at Z 0.
 */
using Flux;
using static Flux.MiscExtensions;
using static Flux.MiscExtensions1;
using static Flux.DoubleExtensions;
using static Flux.Geo;
using static Flux.LinqExtensions;

namespace Flux.Internal
{
  /// <summary>Opens the jaw to give plenty of headroom for manual extraction (2014.236).</summary>
  class FSManualExtract : FoldStep
  {
    double mGripFrontY;


    public FSManualExtract(FoldOp op)
        : base(op, EFPhase.ManualExtract)
    {
      mGripFrontY = mOp.Tech.Sections.MaxOrDefault(a => a.Gripper.FrontY);
    }


    public override Matrix3 PartShift(double lie) =>
      mPrev.PartShift(1);


    public override Point3 GripperPos(double lie)
    {
      // The Y target is the stroke minimum plus the largest gripper FrontY over the tech's
      // sections.
      return lie.Along(mGripperPos, P3(0, mMC.Grip.YStroke.Min + mGripFrontY, 0));
    }


    public override Point3 GripperPosEx(double lie)
    {
      return GripperPos(lie);
    }
  }
}
