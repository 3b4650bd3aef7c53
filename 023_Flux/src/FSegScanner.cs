/*
 * Merges painted ranges per segment id. Each group's parameter ranges are swept in one dimension,
 * and only the stretches where the active bits OR to All are written out, in the segment's own
 * coordinates.
 */
namespace Flux
{
	class FSegScanner : Scanner<FSegScanner.SegRange>
	{
		public class SegRange : Edge
		{
			public readonly FSegRange Seg;
			/// <summary>
			/// X is NaN and Y holds the parameter, so the sweep runs along the segment's 0 to 1
			/// parameter.
			/// </summary>
			public SegRange(FSegRange seg) : base(new Segment(new (Double.NaN, seg.Range.Min), 
			                                                  new (Double.NaN, seg.Range.Max)))
			{
				Seg = seg;
			}
		}
		
		private Double mRangeStart = Double.NaN;
		private readonly List<Segment> mSegOut = new ();
		private FSegScanner() : base(false, 0)
		{
			IntersectionChecks = false;
		}
		
		public static List<Segment> CombineBits(IEnumerable<FSegRange> segsIn)
		{
			var scanner = new FSegScanner();
			foreach (var group in segsIn.GroupBy( a => a.SegId ))
			{
				// One scanner serves every group: output accumulates, while the active state and
				// the range start are reset for each segment.
				scanner.Reset();
				scanner.mRangeStart = Double.NaN;
				foreach (var seg in group)
					scanner.Add(new (seg));
				scanner.RunScan();
			}
			return scanner.mSegOut;
		}

		protected override void OnEntering (SegRange edge)
		{
			var y = edge.A.Y; // On y-axis, AB/Gravity/parallel to AB
			// With the NaN start, a group's first entry emits nothing; a stretch needs bits 1 | 2
			// | 4 = 7, so Gravity with only one tilt (5) is dropped.
			if (Active.Any() && y > mRangeStart)
			{
				FSegRange.EBits bits = 0;
				Active.ForEach( a => bits |= a.Seg.Bits);
				if (bits == FSegRange.EBits.All)
					mSegOut.Add (edge.Seg.ToSeg(new DRange(mRangeStart, y)));
			}
			mRangeStart = y;
		}

		protected override void OnLeaving (SegRange edge)
		{
			var y = edge.B.Y;
			FSegRange.EBits bits = 0;
			Active.ForEach( a => bits |= a.Seg.Bits);
			if (bits == FSegRange.EBits.All)
				mSegOut.Add(edge.Seg.ToSeg(new DRange(mRangeStart, y)));
			mRangeStart = y;
		}
	}
}
