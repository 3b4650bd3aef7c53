/*
 * Computes blade targets for the retract phases. Each phase picks a final point, and BladePos
 * interpolates to it linearly by lie from the step's starting blade position. Z targets depend on
 * fold direction: down folds place the blade above the sheet using BladeGapZ plus ZBWHeight, and
 * up folds place it below, less ZBWHeight. GetZBWBladePos gives the ZBW clearance position. JawPos
 * opens the jaw only in the BladeRetract and OtherBladeRetract phases.
 */
using System;

namespace Flux.Internal;

//(Blade Retract) BladeRetract, BladeRetractPreZBW, BladeRetractXFeed, BladeLiftAfterBend, BladeRetractResetAirgap, BladeBeforeENWRadius and BladeHome
internal class FSBladeRetract : FoldStep
{
	#region fields
	private double		mAirGap;
	#endregion

	public FSBladeRetract(FoldOp op, EFPhase phase)
	 : base(op,phase)
	{
		mAirGap = mOp.Tech.StdAirGap;
		// Radius bends use the bumping air gap instead of the standard one.
		if (mOp.IsRadiusBend) mAirGap = mOp.Tech.StdAirGapForBumping;
		GripperFixed = true;
	}
	public override Point3 BladePos(double lie = 1)
	{
		Point3 final, mid;
		switch (mPhase)
		{
		case EFPhase.BladeLiftAfterBend:
			final = mBladePos;
			if (mOp.BladeLiftAfterBend > 0)
			{
				final.Z = mOp.BladeLiftAfterBend - mMC.BladeGapZ + mOp.ZBWHeight;
			}
			else final.Z = mOp.BladeLiftAfterBend - mOp.ZBWHeight;
			// A ZBW tool overrides the lift computed above, and Y then takes the standard air gap
			// rather than mAirGap.
			if (mOp.UsesZBWTool) final = GetZBWBladePos();
			final.Y = mOp.Tech.StdAirGap;
			break;

		case EFPhase.BladeRetractPreZBW:		//retract to provide clearance when inserting ZBW tool below sheet
			final = GetZBWBladePos();
			break;

		case EFPhase.BladeBeforeENWRadius:
			final = mBladePos;
			// Ten below the folded part's lowest Z, less ZBWHeight, rounded.
			final.Z = (mOp.FoldedBound.ZMin - 10 - mOp.ZBWHeight).RoundN();
			break;

		case EFPhase.BladeRetractResetAirgap:
			final = Point3.Zero;
			final.Y = mAirGap;
			final.Z = mOp.IsDownFold ? mOp.Thickness + 2 - mMC.BladeGapZ + mOp.ZBWHeight: -2 - mOp.ZBWHeight;
			break;

		case EFPhase.OtherBladeRetract:
		case EFPhase.BladeRetractXFeed:
		case EFPhase.BladeRetract:
			final = new Point3(0,mOp.Tech.StdAirGap,0);
			var down = mOp.IsDownFold;
			// OtherBladeRetract clears on the side opposite the fold direction.
			if (mPhase == EFPhase.OtherBladeRetract) down = !down;
			// Clears the folded bound by 3.
			if (down) final.Z = mOp.FoldedBound.ZMax + 3 - mMC.BladeGapZ + mOp.ZBWHeight;
			else final.Z = mOp.FoldedBound.ZMin - 3 - mOp.ZBWHeight;
			if (mPhase == EFPhase.OtherBladeRetract && down) final.Z = 0; //already cleared.
			if (mPhase == EFPhase.OtherBladeRetract && !down && mOp.NeedsFlattening)
				final.Z = mOp.HemData.BladeZ - mMC.BladeGapZ + mOp.ZBWHeight; //blade will be lowered in Flatten
			final.Y = mAirGap;
			break;

		case EFPhase.BladeHome:
			// The last op has no next op, so NextOp is checked for null before the second
			// test reads it.
			if ((mOp.UsesZBWTool && mOp.NextOp == null) || (mOp.NextOp != null && mOp.NextOp.ZBWCode != mOp.ZBWCode)) final = GetZBWBladePos();
			else
			{
				final = mBladePos;
				final.Y = mAirGap;
				if (mOp.IsDownFold) final.Z = mOp.Thickness + 1 - mMC.BladeGapZ + mOp.ZBWHeight;
				else final.Z = -1 - mOp.ZBWHeight;
			}
			break;

		default:
			// Any phase not handled here throws.
			throw new NotImplementedException();
		}
		return lie.Along(mBladePos, final);

		Point3 GetZBWBladePos()
		{
			// BladeRetractPreZBW uses the insert clearance; every other caller uses the extract
			// clearance.
			var gap = mPhase == EFPhase.BladeRetractPreZBW ? mOp.ZBWInsertClearance : mOp.ZBWExtractClearance;
			double z;
			if (mOp.IsDownFold) z = mOp.Thickness + mOp.ZBWHeight + gap - mMC.BladeGapZ;
			else z = -mOp.ZBWHeight - gap;
			return Geo.P3(0,mAirGap,z);
		}
	}
	public override double JawPos(double lie)
	{
		switch (mPhase)
		{
		case EFPhase.OtherBladeRetract:
		case EFPhase.BladeRetract:
		{
			// The jaw opens by 1, or by 0.5 for OtherBladeRetract or a 135 blade, over the step.
			// For example, thickness 1 with ENW height 0 at lie 0.5 in BladeRetract gives 1.5.
			var end = mPhase == EFPhase.OtherBladeRetract ? 0.5 : 1;
			if (mOp.AcuteUsing135Blade) end = 0.5;
			return mOp.Thickness + lie * end + mOp.ENWHeight;
		}
		default: return mJawPos;
		}
	}
}
