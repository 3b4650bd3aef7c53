/*
 * Moves the part onto either the back or the front gauges, depending on mBG.Front. BGaugePos
 * returns null for front gauges and FGaugePos returns null for back gauges, so only one gauge pair
 * is driven. Gripper and hub move toward their gauging poses over the first two thirds of the
 * step. The gripper start point and rotor target are computed lazily on the first call and cached
 * in the Nil-initialised fields. A Dummy step holds everything at lie 0 and lasts 0.01 instead of
 * 1 or 2.
 */
using System;
using System.Linq;

namespace Flux.Internal
{
	sealed class FSInsertEx : FSInsertBase
	{
		double	mBG0Y;
		double	mBG1Y;

		public FSInsertEx( FSimStage stage ) : base( stage, EFPhase.Insert )
        {
            mSide.GetGaugingData(out double _, out mBG0Y, out mBG1Y);
            (mBG0Y, mBG1Y )	= mBG.BGSimY;
        }


        #region Data


        /// <summary>
        /// Notch gauges report 16 for both jaw values, all others 0.
        /// </summary>
        public override (float,float) BGJaw			            => (	mBG.IsNotch  ? 16 : 0,
                                                                        mBG.IsNotch  ? 16 : 0	);

		public override Point2 [] BGaugePos( double lie )
		{
            if (mBG.Front)
                return null;

            // The getter builds a new array on each call, so overwriting bg[0] and bg[1] below
            // changes no stored state.
            Point2[] bg = BGPosAfterErgoCentering;

			if( mErgoInsert )
			{
    			var ec = mTech.ErgoCentering;
				double dxPart = ec.DXPart;

				// Both points first shift by the part offset DXPart. A Left plier then replaces
				// only gl, a Right plier only gr, and any other plier value replaces both. Finger
				// gauges put Y at 0.
				Point2 gl = bg[0].MoveX(dxPart);
				Point2 gr = bg[1].MoveX(dxPart);

                if ( ec.Plier != FErgoCentering.EPlier.Right ) gl = new Point2 (  ec.PCenterX+ec.GripL.X, ( mBG.IsFinger ? 0 : gl.Y+ec.GripL.Y - mBG.Left .Y ));
                if ( ec.Plier != FErgoCentering.EPlier.Left  ) gr = new Point2 (  ec.PCenterX+ec.GripR.X, ( mBG.IsFinger ? 0 : gr.Y+ec.GripR.Y - mBG.Right.Y ));

                bg[0] = gl;
                bg[1] = gr;
            }
            else if (lie < 0.7 )
            {
                // Before lie 0.7 each gauge stands 4 further out in X, then takes the centred X.
                // For example, a left X of 100 gives 96 until lie 0.7.
                bg[0] = bg[0].WithX (BGPosAfterErgoCentering[0].X-4);
                bg[1] = bg[1].WithX (BGPosAfterErgoCentering[1].X+4);
            }

            return bg;
		}


        public Point2 [] BGPosAfterErgoCentering
        {
            get
            {
                // Gauge Y values are negated. Non-corner gauges spread outward by the notch depth,
                // and under ergo insert plain gauges also move up by 12.1 in Y.
                Point2 bgl = Geo.P2(mBG.Left.X, -mBG0Y);
                Point2 bgr = Geo.P2(mBG.Right.X, -mBG1Y);

                if (!mBG.IsCorner)
                {
                    bgl = bgl.MoveX(-mMC.BGNotchDepthX);
                    bgr = bgr.MoveX(mMC.BGNotchDepthX);
                }

                if (mErgoInsert && !mBG.IsCorner && !mBG.IsFinger)
                {
                    bgl = bgl.WithY(bgl.Y+12.1);
                    bgr = bgr.WithY(bgr.Y+12.1);
                }
                return new Point2[] { bgl, bgr };
            }
        }


        public override float Duration => !Dummy ? (mBG.Front ? 2 : 1) : 0.01f;

		public override Point2 [] FGaugePos( double lie )
		{
			if( !mBG.Front)
				return null;

			// Front gauges back off in X by the centering ROffset.X, with Y unchanged.
			Vector2 backup = new Vector2( -mTech.Centering.ROffset.X, 0 );
			return new Point2[]	{	(Point2)mBG.Left  + backup,
									(Point2)mBG.Right + backup,
								};
		}



		public override Point3 GripperPos( double lie )
		{
			// A Dummy step stays at its start point.
			if( Dummy ) lie = 0;
			if( mGripper0.IsNil )
			{
				// The default start Y is YMaxNoLift. Later ops start where the previous op's final
				// step left the gripper, and a first op in a tech with a heel hem starts 75 lower.
				// Y is then capped 0.1 under the stroke maximum plus the section gripper's FrontY.
				mGripper0 = new Point3( 0, mMC.Grip.YMaxNoLift, 0 );
				if( mOp.SeqNo != 0 )
					mGripper0 = mOp.PrevOp.Steps.Final().GripperPos( 1 );
				else if( mOp.Tech.Ops.Any( a => a.IsHeelHem)) 
					mGripper0.Y	-= 75;
                mGripper0.Y = Math.Min(mGripper0.Y, mMC.Grip.YStroke.Max+mOp.Section.Gripper.FrontY-0.1 );
			}

            // lie*1.5 reaches 1 at lie 2/3, and Clamp holds it there, so the gripper arrives at
            // GripperAtGauging by then. For example, lie 0.4 gives 0.6 of the way.
            return (lie * 1.5).Clamp().Along( mGripper0, mBG.GripperAtGauging );
		}

        public override Point3 GripperPosEx( double lie )
        {
            return GripperPos(lie);
        }


        public override CoordSystem HubPosition(double lie)
		{
            if( Dummy ) lie = 0;
            CoordSystem result = mBG.HubAtInsert;

            // Y closes the insert-to-gauging gap on the same two-thirds schedule. Only T7020
            // machines add an X offset: the negated first-side centre shift, plus DXPart when ergo
            // centering is on.
            double dY = mBG.HubAtGauging.Org.Y - result.Org.Y;
            double dX = 0;
            if ( mMC.Kind == FoldMachine.EKind.T7020 )
                dX = -mTech.FirstSide.CenterShift.X + ( mTech.ErgoCentering.Enabled ? mTech.ErgoCentering.DXPart : 0.0);
            return result + Geo.V3( dX, (lie * 1.5).Clamp() * dY, 0 );
		}



		public override Point3 Rotor( double lie )
		{
            // Only 7K machines move the rotor; others report Zero. For rotor-held ops the first
            // half goes from z0 to the target at Z 50, and the second half descends to the target
            // Z: 50 under ergo insert, otherwise the thickness.
            if ( mMC is FoldMachine7K )
            {
                var z0 = new Point3( 0, mTech.RotorYStroke.Mid, mTech.Centering.RotorZMax );
                if ( mOp.HoldWithRotor )
                {
                    if( mRotor1.IsNil )
                        mRotor1	= new Point3( 0, HubPosition(1).Org.Y + mOp.Section.CenterShift.Y, mErgoInsert ? 50 : mTech.Thickness );

                    Point3 z1 = mRotor1.WithZ( 50 );
                    return lie < 0.5 ? (lie*2).Along( z0, z1 ) : (lie*2-1).Along( z1, mRotor1 );
                }
                return z0;
            }
            return Point3.Zero;
		}

        #endregion

		/// <summary>
		/// Nil marks a value not yet computed. Each is set on its first GripperPos or Rotor call
		/// and reused afterwards.
		/// </summary>
		Point3 mGripper0	= Point3.Nil;
		Point3 mRotor1		= Point3.Nil;
	}
}
