/*
 * Steps for prebending with the ENW tool. ENWInForPrebend moves the ENW in by YForPrebend and
 * brings the blade to Z -41 or lower. ENWPrebend folds part way, up to ENWPrebendAngle, while the
 * jaw rises by a Z target fixed in the constructor. ENWBackAfterPrebend lowers the jaw in the
 * first half and returns the ENW to the origin in the second half.
 */
using System;

namespace Flux.Internal;

//currently used only by 300ENW: ENWPrebend, ENWInForPrebend, ENWBackAfterPrebend
sealed class FSENWMove : FoldStep
{
	private Point3 mFinalENWPos;

	public FSENWMove(FoldOp op, EFPhase phase) : base(op,phase)
	{
		if (phase == EFPhase.ENWPrebend)
		{
			// Takes the spine frame at the end of the prebend and offsets a 10-long line along the
			// flange by half a thickness. It intersects that line with the vertical X = 1.5,
			// raises the point by 0.8*tan of the line angle, and subtracts the thickness to get
			// the ENW Z.
			var flex = op.Flexes[0];
			var lie = FoldLie(1);
			var sheet = mOp.GetPoseSheet(lie);
			CoordSystem spineFrame;
			if (mOp.IsBaseMoving)
			{
				spineFrame = flex.Socket * sheet[flex.Leeward].XfmToMC;
				spineFrame.VecX = -spineFrame.VecX;
				spineFrame.VecY = -spineFrame.VecY;
			}
			else
			{
				spineFrame = flex.GetTailCS(lie) * sheet[(E3Thick)flex].XfmToMC;
			}
			var ENWHeightBeyondZero = 0.8;
			var a = Op.Angle * lie;
			var p0 = Geo.P2(spineFrame.Org.Y,spineFrame.Org.Z);
			var p1 = p0.RadialMove(10,-a);
			p0 = p0.RadialMove(op.Thickness / 2,-a + Math.PI / 2);
			p1 = p1.RadialMove(op.Thickness / 2,-a + Math.PI / 2);
			// When the offset start already lies past X 1.5, the line runs instead from the
			// jaw-radius corner to that point.
			if (p0.X > 1.5)
			{
				p1 = p0;
				p0 = Geo.P2(-mMC.JawRadius,op.Thickness);
			}
			Point2 p2 = default;
			if (!Geo.LineXLine(Geo.P2(1.5,0),Geo.P2(1.5,1),p0,p1,out p2))
				p2 = Geo.P2(1.5,-1); //parallel
			var ang = p0.AngleTo(p1);
			p2 = p2.MoveY(ENWHeightBeyondZero * Math.Tan(ang));
			mFinalENWPos = Geo.P3(0.0,op.Tech.ENWTool.YForPrebend,p2.Y - mOp.Thickness);
			// Floors Z at thickness - 3.8; thickness 1 gives -2.8.
			mFinalENWPos.Z = Math.Max(mFinalENWPos.Z,-4 + mOp.Thickness + 0.2);
		}
		GripperFixed = true;
	}
	public override double FoldLie(double lie)
	{
		if (mPhase == EFPhase.ENWPrebend)
		{
			var moveAng = Op.ENWPrebendAngle;
			var apbFac = moveAng / Op.Angle;
			// A 30° prebend on a 90° op maps lie 0 to 1 onto fold lie 0 to 1/3.
			return lie.Along(0,apbFac);
		}
		return mFoldLie;
	}
	public override double JawPos(double lie)
	{
		switch (mPhase)
		{
		case EFPhase.ENWBackAfterPrebend:
		{
			if (mOp.HemWithENW300) return mJawPos;
			// Unless hemming with ENW300, the jaw reaches thickness plus ENW height by lie 0.5.
			return (lie * 2).Clamp().Along(mJawPos,mOp.Thickness + mOp.Tech.ENWHeight);
		}
		case EFPhase.ENWPrebend:
		{
			return lie.Along(mJawPos,mJawPos + mFinalENWPos.Z);
		}
		}
		return mJawPos;
	}
	public override Point3 BladePos(double lie)
	{
		switch (mPhase)
		{
		case EFPhase.ENWInForPrebend:
		{
			var z = Math.Min(mBladePos.Z,-41);
			return lie.Along(mBladePos,Geo.P3(mBladePos.X,mBladePos.Y,z));
		}
		}
		return mBladePos;
	}
	public override Point3 ENWPos(double lie)
	{
		switch (mPhase)
		{
		case EFPhase.ENWInForPrebend:
			return lie.Along(mENWPos,mENWPos.Move(0,Op.Tech.ENWTool.YForPrebend,0));
		case EFPhase.ENWBackAfterPrebend:
		{
			if (lie < .5) return mENWPos;
			return (lie * 2 - 1).Along(mENWPos,Geo.P3(0,0,0));
		}
		default:
			return mENWPos;
		}
	}
}
