/*
 * Flattens the closed loops with non-zero area into one float point list and triangulates them
 * together through Tess2D.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class Mesh2
    {
        private List<int> mIdx;
        private List<Point2f> mPts = new();

        public Mesh2(IEnumerable<Pline> plines, bool needEdgeFlags = true)
        {
            // sizes starts at 0 and receives the running point count after each loop, so loop k
            // spans sizes[k] to sizes[k+1].
            var sizes = new List<int>() {0};
            foreach(var p in plines)
            {
                if (p.IsOpen || p.Area.IsZero())
                    continue;
                mPts.AddRange(p.Discretize(Geo.TessErr, 0).Select(a => new Point2f(a.X, a.Y)));
                sizes.Add(mPts.Count);
            }
            mIdx = Tess2D.Tesselate(mPts, sizes, needEdgeFlags);
        }

        public IList<Point2f> Pts => mPts;
        public IList<int> Indices => mIdx;
    }
}
