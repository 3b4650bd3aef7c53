/*
 * Finds, for each query point, which polyline's outline it touches within a tolerance, using a
 * sweep in Y. Each edge becomes an Enter event at its lower end and a Leave event at its upper
 * end, both widened by the fudge, and each query point becomes a Point event. After sorting by Y,
 * Enter and Leave events maintain the active list, and each Point event tests only the active
 * edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geom
{
    /// <summary>
    /// find points that touch outlines
    /// </summary>
    class PointTouchComputer
    {
        double mfFudge;
        List<FEdge> mActive = new List<FEdge>();
        List<FEvent> mEvents = new List<FEvent>();
        class FEdge : Edge
        {
            public int ID;
            public FEdge(Edge e, int i)
                : base(e)
            {
                ID = i;
            }
        }
        class FEvent : IComparable<FEvent>
        {
            public enum EKind
            {
                Enter,
                Leave,
                Point,
            }
            public FEdge E;
            public Point Pt;
            public int ID;
            public EKind Kind;
            public int CompareTo(FEvent other)
            {
                return Math.Sign(Pt.Y - other.Pt.Y);
            }
        }
        public PointTouchComputer(double fFudge)
        {
            mfFudge = fFudge;
        }
        public List<int> Process(IEnumerable<Pline> plines, IEnumerable<Point> pts)
        {
            List<int> ret = new List<int>();
            int iP = 0;
            foreach (Pline pl in plines)
            {
                foreach (Edge e0 in pl.Edges(Const.BIAS, true))
                {
                    FEdge e = new FEdge(e0, iP);
                    Point a = e.A, b = e.B;
                    // Ordering the ends puts a at the lower end whatever the edge direction, so
                    // the fudge widens the span downward and upward.
                    if (e.South)  
                        Util.Swap(ref a, ref b);
                    a.Y -= mfFudge;
                    b.Y += mfFudge;
                    mEvents.Add(new FEvent() { E = e, ID = iP, Kind = FEvent.EKind.Enter, Pt = a});
                    mEvents.Add(new FEvent() { E = e, ID = iP, Kind = FEvent.EKind.Leave, Pt = b});
                }
                iP++;
            }
            foreach (Point p in pts)
            {
                // Query points are rotated by Const.BIAS before testing. ID is the point's index
                // in the result, which starts at -1 for no touch.
                mEvents.Add(new FEvent() { ID = ret.Count, Kind = FEvent.EKind.Point, Pt = p.Rotate(Const.BIAS) });
                ret.Add(-1);
            }
            // Events sort only by Y, so the order of events at equal Y is not fixed.
            mEvents.Sort();
            foreach (FEvent v in mEvents)
            {
                switch (v.Kind)
                {
                    case FEvent.EKind.Enter:
                        mActive.Add(v.E);
                        break;
                    case FEvent.EKind.Leave:
                        mActive.Remove(v.E);
                        break;
                    case FEvent.EKind.Point:
                        foreach (FEdge e in mActive)
                        {
                            if (e.Touches(v.Pt, mfFudge))
                            {
                                // The first touching active edge wins, and its ID is the index of
                                // its polyline in input order.
                                ret[v.ID] = e.ID;
                                break;
                            }
                        }
                        break;
                }
            }
            return ret;
        }
    }
}
