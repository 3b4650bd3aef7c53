using System;
using System.Diagnostics;

namespace Flux.Internal;

//(Fold) Fold, FoldAfterACB, FoldResetAirgap and FoldSecondHalf
internal class FSFold : FoldStep
{
	//mFoldLie: Fold and FoldAfterACB: range 0 to 1, notes half bend angle
	//has ACB: FoldAfterACB mFoldLie: range 1 to 2, end of FoldAfterACB is 180deg bend Angle.
	//mFoldLie: FoldResetAirgap and FoldSecondHalf FoldSecondHalfXFeed range 90deg (or TwoBladeFoldAngle) to 135 deg (or .5 * opAngle)

	public FSFold(FoldOp op, EFPhase phase = EFPhase.Fold) : base(op,phase)
	{
	}
	public override Point3 BladePos(double lie)
	{
		if (mPhase == EFPhase.FoldSecondHalfXFeed) return BladePosXFeed(lie);

		var flex = mOp.Flexes[0];
		double foldLie;
		if (mOp.IsPreBend)
		{
			if (!mOp.IsTwoPhaseFold) foldLie = lie.Along(0,flex.PhaseSplits[0]);
			else foldLie = lie.Along(0,(mOp.IsTwoBladeFold ? mTech.FMachine.TwoBladeFoldAngle : Math.PI / 2) / flex.Spine.Angle);
		}
		else foldLie = FoldLie(lie);
		var sheet = mOp.GetPoseSheet(foldLie);
		CoordSystem cs;
		Vector3 headTangent;
		if (mOp.IsBaseMoving)
		{
			flex	= mOp.Flexes[0];
			cs		= flex.Socket * sheet[flex.Leeward].XfmToMC;
			cs.VecX = -cs.VecX;
			cs.VecY = -cs.VecY;
			headTangent = flex.GetTailCS(foldLie).VecZ * sheet[(E3Thick)flex].XfmToMC;
		}
		else
		{
			flex	= mOp.Flexes[0];
			cs		= flex.GetTailCS(foldLie) * sheet[(E3Thick)flex].XfmToMC;
			headTangent = flex.Socket.VecZ * sheet[flex.Leeward].XfmToMC;
		}
		var vecJaw = cs.VecX * cs.VecY;
		if (mOp.IsDownFold != headTangent.Z < 0) vecJaw = -vecJaw;
		if (mPhase == EFPhase.FoldSecondHalf) vecJaw = -vecJaw;
		var airGap = mOp.AirGap;
		#if DEBUG
		if (mOp.Tech.ReverseBladeApproach && !mOp.IsTwoBladeFold)
			Debug.Assert((airGap == 0) == (mPhase == EFPhase.FoldSecondHalf));
		#endif

		if (mPhase == EFPhase.FoldResetAirgap) airGap = mOp.Tech.StdAirGap;
		var x = cs.Org + cs.VecY * (airGap - flex.FlatLength + mMC.JawRadius + mMC.BladeRadius);

		var preHoldingDown = mOp.IsDownFold ^ (mPhase == EFPhase.FoldSecondHalf);
		var aboveBlade = mPhase == EFPhase.FoldSecondHalf ? 0 : mOp.ZBWHeight;

		if (preHoldingDown)
		{
			if (mPhase == EFPhase.FoldSecondHalf) x += vecJaw * (mOp.Thickness / 2 + mMC.BladeRadius);
			else x += vecJaw * (-mOp.Thickness / 2 - mMC.BladeRadius);
			return x.Move(0,-mMC.BladeRadius,-mMC.BladeGapZ - mMC.BladeRadius + aboveBlade);
		}
		else
		{
			if (mPhase == EFPhase.FoldSecondHalf) x += vecJaw * (mOp.Thickness / 2 + mMC.BladeRadius);
			else x += vecJaw * (-mOp.Thickness / 2 - mMC.BladeRadius);
			return x.Move(0,-mMC.BladeRadius,mMC.BladeRadius - aboveBlade);
		}
	}
	public override bool Holding => false;
	public override CoordSystem HubPosition(double lie)
	{
		var tech = mOp.Tech;
		if (!mOp.IsBaseMoving) return base.HubPosition(lie);
		var lie2 = FoldLie(lie);
		var pole = tech.Center;
		var sheet = mOp.GetPoseSheet(lie2);
		var xfmToBM = sheet[(E3Thick)tech.Model.Baseplane].XfmToMC;
		return pole * xfmToBM;
	}
	private Point3 BladePosXFeed(double lie)
	{
		var curPl = mOp.Flexes[0].Spine.GetSpine(FoldLie(lie));
		var rTool = curPl[0].Radius + mOp.Thickness / 2;
		var z = -mMC.JawRadius + rTool + mOp.Thickness;
		if (mOp.IsDownFold) return new Point3(0,z,mOp.Thickness - rTool - mMC.BladeGapZ + mOp.ZBWHeight);
		else return new Point3(0,z,rTool + mMC.JawRadius - mOp.ZBWHeight);
	}
	public override double FoldLie(double lie)
	{
		var fm = mOp.Tech.FMachine;
		double start, end;
		switch (mPhase)
		{
		case EFPhase.Fold:
			start = 0;
			end = 1;
			if (mOp.UsesENWForPreBend) start = mOp.ENWPrebendAngle / mOp.Angle;
			if (mOp.IsTwoPhaseFold) end = (mOp.IsTwoBladeFold ? fm.TwoBladeFoldAngle : Math.PI / 2) / mOp.Angle;
			if (mOp.UseTwoStrokesForAirGap) end = 30.0.D2R() / Op.Angle;
			if (mOp.UsesACB) end = .9;
			return lie.Along(start,end);

		case EFPhase.FoldSecondHalf:
		case EFPhase.FoldSecondHalfXFeed:
		{
			start = (mOp.IsTwoBladeFold ? fm.TwoBladeFoldAngle : Math.PI / 2) / mOp.Angle;
			end = Math.Min(mOp.Angle,3 * Math.PI / 4) / mOp.Angle;
			return lie.Along(start,end);
		}
		case EFPhase.FoldAfterACB:
			return lie.Along(0.9,1);
		case EFPhase.FoldResetAirgap:
			start = 30.0.D2R() / Op.Angle;
			end = 1d;
			if (mOp.IsTwoPhaseFold) end = (mOp.IsTwoBladeFold ? fm.TwoBladeFoldAngle : Math.PI / 2) / mOp.Angle;
			return lie.Along(start,end);
		default: throw new NotImplementedException();
		}
	}
}
