/*
 * Turns each angle-center-bending phase's progress lie (0 to 1) into blade, back-gauge and ZBW
 * values. BladePos moves the blade from where the op's Fold step ends to the ACB blade position in
 * PrepareForACB, and back again in ReturnAfterACB. BGaugePos sweeps the gauge point across the ACB
 * X span, starting 600 beyond its maximum, while the jaw point follows the ZBW carrier.
 */
using System;
using static Flux.FoldSection;

namespace Flux.Internal;

//(Angle Center Bending) PrepareForACB, BeginACB, ScanACB, EndACB, ReturnAfterACB
internal class FSACB : FoldStep
{
	private Point3		mPos0 = Point3.Nil;
	private Point3		mPos1;

	public FSACB(FoldOp op, EFPhase phase)
	 : base(op,phase)
	{
		GripperFixed = true;
	}

	public override bool ACBVisible => mPhase != EFPhase.PrepareForACB && mPhase != EFPhase.ReturnAfterACB;
	public override float Duration => mPhase switch
	{
		EFPhase.BeginACB => mOp.UsesZBWTool ? 2 : 1,
		EFPhase.ScanACB => 2,
		_=>1
	};
	/// <summary>
	/// Returns bit flags. In ReturnAfterACB each ZBW side that is present sets one bit: left 1 and
	/// right 2 on up folds, 4 and 8 on down folds, so a down fold with both sides gives 12. Other
	/// phases return 10, which is 8 | 2.
	/// </summary>
	public override int ZBWVisible(double lie)
	{
		if (mPhase == EFPhase.ReturnAfterACB)
		{
			int f = 0;
			if (!mOp.ZBWLeft.IsNaN()) f |= mOp.IsDownFold ? 4 : 1;
			if (!mOp.ZBWRight.IsNaN()) f |= mOp.IsDownFold ? 8 : 2;
			return f;
		}
		return 10;
	}
	public override Point2[]? BGaugePos(double lie)
	{
		Point2 p0 = Point2.Nil, p2 = Point2.Nil;
		double z = Double.NaN, jaw = Double.NaN;
		double jawZ0 = Double.NaN, jawZ1 = Double.NaN;
		var span = Op.ACB.XSpan;

		if (mOp.UsesZBWTool && !mOp.ZBWLeft.IsNaN())
		{
			jawZ0 = mOp.ZBWLeft + mOp.Tech.ZBWCarriers[mOp.IsDownFold ? 2 : 0].Position;
			jawZ1 = jawZ0 - (span.Length + 600);
		}

		switch (mPhase)
		{
		case EFPhase.PrepareForACB:
		case EFPhase.ReturnAfterACB:
			jaw = jawZ0; break;

		case EFPhase.BeginACB:
			// The doubled, clamped lie finishes the approach at lie 0.5; at lie 0.25 z is halfway
			// from span.Max + 600 to span.Max.
			z = (lie * 2).Clamp().Along(span.Max + 600,span.Max);
			jaw = (lie * 2).Clamp().Along(jawZ0,jawZ1);
			break;

		case EFPhase.ScanACB:
			z = (lie * 1.2).Clamp().Along(span.Max,span.Min);
			jaw = jawZ1;
			break;

		case EFPhase.EndACB:
			z = lie.Along(span.Min,span.Max + 600);
			jaw = lie.Along(jawZ1,jawZ0);
			break;
		}
		if (!jaw.IsNaN()) p0 = new Point2(jaw,-50);
		if (!z.IsNaN()) p2 = new Point2(z - 200,0);
		return new[] { p0,p2 };
	}
	public override Point3 BladePos(double lie)
	{
		// Nil marks the first call, when both ends are cached.
		if (mPos0.IsNil)
		{
			var preFold = mOp[EFPhase.Fold];
			mPos0 = preFold.BladePos(1);
			mPos1 = mOp.ACB.BladePos;
		}
		var p = mPhase switch
		{
			EFPhase.PrepareForACB => lie.Along(mPos0, mPos1),
			EFPhase.ReturnAfterACB => lie.Along(mPos1, mPos0),
			_ => mPos1
		};
		return p;
	}
}
