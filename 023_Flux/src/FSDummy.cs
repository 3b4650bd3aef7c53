/*
 * A near-instant fold step that keeps the part in place. Blade and jaw sit at fixed centering
 * heights, and the gripper is fixed and not holding. The part shift follows the gripper only in Y
 * and in upward Z, and X is ignored.
 */
using Flux.Internal;
using System;

namespace Flux
{
	class FSDummy : FoldStep
	{
		public FSDummy( FoldOp op )
		: base( op, EFPhase.Dummy )
		{
			GripperFixed = true;
		}
		public override Point3 BladePos( double lie )
		{
			return Geo.P3( 0, mTech.StdAirGap, -mMC.GaugeZOffset + mSect.BGLeft.Z );
		}
		public override double JawPos( double lie )
		{
			return mOp.Section.JawZCentering + mOp.ENWHeight;
		}
		public override Matrix3 PartShift( double lie )
		{
			var gp = GripperPos( lie );
			gp.Z = Math.Max( gp.Z, 0 );
			if( mOp.Section.GripType.NonStd() )
				gp.Y += mOp.Section.GripRetractBeforeLift;
			Vector3 v = gp - mOp.GripperPos;
			// A negative Z difference is zeroed, so this step never shifts the part below the op's
			// gripper position.
			if( v.Z < 0 )
				v.Z = 0;
			return Matrix3.Translation( 0, v.Y, v.Z );
		}
		public override bool Holding => false;

		public override void JawSplit2( out int[] split1, out int[] split2 )
		{
			// For a new core, both outputs reference the same jaw composition array.
			if( mOp.NewCore )
				split1 = split2 = mOp.JawComposition;
			else base.JawSplit2( out split1, out split2 );
		}
		public override float Duration => 0.001f;
	}
}
