/*
 * Holds a circular arc in 3D, given by its two ends, a point it passes through and its center. It
 * can sample the arc at even path-length steps or split it at a path offset. Span is the angle
 * from the start to the through-point plus the angle from there to the end, and Length is Span
 * times Radius.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
    internal partial class SamplableArc3
    {
        private readonly Point3 mA;
        private readonly Point3 mB;
        private readonly Point3 mThru;
        private readonly Point3 mCenter;

        public SamplableArc3(Point3 a, Point3 b, Point3 thru, Point3 center)
        {
            mA = a;
            mB = b;
            mThru = thru;
            mCenter = center;
        }
        public double Length => Span * Radius;
        public double Span => ComputeArcSpan(mA, mB, mThru, mCenter);
        public (Point3 a, Point3 b, Point3 thru, Point3 center) Arc3Params => (mA, mB, mThru, mCenter);

        /// <summary>
        /// Each sample is the center plus a radius vector that starts at the start point and is
        /// turned about v2 by deltaLie·Span per step, which works out to actualStride/Radius. With
        /// radius 2 and an actual stride of 0.5, each step turns 0.25 rad. strideCount+1 samples
        /// are produced, with offsets 0, actualStride, 2·actualStride, and so on.
        /// </summary>
        public IEnumerable<(Point3 pos, double lieOffset)> GetStrideSamples(double stride)
        {
            var v1 = (mA - mCenter).Normalized();
            var v2 = (v1 * (mThru - mCenter).Normalized());

            (double actualStride, int strideCount) = TrimUtil.ComputeActualStride(Length, stride);

            var deltaLie = actualStride / Length;
            Matrix3 dRot = Matrix3.Rotation(v2, deltaLie  * Span);
            Vector3 v = v1 * Radius;

            double offset = 0;
            for (int ii = 0; ii <= strideCount; ii++)
            {
                yield return (mCenter + v, offset);
                v *= dRot;
                offset += actualStride;
            }
        }

        /// <summary>
        /// Cuts at path length sliceOffset, where lie is the angle swept to the cut point p1. The
        /// first piece runs from the start to p1 with its through-point at lie/2. The second runs
        /// from p1 to the end with its through-point oSpan/2 beyond p1. Both pieces keep the
        /// original center. For example, radius 2 and offset 1 give lie 0.5 rad.
        /// </summary>
        public static (SamplableArc3 a, SamplableArc3 b) OffsetSliced(SamplableArc3 arc, double sliceOffset) 
        {
            var lie = sliceOffset / arc.Radius;

            var oSpan = arc.Span - lie;

            Vector3 v1 = (arc.mA - arc.mCenter);
            Vector3 v2 = (arc.mThru - arc.mCenter);
            Vector3 v3 = (arc.mB - arc.mCenter);
            Vector3 v4 = (v1 * v2);

            Vector3 v5 = v1 * Matrix3.Rotation(v4, lie);
            Vector3 v6 = v1 * Matrix3.Rotation(v4, lie / 2);
            Vector3 v7 = v5 * Matrix3.Rotation(v4, oSpan / 2);

            Point3 p1 = arc.mCenter + v5;
            Point3 p2 = arc.mCenter + v6;
            Point3 p3 = arc.mCenter + v7;

            return (new SamplableArc3(arc.mA, p1, p2, arc.mCenter),
                new SamplableArc3(p1, arc.mB, p3, arc.mCenter));
        }

        /// <summary>
        /// Returns radius·(1 − cos(span/2)), the height of the arc above the midpoint of its chord;
        /// a half circle of radius 1 gives 1.
        /// </summary>
        private static double ComputeArcBulge(Point3 a, Point3 b, Point3 midPoint, Point3 center)
        {
            var v1 = a - center;
            var v2 = b - center;
            var v3 = midPoint - center;

            var span = v1.AngleTo(v3) + v3.AngleTo(v2);

            return v1.Length * (1 - Math.Cos(span / 2));
        }

        /// <summary>
        /// Going through MidPoint decides which side of the circle the arc takes, so a span beyond
        /// a half turn is measured as two parts added together.
        /// </summary>
        private static double ComputeArcSpan(Point3 a, Point3 b, Point3 MidPoint, Point3 Center)
        {
            var v1 = a - Center;
            var v2 = b - Center;
            var v3 = MidPoint - Center;

            var span = v1.AngleTo(v3) + v3.AngleTo(v2);

            return span;
        }

        private static Vector3 GetTangent(Point3 a, Point3 b, Point3 thru, Point3 center, bool atEnd)
        {
            var v1 = (a - center).Normalized();
            var v2 = (b - center).Normalized();
            var v3 = (thru - center).Normalized();

            return atEnd ? v3 * v2 * v2 : v1 * v3 * v1;
        }
    }
}
