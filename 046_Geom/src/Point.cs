/*
 * Provides the 2D point and vector value types for the geometry code. Subtracting two Points gives
 * a Vector, and adding or subtracting a Vector moves a Point. Vector times double scales it, while
 * Vector times Vector is the dot product. Distance, projection onto a line, rotation about the
 * origin and polar moves are all built from these operators and from DistTo.
 */
using System;
using System.Linq;

namespace Geom
{
    internal struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public bool CloseTo(Point other)
        {
            // Compares the Euclidean distance strictly against Const.EPSILON, not each axis
            // separately.
            return DistTo(other) < Const.EPSILON;
        }

        /// <summary>
        /// Rotates about the origin, not about any other point, with fAngle in radians; e.g. (1,0)
        /// rotated by pi/2 gives about (0,1).
        /// </summary>
        public Point Rotate(double fAngle)
        {
            double s = Math.Sin(fAngle);
            double c = Math.Cos(fAngle);

            double x = this.X * c - this.Y * s;
            double y = this.X * s + this.Y * c;

            return new Point(x, y);
        }

        /// <summary>
        /// Same rotation as above, but takes a precomputed sine and cosine so they can be reused
        /// across many points.
        /// </summary>
        public Point Rotate(double fSin, double fCos)
        {
            double x = this.X * fCos - this.Y * fSin;
            double y = this.X * fSin + this.Y * fCos;

            return new Point(x, y);
        }

        // This is the distance to a line made up by two points.
        public double DistToLine(Point p1, Point p2)    // p1 and p2 are the line points,  now calc the distance to the line
        {
            double d = p1.DistTo(p2);
            // When the two line points nearly coincide, the line has no direction, so this falls
            // back to the plain point distance and avoids dividing by about zero.
            if (d < 1e-6)
                return this.DistTo(p1);

            // Absolute 2D cross product divided by the line length, giving the distance to the
            // infinite line, not to the segment; e.g. line (0,0)-(2,0) and point (1,3) give
            // |2*(0-3) - (0-1)*0| / 2 = 3.
            return Math.Abs(( p2.X - p1.X ) * (p1.Y - this.Y) - (p1.X - this.X) * (p2.Y - p1.Y)) / d;
        }

        public Point SnapToLine(Point pa, Point pb)
        {
            Vector V2 = (pb - pa);
            Vector V3 = (this - pa);
            double sq = V2 * V2;
            double v23 = V3 * V2;
            if (Math.Abs(sq) < 1e-6)
                return pa;     // punt

            // d is not clamped to 0..1, so the result can lie outside pa..pb; e.g. pa=(0,0),
            // pb=(2,0), this=(5,1) gives d=2.5 and the point (5,0).
            double d = v23 / sq;
            Vector V5 = V2 * d;
            return pa + V5;
        }

        public static Vector operator-(Point p1, Point p2)
        {
            return new Vector(p1.X - p2.X, p1.Y - p2.Y);
        }

        public static Point operator+(Point p1, Vector v1)
        {
            return new Point(p1.X + v1.DX, p1.Y + v1.DY);
        }

        public static Point operator-(Point p1, Vector v1)
        {
            return new Point(p1.X - v1.DX, p1.Y - v1.DY);
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", X.ToS(), Y.ToS());
        }

        public double DistTo(Point other)
        {
            double dx = this.X - other.X;
            double dy = this.Y - other.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // angle of the direction from this to other in radians
        public double AngleTo(Point other)
        {
            return Math.Atan2(other.Y - this.Y, other.X - this.X);
        }

        /// <summary>
        /// Moves by fR along the direction fTheta, in radians counterclockwise from the +x axis.
        /// </summary>
        public Point RadialMove(double fR, double fTheta)
        {
            return new Point(
                X + fR * Math.Cos(fTheta),
                Y + fR * Math.Sin(fTheta));
        }

        public double X; public double Y;
    }

    internal struct Vector
    {
        public Vector(double dx, double dy) { DX = dx; DY = dy; }

        public static Vector operator*(Vector vec, double fScale)
        {
            return new Vector(vec.DX * fScale, vec.DY * fScale);
        }

        public static double operator*(Vector v1, Vector v2)
        {
            return (v1.DX * v2.DX + v1.DY * v2.DY);
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", DX.ToS(), DY.ToS());
        }

        public double DX, DY;
    }


}
