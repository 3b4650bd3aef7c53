using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;


namespace Flux;


/// <summary>
///     <b>Matrix3</b> is a 4x4 transform matrix used to represent three-dimensional translations, rotations, scales, and
///     mirrors.
/// </summary>
[AuPrimitive]
public class Matrix3
{
    #region  ========== Matrix3 components ===========



    /// <summary>
    ///     The Matrix3 components.
    /// </summary>
    public double M11;

    public double M12;
    public double M13;
    public double M14;

    public double M21;
    public double M22;
    public double M23;
    public double M24;

    public double M31;
    public double M32;
    public double M33;
    public double M34;


    /// <summary>
    ///     Translation component.
    /// </summary>
    public double DX;

    public double DY;
    public double DZ;

    public double M44;



    #endregion


    #region ====== Construction/Computing ======



    /// <summary>
    ///     Initializes the matrix from individual data values. The
    ///     translation is in the fourth row.
    /// </summary>
    public Matrix3(double m11, double m12, double m13, double m14,
        double m21, double m22, double m23, double m24,
        double m31, double m32, double m33, double m34,
        double dx, double dy, double dz, double m44)
    {
        M11 = m11;
        M12 = m12;
        M13 = m13;
        M14 = m14;

        M21 = m21;
        M22 = m22;
        M23 = m23;
        M24 = m24;

        M31 = m31;
        M32 = m32;
        M33 = m33;
        M34 = m34;

        DX = dx;
        DY = dy;
        DZ = dz;

        M44 = m44;
        ComputeFlags();
    }



    /// <summary>
    ///     Internal ctor for building up a matrix when the flags are already known.
    /// </summary>
    private Matrix3(double m11, double m12, double m13, double m14,
        double m21, double m22, double m23, double m24,
        double m31, double m32, double m33, double m34,
        double dx, double dy, double dz, double m44,
        EFlag flag)
    {
        M11 = m11;
        M12 = m12;
        M13 = m13;
        M14 = m14;

        M21 = m21;
        M22 = m22;
        M23 = m23;
        M24 = m24;

        M31 = m31;
        M32 = m32;
        M33 = m33;
        M34 = m34;

        DX = dx;
        DY = dy;
        DZ = dz;

        M44 = m44;
        mFlags = flag;
    }


    public static Matrix3 Alloc()
    {
        return new Matrix3();
    }

    private Matrix3()
    {
    }


    /// <summary>
    /// Returns the transform that converts a point in coordinate system csFrom to a point in csTo.
    /// </summary>
    public static Matrix3 Between(CoordSystem csFrom, CoordSystem csTo)
    {
        return From(csFrom) * To(csTo);
    }



    public static Matrix3 From(CoordSystem cs)
    {
        // From is the inverse of To: the translation is undone first, then the three axis
        // rotations in the reverse order with positive angles.
        ComposeHelper(cs.VecX, cs.VecY, out var rx, out var ry, out var rz);
        return Translation(-(Vector3)cs.Org) *
               Rotation(Vector3.YAxis, ry) * Rotation(Vector3.ZAxis, rz) * Rotation(Vector3.XAxis, rx);
    }



    /// <summary>
    ///     Returns a transform that interpolates between two transforms
    /// </summary>
    public static Matrix3 Interp(double lie, Matrix3 xfm1, Matrix3 xfm2)
    {
        // The end values return the given matrix instances themselves, not copies.
        if (lie.EQ(1.0))
            return xfm2;
        if (lie.IsZero())
            return xfm1;
        // Both transforms are turned into coordinate systems and blended with SlerpCS, so the
        // result is rebuilt from position and orientation only.
        var cs1_w = CoordSystem.World * xfm1; //  World [xfm1]-> CS1 -> World
        var cs2_w = CoordSystem.World * xfm2; //  World [xfm2]-> CS2 -> World
        var cs_temp = cs1_w.SlerpCS(cs2_w, lie); //  World -> CS1 -> C? -> CS2 -> World
        return To(cs_temp); //  CST -> C? -> World
    }



    /// <summary>Map a 2-D viewing rectangle into world coordinates</summary>
    /// <param name="window">Rectangle to be remapped</param>
    /// <param name="cxViewport">Viewport width</param>
    /// <param name="cyViewport">Viewport height</param>
    /// <returns>orthographic transform for the given window and client area size</returns>
    public static Matrix3 ModelViewProjection(Bound2 window, int cxViewport, int cyViewport)
    {
        var mid = (Point2)window.Midpoint;
        // Each half-extent is at least 1 so that a degenerate window does not produce an infinite
        // scale.
        var xRange = System.Math.Max(window.Width / 2, 1.0);
        var yRange = System.Math.Max(window.Height / 2, 1.0);

        var aspectRatio = System.Math.Max(cxViewport, 1.0) / System.Math.Max(cyViewport, 1.0);
        // The smaller range is widened to match the viewport's aspect ratio. Example: a 10x2
        // window on a 100x100 viewport gives xRange 5 and yRange 1; since 5 > 1, yRange becomes 5
        // and both axes scale by 0.2.
        if (xRange / yRange > aspectRatio)
            yRange = xRange / aspectRatio;
        else
            xRange = yRange * aspectRatio;

        return Translation(-mid.X, -mid.Y, 0) * Scaling(1 / xRange, 1 / yRange, 1);
    }


    /// <summary>
    ///     Create an orthographic transform with the given bounding box.
    /// </summary>
    public static Matrix3 Orthographic(double left, double right, double bottom, double top, double near, double far)
        /*
     * The computation is as follows:
     *
     *  xScale = delta(ClipX) / delta(Left, Right)
     *         = 2 / (Right - Left)
     *  xTranslate = MidPoint(ClipX) - MidPoint(Left, Right) * xScale
     *             = (-1 + 1)/2 - (Left + Right)/2 * xScale
     *             = -(Left + Right)/2 * xScale
     *
     *  The same applies to y and z, with z negated.
     */
    {
        // Example: left = 0, right = 4 gives xs = 0.25, a scale of 0.5 and a translation of -1, so
        // x = 0 maps to -1 and x = 4 maps to 1. Equal bounds divide by zero.
        var xs = 1 / (right - left);
        var ys = 1 / (top - bottom);
        var zs = 1 / (far - near);

        return new Matrix3(
            2 * xs, 0.0, 0.0, 0.0,
            0.0, 2 * ys, 0.0, 0.0,
            0.0, 0.0, -2 * zs, 0.0,

            -xs * (right + left), -ys * (top + bottom), -zs * (near + far), 1);
    }



    /// <summary>
    /// Angles are in radians. Any axis other than X or Y falls to the Z case. A zero angle returns
    /// the shared Identity instance.
    /// </summary>
    public static Matrix3 Rotation(EAxis a, double angle)
    {
        if (angle.IsZero())
            return Identity;
        var c = System.Math.Cos(angle);
        var s = System.Math.Sin(angle);
        Matrix3 mat;
        switch (a)
        {
            case EAxis.X: // x constant -> rotation about the x-axis
                mat = new Matrix3(1, 0, 0, 0,
                    0, c, s, 0,
                    0, -s, c, 0,
                    0, 0, 0, 1, EFlag.Rotate);
                break;

            case EAxis.Y: // y constant -> rotation about the y-axis
                mat = new Matrix3(c, 0, -s, 0,
                    0, 1, 0, 0,
                    s, 0, c, 0,
                    0, 0, 0, 1, EFlag.Rotate);
                break;

            default: // z constant -> rotation about the z-axis
                mat = new Matrix3(c, s, 0, 0,
                    -s, c, 0, 0,
                    0, 0, 1, 0,
                    0, 0, 0, 1, EFlag.Rotate);
                break;
        }

        return mat;
    }



    /// <summary>
    /// Negating the angle turns the usual column-vector axis-angle formula into its transpose,
    /// which suits row-vector points. The axis is normalized, so its length does not matter, but a
    /// zero axis has no direction.
    /// </summary>
    public static Matrix3 Rotation(Vector3 axis, double angle)
    {
        if (angle.IsZero())
            return Identity;
        var axisNorm = axis.Normalized();
        var c = System.Math.Cos(-angle);
        var s = System.Math.Sin(-angle);
        var d = 1.0 - c;

        return new Matrix3(
            d * axisNorm.X * axisNorm.X + c, d * axisNorm.X * axisNorm.Y - s * axisNorm.Z, d * axisNorm.X * axisNorm.Z + s * axisNorm.Y, 0,
            d * axisNorm.X * axisNorm.Y + s * axisNorm.Z, d * axisNorm.Y * axisNorm.Y + c, d * axisNorm.Y * axisNorm.Z - s * axisNorm.X, 0,
            d * axisNorm.X * axisNorm.Z - s * axisNorm.Y, d * axisNorm.Y * axisNorm.Z + s * axisNorm.X, d * axisNorm.Z * axisNorm.Z + c, 0,
            0, 0, 0, 1, EFlag.Rotate);
    }



    public static explicit operator Matrix2(Matrix3 mat)
    {
        return new Matrix2(mat.M11, mat.M12, mat.M21, mat.M22, mat.DX, mat.DY);
    }



    /// <summary>Quaternion is in memory as x,y,z,w.  It should be normalized.</summary>
    public static Matrix3 Rotation(Quaternion4 q)
    {
        if (q.Angle.IsZero())
            return Identity;

        var x = q.X;
        var y = q.Y;
        var z = q.Z;
        var w = q.W;

        return new Matrix3(
            1.0 - 2 * y * y - 2 * z * z, 2 * x * y + 2 * w * z, 2 * x * z - 2 * w * y, 0,
            2 * x * y - 2 * w * z, 1.0 - 2 * x * x - 2 * z * z, 2 * y * z + 2 * w * x, 0,
            2 * x * z + 2 * w * y, 2 * y * z - 2 * w * x, 1.0 - 2 * x * x - 2 * y * y, 0,
            0, 0, 0, 1, EFlag.Rotate);
    }



    public static Matrix3 Rotation(Point3 a, Point3 b, double angle)
    {
        if (angle.IsZero())
            return Identity;
        // The order matters with row vectors: first move a to the origin, then rotate about the
        // direction b - a, then move back.
        return Translation(-a.X, -a.Y, -a.Z) *
               Rotation(b - a, angle) *
               Translation(a.X, a.Y, a.Z);
    }



    public static Matrix3 Rotation(Point3 org, Vector3 axis, double angle)
    {
        return Rotation(org, org + axis, angle);
    }



    /// <summary>Rotates one degree of freedom about the z axis, centered at <paramref name="org" />.</summary>
    public static Matrix3 ZRotation(Point3 org, double angle)
    {
        return Rotation(org, org + Vector3.ZAxis, angle);
    }



    /// <summary>
    ///     Returns a transform that rotates one degree of freedom about
    ///     the z axis centered at the origin.
    /// </summary>
    public static Matrix3 ZRotation(double angle)
    {
        return ZRotation(Point3.Zero, angle);
    }



    /// <summary>Returns a transform that scales by <paramref name="f" />.</summary>
    public static Matrix3 Scaling(double f)
    {
        // Uniform scaling sets only the Scale flag. A factor of 1 returns the shared Identity
        // instance.
        if (f.EQ(1.0))
            return Identity;
        return new Matrix3(f, 0, 0, 0,
            0, f, 0, 0,
            0, 0, f, 0,
            0, 0, 0, 1, EFlag.Scale);
    }



    /// <summary>
    ///     Returns a transform that scales z by zScale,
    ///     y by yScale,
    ///     and x by xScale.
    /// </summary>
    public static Matrix3 Scaling(double xScale, double yScale, double zScale)
    {
        // This goes through the public constructor so that ComputeFlags can detect non-uniform and
        // mirroring scales, such as XMirror.
        return new Matrix3(
            xScale, 0, 0, 0,
            0, yScale, 0, 0,
            0, 0, zScale, 0,
            0, 0, 0, 1);
    }



    /// <summary>
    ///     Returns a transform that translates the given coordinate system to the origin and axes.
    /// </summary>
    public static Matrix3 To(Point3 org, Vector3 vx, Vector3 vy)
    {
        ComposeHelper(vx, vy, out var rx, out var ry, out var rz);
        // The rotations use negated angles and run in the reverse of From's order, X then Z then
        // Y, before the move to org.
        return Rotation(Vector3.XAxis, -rx) * Rotation(Vector3.ZAxis, -rz) * Rotation(Vector3.YAxis, -ry) *
               Translation((Vector3)org);
    }



    /// <summary>
    ///     Returns a transform that translates the given coordinate system to the origin and axes.
    /// </summary>
    public static Matrix3 To(in CoordSystem cs)
    {
        ComposeHelper(cs.VecX, cs.VecY, out var rx, out var ry, out var rz);
        return Rotation(Vector3.XAxis, -rx) * Rotation(Vector3.ZAxis, -rz) * Rotation(Vector3.YAxis, -ry) *
               Translation((Vector3)cs.Org);
    }


    public static void ToAndFrom(Point3 org, Vector3 vx, Vector3 vy, out Matrix3 to, out Matrix3 from)
    {
        ComposeHelper(vx, vy, out var rx, out var ry, out var rz);
        to = Rotation(Vector3.XAxis, -rx) *
                Rotation(Vector3.ZAxis, -rz) *
                Rotation(Vector3.YAxis, -ry) *
                Translation((Vector3)org);
        from = Translation(-(Vector3)org) * Rotation(Vector3.YAxis, ry) * Rotation(Vector3.ZAxis, rz) * Rotation(Vector3.XAxis, rx);
    }



    public static void ToAndFrom(CoordSystem cs, out Matrix3 to, out Matrix3 from)
    {
        ToAndFrom(cs.Org, cs.VecX, cs.VecY, out to, out from);
    }


    /// <summary>
    ///     Returns a transform that translates by dx, dy, and dz.
    /// </summary>
    public static Matrix3 Translation(double dx, double dy, double dz)
    {
        // An all-zero translation returns the shared Identity instance.
        if (dx.IsZero() && dy.IsZero() && dz.IsZero())
            return Identity;
        return new Matrix3(1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            dx, dy, dz, 1, EFlag.Translate);
    }




    public static Matrix3 Translation(Vector3 vec)
    {
        return Translation(vec.X, vec.Y, vec.Z);
    }


    #endregion


    #region ====== Properties ======



    /// <summary>
    ///     The constant Identity matrix.
    /// </summary>
    public static readonly Matrix3 Identity = new Matrix3(
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1, 0);



    /// <summary>
    ///     Returns true if this matrix has no rotation or translation.
    /// </summary>
    public bool IsPureScaling => (mFlags & EFlag.HasMask) == EFlag.Scale;


    /// <summary>
    ///     Returns true if this matrix has no rotation or scaling.
    /// </summary>
    public bool IsPureTranslation => (mFlags & EFlag.HasMask) == EFlag.Translate;


    /// <summary>
    ///     Returns true if this matrix has no translation.
    /// </summary>
    public bool IsPureRotation => (mFlags & EFlag.HasMask) == EFlag.Rotate;


    private bool IsAffine => (mFlags & EFlag.NonAffine) == 0;


    /// <summary>
    ///     Returns true if either the X or Y scale factor is not one.
    /// </summary>
    public bool HasScaling => (mFlags & EFlag.Scale) != 0;


    /// <summary>
    ///     Returns true if the matrix has a rotation component.
    /// </summary>
    public bool HasRotation => (mFlags & EFlag.Rotate) != 0;


    /// <summary>
    ///     Returns true if the matrix swaps the handedness of a coordinate system (i.e. swaps z sign).
    /// </summary>
    public bool HasMirror => (mFlags & EFlag.Mirror) != 0;


    /// <summary>
    ///     Returns true if this matrix does not affect points which it transforms.
    /// </summary>
    public bool IsIdentity => (mFlags & EFlag.HasMask) == 0;


    /// <summary>
    /// Returns the factor by which this transform scales x-vectors
    /// </summary>
    public double ScaleFactor => (Vector3.XAxis*this).Length;


    private EFlag Mask => mFlags & EFlag.HasMask;


    public Vector3 TranslateComponent => Geo.V3(DX, DY, DZ);



    #endregion


    #region  ========== Methods ==========


    /// <summary>
    ///     Appends a translation to the current transform.
    /// </summary>
    /// <returns>An updated matrix, without changing the original.</returns>
    public Matrix3 Append(Vector3 translation)
    {
        // A zero translation returns this instance, not a copy.
        if (translation.IsZero)
            return this;
        return new Matrix3(M11, M12, M13, M14,
            M21, M22, M23, M24,
            M31, M32, M33, M34,
            DX + translation.X, DY + translation.Y, DZ + translation.Z, M44,
            Flags | EFlag.Translate);
    }


    public void ExtractAbs(Matrix3 a)
    {
        // Each entry becomes its absolute value plus 1e-06, written into the matrix a that the
        // caller passes in. The flags are copied unchanged.
        a.M11 = System.Math.Abs(M11) + 1e-06;
        a.M12 = System.Math.Abs(M12) + 1e-06;
        a.M13 = System.Math.Abs(M13) + 1e-06;
        a.M14 = System.Math.Abs(M14) + 1e-06;
        a.M21 = System.Math.Abs(M21) + 1e-06;
        a.M22 = System.Math.Abs(M22) + 1e-06;
        a.M23 = System.Math.Abs(M23) + 1e-06;
        a.M24 = System.Math.Abs(M24) + 1e-06;
        a.M31 = System.Math.Abs(M31) + 1e-06;
        a.M32 = System.Math.Abs(M32) + 1e-06;
        a.M33 = System.Math.Abs(M33) + 1e-06;
        a.M34 = System.Math.Abs(M34) + 1e-06;
        a.DX = System.Math.Abs(DX) + 1e-06;
        a.DY = System.Math.Abs(DY) + 1e-06;
        a.DZ = System.Math.Abs(DZ) + 1e-06;
        a.M44 = System.Math.Abs(M44) + 1e-06;
        a.mFlags = mFlags;
    }


    /// <summary>Determine equality within an epsilon</summary>
    public bool EQ(Matrix3 m)
    {
        return DX.EQ(m.DX) && DY.EQ(m.DY) && DZ.EQ(m.DZ) && M44.EQ(m.M44) &&
               M11.EQ(m.M11) && M12.EQ(m.M12) && M13.EQ(m.M13) && M14.EQ(m.M14) &&
               M21.EQ(m.M21) && M22.EQ(m.M22) && M23.EQ(m.M23) && M24.EQ(m.M24) &&
               M31.EQ(m.M31) && M32.EQ(m.M32) && M33.EQ(m.M33) && M34.EQ(m.M34);
    }

    /// <summary>
    ///     Returns a matrix with just the rotation component of this matrix and all other components having default values.
    /// </summary>
    public Matrix3 ExtractRotation()
    {
        return new Matrix3(M11, M12, M13, 0,
            M21, M22, M23, 0,
            M31, M32, M33, 0,
            0, 0, 0, 1,
            Flags & ~EFlag.Translate);
    }


    /// <summary>
    ///     Return the (x,y) coordinates of the 3-d point p
    ///     transformed by this transform.
    /// </summary>
    public Point2 Flatten(Point3 p3)
    {
        var p4 = p3 * this;
        return new Point2(p4.X, p4.Y);
    }


    /// <summary>
    ///     Returns the inverse of this matrix.
    /// </summary>
    public Matrix3 GetInverse()
    {
        // The cheap cases come first, decided by the flags. The general cofactor paths run only
        // when these do not match.
        if (IsIdentity)
            return this;
        if (IsPureTranslation)
            return Translation(-DX, -DY, -DZ);

        // A pure rotation is orthonormal, so its inverse is its transpose.
        if (IsPureRotation)
            return new Matrix3(M11, M21, M31, 0,
                M12, M22, M32, 0,
                M13, M23, M33, 0,
                0, 0, 0, 1, EFlag.Rotate);

        var flag = mFlags & EFlag.HasMask;

        // For rotate-plus-translate, the inverse is R transposed followed by the translation -t *
        // R transposed.
        if (flag == (EFlag.Translate | EFlag.Rotate))
            return new Matrix3(M11, M21, M31, 0,
                M12, M22, M32, 0,
                M13, M23, M33, 0,
                -(DX * M11 + DY * M12 + DZ * M13),
                -(DX * M21 + DY * M22 + DZ * M23),
                -(DX * M31 + DY * M32 + DZ * M33), 1.0,
                EFlag.Translate | EFlag.Rotate);

        double m0, m1, m2;
        double m4, m5, m6;
        double m8, m9, m10;
        double m12, m13, m14;

        double det;

        // The affine path needs only 3x3 cofactors plus the translation row. The fourth column of
        // the result is written as (0,0,0,1).
        if ((flag & EFlag.NonAffine) == 0)
        {
            m0 = M12 * M23 - M22 * M13;
            m1 = M32 * M13 - M12 * M33;
            m2 = M22 * M33 - M32 * M23;

            m4 = M21 * M13 - M11 * M23;
            m5 = M11 * M33 - M31 * M13;
            m6 = M31 * M23 - M21 * M33;

            m8 = M11 * M22 - M21 * M12;
            m9 = M11 * M32 - M31 * M12;
            m10 = M11 * DY - DX * M12;

            m12 = M21 * M32 - M31 * M22;
            m13 = M21 * DY - DX * M22;
            m14 = M31 * DY - DX * M32;


            det = M31 * m0 + M21 * m1 + M11 * m2;

            // A singular matrix does not throw. It is logged and the determinant is clamped to
            // 1e-24, so the result holds very large values rather than infinities.
            if (System.Math.Abs(det) < 1e-24)
            {
                Log.OutL("Trying to invert singular matrix!");
                det = 1e-24;
            }

            var m3 = M23 * m10 - DZ * m8 - M13 * m13;
            var m7 = M13 * m14 - M33 * m10 + DZ * m9;
            var m11 = M33 * m13 - DZ * m12 - M23 * m14;
            var m15 = m12;
            var m12a = m8;
            var m13a = -m9;

            var idet = 1.0 / det;

            return new Matrix3(m2 * idet, m1 * idet, m0 * idet, 0,
                m6 * idet, m5 * idet, m4 * idet, 0,
                m15 * idet, m13a * idet, m12a * idet, 0,
                m11 * idet, m7 * idet, m3 * idet, 1, mFlags);
        }


        // This is the full 4x4 inverse by cofactors for projective matrices. The mb* temporaries
        // are reused for a second set of 2x2 minors.
        var mb11 = M13 * M24 - M23 * M14;
        var mb20 = M13 * M34 - M33 * M14;
        var mb21 = M13 * M44 - DZ * M14;
        var mb30x = M23 * M34 - M33 * M24;
        var mb33 = M23 * M44 - DZ * M24;
        var mb34 = M33 * M44 - DZ * M34;

        var mc31 = M22 * mb20 - M32 * mb11 - M12 * mb30x;
        var mc32 = M12 * mb33 - M22 * mb21 + DY * mb11;
        var mc33 = M32 * mb21 - DY * mb20 - M12 * mb34;
        var mc34 = M22 * mb34 - M32 * mb33 + DY * mb30x;

        var mdet = DX * mc31 + M31 * mc32 + M21 * mc33 + M11 * mc34;

        if (System.Math.Abs(mdet) < 1e-24)
        {
            Log.OutL("Trying to invert singular matrix!");
            mdet = 1e-24;
        }

        var md12 = M11 * mb30x - M21 * mb20 + M31 * mb11;
        var md13 = M21 * mb21 - DX * mb11 - M11 * mb33;
        var md14 = M11 * mb34 - M31 * mb21 + DX * mb20;
        var md30 = M31 * mb33 - DX * mb30x - M21 * mb34;

        mb11 = M11 * M22 - M21 * M12;
        mb20 = M11 * M32 - M31 * M12;
        mb21 = M11 * DY - DX * M12;
        mb30x = M21 * M32 - M31 * M22;
        mb33 = M21 * DY - DX * M22;
        mb34 = M31 * DY - DX * M32;

        var md32 = M13 * mb30x - M23 * mb20 + M33 * mb11;
        var md33 = M23 * mb21 - DZ * mb11 - M13 * mb33;
        var md34 = M13 * mb34 - M33 * mb21 + DZ * mb20;
        var md40 = M33 * mb33 - DZ * mb30x - M23 * mb34;

        var md42 = M24 * mb20 - M34 * mb11 - M14 * mb30x;
        var md43 = M14 * mb33 - M24 * mb21 + M44 * mb11;
        var md44 = M34 * mb21 - M44 * mb20 - M14 * mb34;
        var md4x = M24 * mb34 - M34 * mb33 + M44 * mb30x;

        var rdet = 1 / mdet;

        return new Matrix3(
            mc34 * rdet, mc33 * rdet, mc32 * rdet, mc31 * rdet,
            md30 * rdet, md14 * rdet, md13 * rdet, md12 * rdet,
            md4x * rdet, md44 * rdet, md43 * rdet, md42 * rdet,
            md40 * rdet, md34 * rdet, md33 * rdet, md32 * rdet, mFlags);
    }



    /// <summary>
    ///     Create a CoordSystem that is transformed by this transform.
    /// </summary>
    public CoordSystem ToCS()
    {
        return CoordSystem.World * this;
    }



    /// <summary> Converts this rotation transform into a Quaternion(x,y,z,w). </summary>
    public Quaternion4 ToQuaternion()
    {
        double qx, qy, qz, qw;
        var trace = M11 + M22 + M33;

        if (trace > 0.0)
        {
            //  s=1/(4*qw)
            var s = 0.5 / System.Math.Sqrt(trace + 1.0);
            qw = 1.0 / (4.0 * s);
            qx = (M32 - M23) * s;
            qy = (M13 - M31) * s;
            qz = (M21 - M12) * s;
        }
        else if (M11 > M22 && M11 > M33)
        {
            //  s=4*qx
            var s = (2.0 * System.Math.Sqrt(1.0 + M11 - M22 - M33));
            qw = (M32 - M23) / s;
            qx = 0.25 * s;
            qy = (M12 + M21) / s;
            qz = (M13 + M31) / s;
        }
        else if (M22 > M33)
        {
            //  s=4*qy
            var s = (2.0 * System.Math.Sqrt(1.0 + M22 - M11 - M33));
            qw = (M13 - M31) / s;
            qx = (M12 + M21) / s;
            qy = 0.25 * s;
            qz = (M23 + M32) / s;
        }
        else
        {
            //  s=4*qz
            var s = (2.0 * System.Math.Sqrt(1.0 + M33 - M11 - M22));
            qw = (M21 - M12) / s;
            qx = (M13 + M31) / s;
            qy = (M23 + M32) / s;
            qz = 0.25 * s;
        }

        //  This inverse is needed because the matrix transforms coordinate systems of a given orientation,
        //  which is the reverse of the more common vectors (points) rotation.
        var q1 = new Quaternion4(-qx, -qy, -qz, qw);
        //  Force the angle to be the smaller of the two routes around the circle.
        var angle = q1.Angle;
        // When the angle exceeds pi, the other route around the circle is taken instead.
        if (System.Math.Abs(angle) > System.Math.PI)
            return new Quaternion4(qx, qy, qz, Geo.NormalizeAngle(-qw));
        return q1;
    }



    /// <summary> Transforms each point of the list in place. </summary>
    public void Transform(IList<Point3> pts)
    {
        // Writes back through the list indexer, so the list must allow element assignment.
        for (int i = 0, n = pts.Count; i < n; i++) pts[i] *= this;
    }
    /// <summary> Transforms each point of the list in place. </summary>
    public void Transform(IList<Point3f> pts)
    {
        for (int i = 0, n = pts.Count; i < n; i++) pts[i] *= this;
    }

    /// <summary> Transforms each vector of the list in place. </summary>
    public void Transform(IList<Vector3> vecs)
    {
        for (int i = 0, n = vecs.Count; i < n; i++) vecs[i] *= this;
    }
    /// <summary> Transforms each vector of the list in place. </summary>
    public void Transform(IList<Vector3f> vecs)
    {
        for (int i = 0, n = vecs.Count; i < n; i++) vecs[i] *= this;
    }


    /// <summary>
    ///     Create a affine transform with no scaling.
    ///     Useful for finding a 2d tile on a 3d surface.
    /// </summary>
    public Matrix3 WithoutScaling()
    {
        if ((mFlags & EFlag.Scale) != 0)
        {
            // Everything is divided by the length of the x-axis image, the translation included.
            // M44 is forced to 1 and the flags are recomputed.
            var inv = 1 / ScaleFactor;
            return new Matrix3(M11 * inv, M12 * inv, M13 * inv, M14 * inv,
                M21 * inv, M22 * inv, M23 * inv, M24 * inv,
                M31 * inv, M32 * inv, M33 * inv, M34 * inv,
                DX * inv, DY * inv, DZ * inv, 1);
        }

        return this;
    }



    #endregion


    #region ====== Operators ==========
    /// <summary>
    /// Multiplies two matrices: action of <paramref name="right" /> after the action of <paramref name="left" />,
    /// where the multiply is a premultiply.
    /// </summary>
    public static Matrix3 operator *(Matrix3 left, Matrix3 right)
    {
        // A null operand is treated as identity, so the other operand is returned as the same
        // instance. Null * null yields null.
        if (left == null || left.IsIdentity) return right;
        if (right == null || right.IsIdentity) return left;
        if (left.IsPureTranslation && right.IsPureTranslation)
            return Translation(left.DX + right.DX, left.DY + right.DY, left.DZ + right.DZ);

        // Translate-then-rotate: the translation row is carried through the rotation, t' = t * R,
        // while the rotation block is copied.
        if (left.IsPureTranslation && right.IsPureRotation)
            return new Matrix3(right.M11, right.M12, right.M13, 0,
                right.M21, right.M22, right.M23, 0,
                right.M31, right.M32, right.M33, 0,
                left.DX * right.M11 + left.DY * right.M21 + left.DZ * right.M31,
                left.DX * right.M12 + left.DY * right.M22 + left.DZ * right.M32,
                left.DX * right.M13 + left.DY * right.M23 + left.DZ * right.M33, 1,
                EFlag.Translate | EFlag.Rotate);

        // Rotate-then-translate: the translations add directly and the rotation block is
        // unchanged.
        if (left.IsPureRotation && right.IsPureTranslation)
            return new Matrix3(left.M11, left.M12, left.M13, 0,
                left.M21, left.M22, left.M23, 0,
                left.M31, left.M32, left.M33, 0,
                left.DX + right.DX, left.DY + right.DY, left.DZ + right.DZ, 1,
                EFlag.Translate | EFlag.Rotate);

        if (left.IsPureRotation && right.IsPureRotation)
            return new Matrix3(left.M11 * right.M11 + left.M12 * right.M21 + left.M13 * right.M31,
                left.M11 * right.M12 + left.M12 * right.M22 + left.M13 * right.M32,
                left.M11 * right.M13 + left.M12 * right.M23 + left.M13 * right.M33, 0,

                left.M21 * right.M11 + left.M22 * right.M21 + left.M23 * right.M31,
                left.M21 * right.M12 + left.M22 * right.M22 + left.M23 * right.M32,
                left.M21 * right.M13 + left.M22 * right.M23 + left.M23 * right.M33, 0,

                left.M31 * right.M11 + left.M32 * right.M21 + left.M33 * right.M31,
                left.M31 * right.M12 + left.M32 * right.M22 + left.M33 * right.M32,
                left.M31 * right.M13 + left.M32 * right.M23 + left.M33 * right.M33, 0, 0, 0, 0, 1, EFlag.Rotate);

        double m11 = left.M11 * right.M11 + left.M12 * right.M21 + left.M13 * right.M31 + left.M14 * right.DX;
        var m12 = left.M11 * right.M12 + left.M12 * right.M22 + left.M13 * right.M32 + left.M14 * right.DY;
        var m13 = left.M11 * right.M13 + left.M12 * right.M23 + left.M13 * right.M33 + left.M14 * right.DZ;
        var m14 = left.M11 * right.M14 + left.M12 * right.M24 + left.M13 * right.M34 + left.M14 * right.M44;
        var m21 = left.M21 * right.M11 + left.M22 * right.M21 + left.M23 * right.M31 + left.M24 * right.DX;
        var m22 = left.M21 * right.M12 + left.M22 * right.M22 + left.M23 * right.M32 + left.M24 * right.DY;
        var m23 = left.M21 * right.M13 + left.M22 * right.M23 + left.M23 * right.M33 + left.M24 * right.DZ;
        var m24 = left.M21 * right.M14 + left.M22 * right.M24 + left.M23 * right.M34 + left.M24 * right.M44;
        var m31 = left.M31 * right.M11 + left.M32 * right.M21 + left.M33 * right.M31 + left.M34 * right.DX;
        var m32 = left.M31 * right.M12 + left.M32 * right.M22 + left.M33 * right.M32 + left.M34 * right.DY;
        var m33 = left.M31 * right.M13 + left.M32 * right.M23 + left.M33 * right.M33 + left.M34 * right.DZ;
        var m34 = left.M31 * right.M14 + left.M32 * right.M24 + left.M33 * right.M34 + left.M34 * right.M44;
        var mdx = left.DX * right.M11 + left.DY * right.M21 + left.DZ * right.M31 + left.M44 * right.DX;
        var mdy = left.DX * right.M12 + left.DY * right.M22 + left.DZ * right.M32 + left.M44 * right.DY;
        var mdz = left.DX * right.M13 + left.DY * right.M23 + left.DZ * right.M33 + left.M44 * right.DZ;
        var m44 = left.DX * right.M14 + left.DY * right.M24 + left.DZ * right.M34 + left.M44 * right.M44;
        // The general product unions the flags of both operands and does not recompute them from
        // the result. Mirror is handled separately below because two mirrors cancel.
        var flag = (left.mFlags | right.mFlags) & EFlag.HasMask;

        var m = new Matrix3(m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, mdx, mdy, mdz,
            m44, flag);

        // Mirror is the XOR of the operands: one mirror flips handedness, and two restore it.
        if (left.HasMirror != right.HasMirror)
            m.mFlags |= EFlag.Mirror;
        else
            m.mFlags &= ~EFlag.Mirror;
        return m;
    }



    /// <summary> Translated matrix in one statement. </summary>
    public static Matrix3 operator *(Matrix3 left, Vector3 right)
    {
        return left * Translation(right);
    }


    /// <summary>Pretransform a point by a matrix</summary>
    public static Point3 operator *(Point3 p, Matrix3 m)
    {
        if (m.IsIdentity)
            return p;
        if (m.IsPureTranslation)
            return Geo.P3(p.X + m.DX, p.Y + m.DY, p.Z + m.DZ);

        var x = p.X * m.M11 + p.Y * m.M21 + p.Z * m.M31 + m.DX;
        var y = p.X * m.M12 + p.Y * m.M22 + p.Z * m.M32 + m.DY;
        var z = p.X * m.M13 + p.Y * m.M23 + p.Z * m.M33 + m.DZ;

        if (m.IsAffine)
            return Geo.P3(x, y, z);

        // For projective matrices the result is divided by w. A point that maps to w = 0 comes out
        // as infinities or NaN; no exception is thrown.
        var w = p.X * m.M14 + p.Y * m.M24 + p.Z * m.M34 + m.M44;
        return Geo.P3(x / w, y / w, z / w);
    }



    /// <summary>Pre-transform a 2d point in the z=0 plane by a 3d matrix</summary>
    public static Point3 operator *(Point2 p, Matrix3 m)
    {
        return Geo.P3(p.X, p.Y, 0) * m;
    }


    public static bool operator ==(Matrix3 a, Matrix3 b)
    {
        if (((object)a == null) != ((object)b == null))
            return false;
        if ((object)a == (object)b)
            return true;
        // This is an exact comparison of all sixteen values, and it ignores the flags. Use EQ for
        // a tolerance-based comparison.
        return a.DX == b.DX && a.DY == b.DY && a.DZ == b.DZ && a.M11 == b.M11 && a.M12 == b.M12 && a.M13 == b.M13
               && a.M21 == b.M21 && a.M22 == b.M22 && a.M23 == b.M23 && a.M31 == b.M31 && a.M32 == b.M32 &&
               a.M33 == b.M33
               && a.M14 == b.M14 && a.M24 == b.M24 && a.M34 == b.M34 && a.M44 == b.M44;
    }


    public static bool operator !=(Matrix3 a, Matrix3 b)
    {
        return !(a == b);
    }



    /// <summary>Pretransform a Point3f by a matrix</summary>
    public static Point3f operator *(Point3f p, Matrix3 m)
    {
        if (m.IsIdentity)
            return p;
        if (m.IsPureTranslation)
            return new Point3f(p.X + m.DX, p.Y + m.DY, p.Z + m.DZ);

        var x = p.X * m.M11 + p.Y * m.M21 + p.Z * m.M31 + m.DX;
        var y = p.X * m.M12 + p.Y * m.M22 + p.Z * m.M32 + m.DY;
        var z = p.X * m.M13 + p.Y * m.M23 + p.Z * m.M33 + m.DZ;
        if (m.IsAffine)
            return new Point3f(x, y, z);
        var w = p.X * m.M14 + p.Y * m.M24 + p.Z * m.M34 + m.M44;
        return new Point3f(x / w, y / w, z / w);
    }



    /// <summary>Pre-transform a vector by a matrix</summary>
    public static Vector3 operator *(Vector3 v, Matrix3 m)
    {
        // Vectors are directions. Translation and the fourth column are ignored, so a pure
        // translation leaves a vector unchanged.
        if (m.IsIdentity || m.IsPureTranslation)
            return v;

        var x = v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31;
        var y = v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32;
        var z = v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33;

        return Geo.V3(x, y, z);
    }



    /// <summary>Pre-transform a 2d vector matrix</summary>
    public static Vector3 operator *(Vector2 v, Matrix3 m)
    {
        return Geo.V3(v.X, v.Y, 0) * m;
    }



    /// <summary>Pre-transform a vector by a matrix</summary>
    public static Vector3f operator *(Vector3f v, Matrix3 m)
    {
        return (Vector3f) ((Vector3) v * m);
    }


    /// <summary>
    ///     Muliply a XYZW vector by a Matrix3.  Since Vector4f is not intended to be used with nonlinear
    ///     transforms, the vector is premultiplied.
    /// </summary>
    public static Vector4f operator *(Vector4f pt, Matrix3 m)
    {
        // This path uses no flag shortcuts and no divide by w. All sixteen entries are applied,
        // and W is returned for the caller to handle.
        var x = pt.X * m.M11 + pt.Y * m.M21 + pt.Z * m.M31 + pt.W * m.DX;
        var y = pt.X * m.M12 + pt.Y * m.M22 + pt.Z * m.M32 + pt.W * m.DY;
        var z = pt.X * m.M13 + pt.Y * m.M23 + pt.Z * m.M33 + pt.W * m.DZ;
        var w = pt.X * m.M14 + pt.Y * m.M24 + pt.Z * m.M34 + pt.W * m.M44;
        return new Vector4f(x, y, z, w);
    }



    #endregion


    //  ====== Flags ======

    #region ====== MSL Serialization ======




    [Flags]
    private enum EFlag
    {
        Translate = 1,
        Rotate = 0x2,
        Mirror = 0x4,
        Scale = 0x8,
        NonUniformScale = 0x10,
        NonAffine = 0x20,
        Null = 0x40,
        /// <summary>
        /// HasMask leaves out Null, so the Null marker never affects the shape tests.
        /// </summary>
        HasMask = Translate | Rotate | Mirror | Scale | NonUniformScale | NonAffine,
    };



    private EFlag Flags => mFlags;



    private EFlag mFlags;

    public static readonly Matrix3 RotZ180 = Rotation(EAxis.Z, System.Math.PI);
    public static readonly Matrix3 XMirror = Scaling(-1, 1, 1);



    /// <summary>
    /// Works out the flags from the stored numbers. The fast paths in the operators and in
    /// GetInverse trust these flags, so a matrix whose public fields are changed directly keeps
    /// stale flags until this runs again.
    /// </summary>
    private void ComputeFlags()
    {
        var flags = (EFlag) 0;
        // Set every flag first so that the Vector3 * this calls below skip the identity and
        // pure-translation shortcuts. Those shortcuts would otherwise read the half-built flags
        // and return the axis unchanged.
        mFlags = EFlag.HasMask;

        if (!DX.IsZero() || !DY.IsZero() || !DZ.IsZero()) flags |= EFlag.Translate;

        var vecX = Vector3.XAxis * this;
        var vecY = Vector3.YAxis * this;
        var vecZ = Vector3.ZAxis * this;

        // Only the images of X and Y are compared. Any scaling that moves them away from the unit
        // axes also sets Rotate.
        if (!vecX.EQ(Vector3.XAxis) || !vecY.EQ(Vector3.YAxis))
            flags |= EFlag.Rotate;
        // Axis images that are not mutually perpendicular are marked NonAffine, which sends
        // inversion and point transforms down the general path.
        if (!vecX.Dot(vecY).IsZero() || !vecY.Dot(vecZ).IsZero() || !vecZ.Dot(vecX).IsZero())
            flags |= EFlag.NonAffine;

        // A cross product of the X and Y images that points against the Z image means the
        // transform flips handedness.
        if ((vecX * vecY).Opposing(vecZ))
            flags |= EFlag.Mirror;

        var lengthX = vecX.Length;
        var lengthY = vecY.Length;
        var lengthZ = vecZ.Length;
        if (!lengthX.EQ(1)) flags |= EFlag.Scale;
        // Unequal axis lengths set both Scale and NonUniformScale. Equal lengths other than one
        // set only Scale.
        if (!lengthX.EQ(lengthY) || !lengthX.EQ(lengthZ)) flags |= EFlag.Scale | EFlag.NonUniformScale;
        // Any value in the fourth column other than (0,0,0,1) makes the transform projective, so
        // points need the divide by w.
        if (!M14.IsZero() || !M24.IsZero() || !M34.IsZero() || !M44.EQ(1)) flags |= EFlag.NonAffine;

        mFlags = flags;
    }



    /// <summary> Helper function to compute rotations to align the positive x and y axes with two given vector specifications </summary>
    private static void ComposeHelper(Vector3 vx, Vector3 vy, out double xRot, out double yRot, out double zRot)
    {
        // Computes successive Y, Z and X angles. Each 1e-12 test skips atan2 when both inputs are
        // near zero, where the angle is undefined, and that angle stays 0.
        xRot = 0;
        yRot = 0;
        zRot = 0;
        if (System.Math.Abs(vx.Z) > 1e-12 || System.Math.Abs(vx.X) > 1e-12)
        {
            yRot = System.Math.PI / 2 - System.Math.Atan2(vx.X, vx.Z);
            // vx and vy must both be rotated by the Y angle before the Z angle is measured,
            // because each step depends on the previous one.
            vx = vx.Rotate(EAxis.Y, yRot);
            vy = vy.Rotate(EAxis.Y, yRot);
        }

        if (System.Math.Abs(vx.Y) > 1e-12 || System.Math.Abs(vx.X) > 1e-12)
        {
            zRot = -System.Math.Atan2(vx.Y, vx.X);
            vy = vy.Rotate(EAxis.Z, zRot);
        }

        if (System.Math.Abs(vy.Z) > 1e-12 || System.Math.Abs(vy.Y) > 1e-12)
            xRot = -System.Math.Atan2(vy.Z, vy.Y);
    }


    public Matrix3(string value)
    {
        // The identity keyword is matched case-insensitively. This is the text that ToString
        // produces for an identity matrix.
        if (value.ToUpper() == "IDENTITY")
        {
            M11 = M22 = M33 = M44 = 1;
            mFlags = 0;
            return;
        }
        // At least sixteen comma-separated values are required. A seventeenth value is taken as
        // the stored flags without checking; otherwise the flags are computed.
        var vals = value.Split(',').Select(BA.ParseD).ToArray();
        M11 = vals[0];
        M12 = vals[1];
        M13 = vals[2];
        M14 = vals[3];
        M21 = vals[4];
        M22 = vals[5];
        M23 = vals[6];
        M24 = vals[7];
        M31 = vals[8];
        M32 = vals[9];
        M33 = vals[10];
        M34 = vals[11];
        DX = vals[12];
        DY = vals[13];
        DZ = vals[14];
        M44 = vals[15];
        if (vals.Length >= 17)
            mFlags = (EFlag) (int) vals[16];
        else
            ComputeFlags();
    }


    public override string ToString()
    {
        if (IsIdentity)
            return "Identity";
        // The flags are written as a seventeenth value so that the string constructor restores
        // them exactly.
        return $"{M11.ToS()},{M12.ToS()},{M13.ToS()},{M14.ToS()},{M21.ToS()},{M22.ToS()},{M23.ToS()},{M24.ToS()},{M31.ToS()},{M32.ToS()},{M33.ToS()},{M34.ToS()},{DX.ToS()},{DY.ToS()},{DZ.ToS()},{M44.ToS()},{(int)Flags}";
    }

    /// <summary>Returns the curl text of this matrix.</summary>
    public string ToCurl()
    {
        return ToString();
    }


    /// <summary>Serializes the matrix to a stream in internal (not-file) MSL.</summary>
    [Used]
    internal static unsafe void ToByteStm(Matrix3 m, ByteStm stm)
    {
        // A null matrix is written as just the Null flag, with no values following. FromByteStm
        // reads this back as null.
        if (m == null)
        {
            stm.WriteInt32((int) EFlag.Null);
            return;
        }
        var pd = stackalloc double[16];
        pd[0] = m.M11;
        pd[1] = m.M12;
        pd[2] = m.M13;
        pd[3] = m.M14;
        pd[4] = m.M21;
        pd[5] = m.M22;
        pd[6] = m.M23;
        pd[7] = m.M24;
        pd[8] = m.M31;
        pd[9] = m.M32;
        pd[10] = m.M33;
        pd[11] = m.M34;
        pd[12] = m.DX;
        pd[13] = m.DY;
        pd[14] = m.DZ;
        pd[15] = m.M44;

        stm.WriteInt32((int) m.Flags);
        // The layout is 16 doubles times 8 bytes, or 128 bytes, in the same row order as the
        // constructor, after the 4-byte flags.
        stm.Write(pd, 128);
    }



    /// <summary>Deserializes the matrix from a stream in internal (not-file) MSL.</summary>
    [Used]
    internal static unsafe Matrix3 FromByteStm(ByteStm stm)
    {
        // The flags are trusted as read; they are not recomputed from the values.
        var flag = (EFlag) stm.ReadInt32();
        if ((flag & EFlag.Null) != 0)
            return null;

        var pd = stackalloc double[16];
        stm.Read(pd, 128);

        return new Matrix3(pd[0], pd[1], pd[2], pd[3], pd[4], pd[5], pd[6], pd[7], pd[8], pd[9],
                           pd[10], pd[11], pd[12], pd[13], pd[14], pd[15], flag);
    }


    #endregion
}
