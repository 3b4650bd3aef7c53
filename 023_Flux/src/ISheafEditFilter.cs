/*
 * Declares the per-setting queries an editor makes for a key: visibility state, display name,
 * numeric range, subtree validity and allowed values. GetValuesImp supplies the base value lists
 * that implementers can forward GetValues to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;

namespace Flux;
public interface ISheafEditFilter
{
  Sheaf.EState GetState(SH sh, string path);
  string? GetName(SH sh);

  bool GetRange(SH sh, ref double min, ref double max);
  bool IsSubtreeValid(string path);
  List<object>? GetValues(SH sh);
}

/// <summary>
/// The value choices every <see cref="ISheafEditFilter"/> starts from.
/// </summary>
public static class SheafEditFilter
{
  public static List<object>? GetValuesImp(SH sh)
  {
    // In a boost session, every key whose numeric value lies between NestPrep and BendPrecision
    // inclusive gets the same three gap strategies. This check comes first, so it wins over the
    // cases below.
    if(FX.BoostSession && (int)sh >= (int)SH.NestPrep && (int)sh <= (int)SH.BendPrecision) {
      List<object> list = new List<object>();
      list.AddM(Sheaf.EGAPStrategy.Keep2D, Sheaf.EGAPStrategy.Keep3D, Sheaf.EGAPStrategy.NoAdjust);
      return list;
    }

    if(sh.Equals(SH.FlatFormat)) {
      var list = Enum.GetValues(typeof(Sheaf.EFlatFormat)).OfType<object>().ToList();
      // None is taken out so it is never offered as a choice.
      list.Remove(Sheaf.EFlatFormat.None);
      return list;
    }

    if(sh == SH.BG1Variant || sh == SH.BG2Variant) {
      var list = Enum.GetValues(typeof(EBGVariant)).OfType<object>().ToList();
      string skip = sh.Equals(SH.BG1Variant) ? "R" : "L";

      // BG1Variant drops the names ending in R, and BG2Variant drops those ending in L.
      list.RemoveAll(a => a.ToString().EndsWith(skip));

      return list;
    }
    // Null means the key has no fixed list of choices.
    return null;
  }
}
