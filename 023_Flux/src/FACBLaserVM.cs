/*
 * Shows the ACB trace as a line on the nozzle layer during the ScanACB phase of an op that uses
 * ACB; Update recomputes both ends from the current sim frame and SetPos redraws only when they
 * change.
 */
using Flux.Internal;

namespace Flux;

public class FACBLaserVM : VModel
{
	Point3		mA = Point3.Zero;
	Point3		mB = Point3.Zero;

	FoldTech	mTech;

	public FACBLaserVM( FoldTech ft ) : base(null)
	{
		mTech = ft;
	}

	public void	Update()
	{
		Point3 a = Point3.Zero,
			   b = Point3.Zero;

		FSimFrame	frame = mTech.SimFrame;
		if( frame.Step.Phase == EFPhase.ScanACB )
		{
			if( frame.Stage is FoldOp opStage && opStage.UsesACB )
			{
				Line3	line = opStage.ACB.Trace;

				a = line.Start;
				b = line.End;

				double	blueAdj = frame.Step.BGaugePos(frame.Lie)[1].X + 200;

				a.X = blueAdj;
				b.X = blueAdj;
			}
		}

		SetPos(a,b);
	}

	void	SetPos( Point3 a, Point3 b )
	{
		if( a.EQ(mA) && b.EQ(mB) )
			return;

		mA	= a;
		mB	= b;

		Redraw();
	}

	public override void Draw()
	{
		// Outside ScanACB both ends stay at zero, so nothing is drawn.
		if( mA.EQ(mB) )
			return;

		using var nozzle = new LuxNoHLR(ELayer.Nozzle);

		Lux.Draw(EDraw.Nozzle,new Point3[]{mA,mB});
	}
}
