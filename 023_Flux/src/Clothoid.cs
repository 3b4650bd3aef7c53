/*
 * Builds clothoid transition spirals as cached polylines and answers geometric queries on them.
 * ClothoidSpiral2 holds the spiral's parameters: start point, start angle, length, terminal radius
 * and turning sense. It samples them into a PointsCurve2 the first time the curve is needed.
 * Positions come from that polyline, while tangent angles and curvature come from closed-form
 * formulas. PointsCurve2 lazily caches segment lengths, total length and bound, and maps a 0..1
 * fraction to a point. Transformations return new objects instead of changing existing ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux
{
    #region Traits

    //The clothoid is a log-like spiral with continuously increasing curvature.
    //The form of curvature-slope increases linearly with arc length - this makes
    //it a particularly useful shape for transitioning between linear and arc curves.
    #endregion

    /// <summary>
    /// Classic spiral transition curve - from zero curvature to maximum curvature.
    /// </summary>
    internal class ClothoidSpiral2
    {
        /// <summary>
        /// The sampled points are built on first use by mCurve, or handed in by Transformed so a
        /// transformed spiral reuses the mapped polyline instead of resampling.
        /// </summary>
        private PointsCurve2 _curve;
        private readonly bool mCCW;

        private double _asqrd = Double.NaN;

        public ClothoidSpiral2(double arcLength, double terminalRadius, bool ccw)
            : this(Point2.Zero, 0, arcLength, terminalRadius, ccw)
        {
        }

        public ClothoidSpiral2(Point2 zeroCurvPt, double zeroCurvAngle,
            double arcLength, double terminalRadius, bool ccw)
        {
            ZeroPt = zeroCurvPt;
            ZeroAngle = zeroCurvAngle;
            Length = arcLength;
            TerminalRadius = terminalRadius;
            mCCW = ccw;
        }

        //Analogous to an eigValue in the defining curve equation,
        //this parameter carefully regulates the curves spread. It is
        //the product of its arc-length and terminal radius.
        public double ASqrd => _asqrd.IsNaN() ? (_asqrd = Length * TerminalRadius) : _asqrd;

        public Bound2 Bound => mCurve.Bound;

        public double Length { get; }

        public double TerminalRadius { get; }

        public double ZeroAngle { get; }

        public Point2 ZeroPt { get; }

        /// <summary>
        /// lie is a 0..1 fraction of Length, and the radius at arc length s is ASqrd/s. With Length
        /// 10 and TerminalRadius 5, a lie of 0.5 gives 50/5 = 10. At lie 0 the division gives
        /// infinity, which is capped to a large finite radius. The center lies on the normal, to
        /// the left of the tangent when ccw and to the right otherwise.
        /// </summary>
        public Point2 ComputeCenterOfCurv(double lie)
        {
            var pt = mCurve.GetPointAt(lie);
            var lenAt = lie * Length;
            var tanAngle = ComputeTangentAngleAtOffset(lenAt);
            var radiusAt = ASqrd / lenAt;
            if (Double.IsInfinity(radiusAt))
            {
                radiusAt = 10000000;
            }
            return pt.RadialMove(radiusAt, tanAngle + (mCCW ? (Math.PI / 2) : -(Math.PI / 2)));
        }

        /// <summary>
        /// Undoes ZeroPt and ZeroAngle on the final sampled point, then negates Y for clockwise
        /// spirals so the result is always in counterclockwise standard form.
        /// </summary>
        public Point2 ComputeStdFormMaxCurvPoint()
        {
            var xf = Matrix2.Translation(-ZeroPt.X, -ZeroPt.Y);
            xf *= Matrix2.Rotation(-ZeroAngle);
            var lastArr = new[] { mCurve.Last };
            xf.Transform(lastArr);
            return mCCW ? lastArr[0] : Geo.P2(lastArr[0].X, -lastArr[0].Y);
        }

        /// <summary>
        /// Curvature rises linearly from 0 at lie 0 to 1/TerminalRadius at lie 1, because
        /// Length/ASqrd equals that reciprocal.
        /// </summary>
        public double GetCurv(double lie)
        {
            return (lie * Length / ASqrd);
        }

        public (Point2 center, Point2 pos) GetRadialAtLie(double lie)
        {
            var pt = mCurve.GetPointAt(lie);
            var lenAt = lie * Length;
            var tanAngle = ComputeTangentAngleAtOffset(lenAt);
            var radiusAt = ASqrd / lenAt;
            if (Double.IsInfinity(radiusAt))
            {
                radiusAt = 10000000;
            }
            return (pt.RadialMove(radiusAt, tanAngle + (mCCW ? (Math.PI / 2) : -(Math.PI / 2))), pt);
        }

        public ClothoidSpiral2 Transformed(Matrix2 m)
        {
            // The zero point is mapped directly, but the angle is recovered from the image of a
            // unit vector from the origin so that translation does not alter it; a mirror reverses
            // the sense.
            var zsArr = new[] { ZeroPt, Point2.Zero, Point2.Zero.RadialMove(1, ZeroAngle) };
            m.Transform(zsArr);
            var zs = zsArr[0];
            var zsAng = zsArr[1].AngleTo(zsArr[2]);

            return new ClothoidSpiral2(zs, zsAng, Length, TerminalRadius, m.IsMirror ? !mCCW : mCCW)
            {
                _curve = mCurve.Transformed(m)
            };
        }

        public ClothoidSpiral2 Reoriented(Point2 zeroPt, double zeroAngle)
        {
            var mat = Matrix2.Translation(zeroPt - ZeroPt);
            mat *= Matrix2.Rotation(zeroPt, zeroAngle - ZeroAngle);
            return Transformed(mat);
        }

        //The sign of the term is trivially flipped depending on left /right orientation
        private double ComputeTangentAngleAtOffset(double length)
        {
            // length is an arc length, not a fraction. The heading turns by s²/(2·ASqrd), so s 10
            // with ASqrd 50 turns 1 radian.
            return (mCCW ? 1 : -1) * ((length * length) / (2 * ASqrd)) + ZeroAngle;
        }

        private IEnumerable<Point2> ComputeClothoidSpiralPoints(double deltaLengthHint = 0.1)
        {
            yield return ZeroPt;
            // Adding one hint before dividing keeps each step at about the hint or shorter: Length
            // 1 with hint 0.25 gives 5 steps of 0.2.
            var steps = (int)((Length + deltaLengthHint) / deltaLengthHint);
            var dLen = Length / steps;
            var tanPt = ZeroPt;

            for (int i = 1; i <= steps; i++)
            {
                //Don't use tIn from vertex to vertex, for special cases (small radius / long-arcLength)
                //this causes short incoming tangents to jump the arc.
                var tan = ComputeTangentAngleAtOffset(dLen * i);
                // Each step advances dLen along the heading at the step's far end, giving steps +
                // 1 points including ZeroPt.
                var nextPt = Geo.P2(
                    tanPt.X + (dLen * Math.Cos(tan)),
                    tanPt.Y + (dLen * Math.Sin(tan)));
                yield return nextPt;
                tanPt = nextPt;
            }
        }

        private PointsCurve2 mCurve => _curve ?? (_curve = new PointsCurve2(ComputeClothoidSpiralPoints()));
    }

    internal class PointsCurve2
    {
        private double[] _lengths;
        private readonly List<Point2> mPoints;

        private Bound2 _bound = Bound2.Empty;
        private double _length = Double.NaN;

        public PointsCurve2(IEnumerable<Point2> pts)
        {
            mPoints = pts.ToList();
        }

        public Bound2 Bound
        {
            get { return _bound.IsEmpty ? (_bound = new Bound2(mPoints)) : _bound; }
        }

        public double Length
        {
            get { return _length.IsNaN() ? (_length = SegLengths.Sum()) : _length; }
        }

        public Point2 Last => mPoints.Last();

        /// <summary>
        /// The loop subtracts whole segments until the remainder fits in one, then interpolates.
        /// Segments 2 and 3 with lie 0.6 give 3, which passes the first segment and lands at 1/3 of
        /// the second.
        /// </summary>
        public Point2 GetPointAt(double lie)
        {
            var lenAt = lie * Length;

            for (int i = 0; i < SegLengths.Length; i++)
            {
                var l = SegLengths[i];
                if (lenAt <= l)
                {
                    return Point2.Along(mPoints[i], mPoints[i + 1], lenAt / l);
                }
                lenAt -= l;
            }

            // Rounding can leave lie 1 just past the final segment, so it returns the last point;
            // any other overrun throws.
            if (lie == 1)
            {
                return mPoints.Last();
            }

            throw new ArgumentOutOfRangeException(nameof(lie));
        }

        /// <summary>
        /// Transforms a copy of the point list and wraps it in a new curve whose caches start
        /// empty.
        /// </summary>
        public PointsCurve2 Transformed(Matrix2 m)
        {
            var pts = mPoints.ToList();
            m.Transform(pts);
            return new PointsCurve2(pts);
        }

        private double[] SegLengths
        {
            get
            {
                if (_lengths == null)
                {
                    // There is one entry per consecutive point pair: entry i is the distance from
                    // point i to point i+1.
                    _lengths = new double[mPoints.Count - 1];
                    var idx = 0;
                    mPoints.ForEachPair((a, b) =>
                    {
                        _lengths[idx++] = a.DistTo(b);
                    });
                }

                return _lengths;
            }
        }
    }
}
