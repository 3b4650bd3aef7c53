/*
 * Joins loose edges into polylines by matching their endpoints. Add wraps each edge and records an
 * event at each end; an end within 0.0001 of an existing event takes that event's ID. Stitch sorts
 * the events so ends at one spot sit together, links the edges meeting there in pairs, then walks
 * the links into Pline objects, flipping edges so each one starts where the previous one ended.
 */
using System;
using System.Collections.Generic;

namespace Geom
{
    class SegStitcher
    {
        class FEvent : IComparable<FEvent>
        {
            Point mpt;
            bool miOut;
            public FEdge Edge;
            public uint ID;
            public double mfSlope;
            public FEvent(FEdge edge, bool iStart, PointPool pool)
            {
                Edge = edge;
                ID = pool.Hash(mpt = iStart ? edge.A : edge.B);
                // The slope is taken from the higher end to the lower end after rotation by BIAS,
                // so both events of an edge get the same value whatever its direction.
                Point a = edge.A.Rotate(Const.BIAS), b = edge.B.Rotate(Const.BIAS);
                if (a.Y < b.Y)
                {
                    Point t = a; a = b; b = t;
                }
                mfSlope = a.AngleTo(b);
                miOut = iStart;
            }
            public Point EventPoint
            {
                get
                {
                    return mpt;
                }
            }
            public int CompareTo(FEvent other)
            {
                int a = (int)(ID - other.ID);
                if (a != 0)
                    return a;
                return Math.Sign(mfSlope - other.mfSlope);
            }
        }

        class FEdge : Edge
        {
            public FEdge C1;
            public FEdge C2;
            public bool Used;
            /// <summary>
            /// An edge links to at most two others, and a third link throws.
            /// </summary>
            public void Connect(FEdge other)
            {
                if (C1 == null)
                    C1 = other;
                else if (C2 == null)
                    C2 = other;
                else
                    throw new Exception("Too many FEdge connections");
            }
            public bool Touch(Point p)
            {
                return A.DistTo(p) < 0.0001 || B.DistTo(p) < 0.0001;
            }
            /// <summary>
            /// Prefers an unused first neighbour; otherwise it returns the second, which may be
            /// used or null, and the walk in Stitch stops on either.
            /// </summary>
            public FEdge Link
            {
                get
                {
                    if (C1 != null && !C1.Used)
                        return C1;
                    return C2;
                }
            }
            public FEdge(Edge e)
                : base(e)
            {
            }
            public override string ToString()
            {
                return string.Format("{0} to {1} {2}", A, B, Used ? "used" : "");
            }
        }

        PointPool mPool = new PointPool(0.0001);
        List<FEvent> mEvent = new List<FEvent>();
        public bool NoRightAngles = false;

        /// <summary>
        /// Returns the ID of the nearest recorded event within 0.0001, or 0 when none is that
        /// close.
        /// </summary>
        public uint SearchID(Point pt)
        {
            uint ret = 0;
            double dDistMin = 0.0001;
            foreach (FEvent e in mEvent)
            {
                double dist = pt.DistTo(e.EventPoint);
                if (dist < dDistMin)
                {
                    dDistMin = dist;
                    ret = e.ID;
                }
            }
            return ret;
        }
        public void Add(Edge e)
        {
            FEdge fe = new FEdge(e);
            uint idA = SearchID(fe.B);
            uint idB = SearchID(fe.A);
            FEvent evStart = new FEvent(fe, false, mPool);
            FEvent evEnd = new FEvent(fe, true, mPool);
            // An edge whose two ends get the same ID from the pool is left out. Otherwise, IDs
            // found nearby replace the pool's IDs, so those ends join existing points.
            if (evStart.ID != evEnd.ID)
            {
                if (idA != 0)
                    evStart.ID = idA;
                mEvent.Add(evStart);
                if (idB != 0)
                    evEnd.ID = idB;
                mEvent.Add(evEnd);
            }
        }
        public void Stitch(List<Pline> output)
        {
            mEvent.Sort();
            int i, iStart = 0, n = mEvent.Count;
            for (i = 0; i < n; i++)
            {
                bool bEnded = i == n - 1 || mEvent[i + 1].ID != mEvent[i].ID;
                if (bEnded)
                {
                    // With three ends at one point, the first two are paired only if their slopes
                    // are equal; otherwise the second and third are paired. In a longer odd run,
                    // the last end stays unlinked.
                    if (i - iStart + 1 == 3 && !Util.Equal(mEvent[iStart].mfSlope, mEvent[iStart + 1].mfSlope))
                        iStart++;
                    for (int j = iStart; j < i; j +=2)
                    {
                        FEdge f1 = mEvent[j].Edge, f2 = mEvent[j + 1].Edge;
                        if (NoRightAngles)
                        {
                            // Skips pairs whose tangents at their midpoints are perpendicular
                            // (|cos| below 1e-5).
                            double cos = Math.Abs(Math.Cos(f1.GetSlopeAt(.5) - f2.GetSlopeAt(.5)));
                            if (cos < 1e-05)
                                continue;
                        }
                        f1.Connect(f2);
                        f2.Connect(f1);
                    }
                    iStart = i + 1;
                }
            }
            FEdge last = null;
            // The first pass starts only from edges with fewer than two links, so open chains are
            // traced from one end. The second pass picks up closed loops, where every edge has two
            // links.
            for (int trip = 0; trip < 2; trip++)
            {
                foreach (FEvent ev in mEvent)
                {
                    FEdge e = ev.Edge;
                    if (e.Used)
                        continue;
                    if (trip == 0 && e.C1 != null && e.C2 != null)
                        continue;
                    Pline pl = new Pline();
                    for (; e != null && !e.Used; e = e.Link)
                    {
                        if (!pl.Empty)
                        {
                            // A later edge is flipped when its B is nearer the previous end, so it
                            // starts where the chain left off.
                            if (last.B.DistTo(e.B) < last.B.DistTo(e.A))
                                e.Flip();
                        }
                        else
                        {
                            // The first edge is flipped when its next neighbour touches A, so the
                            // chain leaves through B.
                            FEdge link = e.Link;
                            if (link != null && link.Touch(e.A))
                                e.Flip();
                            pl.Reversed = e.Reversed;
                            pl.Tag = e.Tag << 16;
                        }
                        if (e.Curved)
                            pl.AddArc(e.A, e.Cen, e.CCW);
                        else
                            pl.AddLineChecked(e.A);
                        last = e;
                        last.Used = true;
                    }
                    if (last != null)
                        pl.AddLineChecked(last.B);
                    // A chain that ends within 0.0001 of its start is marked closed.
                    if (pl.P2.DistTo(pl.P1) < 0.0001)
                        pl.Open = false;
                    if (pl.Count > 0)
                        output.Add(pl);
                }
            }
        }
    }
}
