/*
 * Translation helpers for numeric string IDs, arbitrary objects, types and reflected members, all
 * resolved through EnglishName with the same ∆ and ↓ debug markers used for enums. The file also
 * holds geometry and machine helpers: collision tests between collider sets, a maximum crowning
 * value chosen by machine post and NC name, and splitting a list into runs of adjacent equal
 * elements. It also reads a vector from a stream and computes the bend angle reached at the end of
 * a bend phase.
 */
using Flux.Hula;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Flux
{
  public static class MiscExtensions
  {
    /// <summary>Tolerance of one millionth used by the size and overlap tests.</summary>
    public const double eps1M = 1e-6, TOL = 1e-6;

    public static bool EQ(double a, double b) => MiscExtensions1.EQ(a, b);
    public static bool EQ(double a, double b, double tolerance) => MiscExtensions1.EQ(a, b, tolerance);

    /// <summary>
    /// Gets the english string for a given numeric String ID
    /// </summary>
    public static string XL(this int n)
    {
      // A numeric ID is looked up by its decimal text, so 1234 uses the key "1234".
      string term = n.ToString().EnglishName();
      if (Debug.GetBool(EDbg.StrID))
        return term == null ? "↓" + n : "∆" + term;
      // Literal backslash-n sequences in the stored text become real newlines, and a missing ID
      // falls back to its digits.
      return term == null ? n.ToString() : term.Replace("\\n", "\n");
    }

    public static string XL(this object obj)
    {
      if (obj is null) return null;
      // A boxed int is treated as a string ID, not as a plain number.
      if (obj is int i) return i.XL();
      if (obj is Enum e) return e.XL();
      return obj.ToString();
    }

    public static string XL(this int n, params object[] args) => string.Format(n.XL(), args);

    /// <summary>
    /// Splits the string for a given numeric String ID at each '|'.
    /// In string ID debug mode, all parts but the first are marked.
    /// </summary>
    public static string[] XLSplit(this int n)
    {
      // For example, "Yes|No" gives two parts; in debug mode the first part already carries the ∆
      // from XL, so only the later parts get one here.
      string[] parts = n.XL().Split('|');
      if (Debug.GetBool(EDbg.StrID))
      {
        for (int i = 1; i < parts.Length; i++)
          parts[i] = "∆" + parts[i];
      }
      return parts;
    }

    /// <summary>
    /// Keeps at most the first take parts.
    /// </summary>
    public static string[] XLSplit(this int n, int take) => n.XLSplit().Take(take).ToArray();

    /// <summary>Splits a ';'-separated list of English terms and translates each one.</summary>
    public static string[] XLSplit(this string s) => s.Split(';').Select(a => a.XL()).ToArray();

    public static string XL(this Type t)
    {
      // Looks up the short type name, not the full name used by the enum overload.
      string term = t.Name.EnglishName();
      if (Debug.GetBool(EDbg.StrID))
        return term == null ? "↓" + t.Name : "∆" + term;
      return term ?? t.Name;
    }

    public static string XL(this MemberInfo mi)
    {
      // Uses the Nom attribute's string ID when the member has one, and otherwise the member name
      // through UnCamel.
      var nom = mi.GetCustomAttribute<NomAttribute>();
      if (Debug.GetBool(EDbg.StrID))
        return nom != null ? nom.StrID.XL() : "↓" + mi.Name.UnCamel();
      return nom == null ? mi.Name.UnCamel() : nom.StrID.XL();
    }

    /// <summary>
    /// Pairs each collider of the first set with each collider of the second and reports whether
    /// Crash holds for any pair.
    /// </summary>
    public static bool CollidesWith(this IEnumerable<Collider> colliderSet1, IEnumerable<Collider> colliderSet2) =>
      colliderSet1.Cartesian(colliderSet2, (a, b) => Collider.Crash(a, b)).AnyTrue();

    public static bool CollidesWith(this IEnumerable<Collider> colliderSet, Collider other) =>
      colliderSet.Any(a => Collider.Crash(a, other));

    /// <summary>
    /// The return value is expected in [mm]
    /// </summary>
    public static double MaxCrowning(this BendMachine bmc)
    {
      // This only warns: the switch still runs and gives 0 for posts it does not list.
      if (!bmc.NCName.Contains("B23"))
        Debug.Warn("Max. crowning is available only for B23 machines");

      // For two posts, a substring of the NC name chooses between two values.
      return bmc.EPost switch
      {
        EPost.TRUBEND_5170_B23 or EPost.TRUBEND_5230_B23 => bmc.NCName.Contains("(S,") ? 2.83715 : 1.623,
        EPost.TRUBEND_5130_B23 => 2.156,
        EPost.TRUBEND_5085_B23 => bmc.NCName.Contains("(SX,") ? 0.972 : 1.068,
        EPost.TRUBEND_5320_B23 => 3.3385,
        _ => 0
      };
    }

    /// <summary>
    /// Groups neighbours for which equals holds into runs; only adjacent pairs are compared, and
    /// empty input yields no groups.
    /// </summary>
    public static IEnumerable<IReadOnlyList<T>> Split<T>(this IList<T> input, Func<T, T, bool> equals)
    {
      int sstart = 0;
      int last = input.Count - 1;
      for (int i = 0; i < input.Count; i++)
      {
        // The i == last test comes first, so input[i + 1] is never read past the end; for
        // [1,1,2,2,2,3] compared with ==, this yields views of lengths 2, 3 and 1.
        if (i == last || !equals(input[i], input[i + 1]))
        {
          yield return new SubList<T>(input, sstart, i - sstart + 1);
          sstart = i + 1;
        }
      }
    }

    /// <summary>
    /// Reads three floats in constructor argument order.
    /// </summary>
    public static Vector3 ReadVector3(this Stream stm) => new Vector3(stm.ReadSingle(), stm.ReadSingle(), stm.ReadSingle());

    public static bool IsZCoining(this E3Flex fl)
    {
      var bl = fl.PairedBendline;
      // A flex without a paired bendline counts as not coining.
      return bl != null && bl.Flags.HasFlag(E2Flags.ZCoining);
    }

    public static bool HasZCoining(this IEnumerable<E3Flex> fls) => fls.Any(IsZCoining);

    public static double EndTurnAngle(this E3Flex flex, int phase)
    {
      // On a flat bend spine, phase 1 gives 0 and every other phase gives the prebend angle.
      if (flex.Spine is FlatBendSpine flatSpine)
        return phase == 1 ? 0 : flatSpine.PrebendAngle;

      double maxAngle;

      if (flex.Spine is AirBendSpine airSpine)
        maxAngle = airSpine.Angle;
      else if (flex.Spine is BumpBendSpine bumpSpine)
        maxAngle = bumpSpine.Angle;
      else if (flex.Spine is FormSpine formSpine)
        maxAngle = formSpine.Angle;
      else
        maxAngle = Math.PI / 2;

      // Phases from PhaseCount-1 upward get the full angle, and earlier ones get their split
      // fraction; for example, with PhaseCount 3, split 0.5 and a right angle, phase 0 gives π/4
      // and phase 2 gives π/2.
      return phase + 1 > flex.PhaseCount-1 ? maxAngle : flex.PhaseSplits[phase] * maxAngle;
    }
  }
}
