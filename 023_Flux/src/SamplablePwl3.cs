/*
 * Samples a 3D polyline by path length. A search object over the segment lengths, built on first
 * use, finds the segment that holds an offset, and the point is then interpolated along that
 * segment. Lie values are fractions of the total length. Slicing splits the point list at an
 * offset. A transformed copy shares the original's search object instead of recomputing lengths
 * from the moved points.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    internal class SamplablePwl3
    {
        RangeBlockSearch _rangeBlockSearch;

        public SamplablePwl3(IEnumerable<Point3> pts)
        {
            CorePts = pts.ToList();
        }

        /// <summary>
        /// Lets Transformed reuse an existing search; if shared is null, a new one is built on
        /// first use.
        /// </summary>
        private SamplablePwl3(IEnumerable<Point3> pts, RangeBlockSearch shared)
          : this(pts)
        {
            _rangeBlockSearch = shared;
        }

        public double Length => RangeBlockSearch.TotalLength;
        public IReadOnlyList<Point3> CorePts { get; }

        public Point3 GetLieSample(double lie) => GetOffsetSample(Length * lie);

        public Point3 GetOffsetSample(double offset)
        {
            Point3 p1, p2;

            var (idx, strt, end) = RangeBlockSearch.GetBlockInfo(offset);
            {
                p1 = CorePts[idx];
                p2 = CorePts[idx + 1];
            }

            // Fraction within the segment: with lengths {2, 3}, offset 3 falls in block 1, which
            // spans 2..5, giving 1/3 of the way from CorePts[1] to CorePts[2].
            var lieOffset = (offset - strt) / (end - strt);

            return Point3.Along(p1, p2, lieOffset);
        }

        public IEnumerable<(Point3 pos, double pathLenOffset)> GetStrideSamples(double stride) => 
          TrimUtil.ComputeStrideOffsets(Length, stride)
            .Select(offset => (GetOffsetSample(offset), offset));

        /// <summary>
        /// The cut point ends the first piece and starts the second. When the offset equals the
        /// segment's start, the vertex there is dropped from the first piece. When it equals the
        /// end, the vertex there is skipped in the second piece. Either way the cut point is not
        /// repeated as a vertex.
        /// </summary>
        public static (SamplablePwl3 a, SamplablePwl3 b) Sliced(SamplablePwl3 pwl, double sliceOffset)
        {
            var (idx, f0, f1) = pwl.RangeBlockSearch.GetBlockInfo(sliceOffset);

            var snappedPt = pwl.GetOffsetSample(sliceOffset);

            var idx2 = (sliceOffset.EQ(f0) ? idx : idx + 1);
            var iter0 = pwl.CorePts.Take(idx2).Append(snappedPt);

            var idx1 = (sliceOffset.EQ(f1) ? idx + 2 : idx + 1);
            var iter1 = pwl.CorePts.Skip(idx1).Prepend(snappedPt);

            return (new SamplablePwl3(iter0), new SamplablePwl3(iter1));
        }

        /// <summary>
        /// Pairs each core point with its cumulative fraction of the total path length, running
        /// from 0 at the first point.
        /// </summary>
        public IEnumerable<(Point3 pt, double lie)> GetSampleInfos()
        {
            var localLen = RangeBlockSearch.TotalLength;
            var localOffset = 0.0; // offset to current working pt

            for (int i = 0; i < CorePts.Count; i++)
            {
                yield return (
                  pt: CorePts[i],
                  lie: (i == 0) ? 0 : (localOffset / localLen)
               );
                // The last pass has no following segment, since there is one fewer
                // length than points.
                if (i < CorePts.Count - 1)
                    localOffset += RangeBlockSearch.RangeLengths[i];
            }
        }

        public SamplablePwl3 Transformed(Matrix3 xfm)
        {
            return new SamplablePwl3(CorePts.Select(a => a * xfm),
              _rangeBlockSearch);
        }

        RangeBlockSearch RangeBlockSearch =>
          _rangeBlockSearch ?? (_rangeBlockSearch = new RangeBlockSearch(Lengths(CorePts)));

        /// <summary>
        /// Yields one distance per consecutive pair, so n points give n−1 lengths; pts[0] is read
        /// as soon as enumeration starts.
        /// </summary>
        public static IEnumerable<double> Lengths(IReadOnlyList<Point3> pts)
        {
            var p0 = pts[0];
            for (int i = 1; i < pts.Count; i++)
            {
                var p1 = pts[i];
                yield return p0.DistTo(p1);
                p0 = p1;
            }
        }
    }
}
