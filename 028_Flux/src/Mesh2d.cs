/*
 * Holds a 2D triangle mesh as a point list plus a flat index list with three entries per triangle,
 * each entry packing a point index in its low 24 bits and an edge flag in bit 30. A mesh is built
 * either by tessellating the closed polylines of a set with Tess2D, or directly from given points
 * and indices. YSlice cuts every triangle along a series of horizontal lines. It unpacks the
 * triangles into corner records, passes them through the private per-line splitter once for each Y
 * value in turn, and repacks the result into a new mesh whose corners share no points.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Flux
{
    public class Mesh2d
    {
        /// <summary>
        /// Flag bit that YSlice reads as marking the edge from this corner to the next corner of
        /// its triangle as a built-in edge; point 5 with the flag is stored as 1073741829.
        /// </summary>
        public const int STENCIL = 1 << 30;
        /// <summary>
        /// Mask for the low 24 bits holding the point index, so at most 16777216 points can be
        /// addressed; masking 1073741829 gives 5.
        /// </summary>
        public const int INDEX = (1 << 24) - 1;

        public IList<Point2> Pts { get { return mPts; } }
        public IList<int> Indices { get { return mIdx; } }

        List<Point2> mPts = new List<Point2>();
        List<int> mIdx;

        private Mesh2d()
        {
        }

        /// <summary>
        /// Open polylines are skipped. minArea reaches the tessellator only when it is not NaN, so
        /// the default leaves Tess2D's own setting untouched.
        /// </summary>
        public Mesh2d(IEnumerable<Pline> plines, bool needEdgeFlags, double minArea = double.NaN)
        {
            // Contour boundaries as running point counts starting at 0: closed polylines
            // discretized to 10 and 6 points give [0, 10, 16].
            var ecs = new List<int>() { 0 };
            foreach (var pl in plines)
            {
                if (!pl.IsOpen)
                {
                    mPts.AddRange(pl.Discretize(Geo.TessErr, 0));
                    ecs.Add(mPts.Count);
                }
            }
            var t = new Tess2D(mPts, ecs) { NeedEdgeFlags = needEdgeFlags };
            if (!minArea.IsNaN())
                t.MinArea = minArea;
            // The tessellator's output becomes the index list as is; YSlice later reads each entry
            // as a packed index plus STENCIL flag.
            mIdx = t.Process();
        }

        /// <summary>
        /// Copies both sequences; indices are kept packed as given, so YSlice needs them in the
        /// INDEX/STENCIL layout.
        /// </summary>
        public Mesh2d(IEnumerable<Point2> pts, IEnumerable<int> tris)
        {
            mPts = pts.ToList();
            mIdx = tris.ToList();
        }

        /// <summary>
        /// Each Y in yslice is applied in array order, and the pieces cut by one line are cut again
        /// by the next. Indices are read in steps of three, so their count must be a multiple of
        /// three. An empty array still returns a mesh in which every corner has its own point.
        /// </summary>
        public Mesh2d YSlice(double[] yslice)
        {
            var inp = new List<PEdge>();
            for (int i = 0; i < Indices.Count; i += 3)
            {
                int a, b, c;
                a = Indices[i];
                b = Indices[i + 1];
                c = Indices[i + 2];
                // Each corner becomes a position plus flag, so the splitter works on coordinates
                // and never on shared indices.
                inp.Add(new PEdge(mPts[a & INDEX], (a & STENCIL) != 0));
                inp.Add(new PEdge(mPts[b & INDEX], (b & STENCIL) != 0));
                inp.Add(new PEdge(mPts[c & INDEX], (c & STENCIL) != 0));
            }
            foreach (var y in yslice)
                inp = YSlice(inp, y);

            var rp = new List<Point2>();
            var ri = new List<int>();
            for (int i = 0; i < inp.Count; i++)
            {
                rp.Add(inp[i].P);
                // Corner i gets point i, so the new mesh has three points per triangle and no
                // sharing; the flag is packed back in with STENCIL.
                ri.Add(i + (inp[i].E ? STENCIL : 0));
            }

            return new Mesh2d(rp, ri);
        }

        /// <summary>
        /// One triangle corner during slicing. E belongs to the edge from this corner to the next,
        /// so a piece of a cut edge keeps the flag of its starting corner, while new cut segments
        /// and diagonals get false.
        /// </summary>
        struct PEdge
        {
            public Point2 P;
            public bool E; // build-in edge

            public PEdge(Point2 p, bool e)
            {
                P = p;
                E = e;
            }
        }

        /// <summary>
        /// Splits every triangle of inp, read in groups of three, along the line Y = y and returns
        /// a new flat list. Each output triangle keeps the cyclic corner order of its source, so
        /// orientation is preserved.
        /// </summary>
        List<PEdge> YSlice(List<PEdge> inp, double y)
        {
            var outp = new List<PEdge>();
            for (int i = 0; i < inp.Count; i += 3)
            {
                var a = inp[i];
                var b = inp[i + 1];
                var c = inp[i + 2];

                // The strict < 0 means a vertex lying exactly on y crosses nothing. If only one
                // edge is flagged, the opposite vertex lies on y and the triangle is split in two
                // through it. Because a crossed edge always has
                // distinct Y values at its ends, the divisions below never divide by zero.
                int mask = 0;
                if ((y - a.P.Y) * (y - b.P.Y) < 0)
                    mask |= 1;
                if ((y - b.P.Y) * (y - c.P.Y) < 0)
                    mask |= 2;
                if ((y - c.P.Y) * (y - a.P.Y) < 0)
                    mask |= 4;

                // Masks 3, 5 and 6 mean two edges are crossed. The corner alone on its side gets a
                // triangle, and the quadrilateral on the other side is split into two. Masks 1, 2
                // and 4 give two triangles.
                switch (mask)
                {
                    case 3:
                        {
                            // The argument is the fraction along a to b where Y reaches y: a.Y =
                            // 0, b.Y = 4, y = 1 gives 0.25.
                            var abp = MiscExtensions1.Along((y - a.P.Y) / (b.P.Y - a.P.Y), a.P, b.P);
                            var bcp = MiscExtensions1.Along((y - b.P.Y) / (c.P.Y - b.P.Y), b.P, c.P);
                            var ab = new PEdge(abp, a.E);
                            var bc = new PEdge(bcp, false);
                            outp.Add(ab);
                            outp.Add(b);
                            outp.Add(bc);
                            // b is alone on its side. The quadrilateral a, abp, bcp, c is split by
                            // a diagonal from a to bcp when a is nearer the line, otherwise from c
                            // to abp.
                            if (Math.Abs(y - a.P.Y) < Math.Abs(y - c.P.Y))
                            {
                                outp.Add(a);
                                outp.Add(new PEdge(abp, false));
                                outp.Add(bc);
                                outp.Add(new PEdge(bcp, b.E));
                                outp.Add(c);
                                outp.Add(new PEdge(a.P, false));
                            }
                            else
                            {
                                outp.Add(a);
                                outp.Add(new PEdge(abp, false));
                                outp.Add(c);
                                outp.Add(new PEdge(abp, false));
                                outp.Add(new PEdge(bcp, b.E));
                                outp.Add(new PEdge(c.P, false));
                            }
                        }
                        break;
                    case 6:
                        {
                            var bcp = MiscExtensions1.Along((y - b.P.Y) / (c.P.Y - b.P.Y), b.P, c.P);
                            var cap = MiscExtensions1.Along((y - c.P.Y) / (a.P.Y - c.P.Y), c.P, a.P);
                            var bc = new PEdge(bcp, b.E);
                            var ca = new PEdge(cap, false);
                            outp.Add(ca);
                            outp.Add(bc);
                            outp.Add(c);
                            // c is alone on its side. The quadrilateral a, b, bcp, cap is split by
                            // a diagonal from a to bcp when a is nearer the line, otherwise from b
                            // to cap.
                            if (Math.Abs(y - a.P.Y) < Math.Abs(y - b.P.Y))
                            {
                                outp.Add(new PEdge(a.P, false));
                                outp.Add(new PEdge(bcp, false));
                                outp.Add(new PEdge(cap, c.E));
                                outp.Add(a);
                                outp.Add(b);
                                outp.Add(new PEdge(bcp, false));
                            }
                            else
                            {
                                outp.Add(a);
                                outp.Add(new PEdge(b.P, false));
                                outp.Add(new PEdge(cap, c.E));
                                outp.Add(b);
                                outp.Add(new PEdge(bcp, false));
                                outp.Add(new PEdge(cap, false));
                            }
                        }
                        break;
                    case 5:
                        {
                            var abp = MiscExtensions1.Along((y - a.P.Y) / (b.P.Y - a.P.Y), a.P, b.P);
                            var cap = MiscExtensions1.Along((y - c.P.Y) / (a.P.Y - c.P.Y), c.P, a.P);
                            var ab = new PEdge(abp, false);
                            var ca = new PEdge(cap, c.E);
                            outp.Add(a);
                            outp.Add(ab);
                            outp.Add(ca);
                            // a is alone on its side. The quadrilateral b, c, cap, abp is split by
                            // a diagonal from c to abp when c is nearer the line, otherwise from b
                            // to cap.
                            if (Math.Abs(y - c.P.Y) < Math.Abs(y - b.P.Y))
                            {
                                outp.Add(c);
                                outp.Add(new PEdge(cap, false));
                                outp.Add(ab);
                                outp.Add(new PEdge(c.P, false));
                                outp.Add(new PEdge(abp, a.E));
                                outp.Add(b);
                            }
                            else
                            {
                                outp.Add(b);
                                outp.Add(c);
                                outp.Add(new PEdge(cap, false));
                                outp.Add(new PEdge(b.P, false));
                                outp.Add(new PEdge(cap, false));
                                outp.Add(new PEdge(abp, a.E));
                            }
                        }
                        break;
                    // Only ab is crossed, so c lies on the line.
                    case 1:
                        {
                            // The cut runs from c to abp. Both halves keep the original flags on
                            // their pieces of ab, bc and ca.
                            var abp = MiscExtensions1.Along((y - a.P.Y) / (b.P.Y - a.P.Y), a.P, b.P);
                            outp.Add(a);
                            outp.Add(new PEdge(abp, false));
                            outp.Add(c);
                            outp.Add(new PEdge(abp, a.E));
                            outp.Add(b);
                            outp.Add(new PEdge(c.P, false));
                        }
                        break;
                    // Only bc is crossed, so a lies on the line.
                    case 2:
                        {
                            var bcp = MiscExtensions1.Along((y - b.P.Y) / (c.P.Y - b.P.Y), b.P, c.P);
                            outp.Add(a);
                            outp.Add(b);
                            outp.Add(new PEdge(bcp, false));
                            outp.Add(new PEdge(a.P, false));
                            outp.Add(new PEdge(bcp, b.E));
                            outp.Add(c);
                        }
                        break;
                    // Only ca is crossed, so b lies on the line.
                    case 4:
                        {
                            var cap = MiscExtensions1.Along((y - c.P.Y) / (a.P.Y - c.P.Y), c.P, a.P);
                            outp.Add(a);
                            outp.Add(new PEdge(b.P, false));
                            outp.Add(new PEdge(cap, c.E));
                            outp.Add(b);
                            outp.Add(c);
                            outp.Add(new PEdge(cap, false));
                        }
                        break;
                    // No edge is strictly crossed, so the triangle lies on one side or touches the
                    // line only at corners, and it is copied unchanged.
                    default:
                        outp.Add(a);
                        outp.Add(b);
                        outp.Add(c);
                        break;
                }
            }

            return outp;
        }
    }
}
