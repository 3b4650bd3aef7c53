using Flux;

namespace Flux.API;

//
// This class wraps each arm of a regrip station as a report datum.
//

class BRegripStnArm
{
  readonly Flux.BCComponent mComp;
  readonly Flux.BRegripStn mStn;
  readonly int mArm;
  readonly int mAngle;
  readonly int mGrid;
  readonly int mState;

  public BRegripStnArm(Flux.BCComponent comp, int arm)
  {
    // The cast throws if the item is not a regrip station. GetArm splits the component args into
    // angle, grid and state for this arm.
    mStn = (Flux.BRegripStn)(mComp = comp).Item;
    mArm = arm;
    (mAngle, mGrid, mState) = mStn.GetArm(comp.Args, mArm);
  }

  #region EGTag Properties

  [RepAttribute(4308, AutoInclude = true, Width = 20)]
  public string Name => mArm == 0 ? mStn.Name : "";

  [RepAttribute(4309, AutoInclude = true, Width = 10)]
  public string Side => mArm == 0 ? (mStn.Right ? 293 : 292).XL() : "";

  [RepAttribute(4314, AutoInclude = true, Width = 10)]
  public string Arm => ((char)(65 + mArm)).ToString();

  /// <summary>
  /// Each arm shows the cup type mounted on it. State 2 hides cup, angle and grid.
  /// </summary>
  [RepAttribute(4310, AutoInclude = true, Width = 10)]
  public string Cup => mState == 2 ? "-" : mComp.CupTypes[mArm];

  [RepAttribute(4311, AutoInclude = true, Width = 10)]
  public string Angle => mState == 2 ? "-" : mAngle.ToString();

  [RepAttribute(4312, AutoInclude = true, Width = 10)]
  public string Grid => mState == 2 ? "-" : mGrid.ToString();

  [RepAttribute(EGTag.Loaded, AutoInclude = true, Width = 15)]
  public string State => 4578.XLSplit()[mState];

  #endregion
}
