/*
 * An immutable wrist pose holds a swivel and a swing angle in radians, plus user-defined and
 * arm-lock flags. A swivel shift of an odd number of half-turns with the swing negated is treated
 * as an alternate descriptor of a pose, and the same holds for an even shift with the swing kept.
 * Most methods pick, among these variants, the one whose swivel lies nearest a reference, so that
 * pose sequences stay continuous. WristPoseHint simply carries a swivel, a swing and a preserve
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CA1720

namespace Flux
{
   public readonly struct   WristPoseHint  {
      public WristPoseHint(double swivel, double swing, bool preserveSwivel)
      {
         Swivel = swivel;
         Swing = swing;
         PreserveSwivelOrientation = preserveSwivel;
      }

      public double Swivel { get; }
      public double Swing { get; }
      public bool PreserveSwivelOrientation { get; }
   }

   public readonly struct   WristPose  {
      /// <summary>
      /// Poses made here have both flags false.
      /// </summary>
      public WristPose(double swivel, double swing) : this(swivel, swing, false, false) { }

      public static WristPose Vertical => new WristPose(0, 0);

      /// <summary>
      /// Linear interpolation of both angles; lie 0 gives a and lie 1 gives b. For example, swivels
      /// 0 and 1 at lie 0.25 give 0.25. Flags are not carried over.
      /// </summary>
      public static WristPose Along(WristPose a, WristPose b, double lie)
         => new WristPose(a.Swivel + (b.Swivel - a.Swivel) * lie, a.Swing + (b.Swing - a.Swing) * lie);

      private WristPose(double swivel, double swing, bool userDefined, bool swivelArmLocked)
      {
         Swivel         = swivel;
         Swing          = swing;
         IsUserDefined  = userDefined;
         SwivelArmLocked = swivelArmLocked;
      }

      public double Swivel { get; }
      public double Swing { get; }

      /// <summary>
      /// An exact comparison, so a tiny nonzero swing still counts as non-vertical.
      /// </summary>
      public bool IsAbsVertical => Swing == 0.0;

      public bool IsUserDefined { get; }
      public bool SwivelArmLocked { get; }

      /* -------------------------------------------------------------------------------- */

      public WristPose GetNearestSwivel360Pose(double refSwivel)
         => Swivelled(GetNearestSwivel360(Swivel, refSwivel));

      /// <summary>
      /// First takes the half-turn variant within 90° of the reference swivel. If the swing signs
      /// then differ, it either keeps the reference swivel (when the swivels are equal) or steps
      /// one more half-turn to restore the sign, taking whichever side is closer.
      /// </summary>
      public WristPose GetNonVerticalContinuousPose(WristPose refPose)
      {
         Debug.Assert(!refPose.IsAbsVertical && !IsAbsVertical, "Dev check: GetNearestSameSwingPolarityPose");
         var cand = ComputeNearestSwivelPose(refPose.Swivel, out _);
         if (refPose.Swing > 0.0 == cand.Swing > 0.0)
            return cand;
         if (refPose.Swivel.EQ(cand.Swivel))
            return new WristPose(refPose.Swivel, cand.Swing);
         var res2 = GetAltSwingPolarityPose(cand, refPose.Swivel);
         Debug.Assert(refPose.Swing > 0.0 == res2.Swing > 0.0, "Dev check: GetNearestSameSwingPolarityPose 2");
         Debug.Assert((Math.Abs(refPose.Swivel - res2.Swivel) < Math.PI + 1e-6), "Dev check: GetNearestSameSwingPolarityPose 2");
         return res2;
      }

      /// <summary>
      /// A vertical pose has no meaningful swivel, so it copies the reference swivel. For example,
      /// (2.0, 0) against (0.5, 0.3) gives (0.5, 0). Against a vertical reference, only the swivel
      /// distance matters.
      /// </summary>
      public WristPose GetNearestPoseDescVariant(WristPose refPose)
      {
         if (IsAbsVertical)
            return new WristPose(refPose.Swivel, 0.0);
         if (refPose.IsAbsVertical)
            return ComputeNearestSwivelPose(refPose.Swivel, out _);
         return GetNonVerticalContinuousPose(refPose);
      }

      /// <summary>
      /// For example, (0.3, 0.2) with n180=1 gives (0.3+π, -0.2), and with n180=2 gives (0.3+2π,
      /// 0.2). In C#, -1 % 2 is -1, so negative odd shifts also negate the swing.
      /// </summary>
      public WristPose SpiralShifted180(int n180)
        => n180 == 0 ? this : new WristPose(Swivel + (n180 * Math.PI), (n180 % 2 == 0) ? Swing : -Swing, IsUserDefined, SwivelArmLocked);

      public WristPose Swivelled(double newSwivel) => new WristPose(newSwivel, Swing, IsUserDefined, SwivelArmLocked);

      /// <summary>
      /// Keeps the swivel and flags and sets the swing to zero.
      /// </summary>
      public WristPose Verticalized() => new WristPose(Swivel, 0.0, IsUserDefined, SwivelArmLocked);

      public WristPose MarkedUserDefined(bool userDefined = true, bool swivelArmLocked = false) => new WristPose(Swivel, Swing, userDefined, swivelArmLocked);

      /// <summary>
      /// Wraps the swivel into (-π, π]. The 1e-12 margin sends -π itself to π. For example, 4.0
      /// becomes about -2.283.
      /// </summary>
      public WristPose NormalizedPose()
      {
         var swiv = Swivel;
         while (swiv < -Math.PI + 1e-12)
            swiv += Math.PI * 2.0;
         while (swiv > Math.PI)
            swiv -= Math.PI * 2.0;

         return new WristPose(swiv, Swing, IsUserDefined, SwivelArmLocked);
      }

      /// <summary>
      /// Moves the normalized swivel by π toward the other side and negates the swing. For example,
      /// (0.5, 0.2) becomes (0.5-π, -0.2), and swivel 0 maps to π. Flags are dropped.
      /// </summary>
      public WristPose AltNormalizedPose()
      {
         var anp = NormalizedPose();
         if (anp.Swivel == 0.0)
            return new WristPose(Math.PI, -anp.Swing);
         var newSwiv = anp.Swivel < 0.0 ?  anp.Swivel + Math.PI : anp.Swivel - Math.PI;
         return new WristPose(newSwiv, -anp.Swing);
      }

      /* -------------------------------------------------------------------------------- */

      public override string ToString() => $"Pose ({Swivel.R2D().ToS(2)}, {Swing.R2D().ToS(2)})";

      /* -------------------------------------------------------------------------------- */

      public static IEnumerable<WristPose> SwivelShiftedPoseSeq360(IReadOnlyList<WristPose> poses, double refSwivel)
      {
         // Whole turns are counted from the first pose only and applied to all poses as an even
         // n180, so swing signs are kept.
         var offset = ComputeShiftN360(poses.First().Swivel, refSwivel);
         var n180   = offset * 2;
         return poses.Select(a => a.SpiralShifted180(n180));
      }

      public static IEnumerable<WristPose> SwivelShiftedPoseSeq180(IReadOnlyList<WristPose> poses, double refSwivel)
      {
         // The half-turn count comes from the first pose. The input list itself is returned when
         // no shift is needed.
         poses.First().ComputeNearestSwivelPose(refSwivel, out var seed);
         if (seed == 0)
            return poses;
         return poses.Select(a => a.SpiralShifted180(seed));
      }

      /* -------------------------------------------------------------------------------- */

      private static WristPose GetAltSwingPolarityPose(WristPose wp, double refSwivel)
      {
         // The reference swivel is expected to lie between the poses one half-turn below and
         // above. A tie goes to posB.
         var posA = wp.SpiralShifted180(-1);
         var posB = wp.SpiralShifted180(+1);
         Debug.Assert(refSwivel > posA.Swivel && refSwivel < posB.Swivel, "Condition fail: Swivel spiral issue");
         if (refSwivel - posA.Swivel < posB.Swivel - refSwivel)
            return posA;
         return posB;
      }

      /// <summary>
      /// Steps the swivel by π toward the reference until it is within 90°, then gives the count
      /// its direction's sign. For example, with Swivel 0 and ref 3.5, one step reaches π
      /// (difference 0.358), returning (π, -Swing) with n180=1. Shifted results drop the flags.
      /// </summary>
      private WristPose ComputeNearestSwivelPose(double refSwivel, out int n180)
      {
         // If the tangent swivel is > ref swivel, then we work by DECREASING the tangent swivel to DECREASE the difference, else INCREASE the swivel
         // Convert validPose to its equivalent tangent in the +/-180 range relative to where we are now
         var operand = refSwivel < Swivel ? -Math.PI : +Math.PI;
         n180 = 0;
         for ( ; ; ) {
            var sha = Swivel + (n180 * operand);
            var dif = Math.Abs(refSwivel - sha);
            if (dif < Math.PI / 2.0 + 1e-6) {
               if (n180 == 0)
                  return this;
               if (operand < 0.0)
                  n180 = -n180;
               return new WristPose(sha, (n180 % 2 == 0) ? Swing : -Swing);
            }
            Debug.Assert(n180 < 9999, "Infinite loop: ComputeClosestWristPose N180");
            n180 += 1;
         }
      }

      /// <summary>
      /// Like the half-turn search, but in full turns with a tolerance of π. For example, swivel
      /// 7.0 and ref 0 stop at the first step (7.0-2π≈0.717), giving -1.
      /// </summary>
      private static int ComputeShiftN360(double swivel, double refSwivel)
      {
         // If the ref tangent is > swiv, then we work by DECREASING the ref tangent to DECREASE the difference, else INCREASE the tp
         // Convert validPose.Swivel to its equivalent tangent in the +/-360 range relative to where we are now
         var operand = refSwivel < swivel ? -Math.PI * 2.0 : +Math.PI * 2.0;
         int n360    = 0;
         for ( ; ; ) {
            var sha = swivel + (n360 * operand);
            var dif = Math.Abs(refSwivel - sha);
            if (dif < Math.PI + 1e-6) {
               if (n360 == 0)
                  return 0;
               return (operand < 0.0) ? -n360 : n360;
            }
            Debug.Assert(n360 < 9999, "Infinite loop: ComputeClosestWristPose N360");
            n360 += 1;
         }
      }

      private static double GetNearestSwivel360(double swivel, double refSwivel)
      {
         int n360 = ComputeShiftN360(swivel, refSwivel);
         if (n360 != 0)
            return swivel + n360 * Math.PI * 2.0;
         return swivel;
      }

      /* -------------------------------------------------------------------------------- */

      internal static IEnumerable<FanCmd> GetShifted(IList<FanCmd> cmds, double refSwivel)
      {
         // Shifts only when the first pose is more than 90° from refSwivel, applying that pose's
         // half-turn count to every command's range. Otherwise the input list is returned as is.
         var fPose = cmds.First().GetOffsetPosture(0.0).Pose;
         if (Math.Abs(fPose.Swivel - refSwivel) > Math.PI / 2.0 + 1e-6) {
            fPose.ComputeNearestSwivelPose(refSwivel, out int n180);
            return cmds.Select(a => a.PoseRangeUpated(a.PoseRange.SpiralShifted180(n180))).ToList();
         }
         return cmds;
      }
   }
}
