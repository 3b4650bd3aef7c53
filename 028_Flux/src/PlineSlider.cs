using System;
using System.Collections.Generic;

namespace Flux
{
    /// <summary>
    /// Given a ground and body set of pLines,
    /// Assume the body (a bolt say) appears to the right of the ground by Distance
    /// Assume the body is to the right of the ground at the same height.
    /// Then just slide the body closer to the ground until there is a collision.
    /// 
    /// Construct: Build the edge list and start and dir sets Next = 0, Prev = 0 for all edges
    /// Start to slide the body plines to the right bt MinX each.
    /// Calling MinDist will return the min collision distance.
    /// </summary>
    public class PlineSlider : IComparer<int>
    {
        public PlineSlider(IList<Pline> ground, IList<Pline> body, Vector2 start, Vector2 dir)
        {
            // Slot 0 is a dummy so index 0 means "no edge" in Next, Prev and front, and event ids
            // can be signed: +i enters, -i leaves.
            var t = new List<Edge> { default(Edge) }; // Leaves room for the bin-tree and Idx = 0 is the null event.
            // Rotates the slide direction onto the +Y axis, so the body moves along Y after
            // rotation.
            var ang = -(Math.PI / 2 + Math.Atan2(dir.Y, dir.X));
            var Cos = ang.Cos();
            var Sin = ang.Sin();
            for (int i = 0; i < 2; ++i)
            {
                foreach (var pl in (i == 0 ? ground : body))
                {
                    // Curved segments are rejected; only straight edges are handled.
                    if (pl.HasCurves) Except.CodingError(CodingError.E.NotSupported);
                    foreach (var s in pl.Segs)
                    {
                        var a = s.A;
                        var b = s.B;
                        if (i == 1)
                        {
                            // Body outlines are moved by start before rotating, placing them where
                            // the slide begins.
                            a += start;
                            b += start;
                        }
                        a = a.Rotate(Sin, Cos);
                        b = b.Rotate(Sin, Cos);
                        // Edges vertical after rotation are skipped, being parallel to the slide,
                        // and would also divide by zero in Slope.
                        if (a.X.EQ(b.X)) continue;
                        var e = new Edge(a, b, t.Count, i == 0);
                        mEvents.Add(e.Idx);
                        mEvents.Add(-e.Idx); // The events in order of when they are entered.
                        t.Add(e);
                    }
                }
            }
            mEdges = t.ToArray();
            mEvents.Sort(this);  // The events in slide order.
        }

        /// <summary>
        /// Just one previous Idx is needed as level crossings are not possible.
        /// </summary>
        struct Edge
        {
            public Point2 A, B;
            public int Idx;
            public bool Ground;
            public int Next, Prev;
            public double Slope;

            public Edge(Point2 a, Point2 b, int idx, bool ground)
            {
                // A is always the left end, so an edge enters at A.X and leaves at B.X.
                if (a.X < b.X)
                { A = a; B = b; }
                else
                { A = b; B = a; }
                Idx = idx;
                Ground = ground;
                Next = Prev = 0;
                Slope = (B.Y - A.Y) / (B.X - A.X);
            }

            public double GetY(double x)
            {
                return A.Y + Slope * (x - A.X);
            }
        }

        Edge[] mEdges;
        List<int> mEvents = new List<int>();

        /// <summary>
        /// Order first by x, then last to first event.
        /// </summary>
        public int Compare(int p, int q)
        {
            var x = p < 0 ? mEdges[-p].B.X : mEdges[p].A.X;
            var y = q < 0 ? mEdges[-q].B.X : mEdges[q].A.X;
            // At equal X a leaving event (negative id) sorts before an entering one, so edges that
            // only touch at an end are not both active.
            if (x.EQ(y)) return q - p;      // leaving events will be first.
            if (x < y) return -1;
            return 1;
        }

        /// <summary>
        /// This only works were all slides are horizontal.
        /// </summary>
        public double MinDist()
        {
            int front = 0;
            // Stays this large value when no ground and body edge ever overlap in X.
            double dist = float.MaxValue;
            foreach (var id in mEvents)
            {
                var e = mEdges[id < 0 ? -id : id];
                var a = id < 0 ? e.B : e.A; // The Point for the event edge.
                // Every active edge of the other set is checked at this event's X.
                for (int i = front; i != 0; i = mEdges[i].Next)
                {
                    var q = mEdges[i];
                    if (e.Ground != q.Ground)
                    {
                        var y = q.GetY(a.X); // Intersection of the two edge loci.
                        // Gap along the slide at this X, sign set so a positive gap means the body
                        // can still move toward the ground; negative gaps are ignored.
                        var d = e.Ground ? y - a.Y : a.Y - y;
                        if (d >= 0 && d < dist) dist = d;
                    }
                }
                if (id > 0)     // Entering the scan.
                {
                    // Entering edges are pushed at the front of a doubly linked active list.
                    mEdges[id].Next = front;
                    if (front > 0) mEdges[front].Prev = id;
                    front = id;
                }
                else            // Exiting
                {
                    if (e.Next > 0) mEdges[e.Next].Prev = e.Prev;
                    if (e.Prev > 0) mEdges[e.Prev].Next = e.Next;
                    if (front == -id) front = e.Next;
                    // Links are cleared so the slot reads as unlinked.
                    mEdges[-id].Next = mEdges[-id].Prev = 0;
                }
            }
            return dist;
        }
    }
}
