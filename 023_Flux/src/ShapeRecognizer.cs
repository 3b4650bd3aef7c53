
/*
 * Classifies a planar boundary made of lines and arcs as a circle, obround, rectangle or rounded
 * rectangle. The result is recorded in a StdShapeDesc3 with a center, axes and size arguments.
 * Recognize runs the tests in a fixed order and stops at the first that succeeds; each successful
 * test writes the shared descriptor field, which stays at its default when none matches.
 * ArcsFormCircle is static and writes into a caller's descriptor by reference.
 */
namespace Flux
{
    public struct StdShapeDesc3
    {
        public StdShapeDesc3(ShapeId id, Point3 cen, Vector3 x, Vector3 z, params double[] args)
        {
            Id = id;
            Cen = cen;
            XAxis = x;
            ZAxis = z;
            Args = args;
        }

        /// <summary>
        /// Descriptors match only with equal, non-None ids and arguments agreeing pairwise within
        /// the tolerance; a tolerance of 0 means 0.001. The loop runs over this descriptor's
        /// arguments, so the other descriptor must have at least as many.
        /// </summary>
        public bool IsSimilar(StdShapeDesc3 ssd, double fudge = 0)
        {
            if (Id != ssd.Id || Id is ShapeId.None)
                return false;
            if (fudge == 0) fudge = 0.001;
            for (int i = 0; i < Args.Length; i++)
            {
                if (!Args[i].EQ(ssd.Args[i], fudge)) // within a 1/1000 of a unit
                    return false;
            }
            return true;
        }

        public void Set(ShapeId id, Point3 cen, Vector3 x, Vector3 z, params double[] args)
        {
            Id   = id;
            Cen  = cen;
            XAxis = x;
            ZAxis = z;
            Args = args;
        }

        public CoordSystem GetCS(Matrix3 xfm)
        {
            // The third argument is built from ZAxis * XAxis; the transform is applied to the new
            // system, leaving this descriptor unchanged.
            var cs = new CoordSystem(Cen, XAxis, ZAxis * XAxis);
            cs.Xform(xfm);
            return cs;
        }
        public ShapeId Id;
        public double  [] Args;
        public Point3  Cen;
        public Vector3 XAxis, ZAxis;
    }

    internal class ShapeRecognizer3
    {
        public ShapeRecognizer3(IEnumerable<Curve3> edges)
        {
            mEdges = edges.ToList();
        }

        public StdShapeDesc3 Recognize()
        {
            // Assumption 1: We have a simple planar boundary curve.
            if (!ArePlanarArcsLines())
                return mSD;
            if (IsCircle())
                return mSD;
            if (IsObround())
                return mSD;
            if (IsRectangle())
                return mSD;
            if (IsRoundRect())
                return mSD;
            return mSD;
        }
        private bool ArePlanarArcsLines()
        {
            if (!mEdges.All(a => a.IsLine || a.IsArc))
                return false;
            // Planarity uses every start point plus, for arcs, the midpoint instead of the end, so
            // each curved edge contributes a point off its chord; the tolerance is 1.
            return Geo.ArePlanar(mEdges.Select(a => a.Start).Concat(mEdges.Select(a => a.IsArc && !a.IsLine? a.Midpoint : a.End)).ToList(), 1);
        }
        private bool IsCircle()
        {
            // Early check
            if (mEdges.Any(a => a.IsLine))
                return false;

            // Arc curves that are not Arc3 are simplified with tolerance 1 and cast to Arc3.
            var arcCurves = mEdges.Select(a => a is Arc3? a : a.GetSimplified(1)).Cast<Arc3>().ToList();
            return ArcsFormCircle(arcCurves, ref mSD);
        }
        private bool IsRectangle()
        {
            // Early check #0
            if (!mEdges.All(a => a.IsLine))
                return false;

            // Early check #1
            if (mEdges.Count == 4)
            {
                // Opposite edges 0 and 2, and 1 and 3, must have equal lengths within 0.001 and be
                // aligned, and edges 0 and 1 must meet at 90 degrees within 0.1 degree.
                Vector3 v1 = mEdges[0].End - mEdges[0].Start;
                Vector3 v2 = mEdges[2].End - mEdges[2].Start;
                var l1 = v1.Length;
                if (!l1.EQ(v2.Length, 0.001) || !v1.AlignedTo(v2))
                    return false;
                Vector3 v3 = mEdges[1].End - mEdges[1].Start;
                Vector3 v4 = mEdges[3].End - mEdges[3].Start;
                var l2 = v3.Length;
                if (!l2.EQ(v4.Length, 0.001) || !v3.AlignedTo(v4))
                    return false;

                if (!v1.AngleTo(v3).EQ(MathUtil.HALF_PI, 0.1 * MathUtil.D2R))
                    return false;

                // Test passed
                if (l1 > l2)
                {
                    // The longer side becomes the X axis and the first argument: sides 10 and 4
                    // give arguments (10, 4) whichever order the edges come in. The center is the
                    // midpoint of the starts of edges 0 and 2, which are diagonal corners of the
                    // loop.
                    var center = mEdges[0].Start.Midpoint(mEdges[2].Start);
                    mSD.Set(ShapeId.Rect, center, v1, v1*v3, l1, l2);
                }
                else
                {
                    var center = mEdges[0].Start.Midpoint(mEdges[2].Start);
                    mSD.Set(ShapeId.Rect, center, v3, v1 * v3, l2, l1);
                }
                return true;
            }

            return false;
        }
        private bool IsRoundRect()
        {
            if (mEdges.Count == 8)
            {
                var edges = mEdges;
                var first_is_arc = edges[0].IsArc;
                // Rolling by one when the loop begins with an arc puts lines at even indices and
                // arcs at odd ones.
                if (first_is_arc)
                    edges = edges.Rolled(1).ToList();
                if (new List<int>() { 0, 2, 4, 6 }.Any(a => !edges[a].IsLine))
                    return false;
                if (new List<int>() { 1, 3, 5, 7 }.Any(a => !edges[a].IsArc))
                    return false;

                // Only edge 1's radius is measured, from the circle through its start, midpoint
                // and end.
                var arcv1 = (Arc3)edges[1].GetSimplified(1);
                var c = Geo.Get3PCircleCenter(arcv1.Start, arcv1.Midpoint, arcv1.End);
                double rad = c.DistTo(arcv1.Start);

                Vector3 v1 = edges[0].End - edges[0].Start;
                Vector3 v2 = edges[2].End - edges[2].Start;

                var v1_len = v1.Length;
                var v2_len = v2.Length;
                v1 = v1.Normalized();
                v2 = v2.Normalized();

                if (v1_len > v2_len)
                    mSD.Set(ShapeId.RoundRect, cen: edges[0].Start.Midpoint(edges[4].Start), x:v1, z:v1*v2, v1_len + 2 * rad, v2_len + 2*rad, rad);
                else
                    mSD.Set(ShapeId.RoundRect, cen: edges[0].Start.Midpoint(edges[4].Start), x:v2, z:v1*v2, v2_len + 2 * rad, v1_len + 2*rad, rad);
                return true;
            }
            return false;
        }
        private bool IsObround()
        {
            if (mEdges.Count == 4)
            {
                var edges = mEdges;
                var first_is_arc = edges[0].IsArc;
                if (first_is_arc)
                    edges = edges.Rolled(1).ToList();
                if(new List<int> { 0, 2 }.Any(a => edges[a].IsArc))
                    return false;
                if(new List<int> { 1, 3 }.Any(a => edges[a].IsLine))
                    return false;

                var arc = (Arc3) edges[1].GetSimplified(1);
                var mid = Geo.Get3PCircleCenter(arc.Start, arc.Midpoint, arc.End);
                double rad = mid.DistTo(arc.Start);
                Vector3 v1 = edges[0].End - edges[0].Start;
                var v1_len = v1.Length;
                v1 = v1.Normalized();
                // This direction runs from edge 0's start to edge 2's end and is used only to form
                // the Z axis with v1.
                Vector3 v2 = (edges[2].End - edges[0].Start).Normalized();
                // Arguments are overall length and width: straight sides of 10 with radius 3 give
                // (16, 6).
                mSD.Set(ShapeId.Obround, edges[0].Start.Midpoint(edges[2].Start), x: v1, z: v1*v2, v1_len + 2 * rad, 2 * rad);
                return true;
            }
            return false;
        }

        internal static bool ArcsFormCircle(IReadOnlyList<Arc3> arcs, ref StdShapeDesc3 ssd)
        {
            // Compute Average Center Point & Radius
            double rad = arcs.Average(a => a.Radius);
            // The averaged center is overwritten by the first arc's center inside the loop, so
            // only the averaged radius is kept.
            Point3 center = Geo.P3(arcs.Average(a => a.Center.X), arcs.Average(a => a.Center.Y), arcs.Average(a => a.Center.Z));
            Point3 next = Point3.Nil;
            Vector3? circleImgPlaneAxis = null;

            foreach (var arc3 in arcs)
            {
                if (next.IsNil)
                {
                    next = arc3.End;
                    center = arc3.Center;
                }
                else
                {
                    // Tolerances are 5% of the average radius. With radius 10, each arc's center
                    // must lie within 0.5 of the first center, its radius within 0.5 of the
                    // average, and its start within 0.5 of the previous arc's end.
                    if (center.EQ(arc3.Center, rad * 0.05) == false)
                        return false;
                    if (rad.EQ(arc3.Radius, rad * 0.05) == false)
                        return false;
                    if (next.EQ(arc3.Start, rad * 0.05) == false)
                        return false;
                    next = arc3.End;
                }
                // The plane normal comes from the first arc's transform and is flipped when that
                // arc's domain runs backwards.
                if (circleImgPlaneAxis is null)
                {
                    circleImgPlaneAxis = Vector3.ZAxis * arc3.Xfm;
                    if (arc3.Domain.T0 > arc3.Domain.T1)
                        circleImgPlaneAxis = -circleImgPlaneAxis;
                }
            }

            // The chain must close, with the first start meeting the last end; the single argument
            // stored is the diameter.
            if (arcs[0].Start.EQ(arcs.Last().End))
            {
                var v1 = (arcs[0].Start - arcs[0].Center).Normalized();
                ssd.Set(ShapeId.Circle, center, x: v1, z: circleImgPlaneAxis.Value, rad * 2);
                return true;
            }
            return false;
        }

        #region Private Fields

        private readonly List<Curve3> mEdges;
        private StdShapeDesc3 mSD;

        #endregion
    }
}
