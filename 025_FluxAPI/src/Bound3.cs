/*
 * Wraps the kernel's 3D bounding box as a readonly value type. Constructors map API sizes, points,
 * strings or other boxes to inner values, and one of them also passes a transform. Every query,
 * span and operator forwards to the inner Flux.Bound3 and wraps what it returns.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.API
{
    public readonly struct Bound3
    {
        //--------------------------------------------------
        internal readonly Flux.Bound3   Q;
        internal Bound3(Flux.Bound3 fbound) => Q = fbound;
        public override string ToString() => Q.ToString();

        //--------------------------------------------------
        public Bound3(double xmin, double ymin, double zmin, double xmax, double ymax, double zmax) => Q = new Flux.Bound3(xmin, ymin, zmin, xmax, ymax, zmax);
        public Bound3(Size3 size) => Q = new Flux.Bound3(size.Q);
        public Bound3(string value) => Q = new Flux.Bound3(value);
        public Bound3(IEnumerable<Bound3> bounds) => Q = new Flux.Bound3(bounds.Select(a => a.Q));
        public Bound3(IEnumerable<Point3f> pts) => Q = new Flux.Bound3(pts.Select(a => a.Q));
        public Bound3(IEnumerable<Point3> pts) => Q = new Flux.Bound3(pts.Select(a => a.Q));

        /// <summary>
        /// A null xfm is passed to the kernel as null rather than rejected here.
        /// </summary>
        public Bound3(IEnumerable<Point3f> pts, Matrix3 xfm) => Q = new Flux.Bound3(pts.Select(a => a.Q), xfm?.Q);

        //--------------------------------------------------
        public static Bound3    Empty => new Bound3(Flux.Bound3.Empty);
        public float XMax => Q.XMax;
        public float XMin => Q.XMin;
        public float YMax => Q.YMax;
        public float YMin => Q.YMin;
        public float ZMax => Q.ZMax;
        public float ZMin => Q.ZMin;
        public double        Diagonal => Q.Diagonal;
        /// <summary>
        /// Passes a, b and f straight to the kernel; no range check on f is made here.
        /// </summary>
        public static Bound3    Interp(Bound3 a, Bound3 b, double f) => new Bound3(Flux.Bound3.Interp(a.Q, b.Q, f));
        /// <summary>
        /// Allocates a new array of new Point3f wrappers on each read, so keep the result when you
        /// need it inside a loop.
        /// </summary>
        public Point3f[]        Hull => Q.Hull.Select(a => new Point3f(a)).ToArray();
        public bool             IsEmpty => Q.IsEmpty;
        public bool             IsZero => Q.IsZero;
        public Size3            Size => new Size3(Q.Size);

        public double        Volume => Q.Volume;
        /// <summary>
        /// Each span read wraps the kernel's range in a new DRange.
        /// </summary>
        public DRange       XSpan => new DRange(Q.XSpan);
        public DRange       YSpan => new DRange(Q.YSpan);
        public DRange       ZSpan => new DRange(Q.ZSpan);

        //--------------------------------------------------
        public static Bound3    operator +(Bound3 a, Bound3 b) => new Bound3(a.Q + b.Q);
        public static Bound3    operator +(Bound3 a, Vector3 vec) => new Bound3(a.Q + vec.Q);
    }
}
