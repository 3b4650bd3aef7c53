/*
 * Brings the blade into contact for the following step by interpolating from its starting position
 * toward the next step's starting blade position. BladeTouchXFeed takes twice as long. It also
 * shifts the hub and gripper by one thickness in Y, raises the jaw by 1 and lowers it again, and
 * routes the blade through an offset midpoint.
 */
using System;

namespace Flux.Internal;

//(Blade Touch) BladeTouch, OtherBladeTouch, BladeTouchResetAirgap and BladeTouchXFeed.
internal class FSBladeTouch : FoldStep
{
	public FSBladeTouch(FoldOp op, EFPhase phase = EFPhase.BladeTouch)
	 : base(op,phase)
	{
		GripperTracksHub = true;
	}

	public override float Duration => mPhase == EFPhase.BladeTouchXFeed ? 2 : 1;

	public override CoordSystem HubPosition(double lie)
	{
		if (mPhase == EFPhase.BladeTouchXFeed) return mHubPosition0 + new Vector3(0,mOp.Thickness * lie,0);
		return mHubPosition0;
	}

	public override Point3 GripperPos(double lie)
	{
		if (mPhase == EFPhase.BladeTouchXFeed) return mGripperPos + new Vector3(0,mOp.Thickness * lie,0);
		return base.GripperPos(lie);
	}

	public override double JawPos(double lie)
	{
		if (mPhase == EFPhase.BladeTouchXFeed)
		{
			// The jaw peaks at +1 at lie 0.5 and returns to its start by lie 1.
			if (lie < .5) return (lie * 2).Along(mJawPos, mJawPos + 1);
			return (lie * 2 - 1).Along(mJawPos + 1, mJawPos);
		}
		return base.JawPos(lie);
	}

	public override Point3 BladePos(double lie)
	{
		switch (mPhase)
		{
		case EFPhase.BladeTouch:
		case EFPhase.BladeTouchResetAirgap:
		case EFPhase.OtherBladeTouch:						//fake ENW fold, phase 2
			// Without a next step there is no target, so the blade holds.
			if (mNext == null) return mBladePos;
			var init = mBladePos;
			var final = Next.BladePos(0);
			// Y reaches its target by lie 0.2 through the clamped lie*5, while Z moves linearly
			// and X is forced to 0.
			return new Point3(0,(lie * 5).Clamp().Along(init.Y,final.Y),lie.Along(init.Z,final.Z));

		case EFPhase.BladeTouchXFeed:		//xfeed
			if (mNext == null) return mBladePos;
			// The XFeed midpoint is 3 thicknesses out in Y and 2 thicknesses up (down fold) or
			// down in Z; the blade reaches it at lie 0.5.
			var final2 = mBladePos.Move(0,3 * mOp.Thickness,mOp.Thickness * (mOp.IsDownFold ? 2 : -2));
			if (lie < .5) return (lie * 2).Along(mBladePos,final2);
			return (lie * 2 - 1).Along(final2,Next.BladePos(0));

		default: throw new NotImplementedException();
		}
	}
}
