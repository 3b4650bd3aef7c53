/*
 * Pairs a point with swivel and swing angles in radians. Attitude, stance, joint values and the
 * swivel-link frame are all derived through a given OffsetWristXform.
 */
namespace Flux;

/// <summary>
/// A wrist position and its posture
/// </summary>
public class WristPosture
{
   public WristPosture(Point3 pt, WristPose pose) {
      Position = pt;
      Pose = pose;
   }
   internal WristPose Pose { get; }
   public Point3 Position { get; }

   public Vector3 ReconstructAttitude(OffsetWristXform wfm) => wfm.ReconstructAttitude(Pose);

   public Stance ReconstuctStance(OffsetWristXform wfm) => new(Position, ReconstructAttitude(wfm));

   public WristPosture Translated(Vector3 trans) => new(Position + trans, Pose);

   public double[] ToJValues(OffsetWristXform wfm, bool angDeg = false) {
      // Position is run through ToWrist before output, and the angles are converted to degrees
      // only when angDeg is set.
      var tip = wfm.ToWrist(Position, Pose.Swivel, Pose.Swing);
      var jv = new[] { tip.X, tip.Y, tip.Z, Pose.Swivel, Pose.Swing };
      if (angDeg) {
         jv[3] = jv[3].R2D();
         jv[4] = jv[4].R2D();
      }
      return jv;
   }

   public Matrix3 ComputeSwivelLinkXfm(OffsetWristXform wfm) {
      var (tip, tc, _, _) = wfm.ComputeWristJointPositions(Position, Pose);
      // The link axis points from the tip to the joint point computed along the reconstructed
      // attitude.
      var aHat = (tc - tip).Normalized();
      var coord = new CoordSystem(tip, aHat, Vector3.ZAxis * aHat);
      return Matrix3.To(in coord);
   }
}
