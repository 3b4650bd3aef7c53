/*
 * Axis-aligned bounding box with L and R on x and B and T on y, where T is the larger y. A new box
 * is empty, so the first point or box added sets all four sides. Both Union2 overloads return a
 * new box and leave their inputs unchanged. ExpandToInclude grows this box in place.
 */
using System;
using System.Linq;

namespace Geom
{
    internal class Rectang
    {
        public double L;
        public double R;
        public double T;
        public double B;

        public Rectang()
        {
            // Mins start at MaxValue and maxes at MinValue, so any Math.Min or Math.Max against a
            // real value replaces them.
            B = L = Double.MaxValue;
            T = R = Double.MinValue;
        }

        public Rectang Union2(Point pt)
        {
            return new Rectang
            {
                L = Math.Min(L, pt.X),
                R = Math.Max(R, pt.X),
                B = Math.Min(B, pt.Y),
                T = Math.Max(T, pt.Y),
            };
        }

        public override string ToString()
        {
            return String.Format("{0},{1} to {2},{3}", L, B, R, T);
        }

        public Rectang Union2(Rectang other)
        {
            return new Rectang
            {
                L = Math.Min(L, other.L),
                R = Math.Max(R, other.R),
                B = Math.Min(B, other.B),
                T = Math.Max(T, other.T),
            };

        }
        public void ExpandToInclude(Point pt)
        {
            L = Math.Min(L, pt.X);
            R = Math.Max(R, pt.X);
            B = Math.Min(B, pt.Y);
            T = Math.Max(T, pt.Y);
        }

        public Point Midpoint
        {
            get { return new Point((L + R) / 2, (T + B) / 2); }
        }

        /// <summary>
        /// An empty box has a negative Width and Height, so check these before relying on them.
        /// </summary>
        public double Width
        {
            get { return R - L; }
        }

        public double Height
        {
            get { return T - B; }
        }
    }
}
