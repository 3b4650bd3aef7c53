using Flux;
using static Flux.MiscExtensions;
using static Flux.Geo;
using static Flux.DoubleExtensions;


namespace Flux.Internal
{
  /// <summary>Move a horn out of the way or back again.</summary>
  class FSHornMove : FoldStep
  {
    bool mLeft, mRight;


    public FSHornMove(FoldOp op, EFPhase phase, bool left, bool right)
      : base(op, phase)
    {
      mLeft = left; mRight = right;

      GripperFixed = true; // Though this step actually implies that the back table
      // may lift, at least for the 3000. We do not model back table from 4.0 onwards
      // (although, no machines circa 4.2008 actually lift their back tables).
    }


    public override (float,float) HornPos(double lie)
    {
      var horns = mHornPos;
      // Retract runs from lie 0 to the full stroke; every other phase runs the reverse and ends
      // forward at 0.
      if (mPhase != EFPhase.HornRetract) lie = 1-lie;  // Want things forward by default
      // Only the selected horns move; the others keep their current position.
      if (mLeft) horns.Item1 = (float) (lie * mMC.HornStroke);
      if (mRight) horns.Item2 = (float) (lie * mMC.HornStroke);
      return horns;
    }
  }
}
