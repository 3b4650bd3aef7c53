/*
 * Moves the blade out of the way over a motion value from 0 to 1 that is split into thirds. The
 * blade goes from its start to mBlade1, then to mBlade2, then holds. The gripper and the hub
 * origin shift along Y by mGripIn in the first third, hold, and return in the last third.
 */
#nullable enable


namespace Flux.Internal
{
	/// <summary>
	/// 굽힘팔의 회피 운전 단계 객체
	/// </summary>
	internal class FSPartBladeAvoid : FoldStep
	{
		Point3	mBlade1	= Point3.Nil;
		Point3	mBlade2;
		double	mGripIn;

		public FSPartBladeAvoid ( FoldOp op ) : base(op, EFPhase.PartBladeAvoid)
		{
			double	ag = mOp.AirGap;
			if ( op.IsDownFold )
			{
				// A down fold puts both blade targets at heights measured from the avoidance or
				// sheet thickness, less the machine blade gap, plus the ZBW height; an up fold
				// puts them below the avoidance Z or zero by the ZBW height.
				mBlade1	= Geo.P3(0, ag, mOp.BladeAvoidance.Z - mMC.BladeGapZ + mOp.ZBWHeight);
				mBlade2	= Geo.P3(0, ag, mOp.Thickness - mMC.BladeGapZ + mOp.ZBWHeight);
			}
			else
			{
				mBlade1	= Geo.P3(0, ag, mOp.BladeAvoidance.Z			- mOp.ZBWHeight);
				mBlade2	= Geo.P3(0, ag,					0	- mOp.ZBWHeight);
			}
			mGripIn = mOp.BladeAvoidance.Y;
			GripperTracksHub = true;
		}

		public override float Duration	=> 2.5f;
		public override double[]	DumpPhases	=> new double[]{1/3D,2/3D,1};

		/// <summary>
		/// 운동량에 대한 부재의 굽힘팔 위치를 전달한다.
		/// </summary>
		/// <param name="lie">운동량 [0,1]</param>
		/// <returns>굽힘팔 좌표</returns>
		public override Point3 BladePos ( double lie ) =>
			  lie < 1/3D ? (lie * 3).Along(mBladePos, mBlade1)
			: lie < 2/3D ? (lie * 3 - 1.0).Along(mBlade1, mBlade2)
			: mBlade2;

		public override Point3 GripperPos ( double lie )
		{
			// The return leg maps lie 0.8 to 0.8*3-2 = 0.4, so the gripper is 40% of the way back
			// from pg2 to its start.
			Point3	pg2	= mGripperPos.Move(0, mGripIn, 0);
			if ( lie < 1/3D )
			 	return	(lie * 3).Along(mGripperPos, pg2);
			 if ( lie > 2/3D )
			 	return	(lie * 3 - 2.0).Along(pg2, mGripperPos);
			 return		pg2;
		}

		public override CoordSystem HubPosition(double lie)
		{
			// This depends on the previous step being linked, because the hub starts from that
			// step's end position.
			Point3	org0	= mPrev.HubPosition(1).Org;
			Point3	org1	= org0 + Geo.V3(0, mGripIn, 0);
			Point3	org2	= org1;
			if ( lie < 1/3D )
				org2 = (lie * 3).Along(org0, org1);
			if ( lie > 2/3D )
				org2 = (lie * 3 - 2).Along(org1, org0);
			return	mOp.HubAt0.WithOrg(org2);
		}
	}
}
