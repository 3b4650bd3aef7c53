/*
 * Shared numeric helpers used by the polyline code: tolerance comparisons against Const.EPSILON,
 * clamping and swapping, angle averaging, and circle versus horizontal line intersection.
 */
using System;
using System.Collections.Generic;

namespace Geom
{
    class Util
    {
        // Debug output hook, currently silent

        static int nDeveloper = -1;

        public static void Debug(string fmt, params object[] args)
        {
        }

        static bool DeveloperMC
        {
            get
            {
                // Reads the environment variable only once. -1 means it hasn't been read yet, and
                // any value other than "1" caches 0.
                if (nDeveloper == -1)
                {
                    string s = Environment.GetEnvironmentVariable("MMDEVELOPER");

                    if (s != null && s == "1")
                        nDeveloper = 1;
                    else
                        nDeveloper = 0;
                }

                return nDeveloper == 1;
            }
        }

        public static bool IsZero(double f)
        {
            // The test is strictly less than the epsilon, so a difference of exactly EPSILON does
            // not count as zero.
            return Math.Abs(f) < Const.EPSILON;
        }

        public static bool Equal(double a, double b)
        {
            return Math.Abs(a - b) < Const.EPSILON;
        }

        public static bool Equal(double a, double b, double fFudge)
        {
            return Math.Abs(a - b) < fFudge;
        }

        // Provide a mean angle, a00 + a01 / 2, but make sure we get it right handed half-open so it doesn't
        // turn around and bulge the wrong way.

        public static double MeanAngle(double a1, double a2)
        {
            double a = (a1 + a2) / 2.0;

            Vector other = new Vector(Math.Cos(a1), Math.Sin(a1));
            Vector me = new Vector(Math.Cos(a), Math.Sin(a));

            // For example, a1 = 0 and a2 = 3π/2 give a = 3π/4. That direction has a negative dot
            // product with a1's, so π is added to reach 7π/4.
            if (other * me < 0.0)
            {
                // Add half way around
                a += Math.PI;
            }

            return a;
        }

        public static void Clamp<T>(ref T value, T min, T max) 
            where T : System.IComparable
        {
            // If min is greater than max, the value ends at max, because the second test runs
            // last.
            if (value.CompareTo(min) < 0)
                value = min;
            if (value.CompareTo(max) > 0)
                value = max;
        }

        public static void Swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }


        public static void Swap<T>(List<T> A, List<T> B, int n)
        {
            T t = A[n];
            A[n] = B[n];
            B[n] = t;
        }

        // Given a circle and a horizontal line, return the intersection points (null if there are none).

        public static Point[] GetCircleHLineIntersection(Point cen, double fRad, double x1, double x2, double y)
        {
            double fDy = y - cen.Y;
            double fPart = fRad * fRad - fDy * fDy;

            if (fPart < 0.0)
                return null;

            // For example, centre (0,0), radius 5 and y = 3 give fPart 16 and dx 4, so the points
            // are (-4,3) and (4,3).
            double dx = Math.Sqrt(fPart);

            // A near-zero dx is the tangent case and gives a single point.
            if (dx < Const.EPSILON)
            {
                return new Point[] { new Point(cen.X, y) };
            }
            else
            {
                return new Point[] { new Point(cen.X - dx, y), new Point(cen.X + dx, y) };
            }
        }
    }
}
