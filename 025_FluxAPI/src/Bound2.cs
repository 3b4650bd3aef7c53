/*
 * A value type that wraps the kernel's 2D bounding box. Constructors turn API points, plines,
 * sizes, strings or other boxes into their inner values and build a Flux.Bound2. Properties and
 * operators forward to that box and wrap the result in a new Bound2. Because it is a readonly
 * struct, each operation returns a new value and leaves this one unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.API
{
    public readonly struct Bound2
    {
        //--------------------------------------------------
        internal readonly Flux.Bound2 Q;

        internal Bound2(Flux.Bound2 fbound) => Q = fbound;
        public override string ToString() => Q.ToString();

        //--------------------------------------------------
        public Bound2(double left, double bottom, double right, double top) => Q = new Flux.Bound2(left, bottom, right, top);
        public Bound2(string value) => Q = new Flux.Bound2(value);
        public Bound2(Point2 a, Point2 b) => Q = new Flux.Bound2(a.Q, b.Q);
        public Bound2(Point2 a) => Q = new Flux.Bound2(a.Q);
        public Bound2(IEnumerable<Point2> pts) => Q = new Flux.Bound2(pts.Select(a => a.Q));
        public Bound2(IEnumerable<Point2f> pts) => Q = new Flux.Bound2(pts.Select(a => a.Q));
        public Bound2(IEnumerable<Pline> plines) => Q = new Flux.Bound2(plines.Select(a => a.Q));
        public Bound2(IEnumerable<Bound2> bounds) => Q = new Flux.Bound2(bounds.Select(a => a.Q));
        public Bound2(Size2 size) => Q = new Flux.Bound2(size.Q);

        //--------------------------------------------------
        public static Bound2   Empty => new Bound2(Flux.Bound2.Empty);
        public float   XMax              => Q.XMax;
        public float   Width             => Q.Width;
        public float   Height            => Q.Height;
        public Bound2  InflatedL(double dist) => new Bound2(Q.InflatedL(dist));
        public bool    Contains(Bound2 other) => Q.Contains(other.Q);
        public float   XMin              => Q.XMin;
        public float   YMax              => Q.YMax;
        public float   YMin              => Q.YMin;
        public static Bound2    Zero => new Bound2(Flux.Bound2.Zero);

        //--------------------------------------------------
        public static Bound2   operator *(Bound2 b, Matrix2 m) => new Bound2(b.Q * m?.Q);
        public static Bound2   operator +(Bound2 b, Point2 p) => new Bound2(b.Q + p.Q);
        public static Bound2   operator +(Bound2 a, Bound2 b) => new Bound2(a.Q + b.Q);
        public static Bound2   operator *(Bound2 a, Bound2 b) => new Bound2(a.Q * b.Q);
        public static Bound2   operator *(Bound2 b, Matrix3 xfm) => new Bound2(b.Q * xfm?.Q);
    }
}
