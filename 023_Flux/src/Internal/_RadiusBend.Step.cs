/*
 * Simulates the radius bend as mSimSteps bump cycles while the fold value runs linearly. The part,
 * hub and gripper move together along Y across the flat width.
 */
#nullable enable

using System;

namespace Flux.Internal
{
	/// <summary>
	/// R 굽힘 단계 객체
	/// </summary>
	internal class FSRadiusBend : FoldStep
	{
		double	mFlatWidth;
		int 	mSimSteps;

		public FSRadiusBend ( FoldOp op ) : base(op, EFPhase.Fold)
		{
			mFlatWidth	= op.FlatWidth;
			// A BumpStepCount of 60 gives 10 steps, and Duration is then 10*0.3 = 3.
			mSimSteps	= (op.BumpStepCount / 6).Clamp(4, 30);
		}
		public override float	Duration	=> (mSimSteps * 0.3f).Clamp(1f, 10f);

		public override double	FoldLie(double lie) => lie;

		public override double	JawPos	(double lie)
		{
			if ( mOp.ENWDownRadius )
			{
				// A triangle wave is repeated once per step and peaks at the middle of each step
				// at mJawPos + 1.5.
				lie	*= mSimSteps;
				lie	-= Math.Floor(lie);
				if ( lie > 0.5 ) lie = 1 - lie;
				return	mJawPos + lie * 3;
			}
			else
			{
				// Without the down-radius mode, the jaw opens by 0.5 over the first tenth, holds,
				// and closes again over the last tenth.
				if ( lie < 0.1 )
					return mJawPos + lie * 10 * 0.5;
				else if ( lie > 0.9 )
					return mJawPos + (1-lie) * 10 * 0.5;
				return mJawPos + 0.5;
			}
		}

		public override CoordSystem HubPosition	(double lie)
		{
			var		tech	= mOp.Tech;
			// A fixed base offsets HubAt1 directly. A moving base takes the hub from the pose
			// sheet at the current fold value.
			return	(!mOp.IsBaseMoving)
					?	mOp.HubAt1 + Geo.V3(0, -mFlatWidth * (1-lie), 0)
					:	tech.Center * mOp.GetPoseSheet(FoldLie(lie))[tech.Model.Baseplane].XfmToMC + Geo.V3(0, -mFlatWidth * (1-lie), 0) ;
		}

		public override Matrix3	PartShift	(double lie) => Matrix3.Translation(0, -mFlatWidth * (1-lie), 0);
		/// <summary>
		/// When the part is held with the rotor, the gripper does not follow the flat-width travel.
		/// </summary>
		public override Point3	GripperPos		(double lie) => mGripperPos  .Move(0, mFlatWidth * lie * (!mOp.HoldWithRotor ? 1 : 0), 0);
		public override Point3	GripperPosEx	(double lie) => mGripperPosEx.Move(0, mFlatWidth * lie * (!mOp.HoldWithRotor ? 1 : 0), 0);

		public	override Point3	BladePos	(double lie)
		{
			if ( mOp.ENWDownRadius )
				return mBladePos;

			Point3	gp	=
					(mOp.IsDownFold)
					?	new Point3(0, mOp.AirGap,                    mOp.Thickness - mMC.BladeGapZ + mOp.ZBWHeight)
					:	new Point3(0, mOp.AirGap,  0								- mOp.ZBWHeight);

			// The same per-step triangle wave lifts the blade by up to 1.5, upward for a down fold
			// and downward for an up fold.
			lie		*= mSimSteps;
			lie		-= Math.Floor(lie);
			if ( lie > 0.5 )
				lie = 1 - lie;
			return	gp.Move(0, 0, lie * 3 * (mOp.IsDownFold ? 1 : -1));
		}
	}
}
