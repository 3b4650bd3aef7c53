/*
 * Holds small planar geometry types. CircularArc2 describes an arc by its center, radius, middle
 * angle and angular span. It lazily builds a two-vertex polyline for its bound, end points and
 * sampled positions. Stance2 pairs a position with an attitude vector. CurvStance2 adds a
 * curvature to a stance so that a center of curvature can be recovered. The Flipped methods return
 * new objects with the attitude reversed.
 */
using System;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// A circular arc
    /// </summary> 
    internal class CircularArc2
    {
        /// <summary>
        /// Built on first use by Arc.
        /// </summary>
        private Pline _arc;
        private readonly double mRadius;
        private readonly double mAngle;
        private readonly double mSpan;
        private readonly bool mCCW;

        private Bound2 _bound = Bound2.Empty;

        private double _length = Double.NaN;

        /// <summary>
        /// angle is the arc's middle direction from the center; span is in radians and is split
        /// evenly on either side of it.
        /// </summary>
        public CircularArc2(Point2 center, double radius, double angle, double span, bool ccw)
        {
            Center = center;
            mRadius = radius;
            mAngle = angle;
            mSpan = span;
            mCCW = ccw;
        }

        public Bound2 Bound
        {
            get
            {
                if (_bound.IsEmpty)
                {
                    _bound.Union(Center);
                    _bound.Union(Arc.Bound);
                }

                return _bound;
            }
        }

        public Point2 Center { get; }

        public double Curv => 1 / mRadius;

        public double Length
        {
            get
            {
                if (_length.IsNaN())
                {
                    // Radius times span in radians, so radius 2 with span π/2 gives π.
                    _length = mRadius * mSpan;
                }

                return _length;
            }
        }

        public Point2 Start => Arc.Segs.First().A;

        public Point2 End => Arc.Segs.First().B;

        public (Point2 center, Point2 pos) GetRadialAtLie(double lie)
        {
            return (Center, Arc.GetPointAt(lie));
        }

        private Pline Arc
        {
            get
            {
                if (_arc == null)
                {
                    _arc = new Pline();
                    //Add start
                    _arc.Add(Center.RadialMove(mRadius,
                        mAngle + (mCCW ? (-mSpan / 2) : (mSpan / 2))),
                        Center,
                        mCCW);

                    //Add end - ignore the radius and sense parameters
                    _arc.Add(Center.RadialMove(mRadius,
                        mAngle + (mCCW ? (mSpan / 2) : (-mSpan / 2))));
                }

                return _arc;
            }
        }
    }

    public class Stance2
    {
        public Stance2(Point2 position, Vector2 attitude)
        {
            Position = position;
            Attitude = attitude;
        }

        public static Stance2 CreateNormalized(Point2 position, Vector2 attitude)
        {
            return new Stance2(position, attitude.Normalized());
        }

        public Point2 Position { get; }

        public Vector2 Attitude { get; }

        public Stance2 Flipped()
        {
            return new Stance2(Position, -Attitude);
        }
    }

    public class CurvStance2
    {
        public CurvStance2(Stance2 stance, double curv)
        {
            this.Stance = stance;
            Curv = curv;
        }

        public Vector2 Attitude => this.Stance.Attitude;

        public double Curv { get; }

        public Point2 Position => this.Stance.Position;

        public Stance2 Stance { get; }

        public Point2 GetCenter()
        {
            var pos = Position;
            // Moves 1/Curv from the position, opposite the attitude, so the attitude points away
            // from the center; a curvature of zero gives an infinite distance.
            return pos.RadialMove(1 / Curv, Attitude.Slope - Math.PI);
        }

        public CurvStance2 Flipped()
        {
            return new CurvStance2(Stance.Flipped(), Curv);
        }
    }
}
