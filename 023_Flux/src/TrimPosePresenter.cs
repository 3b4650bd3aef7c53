/*
 * Presents one pose of a TrimContourCorrection by its index. Reads and writes go through the
 * owning correction, and the presenter redraws itself after each write.
 */
namespace Flux
{
    internal class TrimPosePresenter : SelectableObjBase
	{
		private TrimContourCorrection mPoseCorrection;
		private readonly int mPoseIdx;

		public TrimPosePresenter(TrimContourCorrection poseCorrection, int poseIdx)
		{
			mPoseCorrection = poseCorrection;
			mPoseIdx = poseIdx;
		}

        public TrimTech Tech => mPoseCorrection.Tech;

		public WristPose Pose
		{
			get => mPoseCorrection.GetNthPose(mPoseIdx);

            private set
            {
                mPoseCorrection.SetNthPose(mPoseIdx, value);
                InvalidateVisual();
            }
		}

		public bool SwivelArmLocked { get; set; }

		/// <summary>
		/// Indices wrap around, so the last presenter's Next is the first.
		/// </summary>
		public TrimPosePresenter Next => mPoseCorrection.PosePresenters[
            mPoseIdx == (mPoseCorrection.PosePresenters.Count - 1) ? 0 : (mPoseIdx + 1)];

		/// <summary>
		/// The first presenter's Prev is the last, through the from-end index ^1.
		/// </summary>
		public TrimPosePresenter Prev => mPoseCorrection.PosePresenters[
			(mPoseIdx == 0 ? ^1 : (mPoseIdx - 1))];

		public bool IsOverridden => mPoseCorrection.IsNthPoseOverridden(mPoseIdx);

		public Stance GetPosePegStance()
		{
			return mPoseCorrection.GetNthPosePegStance(mPoseIdx);
		}

		/// <summary>
		/// Passing null makes the owner drop the override for this index.
		/// </summary>
		public void Reset()
		{
			mPoseCorrection.SetNthPose(mPoseIdx, null);
		}

		public void UpdatePose(WristPose updatedPose, bool swivelArmLocked)
		{
			Pose = updatedPose;
		}
    }
}
