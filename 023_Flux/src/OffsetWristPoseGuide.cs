namespace Flux
{
	/// <summary>
	/// Derives two circles from a stance and an arm length. The swing circle is the arm vector's
	/// projection onto XY, centred at the stance raised by the arm's Z component. The swivel circle
	/// has a radius of the arm length and is centred at the stance.
	/// </summary>
	internal class OffsetWristPoseGuide
	{
		private OffsetWristPoseGuide(Stance poseStance, double armLength)
		{
			PoseStance = poseStance;
			ArmLength = armLength;
		}

		public static OffsetWristPoseGuide Create(TrimTech tech,Point3 pt, WristPose pose, double armLength)
		{
			var attitude = tech.TrimMachine.OffsetWristXform.ReconstructAttitude(pose);
			return new OffsetWristPoseGuide(new Stance(pt, attitude), armLength);
		}

		public Stance PoseStance { get; }

		public double ArmLength { get; }

		private Vector3 StanceLengthVector => PoseStance.Attitude * ArmLength;

		/// <summary>
		/// Constant swing circle radius
		/// </summary>
		public double ConstantSwingCircleRadius => Geo.V2(StanceLengthVector.X, StanceLengthVector.Y).Length;

		/// <summary>
		/// Constant swing circle - derived center
		/// </summary>
		public Point3 ConstantSwingCircleCenter
			=> PoseStance.Position + Vector3.ZAxis * StanceLengthVector.Z;

		/// <summary>
		/// Constant swivel circle radius
		/// </summary>
		public double ConstantSwivelCircleRadius => ArmLength;

		/// <summary>
		/// Constant swivel circle - stance position
		/// </summary>
		public Point3 ConstantSwivelCircleCenter => PoseStance.Position;
	}
}
