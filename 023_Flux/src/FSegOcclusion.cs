/*
 * Finds which stretches of segments come first along a sweep direction. Each sweep rotates the
 * segments and scans them along Y. Whenever the head of the active list changes or leaves, the
 * stretch since the last change is painted with that sweep's direction bit. The public entry runs
 * three sweeps and keeps only the stretches that all three painted.
 */
using static System.Math;

namespace Flux
{
	class FSegOcclusion : Scanner<FSegOcclusion.FEdge>
	{
		public class FEdge : Edge
		{
			public readonly FSegRange FSeg;
			public FEdge(FSegRange seg) : base(new Segment(seg.A, seg.B)) { FSeg = seg; }

			/// <summary>
			/// Maps a Y range to a parameter range on the edge; e.g. A.Y = 2, B.Y = 6 and [3, 4]
			/// give [0.25, 0.5], or [0.5, 0.75] when the edge is reversed. A NaN start, as at the
			/// first event, yields empty.
			/// </summary>
			public DRange Normalize(DRange r)
			{
				if (r.Min >= r.Max)
					return DRange.Empty;
				var length = B.Y - A.Y;
				var min = (r.Min - A.Y) / length;
				var max = (r.Max - A.Y) / length;
				if (min.IsNaN() || max.IsNaN())
					return DRange.Empty;
				min = min.Clamp();
				max = max.Clamp();
				if (min >= max)
					return DRange.Empty;
				if (IsReversed)
				{
					(min, max) = (1 - max, 1 - min);
				}
				return new (min, max);
			}

		}
		
		private readonly FSegRange.EBits mBits;
		/// <summary>
		/// Y at which the current head edge became head; NaN until the first event.
		/// </summary>
		private Double mRangeStart = Double.NaN;
		private readonly List<FSegRange> mSegOut = new ();
		private FSegOcclusion(FSegRange.EBits bits) : base(true, 0)
		{
			IntersectionChecks = false;
			mBits = bits;
		}
		
		public static List<Segment> ComputeVisibility(FSegStore soup)
		{
			var output = new List<FSegRange>();
			// Rotations of -90°, -89° and -91°, each sweep painting its own bit.
			output.AddRange(ComputeVisibility(soup.OrientedSegs(Matrix2.Rotation(-90.D2R())), FSegRange.EBits.Gravity));
			var delta = 1.D2R();
			output.AddRange(ComputeVisibility(soup.OrientedSegs(Matrix2.Rotation(-90.D2R()+delta)), FSegRange.EBits.LeftTilt));
			output.AddRange(ComputeVisibility(soup.OrientedSegs(Matrix2.Rotation(-90.D2R()-delta)), FSegRange.EBits.RightTilt));
			return FSegScanner.CombineBits(output);
		}
		
		static List<FSegRange> ComputeVisibility(IEnumerable<FSegRange> segs, FSegRange.EBits bits)
		{
			var sweeper = new FSegOcclusion(bits);
			segs.ForEach( a => sweeper.Add(new FEdge(a)));
			sweeper.RunScan();
			return sweeper.mSegOut;
		}

		protected override void OnEntered(FEdge edge)
		{
			var y = edge.A.Y; // On y-axis, AB/Gravity/parallel to AB
			// Only an edge entering at the head hides the old head, which then gets its stretch
			// from mRangeStart up to this Y.
			if (!ReferenceEquals(Active.First.Value, edge))
				return;
			var seg = Active.First.Next?.Value;
			if (seg != null)
			{
				var r = seg.Normalize(new DRange(mRangeStart, y));
				if (!r.IsEmpty)
					mSegOut.Add (seg.FSeg.Painted(r, mBits));
			}
			mRangeStart = y;
		}

		protected override void OnLeaving(FEdge edge)
		{
			var y = edge.B.Y;
			// A leaving head gets its stretch up to its B.Y, and the next head counts from there.
			if (!ReferenceEquals(Active.First.Value, edge))
				return;
			var r = edge.Normalize(new DRange(mRangeStart, y));
			if (!r.IsEmpty)
				mSegOut.Add(edge.FSeg.Painted(r, mBits));
			mRangeStart = y;
		}
	}
}
