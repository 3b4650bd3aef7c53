using static Flux.MathNames;
using static System.Math;

namespace Flux;

/// <summary>
/// Inverse kinematics and forward kinematics for a rotary trimming machine
/// </summary>
/// <remarks>There are implicit CCW/CW behaviour for this compute model (Why? Was this somehow calibrated to the machine?) when measuring rotation angles. 
/// Due to lack of documentation, this original scheme was discarded and may be used only as a quick but dirty convenience. 
/// The rotary machines are prototype machines anyway; the whole IK/FK scheme needs to be reviewed at some point.</remarks>
public class OffsetWristXform
{
   ///p1, p2, p3 are dimension parameters of this 3-axis model  
   private readonly double mP1, mP2, mP3;
   /// <summary>
   /// Sign conventions applied identically in ComputeWristPose, ReconstructAttitude, ToTip and
   /// ToWrist; they must stay matched or round trips break.
   /// </summary>
   private readonly bool mSwivelCcw, mSwingCcw, mADirX;

   /// <param name="p1">a1 = the distance in mm along the scale reference axis, commencing at the bottom flange surface</param>
   /// <param name="p2">a2 = −1 * the distance in mm between the axis at a1, commencing at the top of the rotary axis</param>
   /// <param name="p3">a3 = the distance in mm between the top of the rotary axis and the cutting device laser focus point</param>
   /// <param name="aDirX">If false, swivel does not lie within -pi/2 to pi/2 </param>
   public OffsetWristXform(double p1, double p2, double p3, bool swivelCCW, bool swingCCW, bool aDirX = true) {
      mP1 = p1;
      mP2 = p2;
      mP3 = p3;
      mSwivelCcw = swivelCCW;
      mSwingCcw = swingCCW;
      mADirX = aDirX;
   }

   public WristPose ComputeWristPose(Vector3 v) {
      // The input direction is negated so angles describe the wrist pointing opposite the given
      // vector.
      v = -v;
      var aRot = 0.0;
      // A vertical vector has no swivel: swing is 0 when the negated vector points down and PI
      // when it points up.
      var bRot = v.Z < 0 ? 0 : PI;
      if (!v.X.IsZero() || !v.Y.IsZero()) {
         bRot = PI - Geo.Acos(v.Z);
         if (!mSwingCcw) bRot = -bRot;
         aRot = Atan2(v.Y, v.X);
         // Swivel is measured from +Y, so a vector along +X yields -PI/2 before sign handling.
         aRot -= PIO2;
         if (!mSwivelCcw) aRot = -aRot;      // Backward compat: GH470, GH714
         // Normalises into (-PI, PI], e.g. -3PI/2 becomes PI/2.
         if (aRot <= -PI) aRot += 2 * PI;
         else if (aRot > PI) aRot -= 2 * PI;
         CheckSwivelRange(aRot);
         return mADirX ? new(aRot, bRot) : FlipSwivel((aRot, bRot));
      }
      return new(aRot, bRot);
   }

   public Vector3 ReconstructAttitude(WristPose pose) {
      var aRot = mSwivelCcw ? pose.Swivel : -pose.Swivel;
      var bRot = mSwingCcw ? pose.Swing : -pose.Swing;
      // With aDirX false the swivel zero is turned by PI, matching FlipSwivel in ComputeWristPose.
      if (!mADirX) aRot -= PI;
      var xfm = Matrix3.Rotation(EAxis.X, bRot) * Matrix3.Rotation(EAxis.Z, aRot);
      return Vector3.ZAxis * xfm;
   }

   /// <summary>
   /// Convert wrist position to tip position. Opposed to <see cref="ToWrist"/>
   /// </summary>
   /// <remarks>Used by <see cref="Stance.Cwr"/></remarks>
   public Point3 ToTip(Point3 wrist, double swivelAng, double swingAng) {
      if (!mSwivelCcw) swivelAng = -swivelAng;
      if (!mSwingCcw) swingAng = -swingAng;
      if (!mADirX) swivelAng -= PI;

      var cosSwingAng = Cos(swingAng);
      // Tip Z drops by the projected p3 arm and by p1; ToWrist adds the same terms back.
      var deltaZ = wrist.Z - mP3 * cosSwingAng - mP1;
      var deltaHyp = mP3 * Sin(swingAng);
      // The in-plane offset (p2, p3 sin swing) is rotated by swivel; ToWrist subtracts this same
      // vector, so the two are exact inverses for equal angles.
      var cornerABC = new Vector2(mP2, deltaHyp).Rotated(swivelAng);

      return new Point3(wrist.X + cornerABC.X, wrist.Y + cornerABC.Y, deltaZ);
   }

   /// <summary>
   /// Convert tip position to wrist position
   /// </summary>
   public Point3 ToWrist(Point3 tip, double swivelAng, double swingAng) {
      if (!mSwivelCcw) swivelAng = -swivelAng;
      if (!mSwingCcw) swingAng = -swingAng;
      if (!mADirX) swivelAng -= PI;

      var cosSwingAng = Cos(swingAng);
      var deltaZ = tip.Z + mP3 * cosSwingAng + mP1;
      var deltaHyp = mP3 * Sin(swingAng);
      var cornerABC = new Vector2(mP2, deltaHyp).Rotated(swivelAng);

      return new Point3(tip.X - cornerABC.X, tip.Y - cornerABC.Y, deltaZ);
   }

   /// <returns>(tip, tcjt, bottom, wrist)</returns>
   public (Point3 , Point3 , Point3 , Point3 ) ComputeWristJointPositions(Point3 tip, WristPose wristPose) {
      var wrist = ToWrist(tip, wristPose.Swivel, wristPose.Swing);
      var tcjt = tip + ReconstructAttitude(wristPose) * mP3;             // tcjt = tip computed from wrist pose
      var bottom = wrist - Vector3.ZAxis * mP1;
      // The tip moved along the attitude by p3 must sit at the bottom flange height; a mismatch
      // means the IK parameters and attitude disagree.
      Debug.Assert(tcjt.Z.EQ(bottom.Z), "Condition fail: OffsetWristXform.ComputeWristJointPositions");

      return (tip, tcjt, bottom, wrist);
   }

   /// <summary>Reports a swivel angle outside the range (-180, 180] deg</summary>
   static void CheckSwivelRange(double swivel) {
      // A 1e-12 tolerance lets values rounded just past the bounds through.
      if (swivel <= -PI - 1e-12 || swivel > PI + 1e-12)
         FX.Out(EOut.Error, $"Condition fail: Swivel angA out of range ({swivel.R2D().ToS(6)})");
   }

   internal static WristPose FlipSwivel((double angA, double angB) angs) {
      // angA is in [-PI/2, PI/2]
      var a = angs.angA;
      // Shifts by PI toward the opposite side: 0.3 becomes 0.3-PI, -0.3 becomes PI-0.3, keeping
      // the result in (-PI, PI].
      a = a > 0 ? a-PI : a+PI;
      CheckSwivelRange(a);        // Sanity check
      return new(a, angs.angB);
   }
}
