/*
 * A reference-type wrapper over the kernel's 2D affine matrix, which it holds in Q. Factories and
 * operators call the kernel and pass the result through Wrap, so a null kernel result becomes a
 * null Matrix2. Point, vector and float products forward with m?.Q.
 */
using System;

namespace Flux.API
{
    public class Matrix2
    {
        internal readonly Flux.Matrix2    Q;
        protected internal   Matrix2(Flux.Matrix2 q) => Q = q;
        /// <summary>
        /// Maps a null kernel matrix to null instead of a wrapper around null, so every wrapper it
        /// builds has a non-null Q.
        /// </summary>
        internal static        Matrix2  Wrap(Flux.Matrix2 q) => q != null ? new Matrix2(q) : null;
        public override string ToString   () => Q.ToString();
        public override int    GetHashCode() => Q.GetHashCode();
        /// <summary>
        /// Equality compares the inner matrices. Each read of Identity or a factory builds a new
        /// wrapper, and == is not overloaded, so == only compares references; use Equals or EQ to
        /// compare matrices.
        /// </summary>
        public override bool    Equals(object obj) => obj is Matrix2 q && q.Q.Equals(Q);
        public Matrix2(double m11, double m12, double m21, double m22, double dx, double dy) => Q = new Flux.Matrix2(m11, m12, m21, m22, dx, dy);
        public Matrix2(string values) => Q = new Flux.Matrix2(values);
        public double          DX => Q.DX;
        public double          DY => Q.DY;
        public static Matrix2 HMirror => Wrap(Flux.Matrix2.HMirror);
        public static Matrix2 Identity => Wrap(Flux.Matrix2.Identity);
        public double              M11 => Q.M11;
        public double              M12 => Q.M12;
        public double              M21 => Q.M21;
        public double              M22 => Q.M22;
        public static Matrix2 VMirror => Wrap(Flux.Matrix2.VMirror);
        public bool                      IsIdentity => Q.IsIdentity;
        public bool                      IsMirror => Q.IsMirror;
        public bool            EQ(Matrix2 xfm) => Q.EQ(xfm?.Q);
        public Matrix2 GetInverse() => Wrap(Q.GetInverse());
        public static Matrix2 Mirror(Point2 p1, Point2 p2) => Wrap(Flux.Matrix2.Mirror(p1.Q, p2.Q));
        public static Matrix2 Rotation(Point2 cen, double angle) => Wrap(Flux.Matrix2.Rotation(cen.Q, angle));
        public static Matrix2 Scaling(Point2 cen, double xscale, double yscale) => Wrap(Flux.Matrix2.Scaling(cen.Q, xscale, yscale));
        public Matrix3 ToMatrix3() => Matrix3.Wrap(Q.ToMatrix3());
        public static Matrix2 Translation(double dx, double dy) => Wrap(Flux.Matrix2.Translation(dx, dy));
        /// <summary>
        /// Either operand may be null; it is passed on as null, and a null product comes back as
        /// null through Wrap.
        /// </summary>
        public static Matrix2 operator *(Matrix2 a, Matrix2 b) => Wrap(a?.Q * b?.Q);
        public static Point2 operator *(Point2 p, Matrix2 m) => new Point2(p.Q * m?.Q);
        public static Point2f operator *(Point2f p, Matrix2 m) => new Point2f(p.Q * m?.Q);
        public static Vector2 operator *(Vector2 v, Matrix2 m) => new Vector2(v.Q * m?.Q);
        public static float operator *(float f, Matrix2 m) => f * m?.Q;
    }
}
