/*
 * Two fold steps that bring the part back to a gauging position, each driven by a progress value
 * lie. FSRecenterHem ramps blade and jaw over the first half of lie and closes the gauges inward
 * from 500 outside their targets. Its hub and gripper slide in Y over the first two thirds toward
 * a Y built from air gap, gauge Y offset and notch depth. FSRecenter7K takes gauging data from its
 * own or an alternate section and caches its target gripper and initial part shift on first use.
 * Its hub and gauges move in two phases split at lie 0.7.
 */
using System;
using System.Linq;
using Flux.Internal;

namespace Flux
{
	sealed class FSRecenterHem : FoldStep
	{
		/// <summary>
		/// Y travel of the gripper, computed on the first GripperPos call because it needs the
		/// previous step's final part shift. NaN marks it as not yet computed.
		/// </summary>
		private double mDYGripper = double.NaN;
		private readonly double mSlack;
		private readonly Bound3 mBound;

		public FSRecenterHem( FoldOp op )
		: base( op, EFPhase.RecenterHem )
		{
			var pose = op.OnePoseSheet;
			// Union of the bounds of every flex in the single-pose sheet. Its X range places the
			// gauges and its YMax sets the gripper travel.
			mBound = new Bound3( op.Flexes.Select( a => pose[a].Bound ) );
			mSlack = op.Settings.BGXSlack;
		}

		public override Point3 BladePos( double lie )
		{
			// The clamped factor lie*2 reaches 1 at lie 0.5, so the blade arrives at the air gap
			// halfway through the step.
			double t = (lie * 2).Clamp();
			return t.Along( mBladePos, new Point3( 0, mTech.StdAirGap, (double)-mMC.GaugeZOffset ) );
		}

		public override Point2[] BGaugePos( double lie )
		{
			var x1 = mBound.XMin - mSlack;
			var x2 = mBound.XMax + mSlack;
			// t falls from 1 at lie 0 to 0 at lie 0.5, so each gauge starts 500 outside its final
			// place and closes in. For example, at lie 0.25 the left gauge is at x1 - 250.
			var t = (1 - 2 * lie).Clamp();
			return Geo.P2( x1 - t * 500, 0, x2 + t * 500, 0 );
		}

		public override float Duration => 2;

		public override double JawPos( double lie )
		{
			var t = (lie * 2).Clamp();
			return t.Along( mJawPos, mOp.Section.JawZCentering + mOp.ENWHeight );
		}
		public override CoordSystem HubPosition( double lie )
		{
			var tech = mOp.Tech;
			var hubY = mPrev.HubPosition( 1 ).Org.Y - mOp.HubAt1.Org.Y + mOp.FoldedBound.YMax;
			var newHubY = tech.StdAirGap + tech.FMachine.GaugeYOffset + tech.FMachine.BGNotchDepthY;
			// The hub moves by newHubY - hubY in Y and completes the move at lie 2/3, where
			// lie*1.5 clamps to 1.
			return mPrev.HubPosition( 1 ) + new Vector3( 0, (newHubY - hubY) * (lie * 1.5).Clamp(), 0 );
		}
		public override Point3 GripperPos( double lie )
		{
			if( mDYGripper.IsNaN() ) {
				var tech = mOp.Tech;
				// The top of the bound is mapped through the previous step's final part shift, so
				// the travel is measured from where the part ended up.
				var pt = new Point3( 0, (double)mBound.YMax, 0 ) * mPrev.PartShiftEx( 1 );
				var y = tech.StdAirGap + tech.FMachine.GaugeYOffset + tech.FMachine.BGNotchDepthY;
				mDYGripper = y - pt.Y;
			}
			return mGripperPos + Geo.V3( 0, mDYGripper * (lie * 1.5).Clamp(), 0 );
		}
	}

	sealed class FSRecenter7K : FoldStep
	{
		private Matrix3 mPartShift0;
		private readonly double mYPartShiftEnd;
		private readonly double mBG0Y;
		private readonly double mBG1Y;
		/// <summary>
		/// Optional section whose gauging data, gauges and first op replace the op's own section.
		/// When it is null, the op's section is used.
		/// </summary>
		private readonly FoldSection mAltSection;
		/// <summary>
		/// Target gripper position, computed once on the first GripperPos call. Nil means not yet
		/// computed.
		/// </summary>
		private Point3 mGripperPos1 = Point3.Nil;
		/// <summary>
		/// X correction toward the hub, set only with an alternate section in KB40Back load mode
		/// and ramped in over the first half of PartShift.
		/// </summary>
		private double mXShift;

		/// <summary>
		/// Y offset of the intermediate stop for gauges and hub. It is nonzero only on rotary
		/// machines with the LowerJawFZ38 setting.
		/// </summary>
		readonly float mBGCenteringYShift;

		public FSRecenter7K( FSimStage stage, FoldSection section = null )
		: base( stage, EFPhase.Recenter )
		{
			((mAltSection = section) ?? mOp.Section).GetGaugingData(
				out mYPartShiftEnd, out mBG0Y, out mBG1Y );
			GripperTracksHub = true;
			mBGCenteringYShift = mTech.FMachine.Rotary && mTech.FMachine.Settings.LowerJawFZ38
				? mTech.FMachine.BGCenteringYShift
				: 0;
		}

		public override Point3 BladePos( double lie )
		{
			return new Point3( 0, mTech.StdAirGap, -mMC.GaugeZOffset + (mAltSection ?? mSect).BGLeft.Z );
		}

		public override float Duration => 1.5f;

		public override Point2[] BGaugePos( double lie )
		{
			var sect = mAltSection ?? mSect;
			var p1 = Geo.P2( sect.BGLeft.X, -mBG0Y );
			var p2 = Geo.P2( sect.BGRight.X, -mBG1Y );
			// Without a corner gauge, both fingers are moved outward by the X notch depth.
			if( !sect.BGCorner ) {
				p1 = p1.MoveX( -mMC.BGNotchDepthX );
				p2 = p2.MoveX( mMC.BGNotchDepthX );
			}
			var p0L = p1.WithY( p1.Y - mBGCenteringYShift );
			var p0R = p2.WithY( p2.Y - mBGCenteringYShift );
			// Before lie 0.7 the gauges wait at the shifted stop. From then on they interpolate by
			// lie itself, so at lie 0.7 they stand at p0 + 0.7·(p1 − p0) and reach p1 at lie 1.
			var t = 0.7;
			if( lie < t )
				return new[] { p0L, p0R };
			return new[] { lie.Along( p0L, p1 ), lie.Along( p0R, p2 ) };
		}

		public override Point3 GripperPos( double lie )
		{
			if( mGripperPos1.IsNil ) {
				// Without an alternate section, the target is the op's gripper Y plus the part
				// shift end. With one, it is measured from the alternate first op's hub at lie 0
				// against the previous step's end hub.
				var dy = (mAltSection == null) ? (mOp.GripperPos.Y + mYPartShiftEnd) - mGripperPos.Y :
					(FoldUtil7K.HubYAtLie( mAltSection.Ops[0], 0 ) + mYPartShiftEnd) - mPrev.HubPositionEx( 1 ).Y;
				if( mSect.GripType.NonStd() )
					dy -= mOp.Section.GripRetractBeforeLift;
				mGripperPos1 = mGripperPos.Move( 0, dy, 0 );
			}
			return ((lie * 1.5).Clamp()).Along( mGripperPos, mGripperPos1 );
		}

		public override CoordSystem HubPosition( double lie )
		{
			// With no previous step there is nothing to move from, so the base end pose is
			// returned.
			if( mPrev == null )
				return base.HubPosition( 1 );
			var op = (mAltSection == null) ? mOp : mAltSection.Ops[0];
			var p1 = mPrev.HubPosition( 1 ).Org;
			var p2 = op.HubAt1.Org + Geo.V3( 0, mYPartShiftEnd, 0 );
			var p0 = p2.WithY( p2.Y + mBGCenteringYShift );
			var t = 0.7;
			// The hub reaches p0 at lie 0.5, waits there until 0.7, then moves by lie toward p2.
			if( lie < t )
				return op.HubAt1.WithOrg( (lie * 2).Clamp().Along( p1, p0 ) );
			return op.HubAt1.WithOrg( lie.Along( p0, p2 ) );
		}
		public override Matrix3 PartShift( double lie )
		{
			// The custom shift applies only with both an alternate section and a previous step.
			if( mAltSection == null || mPrev == null )
				return base.PartShift( lie );
			if( mPartShift0 == null ) {
				mPartShift0 = mPrev.PartShift( 1 );
				var ct = mTech.Centering;
				if( mAltSection != null && ct.KB40LoadMode == FPartCentering.ELoadMode.KB40Back ) {
					var bp = mTech.Model.Baseplane;
					var pose0 = mOp.ZeroPoseSheet;
					// x1 is the centering point's X after the baseplane transform and the previous
					// part shift. mXShift then carries it onto the alternate section's hub X.
					var x1 = (ct.Center * (pose0[bp].XfmToMC * mPartShift0)).Org.X;
					var hubX = FoldUtil7K.HubX( mAltSection );
					mXShift = hubX - x1;
				}
			}
			// The part shift is built from three parts: the previous final shift, the gripper's
			// movement since the previous step ended, and the X correction reaching full value at
			// lie 0.5.
			return mPartShift0 * Matrix3.Translation( GripperPos( lie ) - mPrev.GripperPos( 1 ) ) *
				Matrix3.Translation( mXShift * (lie * 2).Clamp(), 0, 0 );
		}
		public override int ZBWVisible( double lie )
		{
			return 3;
		}

		public override double JawPos( double lie )
		{
			// The jaw moves only on a rotary machine with LowerJawFZ38 outside a load stage. It
			// then goes to thickness + ENW height + 0.5 over the first two thirds of lie.
			if( !mTech.FMachine.Rotary || !mTech.FMachine.Settings.LowerJawFZ38 || Stage is FLoadStage )
				return mJawPos;
			return (lie * 1.5).Clamp().Along( mJawPos, mStage.Tech.Thickness + mOp.ENWHeight + 0.5 );
		}
		public override (float, float) HornPos( double lie )
		{
			if( mOp.UsesENWTool )
				return sZHorn;
			if( !mOp.Section.UseLeftHorn && !mOp.Section.UseRightHorn )
				return sZHorn;
			// The horn stroke is the jaw gap above thickness and ungrip allowance, times √2,
			// clamped to [0, HornStroke]. For example, a gap of 10 gives about 14.14.
			var d = (float)((JawPos( lie ) - mOp.Thickness - mOp.JawUngripDZ) * Math.Sqrt( 2 ))
				.Clamp( 0, mMC.HornStroke );
			return (mOp.Section.UseLeftHorn ? d : 0, mOp.Section.UseRightHorn ? d : 0);
		}
	}
}
