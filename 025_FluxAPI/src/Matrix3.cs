/*
 * Wraps the kernel's 4x4 transform matrix, held in Q, for the public API. Factories for rotation,
 * scaling, translation and coordinate-system mappings call the kernel and pass the result through
 * Wrap, so a null kernel matrix comes back as a null Matrix3. Products with points, vectors and
 * other matrices forward to kernel operators with m?.Q. Transform is the one member that writes
 * into data the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux.API
{
    public class Matrix3
    {
        internal readonly Flux.Matrix3    Q;
        protected internal   Matrix3(Flux.Matrix3 q) => Q = q;
        /// <summary>
        /// Returns null rather than a wrapper around null, so every wrapper built here carries a
        /// kernel matrix.
        /// </summary>
        internal static        Matrix3  Wrap(Flux.Matrix3 q) => q != null ? new Matrix3(q) : null;
        public override string ToString   () => Q.ToString();
        public override int    GetHashCode() => Q.GetHashCode();
        /// <summary>
        /// Compares the inner matrices. Every read of Identity, RotZ180 or a factory makes a new
        /// wrapper, and == is not overloaded, so use Equals or EQ rather than == to compare
        /// matrices.
        /// </summary>
        public override bool   Equals(object obj) => obj is Matrix3 q && q.Q.Equals(Q);

        /// <summary>
        /// Arguments go to the kernel in row order, with the fourth row given as dx, dy, dz and
        /// m44, matching the DX, DY, DZ and M44 properties.
        /// </summary>
        public Matrix3(
            double m11, double m12, double m13, double m14,
            double m21, double m22, double m23, double m24,
            double m31, double m32, double m33, double m34,
            double dx,  double dy,  double dz,  double m44) => Q = new Flux.Matrix3(m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, dx, dy, dz, m44);
        public Matrix3(string value) => Q = new Flux.Matrix3(value);

        public double              DX => Q.DX;
        public double              DY => Q.DY;
        public double              DZ => Q.DZ;
        public static Matrix3 Identity => Wrap(Flux.Matrix3.Identity);
        public double              M11 => Q.M11;
        public double              M12 => Q.M12;
        public double              M13 => Q.M13;
        public double              M14 => Q.M14;
        public double              M21 => Q.M21;
        public double              M22 => Q.M22;
        public double              M23 => Q.M23;
        public double              M24 => Q.M24;
        public double              M31 => Q.M31;
        public double              M32 => Q.M32;
        public double              M33 => Q.M33;
        public double              M34 => Q.M34;
        public double              M44 => Q.M44;
        public static Matrix3 RotZ180 => Wrap(Flux.Matrix3.RotZ180);
        public static Matrix3 XMirror => Wrap(Flux.Matrix3.XMirror);

        public bool                 HasMirror => Q.HasMirror;
        public bool               HasRotation => Q.HasRotation;
        public bool                HasScaling => Q.HasScaling;
        public bool                IsIdentity => Q.IsIdentity;
        public bool             IsPureRotation => Q.IsPureRotation;
        public bool              IsPureScaling => Q.IsPureScaling;
        public bool           IsPureTranslation => Q.IsPureTranslation;
        public double                ScaleFactor => Q.ScaleFactor;
        public Vector3               TranslateComponent => new Vector3(Q.TranslateComponent);

        public static Matrix3 Between(CoordSystem csFrom, CoordSystem csTo) => Wrap(Flux.Matrix3.Between(csFrom.Q, csTo.Q));
        /// <summary>
        /// Forwards to the kernel's own comparison, which is separate from Equals; a null m is
        /// passed as null.
        /// </summary>
        public bool                                                 EQ(Matrix3 m) => Q.EQ(m?.Q);
        public Matrix3                                         ExtractRotation() => Wrap(Q.ExtractRotation());
        public Point2                                         Flatten(Point3 p3) => new Point2(Q.Flatten(p3.Q));
        public static Matrix3       From(CoordSystem cs) => Wrap(Flux.Matrix3.From(cs.Q));
        public Matrix3          GetInverse() => Wrap(Q.GetInverse());
        /// <summary>
        /// The API axis enum is cast to the kernel enum, which depends on both enums sharing the
        /// same underlying values.
        /// </summary>
        public static Matrix3   Rotation(EAxis a, double angle) => Wrap(Flux.Matrix3.Rotation((Flux.EAxis)a, angle));
        public static Matrix3   Rotation(Vector3 axis, double angle) => Wrap(Flux.Matrix3.Rotation(axis.Q, angle));
        public static Matrix3   Rotation(Point3 a, Point3 b, double angle) => Wrap(Flux.Matrix3.Rotation(a.Q, b.Q, angle));
        public static Matrix3    Scaling(double f) => Wrap(Flux.Matrix3.Scaling(f));
        public static Matrix3    Scaling(double xScale, double yScale, double zScale) => Wrap(Flux.Matrix3.Scaling(xScale, yScale, zScale));
        public static Matrix3           To(Point3 org, Vector3 vx, Vector3 vy) => Wrap(Flux.Matrix3.To(org.Q, vx.Q, vy.Q));
        public CoordSystem ToCS() => new CoordSystem(Q.ToCS());
        /// <summary>
        /// The kernel transforms a newly built list of the inner vectors, and the results are
        /// written back into vecs, so the caller sees no change of order or count in vecs.
        /// </summary>
        public void Transform(IList<Vector3f> vecs) {
            // The kernel call takes a list of inner vectors, so the wrapper values are copied into
            // a new List first.
            var list = vecs.Select(a => a.Q).ToList();
            Q.Transform(list);
            // Writing back by index needs a writable vecs; a read-only IList such as a
            // ReadOnlyCollection throws NotSupportedException on the first assignment.
            for (int i = 0; i < vecs.Count; i++) vecs[i] = new Vector3f(list[i]);
        }
        public static Matrix3 Translation(double dx, double dy, double dz) => Wrap(Flux.Matrix3.Translation(dx, dy, dz));
        public static Matrix3 Translation(Vector3 vec) => Wrap(Flux.Matrix3.Translation(vec.Q));
        public Matrix3 WithoutScaling() => Wrap(Q.WithoutScaling());
        public static Matrix3 ZRotation(Point3 org, double angle) => Wrap(Flux.Matrix3.ZRotation(org.Q, angle));
        public static Matrix3 ZRotation(double angle) => Wrap(Flux.Matrix3.ZRotation(angle));

        public static Matrix3 operator *(Matrix3 left, Matrix3 right) => Wrap(left?.Q * right?.Q);
        /// <summary>
        /// Unlike the other vector products, this one returns a matrix. Its left side may be null
        /// and is passed on as null.
        /// </summary>
        public static Matrix3 operator *(Matrix3 left, Vector3 right) => Wrap(left?.Q * right.Q);
        public static Point3 operator *(Point3 p, Matrix3 m) => new Point3(p.Q * m?.Q);
        /// <summary>
        /// A 2D point times a 3D matrix yields a 3D point, and the kernel operator handles the step
        /// from two coordinates to three.
        /// </summary>
        public static Point3 operator *(Point2 p, Matrix3 m) => new Point3(p.Q * m?.Q);
        public static Point3f operator *(Point3f p, Matrix3 m) => new Point3f(p.Q * m?.Q);
        public static Vector3 operator *(Vector3 v, Matrix3 m) => new Vector3(v.Q * m?.Q);
        public static Vector3 operator *(Vector2 v, Matrix3 m) => new Vector3(v.Q * m?.Q);
        public static Vector3f operator *(Vector3f v, Matrix3 m) => new Vector3f(v.Q * m?.Q);
    }
}
