/*
 * Moves the ENW tool between its park position and the working origin through Z -10. Engaging goes
 * park, then park at Z -10, then origin at Z -10, then origin, breaking at lie 0.5 and 0.7 and
 * arriving at 0.8. The FromENW phases run the reverse route, breaking at 0.1 and 0.3 and parking
 * by 0.8. BeforeGrip or AfterRelease make part shift and gauge follow the previous step.
 */
namespace Flux.Internal;

//(Engage ENW) EngageENW, ReengageENW, FromENWShift, FromENWReturn
internal class FSEngageENW : FoldStep
{
	public bool				BeforeGrip, AfterRelease;

	public FSEngageENW(FoldOp op, EFPhase phase)
	 : base(op,phase)
	{
		GripperFixed = true;
	}
	public override float Duration => 3;
	public override Point3 ENWPos(double lie)
	{
		var p = mMC.ENWParkPos.WithZ(-10);
		if (mPhase == EFPhase.EngageENW || mPhase == EFPhase.ReengageENW)
		{
			if (lie < .5) return (lie / .5).Along(mMC.ENWParkPos,p);
			if (lie < .7) return ((lie - .5) / .2).Along(p,Geo.P3(0,0,-10));
			return ((lie - .7) / .1).Clamp().Along(Geo.P3(0,0,-10),Geo.P3(0,0,0));
		}
		else
		{
//			FromENW phase 1
			if (lie < .1) return (lie / .1).Along(Geo.P3(0,0,0),Geo.P3(0,0,-10));
			if (lie < .3) return ((lie - .1) / .2).Along(Geo.P3(0,0,-10),p);
			return ((lie - .3) / .5).Clamp().Along(p,mMC.ENWParkPos);
		}
	}
	public override Matrix3 PartShift(double lie)
	{
		// Needs mPrev set whenever either flag is true.
		if (BeforeGrip || AfterRelease) return mPrev.PartShift(lie);
		return base.PartShift(lie);
	}
	public override Point2[]? BGaugePos(double lie)
	{
		if (BeforeGrip || AfterRelease) return mPrev.BGaugePos(1);
		return base.BGaugePos(lie);
	}
}
