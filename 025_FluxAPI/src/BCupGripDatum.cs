/*
 * Describes one cup of a gripper component as a row of report columns. The text for each column
 * depends on the gripper's concrete type, BGripperM, BGripperS or another kind. It also depends on
 * the cup state and cup type in the pickup's grip config. If the item is not a cup gripper, mGrip
 * is null and the columns show jaw or dash text.
 */
using System;
using Flux;

namespace Flux.API;

//
// This class wraps each cup on cup gripper as a report datum.
//

class BCupGripDatum
{
  readonly Flux.BCComponent mComp;
  readonly BCupGripConfig? mConfig;
  readonly Flux.BCupGrip? mGrip;
  readonly int mCup;

  public BCupGripDatum(Flux.BCComponent comp, int cup)
  {
    mComp = comp;
    // Null when the component's item is not a Flux.BCupGrip.
    mGrip = comp.Item as Flux.BCupGrip;
    mCup = cup;
    // Null when the pickup's grip config is not a BCupGripConfig.
    mConfig = comp.Owner.Pickup.GripConfig as BCupGripConfig;
  }

  #region EGTag Properties

  /// <summary>
  /// BGripperM names two cups per letter, so cup 3 gives "B2"; BGripperS names one cup per letter;
  /// other grippers use the 1-based cup index.
  /// </summary>
  [RepAttribute(4551, AutoInclude = true, Width = 10)]
  public string Number => mGrip switch
  {
    BGripperM _ => "A1,A2,B1,B2,C1,C2,D1,D2".SplitCSV(',')[mCup],
    BGripperS _ => "A,B,C,D".SplitCSV(',')[mCup],
    _ => (mCup + 1).ToString(),
  };

  /// <summary>
  /// A cup state of 2, or a missing config, shows "-" instead of the cup type.
  /// </summary>
  [RepAttribute(4552, AutoInclude = true, Width = 20)]
  public string Type => mGrip == null ? "JAW" : (
    mConfig == null || mConfig.CupState[mCup] == 2 ? "-" :
    mConfig.CupType[mCup]
  );

  [RepAttribute(4553, AutoInclude = true, Width = 50)]
  public string Position
  {
    get
    {
      if (mGrip == null) return "-";
      var lArgs = mComp.Args;
      if (mGrip is BGripperM)
      {
        // Cup 3 gives i=1, i1=1 and letter 'B', which prints "B=Args[1],  B2=Args[7]".
        int i = mCup / 2, i1 = mCup % 2;
        char lc1 = (char)(i + 65);
        return $"{lc1}={lArgs[i]},  {lc1}{i1 + 1}={lArgs[mCup + 4]}";
      }
      if (mGrip is BGripperS)
      {
        // The S value is the arg plus a quarter-turn per cup plus 45; for cup 0 with Args[1]=10
        // this prints "S1=55".
        return $"S{mCup + 1}={lArgs[mCup + 1] + mCup * 90 + 45}," +
          $"  T{mCup + 1}={lArgs[mCup + 5]}";
      }
      // Other grippers print the stored cup position, using its X as Z and its Y as Y.
      var pz = mGrip.CupPos[mCup];
      return $"Z={pz.X},  Y={pz.Y}";
    }
  }

  /// <summary>
  /// Uses the first entry only when a grip and config exist and the cup state is 0; every other
  /// case uses the second.
  /// </summary>
  [RepAttribute(4554, AutoInclude = true, Width = 10)]
  public string State =>
    mGrip != null && mConfig != null && mConfig.CupState[mCup] == 0 ? 4555.XLSplit()[0] :
    4555.XLSplit()[1];

  #endregion
}
