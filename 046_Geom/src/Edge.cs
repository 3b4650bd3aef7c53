/*
 * Represents one straight or circular-arc piece of an outline by its endpoints, an arc center, and
 * flag bits for curved, direction, full circle and reversal. Most queries go through a lie
 * parameter that is 0 at A and 1 at B. GetLie maps a point to it, GetPointAt maps it back, and
 * Contains, Touches and GetClosestPoint test or clamp it. StartAng and EndAng unwrap the arc
 * angles so the sweep runs in the arc's direction, and Length, GetLie and GetMonotones build on
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Geom
{
    internal class Edge
    {
        [Flags]
        public enum Flag
        {
            Curved = 1,
            CCW = 2,
            Circle = 4,
            Reversed = 8,
            ReversedValid = 16
        };
        public Point A;
        public Point B;
        public Point Cen;
        public Edge.Flag Flags;
        /// <summary>
        /// Carried into copies, rotated edges and monotone pieces.
        /// </summary>
        public int Tag;

        public Edge(Edge other)
        {
            A = other.A;
            B = other.B;
            Cen = other.Cen;
            Flags = other.Flags;
            Tag = other.Tag;
        }
        /// <summary>
        /// Flags start empty, so this builds a straight edge.
        /// </summary>
        public Edge(Point a, Point b, bool rev)
        {
            A = a;
            B = b;
            Reversed = rev;
        }
        public Edge(Point a, Point b, Point cen, bool iCCW, bool rev)
        {
            A = a;
            B = b;
            Cen = cen;
            Flags = Edge.Flag.Curved;
            if (iCCW)
                Flags |= Edge.Flag.CCW;
            Reversed = rev;
        }
        /// <summary>
        /// With no fudge the lie must fall in [0, 1]. Otherwise the distance tolerance is divided
        /// by the length to become a lie tolerance: length 10 with fudge 0.1 accepts lies between
        /// -0.01 and 1.01. A zero-length edge falls back to the distance from A, and a full circle
        /// accepts any point.
        /// </summary>
        public bool Contains(Point pt, double fFudge = 0)
        {
            if (Circle)
                return true;
            double fLie = GetLie(pt);
            if (fFudge == 0)
                return fLie >= 0 && fLie <= 1;
            double fLen = Length;
            if (Util.IsZero(fLen))
                return A.DistTo(pt) < fFudge;
            fFudge /= fLen;
            return fLie > -fFudge && fLie < 1 + fFudge;
        }
        /// <summary>
        /// Same test as the overload above, without the full-circle shortcut, and it also hands
        /// back the computed lie.
        /// </summary>
        public bool Contains(Point pt, ref double fLie, double fFudge = 0)
        {
            fLie = GetLie(pt);
            if (fFudge == 0)
                return fLie >= 0 && fLie <= 1;
            double fLen = Length;
            if (Util.IsZero(fLen))
                return A.DistTo(pt) < fFudge;
            fFudge /= fLen;
            return fLie > -fFudge && fLie < 1 + fFudge;
        }
        /// <summary>
        /// Swapping the ends reverses travel, so an arc's direction bit is toggled with it, and the
        /// Reversed bit records the flip.
        /// </summary>
        public void Flip()
        {
            Point t = A; A = B; B = t;
            if ((Flags & Edge.Flag.Curved) != 0)
                Flags ^= Edge.Flag.CCW;
            Flags ^= Edge.Flag.Reversed;
        }
        /// <summary>
        /// Projects pt onto the circle or the line, then clamps it to an end. Past the end of an
        /// arc the projection may lie nearer A around the circle, so in that case the nearer
        /// endpoint is chosen.
        /// </summary>
        public Point GetClosestPoint(Point pt, out double fLie)
        {
            Point closest;
            if (Curved)
                closest = Cen.RadialMove(Radius, Cen.AngleTo(pt));
            else
                closest = pt.SnapToLine(A, B);
            fLie = GetLie(closest);
            if (fLie < 0 || (fLie > 1 && Curved && closest.DistTo(A) < closest.DistTo(B)))
            {
                fLie = 0;
                return A;
            }
            else if (fLie > 1)
            {
                fLie = 1;
                return B;
            }
            return closest;
        }
        /// <summary>
        /// For arcs, the point's angle is unwrapped onto the sweep side of StartAng and turned into
        /// a fraction of the sweep. For lines, only the axis with the larger change is used, which
        /// avoids dividing by a tiny difference: A (0,0), B (4,1) and pt (2,5) give 0.5. Degenerate
        /// edges return -1, 0.5 or 2 for before, within or after.
        /// </summary>
        public double GetLie(Point pt)
        {
            if (Curved)
            {
                double startAngle = StartAng, endAngle = EndAng;
                double angAt = Cen.AngleTo(pt);
                if (CCW)
                {
                    if (angAt < startAngle - Const.EPSILON)
                        angAt += Math.PI * 2;
                }
                else
                {
                    if (angAt > startAngle + Const.EPSILON)
                        angAt -= Math.PI * 2;
                }
                if (Util.Equal(startAngle, endAngle))
                {
                    if (angAt < Math.Min(startAngle, endAngle))
                        return -1;
                    if (angAt > Math.Max(startAngle, endAngle))
                        return 2;
                    return 0.5;
                }
                return (angAt - startAngle) / (endAngle - startAngle);
            }
            double xdif = (B.X - A.X), ydif = (B.Y - A.Y);
            if (Math.Abs(xdif) > Math.Abs(ydif))
            {
                if (Math.Abs(xdif) < Const.EPSILON)
                {
                    if (pt.X < Math.Min(A.X, B.X))
                        return -1;
                    else if (pt.X > Math.Max(A.X, B.X))
                        return 2;
                    return 0.5;
                }
                return (pt.X - A.X) / xdif;
            }
            else
            {
                if (Math.Abs(ydif) < Const.EPSILON)
                {
                    if (pt.Y < Math.Min(A.Y, B.Y))
                        return -1;
                    else if (pt.Y > Math.Max(A.Y, B.Y))
                        return 2;
                    return 0.5;
                }
                return (pt.Y - A.Y) / ydif;
            }
        }
        /// <summary>
        /// Splits an arc where it passes the circle's rightmost, top, leftmost and bottom points,
        /// so each piece runs one way in both x and y. A straight edge is returned as itself, not
        /// as a copy.
        /// </summary>
        public List<Edge> GetMonotones()
        {
            List<Edge> ret = new List<Edge>();
            if (!Curved)
                ret.Add(this);
            else
            {
                double r = Radius;
                Point[] pole = new Point[] { new Point(Cen.X + r, Cen.Y), new Point(Cen.X, Cen.Y + r), new Point(Cen.X - r, Cen.Y), new Point(Cen.X, Cen.Y - r) };
                List<double> lies = new List<double>();
                foreach (Point p in pole)
                {
                    double lie = GetLie(p);
                    // Extremes within EPSILON of an end are ignored, since they would make
                    // near-empty pieces.
                    if (lie > Const.EPSILON && lie < 1 - Const.EPSILON)
                        lies.Add(lie);
                }
                lies.Sort();
                lies.Insert(0, 0);
                lies.Add(1);
                for (int i = 1; i < lies.Count; i++)
                {
                    Point p0 = GetPointAt(lies[i - 1]), p1 = GetPointAt(lies[i]);
                    ret.Add(new Edge(p0, p1, Cen, this.CCW, this.Reversed) { Tag = this.Tag });
                }
            }
            return ret;
        }
        public Point GetPointAt(double fLie)
        {
            if (Curved)
            {
                double s = StartAng, e = EndAng;
                return Cen.RadialMove(Radius, s + (e - s) * fLie);
            }
            double edx = (B.X - A.X) * fLie, edy = (B.Y - A.Y) * fLie;
            return new Point(A.X + edx, A.Y + edy);
        }
        /// <summary>
        /// An arc's tangent is the radial angle turned a quarter turn in the travel direction. A
        /// line's slope does not depend on fLie.
        /// </summary>
        public double GetSlopeAt(double fLie)
        {
            if (Curved)
            {
                double ang = Cen.AngleTo(GetPointAt(fLie));
                if (CCW)
                    return ang + Math.PI / 2;
                return ang - Math.PI / 2;
            }
            else
            {
                return A.AngleTo(B);
            }
        }
        public Edge GetRotated(double fAng)
        {
            double sin = Math.Sin(fAng), cos = Math.Cos(fAng);
            Point a = A.Rotate(sin, cos), b = B.Rotate(sin, cos);
            if (Curved)
                return new Edge(a, b, Cen.Rotate(sin, cos), CCW, Reversed) { Tag = Tag, Flags = Flags };
            return new Edge(a, b, Reversed) { Tag = Tag };
        }
        public double Length
        {
            get
            {
                if (Curved)
                    return Radius * AngSpan;
                return A.DistTo(B);
            }
        }
        public bool Touches(Point pt, double fFudge)
        {
            if (Curved)
            {
                // Arcs compare the distance to the center with the radius, and lines check the
                // distance to the infinite line, before the lie test along the edge.
                if (!Util.Equal(Radius, Cen.DistTo(pt), fFudge))
                    return false;
                return Contains(pt, fFudge);
            }
            if (pt.DistToLine(A, B) > fFudge)
                return false;
            return Contains(pt, fFudge);
        }
        public bool Touches(Point pt, double fFudge, ref double fLie)
        {
            if (Curved)
            {
                if (!Util.Equal(Radius, Cen.DistTo(pt), fFudge))
                    return false;
                else if (Contains(pt, ref fLie, fFudge))
                {
                    // The fudge may accept lies slightly outside [0, 1], and clamping keeps the
                    // reported position on the edge.
                    Util.Clamp(ref fLie, 0, 1);
                    return true;
                }
                return false;
            }
            if (pt.DistToLine(A, B) > fFudge)
                return false;
            else if (Contains(pt, ref fLie, fFudge))
            {
                Util.Clamp(ref fLie, 0, 1);
                return true;
            }
            return false;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0},{1} to {2},{3}", A.X.ToS(), A.Y.ToS(), B.X.ToS(), B.Y.ToS());
            if (Curved)
                sb.AppendFormat(" Cen {0},{1} CCW={2}", Cen.X.ToS(), Cen.Y.ToS(), CCW);
            sb.AppendFormat(" {0}", Reversed);
            return sb.ToString();
        }
        #region properties
        public double Radius
        {
            get
            {
                return A.DistTo(Cen);
            }
        }
        /// <summary>
        /// True when travel runs toward smaller Y.
        /// </summary>
        public bool South
        {
            get
            {
                return B.Y < A.Y;
            }
        }

        internal bool Reversed
        {
            get
            {
                return (Flags & Edge.Flag.Reversed) != 0;
            }
            set
            {
                if (value)
                    Flags |= Edge.Flag.Reversed;
                else
                    Flags &= ~Edge.Flag.Reversed;
            }
        }
        public bool Curved
        {
            get
            {
                return (Flags & Edge.Flag.Curved) != 0;
            }
        }
        public bool CCW
        {
            get
            {
                return (Flags & Edge.Flag.CCW) != 0;
            }
        }
        public bool Circle
        {
            get
            {
                return (Flags & Edge.Flag.Circle) != 0;
            }
        }
        public double StartAng
        {
            get
            {
                return Cen.AngleTo(A);
            }
        }
        public double EndAng
        {
            get
            {
                // The end angle is shifted by a full turn so it never falls behind the start in
                // the travel direction. With start 2 and raw end 1 radians, a counterclockwise arc
                // gets end 1 + 2pi and a span of about 5.28, while a clockwise arc keeps 1 and a
                // span of 1. Equal angles give zero sweep unless Circle is set.
                double s = StartAng;
                if (Circle)
                    return s + Math.PI * 2;
                double e = Cen.AngleTo(B);
                if (CCW)
                {
                    switch (Math.Sign(e - s))
                    {
                        case -1:
                            e += Math.PI * 2;
                            break;
                        case 0:
                            e = s;
                            break;
                    }
                }
                else
                {
                    switch (Math.Sign(e - s))
                    {
                        case 0:
                            e = s;
                            break;
                        case 1:
                            e -= Math.PI * 2;
                            break;
                    }
                }
                return e;
            }
        }
        public double AngSpan
        {
            get
            {
                return Math.Abs(EndAng - StartAng);
            }
        }
        #endregion
    }
}
