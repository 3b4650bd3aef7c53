/*
 * Pulls the part clear. The jaw moves by mVec.Y, and hub and gripper shift by mVec.X along machine
 * Y over the step. Each horn in use extends to the full stroke.
 */
using System;

namespace Flux.Internal;

//(Extrication) Extricate Y, Z at once, Y alone otherwise.
internal class FSExtricate : FoldStep
{
	private bool		mLHorn, mRHorn;
	private Vector2		mVec;

	public FSExtricate(FoldOp op, EFPhase phase, Vector2 vec) : base(op,phase)
	{
		mVec = vec;
		mLHorn = op.Section.UseLeftHorn;
		mRHorn = op.Section.UseRightHorn;
		if (mLHorn || mRHorn)
		{
			// With a horn, Extricate adds HornStroke/√2 to Y; a stroke of 10 adds about 7.07.
			if (phase == EFPhase.Extricate) mVec.Y += mMC.HornStroke / Math.Sqrt(2.0);
		}
		GripperTracksHub = true;
	}

	public override (float, float) HornPos(double lie)
	{
		var stroke = mOp.Tech.FMachine.HornStroke;
		// Phases after DoneFold keep the horns fully extended.
		if (mPhase > EFPhase.DoneFold) lie = 1;
		return (
			(float)(lie * stroke * (mLHorn ? 1 : 0)),
			(float)(lie * stroke * (mRHorn ? 1 : 0))
		);
	}
	public override double JawPos(double lie) => mJawPos + lie * mVec.Y;

	public override CoordSystem HubPosition(double lie)
		=> mHubPosition0 + new Vector3(0,mVec.X * lie,0);

	public override Point3 GripperPos(double lie)
		=> mGripperPos.Move(0, lie * mVec.X, 0);
}
