using System.Runtime.InteropServices;

namespace Flux;

/// <summary>
///   Point2f is a single precision 2d point, always treated in double precision when promoted.  Point2f may be ctd with, Point2, Point3</summary>
[StructLayout(LayoutKind.Explicit, Size = 8), AuPrimitive, Immutable]
public struct Point2f
{
    /// <summary>   (Immutable) The origin </summary>
    public static Point2f Zero = new Point2f(0, 0);

    /// <summary>   x position  </summary>
    [FieldOffset(0)] public readonly float X;

    /// <summary>   Y position  </summary>
    [FieldOffset(4)] public readonly float Y;

    /// <summary> Create a Point2f from x and y </summary>
    public Point2f(double x, double y) { X = (float)x; Y = (float)y; }

    /// <summary>
    /// Interpolation runs in double and narrows to float only in the constructor.
    /// </summary>
    public static Point2f Along(Point2f a, Point2f b, double lie)
    {
        double t = 1.0 - lie;
        return new Point2f(a.X * t + b.X * lie, a.Y * t + b.Y * lie);
    }
    public double DistToSq(Point2f other)
    {
        double dx = X - other.X, dy = Y - other.Y;
        return dx * dx + dy * dy;
    }

    public double DistTo(Point2f other)
    {
        double dx = X - other.X, dy = Y - other.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public override string ToString()
    {
        return X.ToS() + "," + Y.ToS();
    }

    public static explicit operator Point2f(Point3 pt) => new Point2f(pt.X, pt.Y);
    public static implicit operator Point2f(Point2 pt) => new Point2f(pt.X, pt.Y);
    public static implicit operator Point2(Point2f pt) => new Point2((double)pt.X, (double)pt.Y);
    /// <summary>
    /// The result carries the float differences widened to double.
    /// </summary>
    public static Vector2 operator -(Point2f a, Point2f b) => new Vector2(a.X - b.X, a.Y - b.Y);

    public bool EQ(Point2f b)
    {
        double dx = X - b.X, dy = Y - b.Y;
        // Single-precision coordinates rarely agree to 1e-6, so in practice this is close to exact
        // equality.
        return dx * dx + dy * dy < 1e-12;
    }

    public Point2f WithX(double x) => new Point2f(x, Y);
    public Point2f WithY(double y) => new Point2f(X, y);
    /// <summary>
    /// angle is in degrees and is converted before rotating counterclockwise about the origin.
    /// </summary>
    public Point2f WithRot(double angle)
    {
        // As in Point2.Rotate, sa holds cos and ca holds sin.
        var sa = Math.Cos(angle.D2R());
        var ca = Math.Sin(angle.D2R());
        var tx = this.X * sa - Y * ca;
        var ty = this.X * ca + Y * sa;
        return new Point2f(tx, ty);
    }

    /// <summary>   Gets this point in Tcl coordinates </summary>
    public string ToCurl()
    {
        if (BA.Testing)
            return ToString(); // just call string version to guarantee precision

        return $"{X},{Y}";
    }

    public string ToS(int n) => X.ToS(n) + "," + Y.ToS(n);

    public static unsafe Point2f FromByteStm(ByteStm stm)
    {
        Point2f pt;
        // Reads exactly 8 bytes, the explicit size of X and Y.
        stm.Read(&pt, 8);
        return pt;
    }

    public static unsafe void ToByteStm(Point2f pt, ByteStm stm)
    {
        stm.Write(&pt, 8);
    }
}
