/*
 * Regrips the part over 2 time units without holding it. The gripper moves from its inherited
 * position to a grip point computed once from the inherited hub Y and the section. The rotor rises
 * to the centering top Z only in the last quarter.
 */
namespace Flux.Internal
{
	class FSRegripEx:FoldStep
	{
		public FSRegripEx( FSimStage stage ) : base( stage, EFPhase.GripperGrip )
        {
        }


		#region Data

		public override float Duration	{ get { return 2; } }

		public override bool Holding	{ get { return false; } }

		public override Point3 GripperPosEx( double lie )
		{
			if( mGrip1.IsNil )
			{
                // The target Y is the inherited hub Y plus the section's gripper-to-hub offset,
                // and Z comes from the first op's gripper pose. The point is cached after the
                // first call.
                double yGrip	= mHubPosition0.Org.Y + FoldUtil7K.GripperYRelativeToHub( mSect );
                double zGrip	= mSect.Ops[0].GripperPos.Z;

				mGrip1			= new Point3( 0, yGrip, zGrip );
			}

			Point3	grip0	= mGripperPosEx;
			Point3	grip1	= mGrip1;


			FZCode.EGrip code = mSect.GripType;
			// Bottom and vertical grips move in thirds through points 20 above the target Z: to
			// that level, across in Y, then to the target. Other grips reach the target Z in the
			// first half and the target Y in the second.
			if( code == FZCode.EGrip.Bottom || code == FZCode.EGrip.Vertical )
            {
                Point3 grip20	= new Point3( grip0.X, grip0.Y, grip1.Z + 20 );
                Point3 grip21	= new Point3( grip0.X, grip1.Y, grip1.Z + 20 );

				if( lie < 1.0/3 ) return (lie*3).Along( grip0, grip20 );
				if( lie < 2.0/3	) return ((lie-1.0/3)*3).Along( grip20, grip21 );
				                  return ((lie-2.0/3)*3).Along( grip21, grip1 );
			}

			{
				Point3 grip10	= new Point3( grip0.X, grip0.Y, grip1.Z );

				return lie < 0.5 ? (lie*2).Along( grip0, grip10 ) : (lie*2-1).Along( grip10, grip1 );
			}
		}


		public override Point3 Rotor(double lie)
		{
			// Clamp keeps the rotor still until lie 0.75; for example, lie 0.875 gives 0.5.
			lie			= (lie*4-3).Clamp();			//	Rotorhub geht 75%
			Point3 result = mRotor;
			result.Z	= lie.Along( mRotor.Z, mOp.Tech.Centering.RotorZMax );
			return result;
		}


		#endregion


		Point3 mGrip1 = Point3.Nil;
	}
}
