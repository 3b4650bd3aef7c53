/*
 * Builds a 3D solid from two orthographic outlines: side-view points are placed on the YZ plane
 * and front-view points on the XZ plane. Each view is discretized, its holes are reversed and its
 * loops are unioned, and arc points keep a normal so that facet edges on curved parts can be
 * recognized later. The Planes getter sweeps every side segment across the matching height band of
 * the front profile, then does the same from front to side, producing planar faces, and finally
 * merges horizontal faces at equal height. Mesh triangulates those faces on first use and adds
 * silhouette lines; it fills Planes itself through the getter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class CMeshTwoViews
    {
        /// <summary>
        /// Filled lazily by the Planes getter and null until then.
        /// </summary>
        private List<Plane> mPlanes;
        private CMesh mMesh;
        private List<Pline> mSide = new List<Pline>();
        private List<Pline> mFront = new List<Pline>();
        /// <summary>
        /// Arc normals of the front view, keyed by the arc point placed at Y = 0. The keys come
        /// from points rounded with Round(2) in Sanitize and are compared with Point3.Comparer(2);
        /// BuildMesh looks them up to skip facet edges along arcs.
        /// </summary>
        private Dictionary<Point3, Vector3f> mFrontArc = new Dictionary<Point3, Vector3f>(Point3.Comparer(2));
        /// <summary>
        /// Same as mFrontArc but for the side view, keyed at X = 0.
        /// </summary>
        private Dictionary<Point3, Vector3f> mSideArc = new Dictionary<Point3, Vector3f>(Point3.Comparer(2));

        /// <summary>
        /// The lambdas fix the axis mapping: a side point (x, y) becomes (0, x, y) and its arc
        /// angle a becomes the normal (0, cos a, sin a), while front points become (x, 0, y) with
        /// normal (cos a, 0, sin a); for example a = 0 on the side view gives +Y.
        /// </summary>
        public CMeshTwoViews(IEnumerable<Pline> side, double sideErr, IEnumerable<Pline> front, double frontErr)
        {
            PrepareView(side, sideErr, mSide, mSideArc,
                a => new Vector3f(0, Math.Cos(a), Math.Sin(a)),
                pt => new Point3(0, pt.X, pt.Y));

            PrepareView(front, frontErr, mFront, mFrontArc,
                a => new Vector3f(Math.Cos(a), 0, Math.Sin(a)),
                pt => new Point3(pt.X, 0, pt.Y));
        }

        /// <summary>
        /// Loops are sanitized before MarkInOut because Sanitize forces CCW order, and MarkInOut
        /// then reverses the holes against it. The union merges overlapping loops into the outline
        /// that is stored in output.
        /// </summary>
        private void PrepareView(IEnumerable<Pline> set, double discretize, List<Pline> output, Dictionary<Point3, Vector3f> normalMap, Func<double, Vector3f> makeVec, Func<Point2, Point3> makePos)
        {
            var sanitized = new List<Pline>();

            foreach (var pline in set)
            {
                var fixedArcs = Sanitize(pline, discretize);
                foreach (var (pt, angle) in fixedArcs.Item2)
                {
                    // A later loop with an arc at the same rounded point overwrites the earlier
                    // normal.
                    normalMap[makePos(pt)] = makeVec(angle);
                }
                sanitized.Add(fixedArcs.Item1);
            }

            MarkInOut(sanitized);

            output.AddRange(PlineBoolean.DoOperation(PlineBoolean.EOp.Union, sanitized));
        }

        public IEnumerable<Plane> Planes
        {
            get
            {
                if (mPlanes == null)
                {
                    mPlanes = new List<Plane>();
                    MakeSide(mSide, mFront, false); // create face planes from side view.
                    MakeSide(mFront, mSide, true); // create face planes from front view.
                    // MergeDuplicates only touches faces with a ±Z normal, which includes every
                    // face made from a horizontal segment.
                    MergeDuplicates();
                }
                return mPlanes;
            }
        }

        /// <summary>
        /// Built once from Planes and then cached.
        /// </summary>
        public CMesh Mesh => mMesh ?? (mMesh = BuildMesh());

        private CMesh BuildMesh()
        {
            var b = new CMesh.Builder();

            var meshes = from pln in Planes select pln.Mesh3;
            foreach (var mesh in meshes)
            {
                var tris = mesh.GetTriangles();
                foreach (var (p1, p2, p3) in tris)
                {
                    // Each triangle gets its own flat normal on all three nodes, so neighbouring
                    // triangles do not share a smoothed normal.
                    var normal = (Vector3f)Geo.GetNormal((Point3)p1, (Point3)p2, (Point3)p3);
                    b.AddNode(p1, normal);
                    b.AddNode(p2, normal);
                    b.AddNode(p3, normal);
                }

                var outlines = mesh.GetSilhouetteLines().ToList();
                // The silhouette list holds line end points in consecutive pairs, so i steps by 2
                // and an even count is assumed.
                for (int i = 0; i < outlines.Count; i += 2)
                {
                    var n0 = outlines[i];
                    var n1 = outlines[i + 1];

                    if (n0.Z.EQ(n1.Z))
                    {
                        if (n0.Y.EQ(n1.Y))
                        {
                            // we processed all lines with stright arcs, but triangles connecting two arcsegments are partially interior to the silhouette.
                            // the minimum height of these lines are exactly the height of the straight arc point.
                            if (mSideArc.ContainsKey(Geo.P3(0, n0.Y, n0.Z)))
                                continue;
                        }
                        else if (n0.X.EQ(n1.X) && mFrontArc.ContainsKey(Geo.P3(n0.X, 0, n0.Z)))
                            continue;
                    }
                    b.AddLine(n0, n1);
                }
            }
            return b.Build();
        }

        private void MergeDuplicates()
        {
            // find all the faces perpendicular to a side
            var perps = mPlanes.Where(a => a.Normal.EQ(Vector3.ZAxis) || a.Normal.EQ(-Vector3.ZAxis)).ToList();
            // The ±Z faces are taken out of mPlanes and re-added below, either unchanged or
            // merged, so each height appears once.
            mPlanes.RemoveOrdered(perps);
            // Grouping uses Z rounded to 3 decimals, so faces at 1.0004 and 1.0001 fall in the
            // same group.
            foreach (var group in perps.GroupBy(a => a.PtOnFace.Z.Round(3)))
            {
                var planeGroup = group.ToList();
                if (planeGroup.Count == 1)
                {
                    mPlanes.Add(planeGroup[0]);
                    continue;
                }

                var unioned = new List<Pline>();
                foreach (var plane in planeGroup)
                {
                    var points = new List<Point3>();
                    // Only the outer contour is used: it is discretized with step 0.1, flattened
                    // to 2D and made CCW for the union.
                    plane.OuterContour.Discretize(points, 0.1);
                    unioned.Add(new Pline(from a in points select (Point2)a) { IsClosed = true }.EnsureCCW());
                }
                if (unioned.Count > 1)
                {
                    var un = PlineBoolean.DoOperation(PlineBoolean.EOp.Union, unioned).ToList();
                    // If the union returns nothing, the discretized loops are kept rather than
                    // losing the faces.
                    if (un.Count > 0)
                        unioned = un;
                }

                // The merged loops are lifted back to the first face's height and given normal +Z.
                var xfm = Matrix3.Translation(0, 0, planeGroup[0].PtOnFace.Z);
                mPlanes.Add(
                    new Plane(
                        (from a in unioned select new Contour3(a, xfm)).ToList(),
                        Vector3.ZAxis));
            }
        }

        /// <summary>
        /// A horizontal segment of one view yields flat caps from the other view's cross-section at
        /// that height. A sloped or vertical segment yields the other view's profile clipped to the
        /// segment's height band and stretched along the segment.
        /// </summary>
        private void MakeSide(List<Pline> sides, List<Pline> fronts, bool flip)
        {
            foreach (var pln in sides)
                foreach (var seg in pln.Segs)
                {
                    var (y1, y2) = (seg.A.Y, seg.B.Y);
                    // Sorting makes y1 the lower end whatever the segment's direction, which
                    // YSlice expects.
                    BA.Sort(ref y1, ref y2);
                    if (y1.EQ(y2))
                    {
                        var sliced = (from p in fronts from s in YSlice(p, y1) select s).ToList();
                        Project(seg, sliced, flip);
                        continue;
                    }

                    var sliced2 = (from p in fronts from s in YSlice(p, y1, y2) select s).ToList();
                    var stitched = Stitch(sliced2, y1, y2);
                    Project(seg, stitched, flip);
                }
        }

        /// <summary>
        /// Each interval becomes a rectangle at height ty, with one side spanning the segment's X
        /// range and the other spanning the interval's X range. For example, segment X 0..2 and
        /// interval 1..3 at height 5 give a 2 by 2 face at Z 5.
        /// </summary>
        private void Project(Segment front, List<Segment> side, bool flip)
        {
            var ty = front.A.Y;

            foreach (var sid in side)
            {
                var (fx1, fx2) = (front.A.X, front.B.X);
                var (sx1, sx2) = (sid.A.X, sid.B.X);
                if (!flip)
                {
                    // to get normals facing the right way;
                    BA.Swap(ref fx1, ref sx2);
                    // The swaps also exchange which view feeds 3D X and which feeds 3D Y. With
                    // flip false the interval lands on X and the side segment on Y, matching the
                    // side view's YZ placement.
                    BA.Swap(ref fx2, ref sx1);
                }

                var points = Geo.P3(fx1, sx1, ty, fx2, sx1, ty, fx2, sx2, ty, fx1, sx2, ty);
                var contour = new Contour3(points.SelectPairCircular((a, b) => new Line3(a, b)));
                // The normal is +Z here whatever the point order.
                mPlanes.Add(new Plane(new[] { contour }, Vector3.ZAxis));
            }
        }

        /// <summary>
        /// Clips every segment of the polyline to the band y1..y2, widened by 0.0001 on both sides.
        /// </summary>
        private List<Segment> YSlice(Pline pline, double y1, double y2)
        {
            var result = new List<Segment>();
            var (ymin, ymax) = (y1 - 0.0001, y2 + 0.0001);

            foreach (var seg in pline.Segs)
            {
                var (my1, my2) = (Math.Min(seg.A.Y, seg.B.Y), Math.Max(seg.A.Y, seg.B.Y));

                if (my1 > ymax || my2 < ymin)
                    continue;

                if (my1.Between(ymin, ymax) && my2.Between(ymin, ymax))
                {
                    // special case, lines with no vertical component and on the YZ extrema should be ignored because of arcs.
                    if (my1.EQ(my2) && (my1.EQ(y1, 1E-3) && seg.A.X > seg.B.X || my1.EQ(y2, 1E-3) && seg.A.X < seg.B.X))
                        continue;

                    result.Add(seg);
                    continue;
                }

                // A segment crossing the band has each band edge turned into a parameter along its
                // Y span by LieOn, clamped, and interpolated by Along. For example, (0,0)-(4,4)
                // with band 1..2 gives parameters 0.25 and 0.5 and the piece (1,1)-(2,2); pieces
                // shorter than 1E-3 are dropped.
                var (pa, pb) = (y1.LieOn(seg.A.Y, seg.B.Y).Clamp(), y2.LieOn(seg.A.Y, seg.B.Y).Clamp());
                BA.Sort(ref pa, ref pb);
                var p1t = pa.Along(seg.A, seg.B);
                var p2t = pb.Along(seg.A, seg.B);
                if (!p1t.EQ(p2t, 1E-3))
                    result.Add(new Segment(p1t, p2t));
            }
            return result;
        }

        /// <summary>
        /// Cuts the polyline with the horizontal line at y and returns the inside intervals, found
        /// with a winding count over the crossings sorted by X.
        /// </summary>
        private List<Segment> YSlice(Pline pline, double y)
        {
            var tuples = new List<(int, double)>();

            foreach (var seg in pline.Segs)
            {
                var (my1, my2) = (Math.Min(seg.A.Y, seg.B.Y), Math.Max(seg.A.Y, seg.B.Y));
                if (my1 > y + 0.0001 || my2 < y - 0.0001 || my1.EQ(my2, 1E-3)) // special case to ignore horizontal lines
                    continue;

                Geo.LineXLine(seg.A, seg.B, Geo.P2(0, y), Geo.P2(100, y), out var result);
                // A downward segment counts +1 and an upward one −1. On a CCW square from x 0 to 4
                // the left edge runs down, which gives +1 at 0, −1 at 4 and the interval 0..4.
                var sgn = seg.B.Y < seg.A.Y ? 1 : -1;
                tuples.Add(new(sgn, result.X));
            }

            var segments = new List<Segment>();

            tuples = tuples.OrderBy(a => a.Item2).ToList();

            var winding = 0;
            var start = 0.0;
            foreach (var (sign, value) in tuples)
            {
                // An interval opens when the count leaves 0 and closes when it drops from 1 back
                // to 0; crossings that raise the count above 1 open nothing new.
                if (sign == 1 && winding == 0)
                {
                    start = value;
                }
                if (sign == -1 && winding == 1)
                {
                    segments.Add(new Segment(Geo.P2(start, y), Geo.P2(value, y)));
                }

                winding += sign;
            }
            return segments;
        }

        /// <summary>
        /// Loops are sorted by bounding-box area, largest first, so possible containers come early.
        /// The largest loop is outer; each later one is outer unless an earlier outer contains it,
        /// and every non-outer loop is reversed.
        /// </summary>
        private void MarkInOut(List<Pline> plines)
        {
            var soup = plines.OrderByDescending(a => a.Bound.Area).ToList();
            soup.ForEach(a => a.IsOuter = false);

            for (int i = 0; i < soup.Count; i++)
            {
                if (i == 0)
                {
                    soup[i].IsOuter = true;
                    continue;
                }
                if (soup.Take(i).Where(a => a.IsOuter).Any(a => Contains(a, soup[i])))
                    continue;
                soup[i].IsOuter = true;
            }

            foreach (var elem in soup)
                if (!elem.IsOuter)
                    elem.Reverse();
        }

        private bool Contains(Pline outer, Pline inner)
        {
            // Bounding boxes reject most pairs cheaply. After that, one inner node for which
            // outer.Contains returns 1, with 1E-3 tolerance, is enough.
            if (!outer.Bound.Contains(inner.Bound))
                return false;
            foreach (var node in inner.Nodes)
            {
                if (outer.Contains(node, 1E-3) == 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each node's Y gives a parameter along the segment's Y span, and the segment's X at that
        /// parameter becomes the third coordinate. side chooses whether that value goes to 3D X or
        /// to 3D Y, while the node's own X and Y keep their places.
        /// </summary>
        private void Project(Segment seg, IEnumerable<Pline> plines, bool side)
        {
            var (pa, pb) = (seg.A, seg.B);
            var planar = plines.OrderByDescending(a => a.Bound.Area).ToList();
            var done = new HashSet<Pline>();
            foreach (var outer in planar)
            {
                // Largest pieces come first: each unused piece becomes an outer contour and takes
                // every unused piece it contains as a hole, so one Plane can hold several
                // contours.
                if (!done.Add(outer))
                    continue;
                var condensed = planar.Where(a => !done.Contains(a) && Contains(outer, a)).ToList();
                done.AddRange(condensed);
                condensed.Insert(0, outer);

                var normal = Vector3.Zero;

                var contours = new List<Contour3>();
                foreach (var pline in condensed)
                {
                    var points = pline.Nodes.Select(node =>
                    {
                        var ax = node.Y.LieOn(pa.Y, pb.Y);
                        var a = ax.Along(pa.X, pb.X);
                        if (side)
                            return new Point3(a, node.X, node.Y);
                        else
                            return new Point3(node.X, a, node.Y);
                    }).ToList();

                    // Pieces with fewer than three nodes cannot form a face and are skipped.
                    if (points.Count < 3)
                        continue;


                    // The normal comes from the first usable contour, which is the outer one when
                    // it survives.
                    if (normal.IsZero)
                        normal = Geo.GetNormal(points);

                    contours.Add(new Contour3(points.SelectPairCircular((a, b) => new Line3(a, b))));
                }

                if (contours.Any())
                    mPlanes.Add(new Plane(contours, normal));
            }
        }

        /// <summary>
        /// Joins open polylines that share an end point. A merged result stays in slot i and keeps
        /// absorbing later partners, while the absorbed slot becomes null and is removed at the
        /// end. Closed polylines are not taken as partners.
        /// </summary>
        private void CrossStitch(List<Pline> soup)
        {
            for (int i = 0; i < soup.Count; i++)
            {
                var a = soup[i];
                if (a == null || a.IsClosed)
                    continue;
                for (int j = 0; j < soup.Count; j++)
                {
                    if (i == j)
                        continue;
                    var b = soup[j];
                    if (b == null || b.IsClosed)
                        continue;

                    var result = Append(a, b);
                    if (result == null)
                        continue;

                    a = soup[i] = result;
                    soup[j] = null;
                }
            }
            soup.RemoveNulls();
        }

        private List<Pline> Stitch(List<Segment> segs, double y1, double y2)
        {
            // reassemble lines by stitching back together. join nodes with identical locations.
            var soup = segs.Select(a => a.ToPline()).ToList();

            // first, simply linear stitch.
            for (int i = soup.Count - 2; i >= 0; i--)
            {
                // Walking backwards means soup[i + 1] is never null here, and it may already carry
                // later pieces merged into it.
                var result = Append(soup[i], soup[i + 1]);
                if (result != null)
                {
                    soup[i] = result;
                    soup[i + 1] = null;
                }
            }
            soup.RemoveNulls();

            // stitch everything that makes sense.

            CrossStitch(soup);

            // close open things near xmin/xmax.
            var openMin = GetOpenEnds(soup, y1);
            var openMax = GetOpenEnds(soup, y2);

            // Open ends are paired in X order, so ends at 1, 3, 5, 7 give the closing segments 1→3
            // and 5→7 on the lower edge. The upper edge gets the same pairs running right to left,
            // such as 3→1.
            for (int i = 0; i < openMin.Count; i += 2)
            {
                soup.Add(new Pline(Geo.P2(openMin[i], y1, openMin[i + 1], y1)));
            }
            for (int i = 0; i < openMax.Count; i += 2)
            {
                soup.Add(new Pline(Geo.P2(openMax[i + 1], y2, openMax[i], y2)));
            }

            CrossStitch(soup);

            return soup;
        }

        /// <summary>
        /// Collects the X positions of open end points lying on y within 1E-3 and sorts them, so
        /// that consecutive pairs bound each gap.
        /// </summary>
        private List<double> GetOpenEnds(List<Pline> soup, double y)
        {
            var result = new List<double>();
            foreach (var p in soup)
            {
                if (p.IsClosed)
                    continue;
                if (p.P1.Y.EQ(y, 1E-3))
                    result.Add(p.P1.X);
                if (p.P2.Y.EQ(y, 1E-3))
                    result.Add(p.P2.X);
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// Joins at whichever end points meet within 1E-3, reversing b when the ends face the same
        /// way and dropping the shared node. For example, (0,0)-(1,0) and (2,1)-(1,0) match P2 to
        /// P2 and give (0,0),(1,0),(2,1). A result whose ends meet loses its duplicate last node
        /// and is closed; null means no ends meet.
        /// </summary>
        private Pline Append(Pline a, Pline b)
        {
            Pline r;
            if (a.P2.EQ(b.P1, 1E-3))
                r = new Pline(a.Nodes.Concat(b.Nodes.Skip(1)));
            else if (a.P1.EQ(b.P2, 1E-3))
                r = new Pline(b.Nodes.Concat(a.Nodes.Skip(1)));
            else if (a.P2.EQ(b.P2, 1E-3))
                r = new Pline(a.Nodes.Concat(b.Nodes.Reverse().Skip(1)));
            else if (a.P1.EQ(b.P1, 1E-3))
                r = new Pline(b.Nodes.Reverse().Concat(a.Nodes.Skip(1)));
            else
                return null;

            if (r.P1.EQ(r.P2, 1E-3))
                r.RemoveLast().Close();
            return r;
        }

        /// <summary>
        /// Discretizes a CCW version of the loop within error and rounds each point to 2 decimals.
        /// For points inside arcs it records the outgoing slope minus π/2, so a tangent along +Y
        /// (π/2) gives angle 0.
        /// </summary>
        private (Pline, Dictionary<Point2, double>) Sanitize(Pline p, double error)
        {
            // Generate Arc info for later.
            var arcs = new Dictionary<Point2, double>();

            var pts = p.Clone().EnsureCCW().DiscretizeWithTangent(error).ToList();

            for (int i = 0; i < pts.Count; i++)
            {
                var pt = pts[i];
                pt.Pt = pt.Pt.Round(2);

                if (!pt.ArcInterior)
                    continue;
                arcs[pt.Pt] = pt.SlopeOut - Math.PI / 2;
            }

            return (new Pline(from a in pts select a.Pt).Close(), arcs);
        }
    }
}
