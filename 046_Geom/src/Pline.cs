using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace Geom
{
    /// <summary>
    /// A polyline stored as a list of Segs; each Seg holds its start point and, when curved, the
    /// arc centre and direction flags for the edge that starts there. Derived values (bound,
    /// direction, perimeter) are cached and reset by Modified.
    /// </summary>
    [Guid("3354297E-DCE8-43A7-9529-D701A9665D9C")]
    public class Pline : Geom.IPline
    {
        /// <summary>
        /// -2 means not computed yet; the CCW getter then sets -1 for open, 1 for
        /// counter-clockwise, 0 for clockwise.
        /// </summary>
        private int mnCCW = -2;
        private double mfPerimeter = 0.0;
        private Rectang mBound = null;
        private List<Seg> mSegs = new List<Seg>();
        private bool miOpen = true;
        // This class provides polylines.  A polyline is a sequence of endpoints (aka Segs) connected by lines.

        // This is not a full polyline implementation.  To make it simple and efficient and support set cut we chose only to support
        // the operations we actually need.

        public bool Reversed = false;
        
        // temporary user flag

        public int Tag
        {
            get { return mnTag; }
            set { mnTag = value; }
        }
        private int mnTag;


        /** \brief Print a polyline
        */
        internal void Dump()
        {
            Console.WriteLine("{0} pline:", Open ? "Open" : "Closed");
            for (int i = 0; i < Count; i++)
                Console.WriteLine("   {0}. {1}", i, GetEdge(i));
        }


        internal void DumpRaw(StreamWriter sw)
        {
            // mnCCW is passed but the format has only two slots, so only the open flag and tag are
            // written.
            sw.WriteLine("{0} {1}", miOpen, mnTag, mnCCW);
            foreach (Seg seg in mSegs)
            {
                // One line per Seg: start point, then centre and flag bits only for curved Segs.
                sw.Write("{0} {1}", seg.A.X, seg.A.Y);
                if (seg.Curved)
                    sw.Write(" {0} {1} {2}", seg.Cen.X, seg.Cen.Y, seg.F); 
                sw.WriteLine();
            }
        }
        

        /** \brief Get a point at a distance fLie along the polyline in edge
        * units.
        * So if the polyline has two edges and fLie is 1.5, the point will be on the second edge.

        If the polyline is closed the point can be anywhere.  If the polyline is open, the point lies
        between 0.0 (the first Seg.A point) and Count.

         It can be "off" the polyine by passing in a negative number or one beyond the end.  In this case
         it will return a point along the continuation of the appropriate end edge.  */

        internal Point GetPointAt(double fLie)
        {
            // The integer part picks the edge and the remainder is the fraction along it. For
            // example, 2.25 gives edge 2 at a quarter of its length. Clamping the index lets lies
            // past either end fall on the extended end edge.
            int i = (int)fLie;
            fLie -= i;
            Util.Clamp(ref i, 0, Count - 1);
            return GetEdge(i).GetPointAt(fLie);
        }

        // Have we been modified and need to recalc internal values like bounds and direction

        internal void Modified()
        {
            // Every mutation must call this, or Bound, CCW and Perimeter keep returning stale
            // cached values.
            mBound = null;
            mnCCW = -2;
            mfPerimeter = 0.0;
        }

        public bool Open
        {
            get { return miOpen; }

            set
            {
                if (miOpen == value)
                    return;

                miOpen = value;
                Modified();

                // Computed before any add or remove, so it always indexes the Seg that was last on
                // entry.
                int last = mSegs.Count - 1;

                // If it's now an open polyline, then it needs to have the first point repeated at the end.
                // If it's closed, it should not have the duplicate at the end.

                if (miOpen)
                {
                    // Opening appends a copy of the first point so the closing edge still exists
                    // as an explicit last point.
                    if (mSegs[0].A.DistTo(mSegs[last].A) > Const.EPSILON)
                        mSegs.Add(new Seg() { A = mSegs[0].A });
                }
                else
                {
                    if (mSegs.Count > 0)
                    {
                        // Closing drops a trailing duplicate of the first point, because a closed
                        // polyline wraps from the last Seg to the first.
                        if (mSegs[0].A.DistTo(mSegs[last].A) < Const.EPSILON)
                            mSegs.RemoveAt(last);
                    }
                }

            }
        }

        /* \brief Remove the first Seg from the polyline */
        internal void RemoveFirstSeg()
        {
            mSegs.RemoveAt(0);
            // Once a Seg is removed the loop no longer closes, so the polyline is forced open.
            miOpen = true;
            Modified();
        }

        /* \brief Remove the last Seg from the polyline */
        internal void RemoveLastSeg()
        {
            mSegs.RemoveAt(mSegs.Count - 1);
            miOpen = true;
            Modified();
        }

        /** \brief Return a closed copy of the polyline that starts at the point at fLie.

        Returns null if the polyline is open or fLie lies off the polyline.
       */

        internal Pline Roll(double fLie)
        {
            if (Open)
                return null;

            // A lie equal to Count on a closed polyline is the same point as lie 0.
            if (Util.Equal(fLie, Count))
                fLie = 0;

            Pline other = new Pline()
            {
                Tag = mnTag
            };

            int edge_num = (int)fLie;
            int i = edge_num;

            // Lies outside [0, Count) are rejected rather than wrapped.
            if (edge_num >= Count || fLie < 0)
                return null;

            fLie -= edge_num;
            Edge edge = GetEdge(edge_num);

            // First edge repeated in the middle

            if (!Util.Equal(fLie, 1.0))
                other.AddSeg(edge.GetPointAt(fLie), edge.Cen, edge.Curved, edge.CCW);

            // Copy the rest in
            for (; ; )
            {
                // Walks once round the ring, ending on the starting edge again so the part before
                // the roll point is included.
                i = (i + 1) % Count;
                edge = GetEdge(i);
                other.AddSeg(edge.A, edge.Cen, edge.Curved, edge.CCW);
                if (i == edge_num)
                    break; // back where we started
            }

            // other is still open here, so this runs the closing logic, which drops a trailing
            // point equal to the first.
            other.Open = false;
            return other;
        }


        /** \brief Translate by a vector. */
        internal void Shift(Vector vec)
        {
            foreach (Seg seg in mSegs)
            {
                seg.A += vec;
                // Only curved Segs carry a meaningful centre.
                if (seg.Curved)
                    seg.Cen += vec;
            }
            Modified();
        }

        // Add a Seg onto the end of this polyline.
        internal void AddSeg(Point a, Point cen, bool iCurved, bool iCCW)
        {
            if (iCurved)
                AddArc(a, cen, iCCW);
            else
                AddLine(a);
        }

        internal void AddArc(Point p1, Point cen, bool iCCW)
        {
            Seg seg = new Seg() { A = p1, Cen = cen, F = Seg.Bit.CURVED };
            if (iCCW)
                seg.F |= Seg.Bit.CCW;
            mSegs.Add(seg);
            Modified();
        }

        public void AddArc(double x, double y, double xc, double yc, bool iCCW)
        {
            AddArc(new Point(x, y), new Point(xc, yc), iCCW);
        }

        // Add a line point, skipping a duplicate of the last point and dropping
        // a last point that lies on the line to the new one.
        internal void AddLineChecked(Point p1)
        {
            int n = mSegs.Count;
            if (n > 0)
            {
                Seg last = mSegs[n - 1];
                // Skipped only when the last Seg is straight; a curved last Seg keeps its own arc
                // data even at the same point.
                if (!last.Curved && last.A.CloseTo(p1))
                    return;

                if (n > 1)
                {
                    Seg prev = mSegs[n - 2];
                    // A straight middle point that lies on the line from the previous point to the
                    // new one is redundant. For example, (0,0), (1,0), then (2,0) removes (1,0).
                    if (!prev.Curved && !last.Curved && last.A.DistToLine(prev.A, p1) < Const.EPSILON)
                        mSegs.RemoveAt(n - 1);
                }
            }

            AddLine(p1);
        }

        internal Pline Clone()
        {
            Pline other = new Pline();
            other.miOpen = miOpen;
            // The cached direction is copied but the bound and perimeter are not, so they are
            // recomputed on first use.
            other.mnCCW = mnCCW;
            other.Tag = Tag;
            other.Reversed = Reversed;
            // Each Seg is cloned, so changing one Seg in place, as Shift does, affects only that
            // polyline.
            other.mSegs.AddRange(mSegs.Select(s => s.Clone()));
            return other;
        }

        internal bool Empty
        {
            get { return mSegs.Count == 0; }
        }

        // If open, P2 is wherre the polyline ends, otherwise it's the same as P1
        internal Point P2
        {
            get { return Open ? mSegs[mSegs.Count - 1].A : P1; }
        }

        // Where the polyline begins
        internal Point P1
        {
            get { return mSegs[0].A; }
        }

        internal double Perimeter
        {
            get
            {
                // Zero doubles as "not computed", so a zero-length polyline is summed again on
                // every call.
                if (mfPerimeter == 0)
                    mfPerimeter = Edges().Sum(a => a.Length);
                return mfPerimeter;
            }
        }

        internal Rectang Bound
        {
            get
            {
                if (mBound == null)
                {
                    mBound = new Rectang();
                    // Only edge endpoints are included, so an arc bulging past its ends is not
                    // covered. The rotation of 2π leaves the coordinates in place.
                    foreach (Edge edge in Edges(2 * Math.PI))
                    {
                        mBound.ExpandToInclude(edge.A);
                        mBound.ExpandToInclude(edge.B);
                    }
                }

                return mBound;
            }
        }

        // Is this pline a single circle (we assume it is closed)
        internal bool IsCircle
        {
            // The CIRCLE bit on the first Seg marks the whole polyline as one full circle.
            get { return mSegs.Count > 0 && (mSegs[0].F & Seg.Bit.CIRCLE) != 0; }
        }



        // Open plines repeat the last point, so they have one edge fewer than points.



       public int Count
        {
            get
            {
                // An open polyline stores its end point as an extra Seg, so it has one edge fewer
                // than Segs. For example, 4 Segs give 3 open edges or 4 closed ones.
                int n = mSegs.Count;
                if (miOpen)
                    n--;
                return n;
            }
        }

        // Clean up the points on the polyline.  This only removes ones that should never be needed
        // like a point between too very close existing points.

        internal void Cleanup()
        {
            // Runs backwards so a removal does not shift the indices still to be visited; the
            // first and last points are never removed.
            for (int i = mSegs.Count - 2; i >= 1; i--)
            {
                Seg prev = mSegs[i - 1];
                Seg mid = mSegs[i];
                Seg next = mSegs[i + 1];
                // Only a straight point between a straight predecessor and any next point is
                // considered.
                if (prev.Curved || mid.Curved)
                    continue;

                if (mid.A.DistToLine(prev.A, next.A) < Const.EPSILON)
                    mSegs.RemoveAt(i);
            }
        }

        // Returns 1 if the point is inside, -1 if outside, 0 if on an edge or undetermined
        internal int Contains(Point pt)
        {
            if (Open)
                return 0; // Open plines cannot contain anything

            // Special case for a single circle
            if (IsCircle)
            {
                Seg seg = mSegs[0];
                // Positive inside the radius, negative outside, zero exactly on the circle.
                return Math.Sign(seg.Radius - pt.DistTo(seg.Cen));
            }

            // A horizontal ray is cast in a frame rotated by BIAS times iter. If a horizontal
            // straight edge makes the count ambiguous, the next angle is tried, up to 9 angles.
            for (int iter = 1; iter < 10; iter++)
            {
                double fRot = Const.BIAS * iter; // BIAS depends upon letting me rotate so we don't actually do the cast directly on any edge.

                // The point is rotated with the same angle as the edges so both are in the same
                // frame.
                Point p = pt.Rotate(fRot);
                bool tangent = false;
                int cross_edges = 0;

                foreach (Edge edge in Edges(fRot))
                {
                    if (edge.Curved)
                    {
                        // Find where we hit the circle.
                        double rad = edge.Radius;
                        // Intersects with a horizontal line that starts at the point and reaches
                        // past the circle on the right.
                        Point[] icpts = Util.GetCircleHLineIntersection(edge.Cen, rad, p.X, edge.Cen.X + 2 * rad, p.Y);
                        if (icpts == null) // No intersection with the circle
                            continue;

                        foreach (Point pt2 in icpts) // There will be 1 or 2 of these
                        {
                            if (!edge.Contains(pt2, 0))
                                continue; // the circle intersection is not on the arc itself

                            // Only hits to the right of the point count as crossings; a hit
                            // exactly at the point means it lies on the edge.
                            switch (Math.Sign(p.X - pt2.X))
                            {
                                case -1: cross_edges++; break;
                                case 0: return 0; // on edge
                            }
                        }
                        continue; // Done with curved edges
                    }

                    // Straight edges

                    if (Math.Max(edge.A.X, edge.B.X) < p.X - Const.EPSILON)
                        continue; // No touch from above, below, or left
                    if (Math.Max(edge.A.Y, edge.B.Y) < p.Y - Const.EPSILON)
                        continue;
                    if (Math.Min(edge.A.Y, edge.B.Y) > p.Y + Const.EPSILON)
                        continue;

                    // A horizontal edge on the ray's height has no single crossing, so this angle
                    // is abandoned.
                    if (Util.Equal(edge.A.Y, edge.B.Y))
                    {
                        tangent = true; // we'll have to give up
                        break;
                    }

                    // Interpolate between Ys

                    double frac = (p.Y - edge.A.Y) / (edge.B.Y - edge.A.Y);
                    double x = edge.A.X * (1 - frac) + edge.B.X * frac;

                    switch (Math.Sign(p.X - x))
                    {
                        case -1: cross_edges++; break;
                        case 0: return 0; // on edge
                    }
                }

                if (!tangent)
                    return (cross_edges & 1) > 0 ? 1 : -1; // We are always guasranteed to get into the
                // interior of the thing.							// polygon now by the bias.
            }

            // Every angle hit a horizontal edge.
            return 0; // Can't figure it out, cop out
        }






        // A general getter, time consuming the first time,
        // cached later.
        internal int CCW
        {
            get
            {
                if (mnCCW == -2) // Not Set
                {
                    // We cache the clock direction since we need to frequently check it
                    // and it is an expensive operations

     
                    // This is true for closed if the polyline is closed is the polyline travels CCW ini Math and CCW from
                    // a LPS coordinate sstem.

                    if (Open)
                    {
                        // Open polylines are always reported as -1.
                        mnCCW = -1;
                        return mnCCW;
                    }

                    int nSegs = mSegs.Count;

                    // Rotate an increasing amount to find a candidate point on an edge.
                    for (int iter = 1; iter < 10; iter++)
                    {
                        int iMinIdx = 0;
                        double fRot = Const.BIAS * iter; // BIAS depends upon letting me rotate so we don't actually do the cast directly on any edge.

                        double minY = double.MaxValue;

                        double fSin = Math.Sin(fRot);
                        double fCos = Math.Cos(fRot);
                        for (int n = nSegs - 1; n >= 0; n--)
                        {
                            // Finds the lowest vertex in the rotated frame. Scanning backwards
                            // with a strict less-than keeps the lowest index on ties.
                            double y = mSegs[n].A.Rotate(fSin, fCos).Y;
                            if (y < minY)
                            {
                                minY = y;
                                iMinIdx = n;
                            }
                        }

                        // Now check two edges that touch the minPt to see if we're lucky.

                        Edge edge1 = GetEdge((iMinIdx + nSegs - 1) % nSegs);
                        Edge edge2 = GetEdge(iMinIdx);

                        double l1 = edge1.Length;
                        double l2 = edge2.Length;
                        // Half of the shorter adjacent edge, so both sample points sit at equal
                        // distance on either side of the lowest vertex.
                        double mn = Math.Min(l1, l2) / 2;

                        Point p1 = edge1.GetPointAt(1 - mn / l1).Rotate(fSin, fCos);
                        Point p2 = edge2.GetPointAt(mn / l2).Rotate(fSin, fCos);
                        if (!Util.Equal(p1.X, p2.X, 0.0001))
                        {
                            // At the lowest vertex, a loop whose incoming side lies left of its
                            // outgoing side runs counter-clockwise.
                            mnCCW = p1.X < p2.X ? 1 : 0;
                            return mnCCW;
                        }

                    }
                }

                // If all 9 angles give matching X values, this stays -2.
                return mnCCW;
            }
        }

        // Add another polyline to the end of this.

        public void Append(Pline other)
        {
            if (other == null)
                return;

            int lastThis = mSegs.Count - 1;
            int lastOther = other.mSegs.Count - 1;

            // Only open onto open is joined; a null, closed or empty input leaves this unchanged.
            if (!Open || !other.Open || lastOther < 0)
                return;

            // Eliminate dup point
            if (lastThis >= 0 && P2.CloseTo(other.P1))
                mSegs.RemoveAt(lastThis);

            foreach (Seg seg in other.mSegs)
                AddSeg(seg.A, seg.Cen, seg.Curved, seg.CCW);

            Modified();
        }

        public void AddLine(double x, double y)
        {
            AddLine(new Point(x, y));
        }

        internal void AddLine(Point p1)
        {
            mSegs.Add(new Seg() { A = p1});
            Modified();
        }

        internal void Prepend(Point p1)
        {
            mSegs.Insert(0, new Seg() { A = p1 });
            Modified();
        }

        internal Point AdjustLie(Point pt, double fDist)
        {
            if (Util.IsZero(fDist))
                return pt;

            // GetLie returns -1 for a point off the polyline, and AdjustLie then clamps that to 0.
            double fNewLie = AdjustLie(GetLie(pt), fDist);
            return GetPointAt(fNewLie);
        }


        // This api assumes the end or start is off the pline, if on
        // the pline, we'll use the slow GetLie api to determine the position.
        // We will clip the ends if the distance is too far.

        internal double AdjustLie(double fLie, double fDist)
        {
            if (fLie < 0)
                fLie = 0;

            if (Util.IsZero(fDist))
                return fLie;

            int edge_num = (int)fLie;
            fLie -= edge_num;
            // A lie equal to Count is moved to the end of the last edge so GetEdge stays in range.
            if (edge_num == Count)
            {
                edge_num--;
                fLie += 1;
            }

            bool fwd = fDist > 0.0;

            // Distances are in length units and are converted to lie by each edge's length. For
            // example, moving 5 along a 10-long edge from fraction 0.2 gives 0.7.
            fDist = Math.Abs(fDist);
            while (!Util.IsZero(fDist))
            {
                double len = GetEdge(edge_num).Length;
                double d;
                if (fwd)
                {
                    d = len * (1 - fLie);
                    if (fDist <= d)
                    {
                        return edge_num + fLie + fDist / len;
                    }

                    fDist -= d;
                    fLie = 0;
                    edge_num++;
                    if (edge_num == Count)
                    {
                        // Open polylines clip at their end.
                        if (Open)
                            return Count;
                        edge_num = 0;
                    }
                }
                else
                {
                    d = len * fLie;
                    if (fDist <= d)
                    {
                        return edge_num + fLie - fDist / len;
                    }

                    fDist -= d;
                    fLie = 1;
                    edge_num--;
                    if (edge_num < 0)
                    {
                        // Open polylines clip at their start.
                        if (Open)
                            return 0;

                        edge_num = Count - 1;
                    }
                }
            }

            return edge_num + fLie;
        }

        /**	Given a point known to be on this polyline get the corresponding 'lie' value.

        This is not efficient, since we check each edge until we find one the point is on.
        If there are multiple matches, the one on the highest numbered edge is used.

        @param pt The point
        @return the lie, or -1 if the point is not on the polyline
        */
        internal double GetLie(Point pt)
        {
            double d = 0;

            // Scans from the highest edge down, so a shared vertex maps to the later edge.
            for (int i = Count - 1; i >= 0; i--)
                if (GetEdge(i).Touches(pt, 0.0001, ref d))
                    return i + d;
            return -1;
        }

        /** \brief  Find the point on this polyline that is closest to the given Point */
        internal Point GetClosestPoint(Point pt, out double fLie)
        {
            double fldist = double.MaxValue;
            Point ptsave = new Point(0, 0);

            fLie = 0;

            for (int i = Count - 1; i >= 0; i--)
            {
                // See if we can knock out this by looking at the whole line or circle.

                Edge edge = GetEdge(i);

                // The distance to the whole line or circle is a lower bound for the distance to
                // the edge, which lets an edge be skipped cheaply.
                double fDist = edge.Curved ? Math.Abs(pt.DistTo(edge.Cen) - edge.Radius) : pt.DistToLine(edge.A, edge.B);

                if (fDist >= fldist)
                    continue;

                // Ok, look at the edge in detail

                double d;
                Point ptPrime = edge.GetClosestPoint(pt, out d);
                fDist = ptPrime.DistTo(pt);

                if (fDist < fldist)
                {
                    fldist = fDist;
                    ptsave = ptPrime;
                    fLie = i + d;
                }
            }

            return ptsave;
        }

        public Segment GetSeg(int n)
        {
            Seg seg = mSegs[n];
            // The modulo makes the last Seg of a closed polyline end at the first point.
            Seg seg2 = mSegs[(n + 1) % mSegs.Count];

            Segment other = new Segment();
            other.X1 = seg.A.X;
            other.Y1 = seg.A.Y;
            other.X2 = seg2.A.X;
            other.Y2 = seg2.A.Y;
            other.Curved = seg.Curved;
            other.CCW = seg.CCW;
            other.Circle = seg.Circle;
            if (seg.Curved)
            {
                other.XC = seg.Cen.X;
                other.YC = seg.Cen.Y;
            }

            return other;
        }

        /** \brief Get nth edge from our polyline

        For a closed polyline, n equal to the number of Segs wraps around to the first edge.
        */

        internal Edge GetEdge(int n)
        {
            // For a closed polyline n equal to the Seg count wraps to 0; on an open one it would
            // index past the end.
            if (n == mSegs.Count && !Open)
                n = 0;
            Seg seg = mSegs[n];
            Seg seg2 = mSegs[(n + 1) % mSegs.Count];

            if (seg.Curved)
                return new Edge(seg.A, seg2.A, seg.Cen, seg.CCW, Reversed);
            else
                return new Edge(seg.A, seg2.A, Reversed);
        }



        // Enumerate the edges rotated by fBias.  Curved edges become Arc edges, optionally
        // split into monotone pieces.


        internal IEnumerable<Edge> Edges(double fBias = 0, bool iMonotone = false)

        {
            double fS = Math.Sin(fBias);
            double fC = Math.Cos(fBias);

            for (int i = 0, max = Count; i < max; i++)
            {
                Seg p1 = mSegs[i];
                Seg p2 = mSegs[(i + 1) % mSegs.Count];

                if (p1.Curved)
                {
                    Edge c = new Edge(p1.A.Rotate(fS, fC), p2.A.Rotate(fS, fC), p1.Cen.Rotate(fS, fC), p1.CCW, Reversed);
                    if (iMonotone)
                        foreach (Edge cx in c.GetMonotones())

                            yield return cx;

                    else
                        yield return c;
                }
                else
                {
                    yield return new Edge(p1.A.Rotate(fS, fC), p2.A.Rotate(fS, fC), Reversed);
                }
            }
        }

        /** \brief Reverse orientation of the polyline.
         *
         */
        internal void Flip()
        {
            List<Seg> NewSegs = new List<Seg>();

            int mx = mSegs.Count;
            for (int i = 0; i < mx; i++)
            {
                // Reversing also shifts by one, because each Seg's arc data belongs to the edge
                // starting at it. After a flip, the arc of edge j must sit on that edge's new
                // start point, with its direction inverted.
                int j = (mx - i - 2 + mx) % mx;
                NewSegs.Add(mSegs[j].Clone());
                NewSegs[i].CCW = !NewSegs[i].CCW;
                // Points are taken in reverse order while the arc data comes from the shifted
                // clone.
                NewSegs[i].A = mSegs[mx - i - 1].A;
            }

            mSegs = NewSegs;

            // Edges are built with this flag, so every Edge knows the polyline was flipped.
            Reversed = !Reversed;
            Modified();
        }



        // Extract the part of the polyline between the lies a and b as a new polyline.
        internal Pline Slice(double a, double b)
        {
            if (a < 0)
                a = 0;
            if (!Open)
            {
                if (Util.Equal(a, Count))
                    a = 0;
                // On a closed polyline the slice may wrap past the end, so b is unrolled into the
                // next lap.
                if (b < a)
                    b += Count;
            }

            Pline other = new Pline()
            {
                Tag = mnTag
            };

            int edgeA = (int)a;
            a -= edgeA;
            int edgeB = (int)b;
            b -= edgeB;

            Edge edge = GetEdge(edgeA);

            // A start at fraction 1.0 is skipped, as the next edge's A supplies that point.
            if (!Util.Equal(a, 1.0))
                other.AddSeg(edge.GetPointAt(a), edge.Cen, edge.Curved, edge.CCW);

            // When both lies fall on one edge, the slice is just the start point and the end
            // point.
            if (edgeA == edgeB)
                other.AddLine(edge.GetPointAt(b));

            edgeA++;
            while (edgeA <= edgeB)
            {
                // The modulo handles a b that was unrolled past Count.
                edge = GetEdge(Open ? edgeA : edgeA % Count);

                other.AddSeg(edge.A, edge.Cen, edge.Curved, edge.CCW);

                if (edgeA == edgeB)
                    other.AddLineChecked(edge.GetPointAt(b));
                edgeA++;
            }

            return other;
        }
    }
}
