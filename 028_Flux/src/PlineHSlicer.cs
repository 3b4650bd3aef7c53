/*
 * Cuts a pline's outline at fixed horizontal split heights. Slice walks the pline's monotone
 * segments and emits each segment's start point, then the points where that segment crosses any
 * split height, so no two consecutive points straddle a split. Arcs are also tessellated between
 * crossings, using a step taken from the arc tolerance. The split index carries over from one
 * segment to the next. The returned list is the instance's own buffer, cleared by the next Slice
 * call.
 */
using System.Collections.Generic;

namespace Flux
{
    public class PlineHSlicer
    {
        private List<Point2> mPts = new List<Point2>();
        private double[] mSplit;
        private double mArcTolerance;

        public PlineHSlicer(IList<double> splits, double arcTolerance = 0)
        {
            int Count = splits.Count;
            // The splits are padded with double.MinValue and double.MaxValue sentinels, so the
            // index walks below always stop inside the array; those walks assume ascending splits.
            mSplit = new double[Count + 2];
            mSplit[0] = double.MinValue;
            for (int i = 0; i < Count; ++i)
                mSplit[i + 1] = splits[i];
            mSplit[Count + 1] = double.MaxValue;
            if (arcTolerance <= 0) arcTolerance = Geo.TessErr;
            mArcTolerance = arcTolerance;
        }
        public List<Point2> Slice(Pline mPline)
        {
            int index = -1;
            mPts.Clear();
            foreach (var s in mPline.GetRotatedMonotoneSegs(0))
            {
                var seg = s;
                mPts.Add(seg.A);
                var x = MathExt.Min(seg.A.X, seg.B.X) - 1;  // Before all.
                if (seg.IsCurved) x -= seg.Radius;  // Extend out so we move along the full arc.
                var yA = seg.A.Y;
                var yB = seg.B.Y;
                if (yA.EQ(yB)) continue;
                // The first segment that is not horizontal starts at the bottom or top sentinel,
                // depending on its direction; later segments continue from where the previous one
                // left the index.
                if (index == -1) index = yB > yA ? 0 : mSplit.Length - 1;
                int end;
                int step;
                if (yB > yA)
                {
                    while (mSplit[index] <= yA) index++;  // Move in direction.
                    // For splits {0, 10} the array is [Min, 0, 10, Max]; a segment from y=-5 to
                    // y=15 ends with index 1 and end 3, giving crossings at 0 and 10. A split
                    // equal to yA is skipped, because the start point was already added.
                    end = index;
                    while (mSplit[end] <= yB) end++; // Step till past the end
                    step = 1;
                }
                else
                {
                    while (mSplit[index] >= yA) index--;
                    end = index;
                    while (mSplit[end] >= yB) end--; // Step till past the end
                    step = -1;
                }
                // Do towards the right to cover all possible splits.
                var liestep = 0d;
                if (seg.IsCurved)
                {
                    var radius = seg.Radius;
                    var span = seg.AngularSpan;
                    // maxError = Radius - distance from center to chord midpoint --- see Pline.Tesselate
                    var maxAngle = 2 * Geo.Acos(radius / (radius + mArcTolerance));
                    var liestepmax = maxAngle / span;
                    while (index != end)
                    {
                        var p = seg.GetHRayIntersection(new Point2(x, mSplit[index]));
                        if (!p.IsNil)
                        {
                            var lie = seg.GetLie(p);
                            AddAlongArc(seg, ref liestep, lie, liestepmax);
                        }
                        index += step;
                    }
                    AddAlongArc(seg, ref liestep, 1, liestepmax);   // to the end
                    continue;
                }
                while (index != end)
                {
                    var p = seg.GetHRayIntersection(new Point2(x, mSplit[index]));
                    if (!p.IsNil) mPts.Add(p);
                    index += step;
                }
            }
            // Cleaning out dupes to avoid degenerate segs in the clipper
            for (int i = mPts.Count - 2; i >= 0; --i)
            {
                // The scan runs backwards, so removals don't shift unvisited entries; points
                // closer than 1e-6 merge.
                if (mPts[i].DistToSq(mPts[i+1]) < 1e-12) mPts.RemoveAt(i);
            }
            return mPts;
        }

        /// <param name="startlie">Modified.</param>
        void AddAlongArc(Segment seg, ref double startlie, double endlie, double liestep)
        {
            if (startlie.EQ(endlie)) return;
            // Points are spaced evenly from startlie up to, but not including, endlie: 0 to 0.5
            // with a step of 0.2 gives count 3 and points at 0, 1/6 and 1/3.
            var count = ((endlie - startlie) / liestep).Ceiling().Max(1);
            for (int i = 0; i < count; ++i)
            {
                var lie = ((double)i / (double)count).Along(startlie, endlie);
                mPts.Add(seg.GetPointAt(lie));
            }
            startlie = endlie;
        }
    }
}
