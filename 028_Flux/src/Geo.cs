/*
 * Collects tolerance constants and static 2D and 3D geometry routines. These cover clamped inverse
 * trigonometry, tests for whether point lists are planar, straight or circular, and circle–circle,
 * circle–line and line–line intersection. They also cover arc step counts, sheet-metal bend
 * deduction and k-factor, V-die width conversions, circles through points or tangent to segments,
 * convex hulls and the closest points between 3D lines. The intersection routines CircleXCircle,
 * CircleXLine and LineXLine feed the tangent-circle builders GetTRCircle and GetTTRCircle, and
 * Get3PCircleCenter feeds AreCircular and the iterative solvers in GetTTTCircle. Failure is
 * reported through a false return with a null or Nil out value, a Nil point, or a null tuple, and
 * every field is a constant or a readonly table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
    public static partial class Geo {
        #region Public

        public const double
            Coarse = 1; // 1mm
        public const int
            EDigits = 6; // Epsilon digits
        public const double
            Epsilon = 1e-6; // Epsilon
        public const float
            EpsilonF = 1e-6f; // Epsilon
        public const double
            EpSquared = 1e-12, // Epsilon^2
            Delta = 1e-3, // Delta
            Heal = 1e-2, // Heal
            HealSq = 1e-4, // Heal^2
            HemEpsilon = 0.2, // Hemming epsilon
            LoftErrSq = 1e-04; // error tolerance for loft bound refinement

        /// <summary>
        /// Root2 and Root3 are square roots written out as literals, and DeltaSquared is Delta
        /// times Delta, which is 1e-6.
        /// </summary>
        public const double
            PI = Math.PI,
            QuarterPI = Math.PI * 0.25,
            TwoPI = Math.PI * 2.0,
            OneDegree = Math.PI / 180.0,
            HalfPI = Math.PI / 2.0,
            Root2 = 1.4142135623730951,
            Root3 = 1.7320508075688772,
            DeltaSquared = Delta * Delta;

        /// <summary>
        /// Both are fixed values exposed as properties, and UVErr simply returns Delta, which is
        /// 0.001.
        /// </summary>
        public static double TessErr => 0.05;
        public static double UVErr => Delta;

        /// <summary>
        /// Inputs at or past ±1 return the end of the range instead of reaching Math.Asin, which
        /// gives NaN outside [-1, 1]; for example 1.0000001 from rounding returns HalfPI.
        /// </summary>
        public static double Asin (double f) {
            if (f <= -1) return -HalfPI;
            if (f >= 1) return HalfPI;
            return Math.Asin (f);
        }

        /// <summary>
        /// Same clamping as Asin, but the ends map to PI for -1 and to 0 for +1, so a rounded
        /// -1.0000001 returns PI.
        /// </summary>
        public static double Acos (double f) {
            if (f <= -1) return PI;
            if (f >= 1) return 0;
            return Math.Acos (f);
        }

        /// <summary>
        /// Lists of up to three points always count as planar. Otherwise GetBasisPoints picks three
        /// well-spread points to define the plane, and every point must lie within fThreshold of
        /// it. If PlaneDef reports the plane as not Valid, the answer is false.
        /// </summary>
        public static bool ArePlanar (IList<Point3> pts, double fThreshold) {
            if (pts.Count <= 3) return true;
            GetBasisPoints (pts, out var i0, out var i1, out var i2);
            PlaneDef pd = new PlaneDef (pts[i0], pts[i1], pts[i2]);
            return (pd.Valid && pts.All (pt => pd.Dist (pt) <= fThreshold));
        }

        /// <summary>
        /// Works in squared distances against the chord from the first point to the last. The
        /// allowed offset is the smaller of fTolerance and 1% of the chord length: with endpoints
        /// 50 apart and a tolerance of 1, the limit becomes 0.5 (compared as 0.25). Only interior
        /// points are checked.
        /// </summary>
        public static bool AreLinear (IList<Point3> pts, double fTolerance) {
            if (pts.Count <= 2) return true;
            Point3 ptBeg = pts[0], ptEnd = pts[pts.Count - 1];
            double epsilon = ptBeg.DistTo (ptEnd) / 100.0;
            double d = Math.Min (fTolerance * fTolerance, epsilon * epsilon);
            for (int i = pts.Count - 2; i >= 1; --i) {
                double off = pts[i].DistToLineSq (ptBeg, ptEnd);
                if (off > d)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fewer than four points returns false. With more than four, the third sample moves to
        /// three quarters of the list: for 9 points iEnd becomes 8*3/4 = 6 and iMid 3, so the
        /// circle is fitted through points 0, 3 and 6. With exactly four, points 0, 1 and 3 are
        /// used.
        /// </summary>
        public static bool AreCircular (IList<Point3> pts, double tolerance) {
            int iStart = 0, iEnd = pts.Count - 1, iMid = (iStart + iEnd) / 2;
            if (iEnd < 3) return false;
            if (iEnd > 3) {
                iEnd = iEnd * 3 / 4;
                iMid = (iStart + iEnd) / 2;
            }
            // A Nil centre means the three samples are too close to collinear for a circle.
            Point3 ptCen = Get3PCircleCenter (pts[iStart], pts[iMid], pts[iEnd]);
            if (ptCen.IsNil)
                return false;
            double rad = ptCen.DistTo (pts[iStart]);
            // The band is capped at 2% of the radius. For example, rad 10 with tolerance 1 allows
            // radii 9.8 to 10.2, tested as squared distances 96.04 to 104.04.
            tolerance = Math.Min (tolerance, rad * .02);
            double radmin = rad - tolerance, radmax = rad + tolerance;
            DRange dr = new DRange (radmin * radmin, radmax * radmax);
            // Index 0 is skipped because it defined rad.
            for (int i = pts.Count - 1; i >= 1; --i)
                if (!dr.Contains (pts[i].DistToSq (ptCen)))
                    return false;
            return true;
        }

        /// <summary>
        /// Coincident centres return false, which includes two identical circles. A tangent contact
        /// within EQ tolerance yields one point, and a crossing yields two.
        /// </summary>
        public static bool CircleXCircle (Point2 cen1, double fRad1, Point2 cen2, double fRad2, out Point2[] pints) {
            double d = cen1.DistTo (cen2);
            if (d.IsZero ()) {
                pints = null;
                return (false);
            }

            double fRadCen, fAngBisect;
            // For a tangent contact the single point lies on the centre line at fRad1 from cen1.
            // It is flipped to the far side when circle 2 encloses circle 1: cen1 (0,0) r1 1 and
            // cen2 (1,0) r2 2 give d 1 = r2 - r1, so the point is (-1,0), which lies 2 from cen2.
            if (d.EQ (fRad1 + fRad2) || d.EQ (Math.Abs (fRad1 - fRad2))) {
                fRadCen = fRad1;
                fAngBisect = cen1.AngleTo (cen2);
                if (fRad2.EQ (fRad1 + d))
                    fRadCen = -fRadCen;
                pints = new[] { cen1.RadialMove (fRadCen, fAngBisect) };
                return (true);
            }

            // The circles are either apart or one lies strictly inside the other, so they have no
            // common point.
            if (d < Math.Abs (fRad1 - fRad2) || d > fRad1 + fRad2) {
                pints = null;
                return (false);
            }

            // m is the distance from cen1 along the centre line to the common chord, and p is half
            // the chord; Abs keeps a slightly negative rounding result out of Sqrt. For cen1 (0,0)
            // r 5 and cen2 (8,0) r 5: m = (25+64-25)/16 = 4 and p = 3, giving (4,3) and (4,-3).
            double m = (fRad1 * fRad1 + d * d - fRad2 * fRad2) / (2 * d);
            double p = Math.Sqrt (Math.Abs (fRad1 * fRad1 - m * m));
            fAngBisect = cen1.AngleTo (cen2);
            Point2 pt1 = cen1.RadialMove (m, fAngBisect).RadialMove (p, fAngBisect + HalfPI);
            // The second point mirrors the first across the centre line by moving 2p back, so
            // pints[0] is always the point on the +90° side of cen1→cen2.
            Point2 pt2 = pt1.RadialMove (-p * 2, fAngBisect + HalfPI);
            pints = new[] { pt1, pt2 };
            return (true);
        }

        /// <summary>
        /// Reuses CircleXCircle and keeps the hit nearer pt. When both hits are equally distant,
        /// pts[1] wins.
        /// </summary>
        public static bool CircleXCircleClosest (Point2 pt, Point2 cen1, double fRad1, Point2 cen2, double fRad2, out Point2 pint) {
            if (!CircleXCircle (cen1, fRad1, cen2, fRad2, out var pts)) {
                pint = Point2.Nil;
                return false;
            }
            if (pts.Length == 1)
                pint = pts[0];
            else
                pint = pt.DistTo (pts[1]) > pt.DistTo (pts[0]) ? pts[0] : pts[1];
            return true;
        }

        /// <summary>
        /// Treats p1–p2 as an infinite line and uses the snapped point pn as the foot of the
        /// perpendicular from the centre.
        /// </summary>
        public static bool CircleXLine (Point2 cen, double fRad, Point2 p1, Point2 p2, out Point2[] pints) {
            Point2 pn = cen.SnapToLine (p1, p2);
            double d = cen.DistTo (pn);

            // The Epsilon slack lets a line that grazes the circle within tolerance still count as
            // touching.
            if (d > fRad + Epsilon) {
                pints = null;
                return (false);
            }

            double fang;
            double p;
            // With the centre on the line, the direction from cen to pn is undefined, so the
            // perpendicular is taken from the line direction; both hits then lie fRad along the
            // line.
            if (d.IsZero ()) {
                fang = p1.AngleTo (p2) + HalfPI;
                p = fRad;
            } else {
                fang = cen.AngleTo (pn);
                // When d is between fRad and fRad + Epsilon, t would be negative; forcing it to
                // zero produces a single tangent point.
                double t = fRad * fRad - d * d;
                if (t < 0) {
                    t = 0;
                }
                p = Math.Sqrt (t);
            }
            // fang points from the centre to the foot, so fang + 90° runs along the line. For cen
            // (0,0), r 5 and the line y = 3: d = 3, p = 4, pt1 = (-4,3) and the second point is
            // (4,3).
            Point2 pt1 = cen.RadialMove (d, fang).RadialMove (p, fang + HalfPI);
            if (p.IsZero ())
                pints = new[] { pt1 };
            else
                pints = new[] { pt1, pt1.RadialMove (-p * 2, fang + HalfPI) };
            return (true);
        }

        /// <summary>
        /// Counts segments so that each chord (inscribed) or tangent-edge (circumscribed)
        /// approximation strays from the arc by at most fTolerance. The tolerance is first clamped
        /// to between 1e-4 and 0.9999 of the radius. For example, r 10, tol 0.1 and span π/2
        /// inscribed give an angle step of 2·acos(0.99) ≈ 0.283, so ceil(5.55) = 6 steps.
        /// </summary>
        public static int GetArcSteps (double fRadius, double fAngSpan, double fTolerance, int maxSegs = 0, bool iCScribing = true, int minSegs = 0) {
            fTolerance = fTolerance.Clamp (fRadius * 1e-4, fRadius * .9999);
            double fSmallAngGip;
            if (iCScribing)
                fSmallAngGip = 2 * Acos ((fRadius - fTolerance) / fRadius);
            else
                fSmallAngGip = 2 * Acos (fRadius / (fRadius + fTolerance));
            if (fAngSpan < 0)
                fAngSpan = -fAngSpan;
            // At least one step per quarter turn, so a zero span gives 0 unless minSegs says
            // otherwise.
            int fMinStp = (int) Math.Ceiling (fAngSpan / Geo.HalfPI);
            int iSteps = Math.Max ((int) Math.Ceiling (fAngSpan / fSmallAngGip), fMinStp);
            // The maxSegs cap is applied before the minSegs floor, so minSegs wins when the two
            // conflict.
            if (maxSegs > 0)
                iSteps = Math.Min (iSteps, maxSegs);
            if (minSegs > 0)
                iSteps = Math.Max (iSteps, minSegs);
            return iSteps;
        }

        /// <summary>
        /// k is the radius of the neutral line and arclen the length along it. d is (R+T)·tan(θ/2),
        /// held at R+T from 90° upward, and the result is 2d minus arclen. For R 1, T 2, K 0.5 and
        /// θ π/2: k 2, arclen π, d 3, giving 6 - 3.1416 = 2.858.
        /// </summary>
        public static double GetBendDeduction (double rInner, double turnAngle, double thickness, double kFactor) {
            if (turnAngle < 0)
                turnAngle = -turnAngle;
            double k = rInner + kFactor * thickness;
            double arclen = k * turnAngle;
            double d;
            if (turnAngle >= HalfPI)
                d = rInner + thickness;
            else
                d = (rInner + thickness) * Math.Tan (turnAngle / 2);
            return 2 * d - arclen;
        }

        /// <summary>
        /// Splits the turn into bumpSteps equal sub-bends, each measured as a chord on the outer
        /// radius, and removes the deduction once per step. It then solves the total for the
        /// neutral radius and expresses that as a fraction of the thickness. bumpSteps must be at
        /// least 1 for subTurnAngle to be finite.
        /// </summary>
        public static double GetBumpingKFactor (double rInner, double turnAngle, double thickness, double deduction, int bumpSteps) {
            if (turnAngle < 0)
                turnAngle = -turnAngle;
            double rOuter = rInner + thickness;
            double subTurnAngle = turnAngle / bumpSteps;
            double subArc = 2 * rOuter * Math.Sin (subTurnAngle / 2);
            double sumArc = (subArc - deduction) * bumpSteps;
            double k = sumArc / turnAngle;
            double kFactor = (k - rInner) / (rOuter - rInner);
            return kFactor;
        }

        /// <summary>
        /// Inverts GetBendDeduction: the deduction gives back arclen, then k, then the k-factor.
        /// With the numbers used there, deduction 2.858 gives arclen 3.1416, k 2 and (2-1)/2 = 0.5.
        /// Unless isCustom is set, the result is clamped to [Heal, 0.99], which is [0.01, 0.99].
        /// </summary>
        public static double GetKFactor (double rInner, double turnAngle, double thickness, double deduction, bool isCustom = false) {
            if (turnAngle < 0)
                turnAngle = -turnAngle;
            double d = rInner + thickness;
            if (turnAngle < HalfPI)
                d *= Math.Tan (turnAngle / 2);
            double arclen = 2 * d - deduction;
            double k = arclen / turnAngle;
            double kFactor = (k - rInner) / thickness;
            return isCustom ? kFactor : kFactor.Clamp (Heal, 0.99);
        }

        /// <summary>
        /// Angles are in degrees and converted with D2R. Widening by 2·R/tan((90 + A/2)°/2) means A
        /// 90 and R 1 add 2·0.414 = 0.828. GetVWidthSharp subtracts the same amount, so the two
        /// undo each other.
        /// </summary>
        public static double ConvertVSharpToVTangent (double dieVSharp, double dieA, double dieR) {
            double a2 = (90 + dieA / 2).D2R ();
            double b = dieR / Math.Tan (a2 / 2);
            return dieVSharp + 2 * b;
        }

        /// <summary>
        /// Adds 2·R·cos(A/2). ConvertVTangentToVBase subtracts 2·R·sin(90° - A/2), which is the
        /// same quantity, so these two undo each other.
        /// </summary>
        public static double ConvertVBaseToVTangent (double dieVBase, double dieA, double dieR) {
            double a2 = (dieA / 2).D2R ();
            double b = dieR * Math.Cos (a2);
            return dieVBase + 2 * b; // tangent width
        }

        /// <summary>
        /// Chains the two steps: it widens by the same term as ConvertVSharpToVTangent, then
        /// narrows by the same term as ConvertVTangentToVBase.
        /// </summary>
        public static double ConvertVSharpToVBase (double dieVSharp, double dieA, double dieR) {
            double radA2 = (90 + dieA / 2).D2R ();
            double b = dieR / Math.Tan (radA2 / 2);
            double width = dieVSharp + 2 * b; // tangent width

            radA2 = (90 - dieA / 2).D2R ();
            b = dieR * Math.Sin (radA2);
            return width - 2 * b; // base width
        }

        /// <summary>
        /// The first argument is reduced by 2·R·sin(90° - A/2), the inverse of the addition in
        /// ConvertVBaseToVTangent.
        /// </summary>
        public static double ConvertVTangentToVBase (double dieVSharp, double dieA, double dieR) {
            double radA2 = (90 - dieA / 2).D2R ();
            double a = dieR * Math.Sin (radA2);
            return dieVSharp - 2 * a; // base width
        }

        public static double GetVWidthSharp (double dieVTangent, double dieA, double dieR) {
            double radA2 = (90 + dieA / 2).D2R ();
            double b = dieR / Math.Tan (radA2 / 2);
            return dieVTangent - 2 * b;
        }

        /// <summary>
        /// Create the 3 basis vectors given the Z
        /// </summary>
        public static void GetBasisVectors (Vector3 z, out Vector3 x, out Vector3 y) {
            // z is normalised only locally. The helper axis is Z or Y, whichever has the smaller
            // absolute cosine to z, which keeps it away from being parallel to z. y comes from z *
            // x, and x is then rebuilt from y * z so the three vectors agree.
            z = z.Normalized ();
            x = (Math.Abs (z.CosineTo (Vector3.ZAxis)) < Math.Abs (z.CosineTo (Vector3.YAxis))) ? Vector3.ZAxis : Vector3.YAxis;
            y = (z * x).Normalized ();
            x = (y * z).Normalized ();
        }


        /// <summary>
        /// The centre lies on the perpendicular through the chord midpoint, at h = √(rad² - d²)
        /// from it. For A (0,0), B (6,0) and rad 5: d = 3 and h = 4, so left gives (3,-4) at ang -
        /// 90° and otherwise (3,4). A chord longer than the diameter yields Nil.
        /// </summary>
        public static Point2 Get2PCircleCenter (Point2 A, Point2 B, double rad, bool left) {
            double ang = A.AngleTo (B);
            Point2 AC = A.Midpoint (B);
            double d = A.DistTo (B) / 2;

            if (d > rad)
                return Point2.Nil;
            double h = Math.Sqrt (rad * rad - d * d);
            return AC.RadialMove (h, ang + (left ? -HalfPI : HalfPI));
        }

        /// <summary>
        /// Uses circumcentre barycentric weights i, j and k (the squared side of each vertex's
        /// opposite edge times the excess of the other two). Their sum ijk vanishes for collinear
        /// points, and kk divides it by the mean squared side so the test does not depend on scale.
        /// </summary>
        private static Point3 Get3PCircleCenterImp (Point3 A, Point3 B, Point3 C, bool recursing = false) {
            double s0 = A.DistToSq (B);
            double s1 = B.DistToSq (C);
            double s2 = C.DistToSq (A);
            double i = s1 * (s2 + s0 - s1);
            double j = s2 * (s0 + s1 - s2);
            double k = s0 * (s1 + s2 - s0);
            double ijk = i + j + k;

            double kk = ijk / ((s1 + s2 + s0) / 3);
            if (ijk < EpSquared || kk < EpSquared)
                return Point3.Nil;
            // If the B and C weights sum to zero, the points are rotated and retried once; a
            // second failure returns Nil.
            if ((j + k).IsZero ()) {
                if (recursing)
                    return Point3.Nil;
                return Get3PCircleCenterImp (B, C, A, true); // Try again with different points
            }
            // D = (j·B + k·C)/(j+k), and moving (j+k)/ijk of the way from A to D gives (i·A + j·B
            // + k·C)/ijk. For A (0,0), B (2,0), C (0,2): s = 4, 8, 4, so i 0, j 32, k 32, D (1,1),
            // and the centre is (1,1).
            Point3 D = (k / (j + k)).Along (B, C);
            return ((j + k) / ijk).Along (A, D);
        }

        public static Point3 Get3PCircleCenter (Point3 A, Point3 B, Point3 C) => Get3PCircleCenterImp (A, B, C, false);

        public static Point2 Get3PCircleCenter (Point2 A, Point2 B, Point2 C) {
            var p = Get3PCircleCenterImp ((Point3) A, (Point3) B, (Point3) C, false);
            return new Point2 (p.X, p.Y);
        }

        /// <summary>
        /// Finds the centre of a circle of radius fRad that touches s1 and passes through
        /// ptPassThru. The candidates come from intersections built around s1's kind, and the one
        /// whose circle lies closest to pick is chosen.
        /// </summary>
        public static Point2 GetTRCircle (Segment s1, Point2 pick, Point2 ptPassThru, double fRad) {
            Point2[] GetArcCandidates () {
                double fRadPars = s1.Radius;
                Point2 cen = s1.Center;
                // With the point outside the arc's circle, centres lie fRadPars + fRad from the
                // arc centre (outside contact), or fRad - fRadPars when fRad is larger (enclosing
                // contact), always fRad from the point.
                if (cen.DistToSq (ptPassThru) > fRadPars * fRadPars) {
                    var rv = new List<Point2> ();
                    if (fRad > fRadPars)
                        if (CircleXCircle (cen, fRad - fRadPars, ptPassThru, fRad, out var pints))
                            rv.AddRange (pints);
                    if (CircleXCircle (cen, fRadPars + fRad, ptPassThru, fRad, out var pint))
                        rv.AddRange (pint);
                    return rv.ToArray ();
                }
                // With the point inside, only an inner contact at fRadPars - fRad from the centre
                // works, and an fRad at least as large as the arc radius yields nothing.
                fRadPars -= fRad;
                if (fRadPars <= 0)
                    return null;
                return CircleXCircle (cen, fRadPars, ptPassThru, fRad, out var hits) ? hits : null;
            }

            // Straight line to pass through point
            Point2[] GetLineCandidates () {
                double a = s1.GetSlopeAt (0);
                Point2 sp = s1.A, ep = s1.B;
                // A point on the segment's line (side 0) yields no line candidates and falls
                // through to the fallback.
                int side = ep.Side (ptPassThru, sp);
                if (side == 0)
                    return null;
                // The segment is offset by fRad, rotated a quarter turn in the direction of Side's
                // sign, and centres are where that offset line meets a circle of radius fRad
                // around the point.
                a += side * Geo.PI / 2;
                CircleXLine (ptPassThru, fRad, sp.RadialMove (fRad, a), ep.RadialMove (fRad, a), out var pints);
                return pints;
            }

            // arc
            Point2[] pts = s1.IsCurved ? GetArcCandidates () : GetLineCandidates ();
            // Fallback: if the point lies within Heal of s1, the centre is placed fRad along the
            // normal at the closest point, on whichever side is nearer ptPassThru; otherwise Nil
            // is returned.
            if (pts == null || pts.Length <= 0) {
                var pt = Point2.Nil;
                if (fRad < 0)
                    fRad = -fRad;
                if (s1.DistTo (ptPassThru, false) < Heal) {
                    var p1 = s1.GetClosestPoint (ptPassThru);
                    var ang = s1.GetSlopeAt (s1.GetLie (p1));
                    var p2 = p1.RadialMove (fRad, ang + HalfPI);
                    var p3 = p1.RadialMove (fRad, ang - HalfPI);
                    pt = ptPassThru.DistToSq (p2) < ptPassThru.DistToSq (p3) ? p2 : p3;
                }
                return pt;
            }

            // Ranks candidates by DistToCircle from pick to each candidate circle of radius fRad.
            return (pts.OrderBy (pt => pick.DistToCircle (pt, fRad)).FirstOrDefault ());
        }

        /// <summary>
        /// Finds the centre of a circle of radius fRadius touching both segments, using p1 and p2
        /// as picks near the wanted contacts. The method dispatches on which segments are curved.
        /// </summary>
        public static Point2 GetTTRCircle (Segment s1, Segment s2, Point2 p1, Point2 p2, double fRadius) {
            Point2 ArcArc () {
                double fRad = s1.Radius, fRad2 = s2.Radius;
                Point2 cen1 = s1.Center, cen2 = s2.Center;
                // A touching centre lies r ± fRadius from each arc centre, so all four pairings
                // are intersected.
                double rad = fRad + fRadius, rad2 = Math.Abs (fRad - fRadius), rad3 = fRad2 + fRadius, rad4 = Math.Abs (fRad2 - fRadius);
                var lsp = new List<Point2> ();

                if (CircleXCircle (cen1, rad, cen2, rad3, out var pts))
                    lsp.AddRange (pts);
                if (CircleXCircle (cen1, rad, cen2, rad4, out pts))
                    lsp.AddRange (pts);
                if (CircleXCircle (cen1, rad2, cen2, rad3, out pts))
                    lsp.AddRange (pts);
                if (CircleXCircle (cen1, rad2, cen2, rad4, out pts))
                    lsp.AddRange (pts);
                if (lsp.Count == 0)
                    return Point2.Nil;
                // Prefers the candidate whose distances to the two picks sum closest to 2·fRadius,
                // meaning both picks sit near the new circle.
                return lsp.MinBy (a => Math.Abs ((2 * fRadius) - (a.DistTo (p1) + a.DistTo (p2))));
            }


            Point2 LineArc (Segment seg1, Segment seg2, Point2 pick1, Point2 pick2) {
                Point2 ss = seg1.A, se = seg1.B;
                // The line is offset by fRadius toward the side pick2 is on, flipping by PI when
                // Side reports -1.
                double ang = ss.AngleTo (se) + HalfPI;
                if (pick2.Side (ss, se) == -1)
                    ang += PI;
                ss = ss.RadialMove (fRadius, ang);
                se = se.RadialMove (fRadius, ang);

                var rad = seg2.Radius;
                var pc = seg2.Center;
                var lsp = new List<Point2> ();
                // Centres are where the offset line meets circles of radius rad + fRadius (outside
                // contact) and |rad - fRadius| (inside contact) around the arc centre.
                if (CircleXLine (pc, rad + fRadius, ss, se, out var pts))
                    lsp.AddRange (pts);
                if (CircleXLine (pc, Math.Abs (rad - fRadius), ss, se, out pts))
                    lsp.AddRange (pts);
                if (lsp.Count == 0)
                    return Point2.Nil;
                return lsp.OrderBy (pt => Math.Abs (pt.DistTo (pick1) - fRadius) + Math.Abs (pt.DistTo (pick2) - fRadius)).FirstOrDefault ();
            }

            Point2 LineLine () {
                Point2 ss1 = s1.A, se1 = s1.B, ss2 = s2.A, se2 = s2.B, pint;
                if (!LineXLine (ss1, se1, ss2, se2, out pint))
                    return Point2.Nil;
                // Each ray from the intersection is turned by PI when the intersection's GetLie
                // parameter lies past the pick's, so that both rays head toward their picks; p1n
                // and p2n are points 10 along them.
                double ang = ss1.AngleTo (se1);
                if (s1.GetLie (pint) > s1.GetLie (p1))
                    ang += PI;
                Point2 p1n = pint.RadialMove (10, ang);
                ang = ss2.AngleTo (se2);
                if (s2.GetLie (pint) > s2.GetLie (p2))
                    ang += PI;
                Point2 p2n = pint.RadialMove (10, ang);

                // Half the angle between the rays. A tangent point on the second ray lies
                // fRadius/tan(half) from the vertex; for perpendicular rays that is fRadius,
                // putting the centre at (R, R) in the rays' frame.
                var langbis = (pint.AngleTo (p2n) - pint.AngleTo (p1n)) / 2;
                var ldistReqd = Math.Abs (Math.Tan (langbis));
                // tan(half) near zero means the rays are nearly the same or opposite, so no finite
                // circle fits.
                if (ldistReqd < Epsilon)
                    return Point2.Nil; // parallel lines need not to be tweaked
                var ppt = pint.RadialMove (fRadius / ldistReqd, ang);
                // The sign of fRadius decides which side of the second ray the centre goes, so
                // that it lands between the rays.
                if (p1n.Side (pint, p2n) == -1)
                    fRadius = -fRadius;
                return ppt.RadialMove (fRadius, ang + HalfPI);
            }

            // Mixed cases always pass the straight segment first to LineArc, with the picks
            // swapped to match.
            if (!s1.IsCurved && !s2.IsCurved)
                return LineLine ();
            if (s1.IsCurved && s2.IsCurved) // 2 Curves
                return ArcArc ();
            // 1 curve, one line
            if (s2.IsCurved)
                return LineArc (s1, s2, p1, p2);
            return LineArc (s2, s1, p2, p1);
        }

        /// <summary>
        /// Compute center of a circle which is
        /// tangent to 3 given segments
        /// </summary>
        public static Tuple<Point2, double> GetTTTCircle (Segment s1, Segment s2, Segment s3, Point2 p1, Point2 p2, Point2 p3) {
            // Iterates from the circle through the three picks. On each pass the centre is nudged
            // by each arc's tangency error, and the picks are then re-projected onto their arcs
            // along lines through the nudged centre. The pass runs 32 times.
            Tuple<Point2, double> ArcArcArc () {
                /*
                 * 1: arc; 2: arc; 3: arc
                 */
                Point2 ptPrecision = Point2.Nil;
                double fRadius = 0;

                Point2 C1 = s1.Center, C2 = s2.Center, C3 = s3.Center;
                double R1 = s1.Radius, R2 = s2.Radius, R3 = s3.Radius;
                int h1 = 0, h2 = 0, h3 = 0;
                double fPrevMax = 1E10;
                for (int iter = 0; iter < 32; iter++) {
                    Point2 C = ptPrecision = Get3PCircleCenter (p1, p2, p3);
                    if (C.IsNil)
                        return null;

                    fRadius = ptPrecision.DistTo (p1);
                    // The contact type of each arc is fixed on the first pass: 3 when the centre
                    // is farther than both radii (outside), 1 when the new circle is smaller than
                    // the arc (inside it), and 2 otherwise (arc inside the new circle).
                    if (iter == 0) {
                        h1 = ptPrecision.DistTo (C1) > Math.Max (R1, fRadius) ? 3 : fRadius < R1 ? 1 : 2;
                        h2 = ptPrecision.DistTo (C2) > Math.Max (R2, fRadius) ? 3 : fRadius < R2 ? 1 : 2;
                        h3 = ptPrecision.DistTo (C3) > Math.Max (R3, fRadius) ? 3 : fRadius < R3 ? 1 : 2;
                    }

                    // The largest shift is measured afresh on every pass, so only the final pass's
                    // value decides acceptance.
                    fPrevMax = 0;
                    // bump the center
                    var (c, d1) = GetShiftedCenterAndShiftDist (ptPrecision, C, C1, R1, fRadius, h1);
                    C = c;
                    fPrevMax = Math.Max (fPrevMax, Math.Abs (d1));
                    var (c2, d2) = GetShiftedCenterAndShiftDist (ptPrecision, C, C2, R2, fRadius, h2);
                    C = c2;
                    fPrevMax = Math.Max (fPrevMax, Math.Abs (d2));
                    var (c3, d3) = GetShiftedCenterAndShiftDist (ptPrecision, C, C3, R3, fRadius, h3);
                    C = c3;
                    fPrevMax = Math.Max (fPrevMax, Math.Abs (d3));

                    // adjust projected points onto curve circumferences
                    p1 = GetNearestPointOnArc (p1, C1, R1, C.AngleTo (C1));
                    p2 = GetNearestPointOnArc (p2, C2, R2, C.AngleTo (C2));
                    p3 = GetNearestPointOnArc (p3, C3, R3, C.AngleTo (C3));
                }
                // The returned centre and radius are those of the circle through the picks at the
                // start of the last pass, not the nudged C, and the result is rejected if that
                // pass still shifted more than Delta.
                return fPrevMax > Delta ? null : Tuple.Create (ptPrecision, fRadius);
            }

            // Same scheme with one straight segment: the line is oriented so pt2 lies on Side 1,
            // and pt3 must lie on that side too or null is returned. After 32 passes the result is
            // returned without a residual check.
            Tuple<Point2, double> LineArcArc (Segment seg1, Segment seg2, Segment seg3, Point2 pt1, Point2 pt2, Point2 pt3) {
                /*
                 * 1: straight; 2: arc; 3: arc
                 */
                Point2 ptPrecision = Point2.Nil;
                double fRadius = 0;

                var (ss1, se1) = (seg1.A, seg1.B);
                var (C2, C3) = (seg2.Center, seg3.Center);
                var (R2, R3) = (seg2.Radius, seg3.Radius);

                // Ensure pt2 and pt3 are to the left of s1
                if (pt2.Side (ss1, se1) != 1)
                    (ss1, se1) = (se1, ss1); // line has to be flipped
                if (pt3.Side (ss1, se1) != 1)
                    return null;

                int h2 = 0, h3 = 0;
                for (int iter = 0; iter < 32; iter++) {
                    Point2 C = ptPrecision = Get3PCircleCenter (pt1, pt2, pt3);
                    if (C.IsNil)
                        return null;

                    fRadius = ptPrecision.DistTo (pt1);
                    if (iter == 0) {
                        h2 = ptPrecision.DistTo (C2) > Math.Max (R2, fRadius) ? 3 : fRadius < R2 ? 1 : 2;
                        h3 = ptPrecision.DistTo (C3) > Math.Max (R3, fRadius) ? 3 : fRadius < R3 ? 1 : 2;
                    }
                    // bump the center

                    var ang = ss1.AngleTo (se1) - HalfPI;
                    // d is the distance from the centre to the line minus the radius, and the
                    // centre moves by d perpendicular to the line at direction -90°, so a tangent
                    // circle moves 0.
                    var d = ptPrecision.DistToLine (ss1, se1) - fRadius;
                    var cl1 = ptPrecision.RadialMove (d, ang);
                    var cl = GetShiftedCenterAndShiftDist (ptPrecision, cl1, C2, R2, fRadius, h2).Item1;
                    cl = GetShiftedCenterAndShiftDist (ptPrecision, cl, C3, R3, fRadius, h3).Item1;

                    // adjust projected points onto straight segment
                    pt1 = cl.SnapToLine (ss1, se1);
                    // After the line step and both arc steps, pt1 is snapped onto the line and the
                    // arc picks are re-projected from the shifted centre.
                    pt2 = GetNearestPointOnArc (pt2, C2, R2, cl.AngleTo (C2));
                    pt3 = GetNearestPointOnArc (pt3, C3, R3, cl.AngleTo (C3));
                }
                return Tuple.Create (ptPrecision, fRadius);
            }

            // Two straight segments and one arc. Each line is oriented so the other line's pick
            // lies on its Side 1, and pt3 must be on that side of both lines.
            Tuple<Point2, double> LineLineArc (Segment seg1, Segment seg2, Segment seg3, Point2 pt1, Point2 pt2, Point2 pt3) {
                /*
                 * 1: straight; 2: straight; 3: arc
                 */
                Point2 ptPrecision = Point2.Nil;
                double fRadius = 0;

                var (ss1, se1) = (seg1.A, seg1.B);
                var (ss2, se2) = (seg2.A, seg2.B);
                var C3 = seg3.Center;
                var R3 = seg3.Radius;

                // Ensure pt2 and pt3 are to the left of s1
                if (pt2.Side (ss1, se1) != 1)
                    (ss1, se1) = (se1, ss1); // line has to be flipped
                // A pick on the wrong side means no circle can touch the three elements from the
                // arrangement the picks imply.
                if (pt3.Side (ss1, se1) != 1)
                    return null;

                // Ensure pt1 and pt3 are to the left of s2
                if (pt1.Side (ss2, se2) != 1)
                    (ss2, se2) = (se2, ss2); // line has to be flipped
                if (pt3.Side (ss2, se2) != 1)
                    return null;

                int h3 = 0;
                for (int iter = 0; iter < 32; iter++) {
                    Point2 C = ptPrecision = Get3PCircleCenter (pt1, pt2, pt3);
                    if (C.IsNil)
                        return null;

                    fRadius = ptPrecision.DistTo (pt1);
                    if (iter == 0)
                        h3 = ptPrecision.DistTo (C3) > Math.Max (R3, fRadius) ? 3 : fRadius < R3 ? 1 : 2;
                    // bump the center

                    var ang = ss1.AngleTo (se1) - HalfPI;
                    var d = ptPrecision.DistToLine (ss1, se1) - fRadius;
                    var c1 = ptPrecision.RadialMove (d, ang);
                    ang = ss2.AngleTo (se2) - HalfPI;
                    d = ptPrecision.DistToLine (ss2, se2) - fRadius;
                    // Corrections for the two lines are applied in sequence, the second starting
                    // from c1, but both distances are measured from the unshifted ptPrecision.
                    var c2 = c1.RadialMove (d, ang);
                    c2 = GetShiftedCenterAndShiftDist (ptPrecision, c2, C3, R3, fRadius, h3).Item1;

                    // adjust projected points onto straight segment
                    pt1 = c2.SnapToLine (ss1, se1);
                    // Both line picks become the snapped points of the shifted centre, and pt3 is
                    // re-projected onto the arc.
                    pt2 = c2.SnapToLine (ss2, se2);
                    pt3 = GetNearestPointOnArc (pt3, C3, R3, c2.AngleTo (C3));
                }
                return Tuple.Create (ptPrecision, fRadius);
            }

            // The centre is where the bisector of s1/s2 meets the bisector of s2/s3, and the
            // radius is its distance to s3's line. A missing bisector is retried until trial
            // reaches 1, so the call with 3 makes three attempts before returning null.
            Tuple<Point2, double> LineLineLine (int trial) {
                /*
                 * 1: straight; 2: straight; 3: straight
                 */
                var l1 = Bisector (s1, s2, p1, p2);
                var l2 = Bisector (s2, s3, p2, p3);
                if (l1 == null || l2 == null)
                    return trial <= 1 ? null : LineLineLine (trial - 1);

                // Bisectors that do not cross yield null.
                if (LineXLine (l1[0], l1[1], l2[0], l2[1], out var ptc)) {
                    var r = ptc.DistToLine (s3.A, s3.B);
                    return Tuple.Create (ptc, r);
                }

                return null;

                // Returns two points on a bisector line: the segments' intersection and a point 10
                // along the mean of the two ray directions.
                List<Point2> Bisector (Segment seg1, Segment seg2, Point2 pick1, Point2 pick2) {
                    /* http://www.wikihow.com/Bisect-an-Angle */

                    Point2 ss1 = seg1.A, se1 = seg1.B, ss2 = seg2.A, se2 = seg2.B;
                    if (!LineXLine (ss1, se1, ss2, se2, out var pint))
                        return null;

                    double ang1 = ss1.AngleTo (se1);
                    double ang2 = ss2.AngleTo (se2);

                    // Each ray is flipped so it runs from the intersection toward its pick, the
                    // same rule used in LineLine above.
                    if (seg1.GetLie (pint) > seg1.GetLie (pick1))
                        ang1 += Math.PI;
                    if (seg2.GetLie (pint) > seg2.GetLie (pick2))
                        ang2 += Math.PI;

                    var ang = (ang1 + ang2) / 2;
                    return new List<Point2> { pint, pint.RadialMove (10, ang) };
                }
            }

            // Chooses whichever end of the arc circle's diameter at fRotAngle is nearer the
            // previous point. Inside GetTTTCircle, calls resolve to these local functions rather
            // than to the class-level ones of the same name.
            Point2 GetNearestPointOnArc (Point2 ptPrevious, Point2 ptArcCenter, double fArcRad, double fRotAngle) {
                var pt1 = ptArcCenter.RadialMove (fArcRad, fRotAngle);
                var pt2 = ptArcCenter.RadialMove (-fArcRad, fRotAngle);
                return ptPrevious.DistToSq (pt1) < ptPrevious.DistToSq (pt2) ? pt1 : pt2;
            }

            // dist is the tangency error for the chosen contact type and is 0 when the circles
            // already touch; an unknown type leaves it 0. For type 3, csa 10, arc radius 3 and
            // radius 5, dist is 2.
            Tuple<Point2, double> GetShiftedCenterAndShiftDist (Point2 ptCen, Point2 ptShiftedCen, Point2 ptArcCen, double fArcRad, double fRadius, int type) {
                /* Interior       Type I:     || CEN-ARC || + RAD - ARC_RAD
                                  Type II:    || CEN-ARC || + ARC_RAD - RAD
                   Outer          Others:     || CEN-ARC || - ARC_RAD - RAD  */
                const int typI = 1, typII = 2, other = 3;
                var ang = ptCen.AngleTo (ptArcCen);
                var csa = ptCen.DistTo (ptArcCen);
                double dist = 0;
                switch (type) {
                case typI:
                    dist = csa + fRadius - fArcRad;
                    break;

                case typII:
                    dist = csa + fArcRad - fRadius;
                    break;

                case other:
                    dist = csa - fArcRad - fRadius;
                    break;
                }

                // The move is along the direction from ptCen to the arc centre, applied to
                // ptShiftedCen so that successive corrections accumulate.
                return Tuple.Create (ptShiftedCen.RadialMove (dist, ang), dist);
            }

            int iStateFlag = 0;
            // Any two segments that compare Equal make the problem underdetermined, so null is
            // returned.
            if (s1.Equals (s2) || s2.Equals (s3) || s1.Equals (s3))
                return null;
            // Bit 2 marks s1 curved, bit 1 s2 and bit 0 s3. For example, only s2 curved gives 2,
            // which routes to LineLineArc with s2 passed as the arc.
            if (s1.IsCurved)
                iStateFlag |= 1 << 2;
            if (s2.IsCurved)
                iStateFlag |= 1 << 1;
            if (s3.IsCurved)
                iStateFlag |= 1 << 0;
            switch (iStateFlag) {
            case 0:
                return LineLineLine (3);
            case 1:
                return LineLineArc (s1, s2, s3, p1, p2, p3);
            case 2:
                return LineLineArc (s1, s3, s2, p1, p3, p2);
            case 4:
                return LineLineArc (s2, s3, s1, p2, p3, p1);
            case 3:
                return LineArcArc (s1, s2, s3, p1, p2, p3);
            case 5:
                return LineArcArc (s2, s1, s3, p2, p1, p3);
            case 6:
                return LineArcArc (s3, s2, s1, p3, p2, p1);
            case 7:
                return ArcArcArc ();
            }
            return null;
        }

        /// <summary>
        /// Rotates every point by -angle and takes the extremes, giving a box in a frame turned by
        /// angle. An empty list produces Bound2d with MaxValue minimums and MinValue maximums.
        /// </summary>
        public static Bound2d GetAlignedBound (IList<Point2> pts, double angle) {
            double cosine = Math.Cos (-angle);
            double sine = Math.Sin (-angle);
            double xMin = double.MaxValue, yMin = xMin, xMax = double.MinValue, yMax = xMax;
            for (int i = pts.Count - 1; i >= 0; i--) {
                var psi = pts[i].Rotate (sine, cosine);
                if (psi.X < xMin)
                    xMin = psi.X;
                if (psi.X > xMax)
                    xMax = psi.X;
                if (psi.Y < yMin)
                    yMin = psi.Y;
                if (psi.Y > yMax)
                    yMax = psi.Y;
            }
            return new Bound2d (xMin, yMin, xMax, yMax);
        }

        /// <summary>
        /// Picks the end of the arc circle's diameter at fRotAngle that lies nearer ptPrevious.
        /// </summary>
        internal static Point2 GetNearestPointOnArc (Point2 ptPrevious, Point2 ptArcCenter, double fArcRad, double fRotAngle) {
            var pt1 = ptArcCenter.RadialMove (fArcRad, fRotAngle);
            var pt2 = ptArcCenter.RadialMove (-fArcRad, fRotAngle);
            return ptPrevious.DistToSq (pt1) < ptPrevious.DistToSq (pt2) ? pt1 : pt2;
        }

        /// <summary>
        /// Moves ptShiftedCen toward the arc centre, measured from ptCen, by the tangency error for
        /// the given type. It returns the moved point and the signed error; types other than 1 to 3
        /// give zero.
        /// </summary>
        internal static Tuple<Point2, double> GetShiftedCenterAndShiftDist (Point2 ptCen, Point2 ptShiftedCen, Point2 ptArcCen, double fArcRad, double fRadius, int type) {
            /* Interior       Type I:     || CEN-ARC || + RAD - ARC_RAD
                              Type II:    || CEN-ARC || + ARC_RAD - RAD
               Outer          Others:     || CEN-ARC || - ARC_RAD - RAD */
            const int typI = 1, typII = 2, other = 3;
            var ang = ptCen.AngleTo (ptArcCen);
            var csa = ptCen.DistTo (ptArcCen);
            double dist = 0;
            switch (type) {
            case typI:
                dist = csa + fRadius - fArcRad;
                break;

            case typII:
                dist = csa + fArcRad - fRadius;
                break;

            case other:
                dist = csa - fArcRad - fRadius;
                break;
            }

            return Tuple.Create (ptShiftedCen.RadialMove (dist, ang), dist);
        }

        /// <summary>
        /// i1 is the point farthest from point 0, and i2 the point farthest from the line through 0
        /// and i1. Both scans start from the end with a strict &gt;, so the highest index wins a
        /// tie. The final swap keeps i1 below i2.
        /// </summary>
        public static void GetBasisPoints (IList<Point3> pts, out int i0, out int i1, out int i2) {
            if (pts.Count < 3)
                throw new ArgumentException ("Need 3 points for Lib.GetBasisPoints");
            i0 = 0;
            i1 = 1;
            i2 = 2;
            if (pts.Count == 3) // 3 points suffice
                return;
            Point3 pt0 = pts[0], pt1 = pt0;
            double fMax = -1;
            for (int i = pts.Count - 1; i >= 1; --i) { // First pt, furthest from above point
                var d = pts[i].DistToSq (pt0);
                if (d > fMax) {
                    fMax = d;
                    i1 = i;
                    pt1 = pts[i1];
                }
            }
            fMax = -1;
            for (int i = pts.Count - 1; i >= 1; --i) { // Second pt, furthest from first two
                var d = pts[i].DistToLineSq (pt0, pt1);
                if (d > fMax) {
                    fMax = d;
                    i2 = i;
                }
            }
            if (i1 > i2) {
                int i = i2;
                i2 = i1;
                i1 = i;
            }
        }

        /// <summary>
        /// Maps each line type to a numeric sequence, with Continuous mapped to an empty array.
        /// GetDashArray reads sDash, not this table.
        /// </summary>
        public static readonly IReadOnlyDictionary<ELType, double[]> DashPattern = new Dictionary<ELType, double[]> {
            [ELType.Border] = new[] { 20.0, 4.0, 20.0, 8.0, 4.0, 8.0 },
            [ELType.Center] = new[] { 16, 6.0, 4.0, 6.0 },
            [ELType.Continuous] = Array.Empty<double> (),
            [ELType.Dash] = new[] { 11.0, 5.0 },
            [ELType.Dash2] = new[] { 20.0, 12.0 },
            [ELType.DashDot] = new[] { 22.0, 4.0, 2.0, 4.0 },
            [ELType.DashDotDot] = new[] { 24.0, 6.0, 3.0, 6.0, 3.0, 6.0 },
            [ELType.Dot] = new[] { 2.0, 2.0 },
            [ELType.Hidden] = new[] { 8.0, 8.0 },
            [ELType.Phantom] = new[] { 36.0, 4.0, 8.0, 0.0, 4.0, 8.0, 4.0 }
        };

        /// <summary>
        /// GetDashArray indexes this by the integer value of an ELType, so the row order must
        /// follow the enum's numbering.
        /// </summary>
        private static readonly double[][] sDash = {
            new[] { 1.0 },
            new[] { 1.0, 1.0 },
            new[] { 4.0, 2.0 },
            new[] { 5.0, 2.0, 1.0, 2.0 },
            new[] { 5.0, 2.0, 5.0, 2.0, 1.0, 2.0 },
            new[] { 4.0, 1.0, 1.0, 1.0 },
            new[] { 6.0, 6.0 },
            new[] { 10.0, 8.0 },
            new[] { 5.0, 2.0, 1.0, 2.0, 1.0, 2.0 },
            new[] { 8.0, 2.0, 3.0, 2.0, 3.0, 2.0 }
        };

        /// <summary>
        /// Values outside the table fall back to row 0. The stored array itself is returned, not a
        /// copy.
        /// </summary>
        public static double[] GetDashArray (ELType ltype) {
            var ltypeVal = (int) ltype;
            if (ltypeVal < 0 || ltypeVal >= sDash.Length)
                ltypeVal = 0;

            return sDash[ltypeVal];
        }

        /// <summary>
        /// The product of the two edges leaving a, normalised.
        /// </summary>
        public static Vector3 GetNormal (Point3 a, Point3 b, Point3 c) => ((b - a) * (c - a)).Normalized ();

        /// <summary>
        /// Uses the spread-out points from GetBasisPoints, so it throws for fewer than three
        /// points.
        /// </summary>
        public static Vector3 GetNormal (IList<Point3> pts) {
            GetBasisPoints (pts, out int i, out int j, out int k);
            return GetNormal (pts[i], pts[j], pts[k]);
        }

        /// <summary>
        /// Graham-style scan: sort around a lowest point, prune duplicates and collinear middles,
        /// then keep only left turns. Lists of three or fewer are returned unchanged.
        /// </summary>
        public static IEnumerable<Point2> GetConvexHull (IList<Point2> pts) {
            if (pts.Count <= 3)
                return pts;

            // Orders by Y first. On equal Y the larger X compares as smaller, so p0 is the lowest
            // point and the rightmost among ties.
            System.Comparison<Point2> ymincomparison = (a, b) =>
                a.Y == b.Y ? (a.X == b.X) ? 0 : a.X < b.X ? 1 : -1 :
                a.Y < b.Y ? -1 : 1;
            Point2 p0 = pts.Min (ymincomparison);
            Stack<Point2> s = new Stack<Point2> ();
            pts = pts.OrderBy (pt => p0.AngleTo (pt)).ThenBy (pt => p0.DistTo (pt)).ToList ();

            // remove the nearer one among all points that
            // have (almost) same angle from the y-ordered datum (p0)
            for (int i = pts.Count - 1; i >= 1; --i) {
                var iref = (i + 1) % pts.Count;
                if (pts[i].EQ (pts[iref])) {
                    pts.RemoveAt (i);
                    continue;
                }
                var ang1 = p0.AngleTo (pts[i]);
                var ang2 = p0.AngleTo (pts[iref]);
                if (ang1.EQ (ang2))
                    pts.RemoveAt (p0.DistTo (pts[i]) < p0.DistTo (pts[iref]) ? i : iref);
            }

            // remove intermediary points on edge -- but careful
            // about segments where only two points could be on it
            for (int i = pts.Count - 1; i >= 1; --i) {
                var ip1 = (i + 1) % pts.Count;
                var ip2 = (i + 2) % pts.Count;
                var p1 = pts[i];
                var p2 = pts[ip1];
                var p3 = pts[ip2];
                if (p1.DistToLineSq (p2, p3) > Geo.EpSquared)
                    continue; // out of line
                if ((p2 - p1).Opposing (p3 - p2))
                    pts.RemoveAt (ip1);
            }

            int ipt = 0;
            while (ipt < pts.Count) {
                Point2 A = pts[ipt];
                if (s.Count < 2) {
                    s.Push (A);
                    ++ipt;
                    continue;
                }

                // A left turn (side 1) keeps top and advances. Collinear (side 0) keeps whichever
                // of A and top is farther from nxt. Any other result discards top and retries A
                // against the shorter stack.
                var top = s.Pop ();
                var nxt = s.Peek ();
                int side = A.ExactSide (nxt, top);
                if (side == 1) {
                    s.Push (top);
                    s.Push (A);
                    ++ipt;
                    continue;
                }
                if (side == 0) {
                    s.Push (A.DistTo (nxt) > top.DistTo (nxt) ? A : top);
                    ++ipt;
                }
            }

            // The last hull point is dropped when it lies on the line from the point before it
            // back to p0.
            if (s.Count > 2) {
                var ptEnd = s.Pop ();
                if (p0.Side (s.Peek (), ptEnd) != 0)
                    s.Push (ptEnd);
            }
            // Stack enumeration runs from the top, so reversing it returns the hull in the order
            // it was pushed.
            return s.Reverse ();
        }

        /// <summary>
        /// Returns the rotation, in degrees, after which the shape looks the same: 90 for a square,
        /// 180 for a rectangle with unequal args, 360 when there is none, and -1 for the group
        /// listed as unique. Unlisted ids throw.
        /// </summary>
        public static int GetSymmetry (ShapeId sid, double[] args) {
            switch (sid) {
            /* MULTIPLE SYMMETRIES */
            case ShapeId.Square:
                return 90;

            case ShapeId.Rectangle:
            case ShapeId.RoundRectangle:
            case ShapeId.CornerRadius:
            case ShapeId.ChamferedRectangle:
                // Reads args[0] and args[1], so these shapes need at least two arguments; equal
                // values make the shape square, giving 90.
                return args[0].EQ (args[1]) ? 90 : 180;

            case ShapeId.Obround:
            case ShapeId.DoubleD:
            case ShapeId.Diajoint:
            case ShapeId.HShape:
            case ShapeId.FourWay:
            case ShapeId.Slotting:
            case ShapeId.Parallelogram:
            case ShapeId.Ellipse:
            case ShapeId.Diamond:
                return 180;

            case ShapeId.SingleD:
            case ShapeId.Trapezoid:
            case ShapeId.Triangle:
            case ShapeId.RightTriangle:
            case ShapeId.ArcSlot:
            case ShapeId.QuadRadius:
            case ShapeId.Lance:
            case ShapeId.Louver:
            case ShapeId.SingleRadius:
            case ShapeId.TriRadius:
            case ShapeId.SquareArcSlot:
                return 360;

            case ShapeId.Hexagon:
                return 60;
            case ShapeId.Octagon:
                return 45;
            case ShapeId.EqTriangle:
                return 120;
            case ShapeId.None:
                return 360;

            /* UNIQUE SYMMETRIES */

            case ShapeId.Circle:
            case ShapeId.CenterUp:
            case ShapeId.CenterDown:
            case ShapeId.BarringUp:
            case ShapeId.BarringDown:
            case ShapeId.TappingUp:
            case ShapeId.TappingDown:
            case ShapeId.DishForm:
            case ShapeId.HalfShearUp:
            case ShapeId.HalfShearDown:
            case ShapeId.EmbossUp:
            case ShapeId.EmbossDown:
            case ShapeId.CounterSink:
                return -1;
            }
            throw new IncompleteException ("Symmetry for {0}", sid);
        }

        /// <summary>
        /// Writes each line as x21·x + y21·y + k = 0 and solves the pair by Cramer's rule, treating
        /// both as infinite lines. For (0,0)–(2,2) and (0,2)–(2,0), den is -8 and the result is
        /// (1,1).
        /// </summary>
        public static bool LineXLine (Point2 p1, Point2 p2, Point2 p3, Point2 p4, out Point2 pint) {
            pint = Point2.Nil;
            double x21 = p1.Y - p2.Y;
            double y21 = p2.X - p1.X;
            if (x21.IsZero () && y21.IsZero ())
                return false;

            double k21 = p1.X * (p2.Y - p1.Y) + p1.Y * (p1.X - p2.X);
            double x34 = p3.Y - p4.Y;
            double y34 = p4.X - p3.X;
            if (x34.IsZero () && y34.IsZero ())
                return false;

            double k34 = p3.X * (p4.Y - p3.Y) + p3.Y * (p3.X - p4.X);
            double den = x21 * y34 - x34 * y21;
            // A zero determinant means parallel or coincident lines, and pint stays Nil.
            if (den.IsZero ())
                return false;

            pint = new Point2 ((y21 * k34 - y34 * k21) / den, (k21 * x34 - k34 * x21) / den);
            return true;
        }

        /// <summary>
        /// The infinite-line hit must also lie on both segments. e converts the absolute Epsilon
        /// into a fraction of each segment's length, so a 1000-long segment allows 1e-9 beyond
        /// either end.
        /// </summary>
        public static bool LineSegXLineSeg (Point2 p1, Point2 p2, Point2 p3, Point2 p4, out Point2 pint) {
            if (!Geo.LineXLine (p1, p2, p3, p4, out pint))
                return false;
            var f = pint.LieOn (p1, p2);
            var e = Epsilon / p1.DistTo (p2);
            if ((f < -e) || (f > 1 + e)) {
                pint = Point2.Nil;
                return false;
            }
            f = pint.LieOn (p3, p4);
            e = Epsilon / p3.DistTo (p4);
            if ((f < -e) || (f > 1 + e)) {
                pint = Point2.Nil;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the closest pair of points between the infinite lines p0–p1 and p2–p3. pRet1 lies
        /// on the first line and pRet2 on the second. A second line lying on the first, or parallel
        /// directions, returns false.
        /// </summary>
        public static bool GetLineLineDist (Point3 p0, Point3 p1, Point3 p2, Point3 p3, out Point3 pRet1, out Point3 pRet2) {
            pRet1 = pRet2 = Point3.Nil;
            if (p2.DistToLineSq (p0, p1) < EpSquared && p3.DistToLineSq (p0, p1) < EpSquared)
                return false;

            // define variables for longer formulae
            double x1 = p0.X, y1 = p0.Y, z1 = p0.Z, x2 = p1.X,
                y2 = p1.Y, z2 = p1.Z, x3 = p2.X, y3 = p2.Y, z3 = p2.Z,
                x4 = p3.X, y4 = p3.Y, z4 = p3.Z, a = x4 - x3, b = y4 - y3, c = z4 - z3, m = x2 - x1, n = y2 - y1, k = z2 - z1;
            var distvec = new Vector3 (m, n, k).Normalized ();
            var firstvec = new Vector3 (a, b, c).Normalized ();
            var f = new Vector3 (-firstvec.X, -firstvec.Y, -firstvec.Z).Normalized ();
            // Unit directions that are equal or opposite mean parallel lines, so the later
            // branches never see them.
            if (distvec.EQ (firstvec) || distvec.EQ (f))
                return false;
            // first formula
            var A = 2 * a * a + 2 * b * b + 2 * c * c;
            var B = -(2 * a * m + 2 * b * n + 2 * c * k);
            var C = 2 * a * x3 - 2 * a * x1 + 2 * b * y3 - 2 * b * y1 + 2 * c * z3 - 2 * c * z1;
            var D = 2 * a * -m + 2 * b * -n + 2 * c * -k;
            // second formula 
            var E = 2 * m * m + 2 * n * n + 2 * k * k;
            var F = -2 * m * x3 + 2 * m * x1 - 2 * n * y3 + 2 * n * y1 - 2 * k * z3 + 2 * k * z1;
            double u1, u2;
            // D is -2 times the dot product of the two directions. When it is non-zero the two
            // equations are coupled and solved together.
            if (!D.IsZero ()) { // when D is non-zero, thus not parallel
                var dividingN = D * B - A * E;
                if (dividingN.IsZero ())
                    return false; // lines overlap, no shortest distance
                u2 = (A * F - C * D) / dividingN;
                u1 = (-E * u2 - F) / D;
                // first answer, second answer then generating vector to get
                // shortest distance
                pRet1 = new Point3 (x1 + m * u2, y1 + n * u2, z1 + k * u2);
                pRet2 = new Point3 (x3 + a * u1, y3 + b * u1, z3 + c * u1);
                return true;
            }
            // With D zero the directions are perpendicular and the equations separate: u2 = -F/E
            // and u1 = -C/A.
            if (!E.IsZero ()) { // parallel but not overlapping
                u2 = -F / E;
                if (A.IsZero ())
                    return false; // lines overlap, no shortest distance
                u1 = (-C - B * u2) / A;
                // first answer, second answer then generating vector
                pRet1 = new Point3 (x1 + m * u2, y1 + n * u2, z1 + k * u2);
                pRet2 = new Point3 (x3 + a * u1, y3 + b * u1, z3 + c * u1);
                return true;
            }
            return false;  // lines overlap, no shortest distance
        }

        #endregion
    }
}
