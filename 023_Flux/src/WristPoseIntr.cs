namespace Flux
{
	class WristPoseIntr
	{
		readonly OffsetWristXform mWfm;
		readonly WristPoseRange mPoseRange;

		public enum IntrTypes
		{
			// Unswivel but preserving tilt (swing)
			PolarPivot = 0,
			// Swivel between non-vertical Poses (same tilt)
			PolarSlerp,
			// No orientation change
			InvariantPose,
			// Swivel between (Non-vertical) Poses (different tilt and swivel)
			PolarSwivelSpiral,
			// Center remains vertical (orientation changes by slerp)			
			NonPolarSlerp
		}

		readonly Vector3 mAttitudeA;
		readonly Vector3 mAttitudeB;

		public WristPoseIntr(OffsetWristXform wfm, WristPoseRange poseRange)
		{
			mWfm = wfm;
			mPoseRange = poseRange;

			var startA = mPoseRange.Start;
			var endA = mPoseRange.End;
			var polIsZStart = DoubleExtensions.IsZero(startA.Swing);
			var polIsZEnd = DoubleExtensions.IsZero(endA.Swing);

			var swvIntr = startA.Swivel.EQ(endA.Swivel);
			var swgIntr = startA.Swing.EQ(endA.Swing);

			// Interpolation type comes from which of swivel and swing change. A swivel change at
			// constant swing is invalid when only one end has zero swing.
			if (swgIntr)
			{
				if (swvIntr)
					IntrType = IntrTypes.InvariantPose;
				else
				{
					if (polIsZStart && polIsZEnd)
						IntrType = IntrTypes.PolarPivot;
					else if (polIsZStart || polIsZEnd)
						throw new UnexpectedException("Dev check: WristPoseIntr: Unexpected condition");
					else
						IntrType = IntrTypes.NonPolarSlerp;
				}
			}
			else
			{
				if (swvIntr)
					IntrType = IntrTypes.PolarSlerp;
				else
				{
					// When both poses are off vertical and on the same side, the attitude is
					// slerped; otherwise the motion spirals through the pole.
					IntrType = (!polIsZStart && !polIsZEnd) && (startA.Swing > 0 == endA.Swing > 0)
						? IntrTypes.NonPolarSlerp
						: IntrTypes.PolarSwivelSpiral;
				}
			}

			// Loaded on NonPolarSlerp only
			if (IntrType == IntrTypes.NonPolarSlerp)
			{
				mAttitudeA = wfm.ReconstructAttitude(poseRange.Start);
				mAttitudeB = wfm.ReconstructAttitude(poseRange.End);
			}
		}

		public IntrTypes IntrType { get; }

		public WristPose GetLiePose(double lie)
		{
			var startPose = mPoseRange.Start;
			var endPose = mPoseRange.End;

			// const or lie-independent sub-range
			if (IntrType == IntrTypes.InvariantPose)
				return startPose;

			if (IntrType == IntrTypes.PolarPivot)
			{ // unswivel, but preserving tilt (swing)
				Debug.Assert(startPose.Swing.IsZero(), "Dev check: WristPoseIntr.GetLiePose");
				return new WristPose(startPose.Swivel + (endPose.Swivel - startPose.Swivel) * lie, 0);
			}

			if (IntrType == IntrTypes.PolarSlerp)
			{ // swivel between non-vertical Poses (same tilt)
				return new WristPose(startPose.Swivel, startPose.Swing + (endPose.Swing - startPose.Swing) * lie);
			}

			if (IntrType == IntrTypes.PolarSwivelSpiral)
			{ // swivel between non-vertical poses (different tilt and swivel)
				return WristPose.Along(startPose, endPose, lie);
			}

			if (IntrType == IntrTypes.NonPolarSlerp)
			{
				return GetNonPolarSlerpPose(lie);
			}

			throw new IndexOutOfRangeException();
		}

		WristPose GetNonPolarSlerpPose(double lie)
		{
			var attitude = TrimUtil.Slerp(mAttitudeA, mAttitudeB, lie);
			var pose = mWfm.ComputeWristPose(attitude);
			// The pose rebuilt from the slerped attitude is put back on the start pose's branch to
			// avoid a jump in swivel.
			return pose.GetNonVerticalContinuousPose(mPoseRange.Start);
		}
	}
}
