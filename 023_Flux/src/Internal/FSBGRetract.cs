/*
 * Retracts the back gauge. Normally the two gauge points slide apart by 500 each over the step. On
 * T7020 machines without reverse retract they first move in Y for the first half, then sit at Y
 * -50 while sliding apart. With an alternate section the jaw stays put and the part shift freezes
 * at the previous step's end.
 */
namespace Flux.Internal;

//(Back Gauge Retract) BGRetract and BGReset.
internal class FSBGRetract : FoldStep
{
	private FoldSection 	mAltSection;
	private Matrix3			mPartShift0;

	public FSBGRetract(FSimStage stage, FoldSection? section = null, EFPhase phase=EFPhase.BGRetract)
	 : base(stage,phase)
	{
		mAltSection = section;
		GripperFixed = true;
	}

	public override double JawPos(double lie)
	{
		if (mAltSection != null) return mJawPos;

		if (mOp.Section.GripType.NonStd() && mOp.NeedsGripInForFolding)
			return lie.Along(mJawPos, mJawPos + 3);
		return mJawPos;
	}

	public override (float, float) BGJaw
	{
		get
		{
			var s = mOp.Section;
			var f = s.BGCorner || s.BGFinger;
			// A corner or finger gauge gets a jaw opening of 0 on both sides; otherwise each side
			// gets 16.
			return (f ? 0f : 16f, f ? 0f : 16f);
		}
	}
	public override Matrix3 PartShift(double lie)
	{
		if (mAltSection != null && mPrev != null)
			return mPartShift0 ??= mPrev.PartShift(1);
		return base.PartShift(lie);
	}
	public override Point2[]? BGaugePos(double lie)
	{
		// At the end of the step no gauge position is reported.
		if (lie.EQ(1)) return null;
		if (mOp.Section.BGReverseRetract || mMC.Kind != FoldMachine.EKind.T7020)
			return new[] { mBGaugePos[0].MoveX(-lie * 500),mBGaugePos[1].MoveX(lie * 500) };

		// Y moves by -lie*(50 - Y); for Y = 10 at lie 0.4 that gives 10 - 16 = -6.
		if (lie < .5) return new[]
		{
			mBGaugePos[0].MoveY(-lie * (50 - mBGaugePos[0].Y)),
			mBGaugePos[1].MoveY(-lie * (50 - mBGaugePos[1].Y)),
		};

		return new[]
		{
			new Point2(mBGaugePos[0].X - lie * 500,-50),
			new Point2(mBGaugePos[1].X + lie * 500,-50),
		};
	}
}
