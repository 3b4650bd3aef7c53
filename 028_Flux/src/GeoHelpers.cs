/*
 * Adds shorthand factories for points, vectors and WPF Thickness, plus converters from flat number
 * lists to point arrays. It also holds small scalar helpers: sign, angle folding into a range, a
 * quadratic root picker and a 2×2 linear solver.
 */
using System;
using System.Windows;

namespace Flux {
    #region Helpers

    public static partial class Geo {
        public static Point3 P3 (double x, double y, double z) => new Point3 (x, y, z);

        public static Point2 P2 (double x, double y) => new Point2 (x, y);
        public static NPoint2 P2N (int x, int y) => new NPoint2 (x, y);
        /// <summary>
        /// Reads vals in pairs, so vals must hold whole pairs; a leftover value makes vals[i + 1]
        /// index past the end.
        /// </summary>
        public static Point2[] P2 (params double[] vals) {
            var rv = new Point2[vals.Length / 2];
            for (int i = 0; i < vals.Length; i += 2)
                rv[i / 2] = new Point2 (vals[i], vals[i + 1]);
            return rv;
        }

        /// <summary>
        /// Reads vals in triples, so its length must be a multiple of three.
        /// </summary>
        public static Point3[] P3 (params double[] vals) {
            var rv = new Point3[vals.Length / 3];
            for (int i = 0; i < vals.Length; i += 3)
                rv[i / 3] = new Point3 (vals[i], vals[i + 1], vals[i + 2]);
            return rv;
        }

        public static Point3f[] P3f (params double[] vals) {
            var rv = new Point3f[vals.Length / 3];
            for (int i = 0; i < vals.Length; i += 3)
                rv[i / 3] = new Point3f (vals[i], vals[i + 1], vals[i + 2]);
            return rv;
        }

        /// <summary>
        /// Zero counts as positive and returns 1.
        /// </summary>
        public static int Sign (double value) => (value < 0) ? -1 : 1;

        /// <summary>
        /// The % keeps the dividend's sign, so results are then folded toward a range around zero.
        /// For example, 7 becomes 0.717, and -4 falls below the lower bound and becomes 2.283.
        /// </summary>
        public static double NormalizeAngle (double fAng) {
            fAng %= TwoPI;
            if (fAng > PI)
                fAng -= TwoPI;
            if (fAng < -3.141591653589793)
                fAng += TwoPI;
            return fAng;
        }

        /// <summary>
        /// Same folding, but the lower bound is -PI + fDelta. With fDelta 0.1, -3.1 becomes 3.183.
        /// </summary>
        public static double NormalizeAngle (double fAng, double fDelta) {
            fAng %= TwoPI;
            if (fAng > PI)
                fAng -= TwoPI;
            if (fAng < -PI + fDelta)
                fAng += TwoPI;
            return fAng;
        }

        /// <summary>
        /// Returns the + root when it is positive and otherwise the - root. For x² - x - 6 that is
        /// 3; for x² + 5x + 6 the + root is -2, so -3 is returned.
        /// </summary>
        public static double QuadEquationSolver (double a, double b, double c) {
            double delta = Math.Sqrt (b * b - 4 * c * a);
            double ans1 = (-b + delta) / (2 * a);
            if (ans1 > 0)
                return ans1;
            return (-b - delta) / (2 * a);
        }

        /// <summary>
        /// Solves A·x + B·y + C = 0 and D·x + E·y + F = 0 by Cramer's rule. A zero determinant sets
        /// both outputs to 0 and returns false.
        /// </summary>
        public static bool SolveLinearPair (double A, double B, double C, double D, double E, double F, out double x, out double y) {
            var det = A * E - D * B;
            if (det.IsZero ()) {
                x = y = 0;
                return false; // Coefficient matrix is singular
            }
            x = (B * F - E * C) / det;
            y = (D * C - A * F) / det;
            return true;
        }

        /// <summary>
        /// Adds or removes a single turn so the angle falls in (reference - PI, reference + PI]; an
        /// angle more than one extra turn away stays out of that range.
        /// </summary>
        public static double WithinPI (double angle, double reference) {
            if (angle <= reference - PI)
                angle += TwoPI;
            else if (angle > reference + PI)
                angle -= TwoPI;
            return angle;
        }

        public static Thickness Thk (double a) => new Thickness (a);

        public static Thickness Thk (double l, double t, double r, double b) => new Thickness (l, t, r, b);

        public static Vector3 V3 (double x, double y, double z) => new Vector3 (x, y, z);

        public static Vector2 V2 (double x, double y) => new Vector2 (x, y);
    }
    #endregion
}
