/*
 * Carries the part from this op's end pose to the next op's first step. The gripper drops to Z 0,
 * the blade and jaw move to the next step's starting values, and the back gauges slide in.
 * Rotation and translation from PartShift drive the hub.
 */
#nullable enable


namespace Flux.Internal
{
	/// <summary>
	/// Rotate 운전 단계 객체
	/// </summary>
	internal class FSPartRotate : FoldStep
	{
		Point3		mNCenter;					// 다음 운전 시작 판 중심
		/// <summary>
		/// A Nil value here marks that the PartShift geometry has not been computed yet.
		/// </summary>
		Point3		mPCenter	= Point3.Nil;	// 이전 운전 끝 판 중심
		Vector3		mShift0;					// 이전 운전 끝의 이동량
		double		mRotAngle;					// pc 를 기준으로 z축 회전 각도

		public FSPartRotate ( FoldOp op ) : base(op, EFPhase.PartRotate)
		{

		}

		public override Point3 GripperPos			(double lie)
		{
			var		gp1		= mGripperPos;
			var		gp2		= Geo.P3(gp1.X, gp1.Y, 0);
			return	lie.Along(gp1, gp2);
		}
		public override Point3 GripperPosEx(double lie) => GripperPos(lie);
		public override bool	Holding				=> false;

		public override Point3	BladePos		(double lie)
		{
			var		bp0		= mBladePos;
			var		opNext	= mOp.NextOp;
			// With no next op, or a skipped one, the blade stays where it is.
			if ( opNext == null || opNext.IsSkipped )
				return bp0;
			else
			{
				var		bp2		= opNext.Steps[0].BladePos(0);
				return	lie.Along(bp0, bp2);
			}
		}

		public override double	JawPos			(double lie)
		{
			double	jp0		= mJawPos;
			var		opNext	= mOp.NextOp;
			if ( opNext == null || opNext.IsSkipped )
				return jp0;
			else
			{
				double	jp2		= opNext.Steps[0].JawPos(0);
				return	lie.Along(jp0, jp2);
			}
		}

		public override Point2[]?	BGaugePos	(double lie)
		{
			var		opNext	= mOp.NextOp;
			if ( opNext == null || opNext.IsSkipped )
				return null;
			else
			{
				var		bug		= opNext.Steps[0].BGaugePos(0);
				if ( bug == null )
					return null;
				// Each back gauge starts 500 further out in X and slides to the next step's
				// starting position.
				Point2	pu0		= bug[0].MoveX(-500);
				Point2	pu1		= bug[1].MoveX( 500);
				return	new Point2[]
						{
							lie.Along(pu0, bug[0]),
							lie.Along(pu1, bug[1]),
						};
			}
		}
		/// <summary>
		/// The hub follows the same transform as the part, applied to HubAt1.
		/// </summary>
		public override CoordSystem HubPosition(double lie) => mOp.HubAt1 * PartShift(lie);

		public override Matrix3	PartShift				(double lie)
		{
			// This runs once, on the first call. It needs a next op, because NextOp is
			// dereferenced with the null-forgiving operator.
			if ( mPCenter.IsNil )
			{
				var		gp		= mOp.Section.GripPlane;
				var		pc		= gp.CenterPoint;
				var		ps1		= mOp.OnePoseSheet;
				var		ps2		= mOp.NextOp!.ZeroPoseSheet;
				var		mp1		= ps1[gp].XfmToMC;
				var		mp2		= ps2[gp].XfmToMC;
				// The translation that the previous step left on the part is taken from where the
				// origin lands.
				mShift0			= Point3.Zero * mPrev.PartShift(1) - Point3.Zero;
				mPCenter		= pc * mp1 * mPrev.PartShift(1);
				mNCenter		= pc * mp2 * mOp.NextOp!.Steps[0].PartShift(0);
				// A unit Y vector is carried through the inverse of this pose and then the next
				// pose. Its angle in the XY plane, compared with the original angle, gives the
				// turn about Z.
				var		vy		= Geo.V3(0, 1, 0);	// 가상적인 Z 축 바라보는 회전 기준 벡터
				var		vy0		= vy * mp1.GetInverse();
				var		vy1		= vy0 * mp2;
				var		wang	= Point2.Zero.AngleTo(new Point2(vy.X,  vy.Y));
				var		vang	= Geo.WithinPI(Point2.Zero.AngleTo(new Point2(vy1.X, vy1.Y)), wang);
				mRotAngle		= vang - wang;
			}
			// The previous offset is applied first, then a rotation about the previous center,
			// then a linear slide toward the next center.
			return	Matrix3.Translation(mShift0) * Matrix3.ZRotation(mPCenter, lie * mRotAngle) * Matrix3.Translation((mNCenter - mPCenter) * lie);
		}
	}
}
