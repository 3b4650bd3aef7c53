/*
 * Extension methods on the program's enums: short predicates that test flag bits or membership in
 * a fixed set of values, and translated display text. The XL overloads build a lookup key from the
 * enum's full type name and value name. They drop a namespace prefix from that key and resolve it
 * through EnglishName. If the key is missing, they fall back to the value name passed through
 * UnCamel. In string ID debug mode, XL returns marked raw text instead, so translated and
 * untranslated keys can be told apart on screen.
 */
using Flux.Hula;
using System;
using System.Linq;

namespace Flux
{
  public static class EnumExtensions
  {
    /// <summary>
    /// ToS = To String, only for Unit
    /// </summary>
    public static string ToS(this EUnit unit)
    {
      switch (unit)
      {
        case EUnit.MM:
          return "mm";
        default:
          // Every unit other than MM, including any value added later, is shown as a double quote
          // character.
          return "\"";
      }
    }

    /// <summary>
    /// True if any bit of the mask is set, so one shared bit is enough for a multi-bit mask, and a
    /// zero mask always gives false.
    /// </summary>
    public static bool Has(this EDoFlags flags, EDoFlags bit) => (flags & bit) != 0;

    public static bool Has(this EBDirty flags, EBDirty bits) => (flags & bits) != 0;

    public static bool HasPrePierce(this Sheaf.ELaserProcessSeq seq)
    {
      return seq == Sheaf.ELaserProcessSeq.MarkPierceCut
          || seq == Sheaf.ELaserProcessSeq.PierceCut
          || seq == Sheaf.ELaserProcessSeq.PierceMarkCut
          ;
    }

    public static bool HasPreMark(this Sheaf.ELaserProcessSeq seq)
    {
      return seq == Sheaf.ELaserProcessSeq.MarkCut
          || seq == Sheaf.ELaserProcessSeq.MarkPierceCut
          || seq == Sheaf.ELaserProcessSeq.PierceMarkCut
          ;
    }

    /// <summary>
    /// Any counts as partwise as well as PartwiseNative.
    /// </summary>
    public static bool IsPartwise(this Sheaf.ELaserSeq seq) => seq == Sheaf.ELaserSeq.Any || seq == Sheaf.ELaserSeq.PartwiseNative;

    public static bool IsBad(this EResult res) => res != EResult.OK;

    public static bool IsGood(this EResult res) => res == EResult.OK;

    public static bool IsBM5000(this Sheaf.EBendCell cell) => cell == Sheaf.EBendCell.BM60 || cell == Sheaf.EBendCell.BM150;

    /// <summary>
    /// Every shading except Outline counts as on.
    /// </summary>
    public static bool On(this EShading e) => e != EShading.Outline;

    /// <summary>
    /// Corners are named by compass letters: the bottom edge holds SW and SE, and the left edge
    /// holds SW and NW.
    /// </summary>
    public static bool OnBottomEdge(this ECorner corner) => corner == ECorner.SW || corner == ECorner.SE;

    public static bool OnLeftEdge(this ECorner corner) => corner == ECorner.SW || corner == ECorner.NW;

    /// <summary>
    /// Produces a translated display name for any enum
    /// </summary>
    public static string XL(this Enum e)
    {
      string val = e.ToString();
      // For example, value Foo of type Flux.UI.EBar gives "Flux.UI.EBar.Foo", which is trimmed to
      // "EBar.Foo"; the Flux.UI test must come before the plain "Flux." test because it matches
      // both.
      string key = $"{e.GetType().FullName}.{val}";
      if (key.StartsWith("Flux.UI."))
        key = key[8..];
      // Special conversion from FBoost to API (only for XLs)
      else if (key.StartsWith("Flux.FBoost"))
        key = "API." + key[5..];
      else if (key.StartsWith("Flux."))
        key = key[5..];

      string name = key.EnglishName();

      // A found name is prefixed with ∆, and a missing one with ↓ plus the uncameled value name.
      if (Debug.GetBool(EDbg.StrID))
        return name == null ? "↓" + val.UnCamel() : "∆" + name;

      // The string overload of XL returns its input unchanged, so the result is the looked-up name
      // or the uncameled value name.
      return (name ?? val.UnCamel()).XL();
    }

    public static string TT(this Enum e)
    {
      // Returns null when no tooltip text exists or when the lookup just returns the key itself.
      string key = $"{e.GetType().FullName}.{e}.Tooltip";
      if (key.StartsWith("Flux."))
        key = key[5..];

      string name = key.EnglishName();
      return name == null || name == key ? null : name;
    }

    public static string XL(this Enum e, params object[] args) => string.Format(e.XL(), args);

    /// <summary>
    /// True for exactly nine values: six BendRep keys and three FoldRep keys.
    /// </summary>
    public static bool IsRepoSheafKey(this SH sh) =>
      sh == SH.BendRepTemplate || sh == SH.BendRepDestination ||
      sh == SH.BendRepProcessor || sh == SH.BendRepFormat ||
      sh == SH.BendRepAutogen || sh == SH.BendRepAttachToNC ||
      sh == SH.FoldRepTemplate || sh == SH.FoldRepDestination || sh == SH.FoldRepProcessor;

    /// <summary>
    /// Interprets an enum value as index of strings from an int resource key.
    /// </summary>
    public static string XL(this System.Enum e, int id) => id.XLSplit()[int.Parse(e.ToString("d"))];
  }
}
