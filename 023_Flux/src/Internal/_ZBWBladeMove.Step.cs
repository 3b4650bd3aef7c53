/*
 * Drives the ZBW blade phases. The back gauges slide inward from 1000 beyond the ZBW edges, or
 * from their current positions when repositioning. Disengaging plays the motion in reverse and
 * hides everything at the end.
 */
#nullable enable


namespace Flux.Internal
{
	/// <summary>
	/// ZBW 날 이동 단계 객체
	/// </summary>
	internal class FSZBWBladeMove : FoldStep
	{
		public FSZBWBladeMove ( FoldOp op, EFPhase phase ) : base(op, phase)
		{
			GripperFixed		= true;
		}

		public override Point2[]?	BGaugePos(double lie)
		{
			ZBWCarrier[]	cs		= mOp.Tech.ZBWCarriers;
			if ( mPhase == EFPhase.ZBWBladeSlideDisengage && lie.EQ(1) )
				return null;

			double		zl			= mOp.ZBWLeft;
			double		zr			= mOp.ZBWRight;
			// A NaN side stays NaN. The carrier index for each side depends on the fold direction:
			// 2 or 3 for a down fold, 0 or 1 for an up fold.
			if ( !zl.IsNaN() )
				zl	+= cs[mOp.IsDownFold ? 2 : 0].Position;
			if ( !zr.IsNaN() )
				zr	-= cs[mOp.IsDownFold ? 3 : 1].Position;
			double		x1			= zl - 1000;
			double		x2			= zr + 1000;
			if ( mPhase == EFPhase.ZBWBladeSlideReposition && mBGaugePos != null )
			{
				x1 = mBGaugePos[0].X;
				x2 = mBGaugePos[1].X;
			}
			if ( mPhase == EFPhase.ZBWBladeSlideDisengage )
				lie = 1 - lie;
			return	new Point2[]
					{
						Geo.P2(lie.Along(x1, zl), -50),
						Geo.P2(lie.Along(x2, zr), -50),
					};
		}

		public override Point3	BladePos(double lie)
		{
			Point3	bp0	= mBladePos;
			Point3	bp1	= bp0;
			// Engage and reposition move the blade in Y to the air gap. Other phases keep it
			// still.
			if ( mPhase == EFPhase.ZBWBladeSlideEngage || mPhase == EFPhase.ZBWBladeSlideReposition )
				bp1.Y = mOp.AirGap;
			return	lie.Along(bp0, bp1);
		}

		public override int ZBWVisible(double lie)
		{
			if ( mPhase == EFPhase.ZBWBladeSlideDisengage && lie.EQ(1) )
				return 0;

			// Bit flags mark each present side: left 1 or right 2 for an up fold, left 4 or right
			// 8 for a down fold.
			int vis = 0;

			if ( !float.IsNaN(mOp.ZBWLeft) )
				vis |= mOp.IsDownFold ? 4 : 1;
			if ( !float.IsNaN(mOp.ZBWRight) )
				vis |= mOp.IsDownFold ? 8 : 2;
			return	vis;
		}
	}
}
