/*
 * A parameter sub-range of a segment carrying direction bits; A and B are the sub-range's ends,
 * LowY the lower of their Y values.
 */
using static System.Math;

namespace Flux
{
	class FSegRange
	{
		[Flags]
		public enum EBits { Gravity = 1, RightTilt = 2, LeftTilt = 4, Tilt = RightTilt | LeftTilt, All = 7 }

		public readonly Point2 A, B;
		public readonly EBits Bits;
		public readonly DRange Range;
		public readonly Double LowY;
		private readonly FSeg Seg;

		public FSegRange(FSeg seg) : this( seg, new DRange(0, 1), 0) {}
		/// <summary>
		/// Only A, B and LowY are transformed and Seg is left as it is, so Painted and ToSeg build
		/// their output in the segment's own coordinates.
		/// </summary>
		public FSegRange(FSeg seg, Matrix2 xfm) : this( seg, new DRange(0, 1), 0)
		{
			A *= xfm;
			B *= xfm;
			LowY = Min(A.Y, B.Y);
		}
		private FSegRange(FSeg seg, DRange range, EBits bits)
		{
			Seg = seg;
			Range = range;
			Bits = bits;
			A = range.Min == 0 ? seg.A : Point2.Along(seg.A, seg.B, range.Min);
			B = range.Max == 1 ? seg.B : Point2.Along(seg.A, seg.B, range.Max);
			LowY = Min(A.Y, B.Y);
		}
		public int SegId => Seg.Id;
		/// <summary>
		/// Bits accumulate, so painting a Gravity range with LeftTilt gives 1 | 4 = 5.
		/// </summary>
		public FSegRange Painted(DRange range, EBits bits) => new (Seg, range, Bits|bits);

		public Segment ToSeg () => ToSeg(Range);

		public Segment ToSeg (DRange r) => new ( r.Min == 0 ? Seg.A : Point2.Along(Seg.A, Seg.B, r.Min),
		                                         r.Max == 1 ? Seg.B : Point2.Along(Seg.A, Seg.B, r.Max));
	}
}
