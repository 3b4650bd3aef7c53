#nullable enable

using System;
using System.Linq;

namespace Flux.Internal
{
	/// <summary>
	/// Overturn 운전 단계 객체
	/// 이번 턴의 라스트 벤드 뒤 판 안에서 찍어서 다음 벤드 받을 준비
	/// 지금 벤드 끝처럼 들고 동작하지는 않는다. 최대한 둥근 곡선으로 부재를 턴 시킨다.
	/// </summary>
	internal class FSPartOverturn : FoldStep
	{
		double	mRadius;

		/// <summary>
		/// Radius is the larger reach of the sheet bound along X, so the part clears its own extent
		/// while turning.
		/// </summary>
		public FSPartOverturn ( FoldOp op ) : base(op, EFPhase.PartOverturn)
		{
			var	ps	= mOp.OnePoseSheet;
			var	bb	= new Bound3(ps.PlaneEntries.Select(a=>a.Bound));
			mRadius	= Math.Max(bb.XMax, -bb.XMin);
			GripperFixed = true;
		}

		public override float Duration => 2f;

		public override Matrix3 PartShift(double lie)
		{
			var		xfm0	= mPrev.PartShift(1);
			// The lift is mRadius·sin(lie·π): zero at both ends, full radius at lie 0.5, giving a
			// half-circle arc during the 180° turn about Y.
			double	r		= lie * Math.PI;
			return	xfm0 * Matrix3.Rotation(EAxis.Y, lie * Math.PI) * Matrix3.Translation(0, 0, mRadius * Math.Sin(r));
		}

		public override bool	Holding				=> false;
		/// <summary>
		/// Same rotation and lift as PartShift, applied to the hub so both stay consistent.
		/// </summary>
		public override CoordSystem HubPosition(double lie)
		{
			var		mc0		= mPrev.HubPosition(1);
			double	r		= lie * Math.PI;
			return	mc0 * Matrix3.Rotation(EAxis.Y, r) * Matrix3.Translation(0, 0, mRadius * Math.Sin(r));
		}
	}
}
