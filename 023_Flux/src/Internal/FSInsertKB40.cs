/*
 * Loads the part from the KB40 stack. The constructor does all the geometry. It rotates the
 * zero-pose sheet to the stack angle and translates it onto the table; back mode or a valid stack
 * memo changes that Y. From the result it caches the gripper Y range, the Z3 axis X range, the hub
 * transfer Y and three hub frames. The per-lie methods only interpolate the cached values over a
 * timeline of six parts: gripper Y and the Z3 approach over the first half, a hold, then the Z3
 * retreat.
 */
using System;
using System.Linq;

//	Insertieren von KB40

namespace Flux.Internal
{
    sealed class FSInsertKB40:FSInsertBase
    {
        public FSInsertKB40( FSimStage stage, FoldSection section ) : base(stage, EFPhase.InsertKB40)
        {
            FoldSection sect = section;
            mData = mTech.Centering;
            var zeroSheet = mOp.ZeroPoseSheet;

            // The rotation is the stack angle less the section's centering angle.
            Matrix3	 xfmTheta	= Matrix3.ZRotation( mData.KB40StackTheta-mOp.Section.Centering.Theta );
            PoseSheet rotated	= zeroSheet.WithPartXfm( zeroSheet.XfmToMC * xfmTheta );

			Bound3 bound	= rotated.Bound;
            var hubRot = FoldUtil7K.HubAtPose(mTech, rotated);

			// X brings the rotated hub to -KB40Offset.X, and Y puts the part's lowest Y 50 past
			// the table front. Back mode replaces Y with -2300 less the bound's mid Y; a valid
			// active stack memo then overrides Y again.
			Vector3 vecTranslate = Geo.V3(-mData.KB40Offset.X - hubRot.Org.X, mTech.FMachine.TableFrontY + 50 - bound.YMin, 0);

			mKB40Back = mData.KB40LoadMode == FPartCentering.ELoadMode.KB40Back;


			if( mKB40Back )
				vecTranslate.Y = -2300 - bound.Midpoint.Y;

			FoldTech.KB40Memo memo = mTech.Centering.GetActiveStack();
			if( memo != null && memo.Valid )
				vecTranslate.Y = mTech.FMachine.TableFrontY + memo.YShiftForZ3 - bound.YMin;

            Matrix3	unfold		= xfmTheta * Matrix3.Translation( vecTranslate );

			var e3Plane		= mTech.Model.Baseplane;
			// The bound is recomputed under the full unfold to get the final XMin.
			bound			= zeroSheet.GetBound( zeroSheet.XfmToMC * unfold );

			// This Y is reused as the back-mode gripper target and exposed through YHubTransfer.
			mYHubTransfer  =( mTech.Centering.Center * zeroSheet[ e3Plane ].XfmToMC * unfold ).Org.Y;

            mXLeft0	= 1000;
			mXLeft1	= bound.XMin;
            Matrix3 xfmMC_MCKB40 = mData.PartShiftAtCentering;
			// Shifts the unfolded part so its XMin lands at 1000, where the Z3 axis starts.
			Matrix3 xfmMC_MCKB40_FromTable	= unfold * Matrix3.Translation( 1000-bound.XMin, 0, 0 );

			// horizontalen Versatz danach aendern
			if( !mKB40Back )
			{
				// Front mode moves unfold and mXLeft1 by the X gap between the origin under
				// PartShiftAtCentering and under unfold.
				Vector3 hubD = Point3.Zero * mData.PartShiftAtCentering - Point3.Zero * unfold;
				unfold				= unfold			* Matrix3.Translation( hubD.X, 0, 0 );
                mXLeft1				+= hubD.X;
            }

			// Without a section the current op is used as the first op.
			FoldOp firstOp	= sect?.Ops[ 0 ] ?? mOp;

            mYGripper0	= mYGripper1 = firstOp.GripperPos.Y;

			if( mKB40Back )
			{
				// Back mode shifts the gripper target by the hub transfer less the first op's hub
				// Y at lie 0. Non-standard grips instead aim at the bound's YMax less the first
				// bend's unfolded length plus 95. They use the stack-angle section when the stack
				// and back-gauging angles match, subtract nothing when the angles differ, and use
				// the first op's section when no stack section exists.
				mYGripper1 += mYHubTransfer - FoldUtil7K.HubYAtLie( firstOp, 0 );

				if( firstOp.Section.GripType.NonStd() )
				{
					FoldSection sectionEdge	= mTech.FindSection( mData.KB40StackTheta );

					mYGripper1	= bound.YMax;

					if( sectionEdge != null )
					{
						if( BA.AngleEQ( mData.KB40StackTheta, mData.BackGaugingTheta ) )
							mYGripper1 -= sectionEdge.FirstBendUnfoldedLength + 95;
					}
					else
						mYGripper1 -= firstOp.Section.FirstBendUnfoldedLength + 95;
				}
				else if( !BA.AngleEQ( mData.KB40StackTheta, mData.BackGaugingTheta ) )
				{
					// Standard grips at a differing angle take the hem section's gripper-to-hub
					// offset, if that section exists.
					FoldSection hemSect	= mTech.FindSection( mData.KB40StackTheta );
					if( hemSect != null )
						mYGripper1 = mYHubTransfer + FoldUtil7K.GripperYRelativeToHub( hemSect );
				}
			}

			if( sect != null && mKB40Back )
			{
				PoseSheet rig0	= firstOp.ZeroPoseSheet;
				PoseSheet rig1	= zeroSheet.WithPartXfm( zeroSheet.XfmToMC * unfold );
                // Shifts unfold in X so the base-plane centre matches its X in the first op's zero
                // pose.
                Point3	e0		= e3Plane.CenterPoint * rig0[ e3Plane ].XfmToMC;
                Point3	e1		= e3Plane.CenterPoint * rig1[ e3Plane ].XfmToMC;

				unfold			= unfold * Matrix3.Translation( e0.X - e1.X, 0, 0 );
			}


            mCSStart	= mTech.Center * zeroSheet[ e3Plane ].XfmToMC * xfmMC_MCKB40_FromTable;
            mCSFromKB40	= mTech.Center * zeroSheet[ e3Plane ].XfmToMC * unfold;
            mCSAtFG		= mTech.Center * zeroSheet[ e3Plane ].XfmToMC * xfmMC_MCKB40;
		}

		#region Data

		public override float Duration => 3.5f;

		public override Point2 [] FGaugePos( double lie )
		{
			if( mKB40Back )
				return null;

			// Y waits at -30 until lie 2/3, then moves to the gauge Y. For example, lie 5/6 gives
			// f 0.5, halfway.
			Point2 l = mData.Left .Move(-mData.ROffset.X, 0);
			Point2 r = mData.Right.Move(-mData.ROffset.X, 0);

			double f = (lie * 3 - 2).Clamp();			//	Rueckfahren ab 2/3

			l = l.WithY( f.Along( -30, l.Y ));
			r = r.WithY( f.Along( -30, r.Y ));

			return new Point2[]	{	l,
									r,
								};
		}


		public override Point3 GripperPos( double lie )
		{
			lie		*= 6;
			Point3 result	= Geo.P3( 0, 0, 0 );

			// In back mode gripper Z rises from -10 to 0 over the last third of the step.
			result.Y		= (lie/3).Clamp().Along( mYGripper0, mYGripper1 );
			if( mKB40Back )
				result.Z	= ((lie-4)/2).Clamp().Along( -10, 0 );

			return result;
		}

        public override Point3 GripperPosEx( double lie )
        {
            return GripperPos(lie);
        }


        public override double JawPos(double lie)
		{
			if( ENWEngaged )
				return mJawPos;
	
			return mOp.Section.JawZCentering + mOp.ENWHeight;
		}


		public override void JawSplit2( out int[] split1, out int[] split2 )
        {
			// Starts from ValidPrevOp's composition; any new-core op in the tech switches both
			// splits to this op's own.
			split1 = split2 = mOp.ValidPrevOp.JawComposition;
            if (mTech.Ops.Any( a => a.NewCore))
                split1 = split2 = mOp.JawComposition;
        }


        public override Point3 Rotor(double lie)
		{
			return Geo.P3( 0, mTech.RotorYStroke.Mid, mTech.Centering.RotorZMax );
		}


		public			double		YHubTransfer		=> mYHubTransfer;

		public override double Z3AxisPos(double lie)
        {
            lie *= 6;
            // At lie 0.8 the value 4.8 gives 0.4 of the way from mXLeft1 to the lower of
            // mXLeft1-100 and -1000.
            return	lie <  3 ? (lie/3)					.Along( mXLeft0, mXLeft1 ) :
					lie <  4 ? mXLeft1			
					         : ((lie-4)/2).Clamp()		.Along( mXLeft1, Math.Min( mXLeft1-100, -1000 ));
        }
        #endregion

        FPartCentering	mData;
		bool			mKB40Back;

		double			mYGripper0;
		double			mYGripper1;

		double			mXLeft0;
		double			mXLeft1;

		CoordSystem		mCSStart;
		CoordSystem		mCSFromKB40;
		CoordSystem		mCSAtFG;
		double			mYHubTransfer;
	}
}
