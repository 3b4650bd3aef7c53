using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Flux;

/// <summary>   3 dimensional point </summary>
[StructLayout(LayoutKind.Explicit, Size = 24), AuPrimitive]
[DebuggerDisplay("{X},{Y},{Z}")]
public struct Point3 : IEquatable<Point3>
{
    /// <summary>
    /// The cache is created lazily and has no locking.
    /// </summary>
    private static Dictionary<int, EQComparer> sComparers;

    /// <summary>   (Immutable) The origin </summary>
    public static Point3 Zero = Geo.P3(0, 0, 0);
    /// <summary>   (Immutable) x,y, values are NaNs. </summary>
    public static Point3 Nil = Geo.P3(double.NaN, double.NaN, double.NaN);

    /// <summary>   Gets the x coordinate </summary>
    [FieldOffset(0)] public double X;
    /// <summary>   Gets the y coordinate </summary>
    [FieldOffset(8)] public double Y;
    /// <summary>   Gets the z coordinate </summary>
    [FieldOffset(16)] public double Z;

    /// <summary> Create a Point3 with specifc x,y,z </summary>
    public Point3(double x, double y, double z)
    {
        X = x; Y = y; Z = z;
    }

    /// <summary> Create a Point3 with string of Comma Seperated Values </summary>
    public Point3(string value)
    {
        // The string "0" is special-cased as the origin; otherwise exactly three or more
        // comma-separated values are needed.
        if (value == "0") {
            this.X = this.Y = this.Z = 0;
            return;
        }

        // Fewer than three parts throws IndexOutOfRangeException, and extra parts are ignored.
        var coords = value.Split(',').Select(x => x.ToDouble()).ToArray();
        X = coords[0];
        Y = coords[1];
        Z = coords[2];
    }

	/// <summary>  Returns a point along the line between the two points</summary>
	public static Point3 Along(Point3 a, Point3 b, double lie)
	{
		// This uses the Point3 + Point3 operator on a scaled difference, so lie 0 gives a and lie
		// 1 gives b.
		return a + (b - a) * lie;
	}

    /// <summary> Prints X,Y,Z</summary>
    public override string ToString()
    {
        return $"{X.ToS()},{Y.ToS()},{Z.ToS()}";
    }

	/// <summary>   Gets  in Tcl coordinates </summary>
	public string ToCurl()
	{
		if (BA.Testing)
			return ToString(); // just call string version to guarantee precision

		return $"{X},{Y},{Z}";
	}

    /// <summary>   Hash Code a point, 31 and 71 are prime </summary>
    public override int GetHashCode() => XRound.GetHashCode() + 31 * YRound.GetHashCode() + 71 * ZRound.GetHashCode();

    /// <summary>   Test if another point is equal within 0.001mm </summary>
    public override bool Equals(object obj)
    {
        if (obj == null || obj.GetType() != typeof(Point3))
            return false;
        return Equals((Point3)obj);
    }

    /// <summary>   Test if another point is equal within 0.001mm </summary>
    public bool Equals(Point3 other) => XRound == other.XRound && YRound == other.YRound && ZRound == other.ZRound;

    /// <summary>   Test if closer than 0.001 mm  </summary>
    public bool Approx(Point3 b) => Math.Abs(X - b.X) < 0.001 && Math.Abs(Y - b.Y) < 0.001 && Math.Abs(Z - b.Z) < 0.001;

    /// <summary>   Gets a cached comparer that compares points rounded to the specified decimals </summary>
    /// <param name="decimals"> Number of decimals allowed </param>
    /// <returns>   Equality comparer </returns>
    public static IEqualityComparer<Point3> Comparer(int decimals)
    {
        // One comparer is kept per decimals value, so repeated calls return the same instance.
        sComparers ??= new Dictionary<int, EQComparer>();
        if (!sComparers.TryGetValue(decimals, out EQComparer item))
            sComparers[decimals] = item = new EQComparer(decimals);
        return item;
    }
    private class EQComparer : IEqualityComparer<Point3>
    {
        private int m;
        public EQComparer(int d) => m = d;
        public bool Equals(Point3 a, Point3 b)
            => a.X.Round(m) == b.X.Round(m) && a.Y.Round(m) == b.Y.Round(m) && a.Z.Round(m) == b.Z.Round(m);
        public int GetHashCode(Point3 a)
             => a.Z.Round(m).GetHashCode() + 23 * (a.Y.Round(m).GetHashCode() + 23 * (a.X.Round(m).GetHashCode() + 17));
    }

    /// <summary>   Clamp values to lie inside range </summary>
    public readonly Point3 Clamp(Bound3 b) => new Point3(
        X.Clamp(b.XMin, b.XMax),
        Y.Clamp(b.YMin, b.YMax),
        Z.Clamp(b.ZMin, b.ZMax));

    /// <summary> Distance from this point to the specified point</summary>
    public readonly double DistTo(Point3 b)
    {
        double dx = X - b.X, dy = Y - b.Y, dz = Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary> Squared distance beteween two points </summary>
    public double DistToSq(Point3 b)
    {
        double dx = X - b.X, dy = Y - b.Y, dz = Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary> Squared distance from a point to a line, extended to infinite length </summary>
    public double DistToLineSq(Point3 a, Point3 b) => DistToSq(SnapToLine(a, b));
    /// <summary> Distance from a point to a line, extended to infinite length </summary>
    public readonly double DistToLine(Point3 a, Point3 b) => DistTo(SnapToLine(a, b));
    /// <summary> Distance from a point to a line, 0.0 to closest point if snapped to line falls outside of range </summary>
    public readonly double DistToLineSeg(Point3 a, Point3 b)
    {
        var snappedPt = SnapToLine(a, b);
        // lie is the snapped point's parameter, where values of 0 or less clamp to a and 1 or more
        // clamp to b.
        var lie = snappedPt.LieOn(a, b); // range (0, 1)
        if (lie <= 0)
            return DistTo(a);
        if (lie >= 1)
            return DistTo(b);
        return DistTo(snappedPt);
    }

    /// <summary> like equals but with more tolerance </summary>
    public readonly bool EQ(Point3 b)
    {
        var dx = X - b.X; var dy = Y - b.Y; var dz = Z - b.Z;
        return dx * dx + dy * dy + dz * dz < 1e-12;
    }

	/// <summary> Compares the two points within the specified distance </summary>
	public readonly bool EQ(Point3 b, double dist)
	{
        double dx = X - b.X, dy = Y - b.Y, dz = Z - b.Z;
        // Unlike Point2.EQ, the boundary here is strict, so dist 0 never matches.
        return (dx * dx + dy * dy + dz * dz) < dist * dist;
	}

    /// <summary> Whether all coordinates are zero within tolerance </summary>
    public bool IsZero => Math.Abs(X) < 1e-12 && Math.Abs(Y) < 1e-12 && Math.Abs(Z) < 1e-12;

    /// <summary> The lie coordinate of the specified point on the specified line.</summary>
    public readonly double LieOn(Point3 a, Point3 b)
    {
        var m = 0;
        double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        var adx = Math.Abs(dx);
        var ady = Math.Abs(dy);
        var adz = Math.Abs(dz);
        // The axis with the largest delta is chosen as the divisor, and ties favour z, then y.
        if (ady >= adx && ady >= adz) m = 1;
        if (adz >= adx && adz >= ady) m = 2;
        double v = m switch {
            0 => (X - a.X) / dx,
            1 => (Y - a.Y) / dy,
            _ => (Z - a.Z) / dz
        };
        // A degenerate line gives 0/0, which is NaN and is mapped to 0; a nonzero offset divided
        // by zero still returns infinity.
        return v.IsNaN() ? 0.0 : v;
    }

    /// <summary>  Gets the lie of the point snapped to the line</summary>
    public double SnappedLieOn(Point3 a, Point3 b) => SnapToLine(a, b).LieOn(a, b);

    /// <summary> Mirror about the point around Center. </summary>
    public readonly Point3 Mirror(Point3 cen) => Geo.P3(2 * cen.X - X, 2 * cen.Y - Y, 2 * cen.Z - Z);

    /// <summary>   This point halfway between this and b </summary>
    public readonly Point3 Midpoint(Point3 b) => Geo.P3((X + b.X) / 2.0, (Y + b.Y) / 2.0, (Z + b.Z) / 2.0);

    /// <summary>   dx, dy, and dz from this point </summary>
    public readonly Point3 Move(double dx, double dy, double dz) => Geo.P3(X + dx, Y + dy, Z + dz);

    /// <summary> Rotation around a fixed axis </summary>
    /// <param name="a">Axis rotating about</param> 
    /// <param name="fAngle">Amount to rotate in Radians </param>
    public readonly Point3 Rotate(EAxis a, double fAngle)
    {
        double sinTheta = Math.Sin(fAngle), cosTheta = Math.Cos(fAngle);
        var (newX, newY, newZ) = a switch {
            EAxis.X => (X, Y * cosTheta - Z * sinTheta,  Y * sinTheta + Z * cosTheta),
            EAxis.Y => (Z * sinTheta + X * cosTheta, Y, Z * cosTheta - X * sinTheta),
            _ => (X * cosTheta - Y * sinTheta, X * sinTheta + Y * cosTheta, Z),
        };
        return Geo.P3(newX, newY, newZ);
    }

    /// <summary> Rotation around a arbitary axis </summary>
    /// <param name="axis">Axis to rotate about</param> 
    /// <param name="fAngle">Amount to rotate in Radians </param>
    public readonly Point3 Rotate(Vector3 axis, double fAngle)
    {
        double Dot(Vector3 u, Point3 v) => u.X * v.X + u.Y * v.Y + u.Z * v.Z;
        Vector3 CrossProduct(Vector3 u, Point3 v)
            => new Vector3(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);

        // The axis must be nonzero for normalisation to give a meaningful direction.
        axis = axis.Normalized();
        var cosAngle = Math.Cos(fAngle);
        var sinAngle = Math.Sin(fAngle);

        // This is Rodrigues' formula, p·cos + (k×p)·sin + k(k·p)(1-cos), about an axis through the
        // origin.
        var temp1 = this * cosAngle;
        var temp2 = CrossProduct(axis, this) * sinAngle;
        var temp3 = axis * (Dot(axis, this) * (1 - cosAngle));

        return temp1 + temp2 + temp3;
    }

    /// <summary>   Round the x,y,z values to the specified number of decimal places. </summary>
    public readonly Point3 Round(int precision) => new Point3(X.Round(precision), Y.Round(precision), Z.Round(precision));

    /// <summary> Snaps this point to the closest point on the line</summary>
    public readonly Point3 SnapToLine(Point3 a, Point3 b)
    {
        double sx = b.X - a.X, sy = b.Y - a.Y, sz = b.Z - a.Z;
        // A zero-length line makes inv infinite and returns a.
        double inv = 1.0 / (sx * sx + sy * sy + sz * sz);
        if (double.IsInfinity(inv))
            return a;

        double lie = ((X - a.X) * sx + (Y - a.Y) * sy + (Z - a.Z) * sz) * inv;
        return Geo.P3(a.X + lie * sx, a.Y + lie * sy, a.Z + lie * sz);
    }

    /// <summary>   Same or a point snapped to a plane </summary>
    public Point3 SnapToPlane(PlaneDef def) => def.Intersect(this, this + Geo.V3(def.A, def.B, def.C));

    /// <summary>   Gets the string with a specified precision </summary>
    public readonly string ToS(int cDecimals = -1) => $"{X.ToS(cDecimals)},{Y.ToS(cDecimals)},{Z.ToS(cDecimals)}";
        
	/// <summary> Demotes a Point3 to a Point2, whatever plane we're on is assumed </summary>
	public Point2 ToPoint2() => new Point2(X, Y);

    /// <summary> Returns a copy with a different X </summary>
    public readonly Point3 WithX(double x) => new Point3(x, Y, Z);

    /// <summary> Returns a copy with a different Y </summary>
    public readonly Point3 WithY(double y) => new Point3(X, y, Z);

    /// <summary> Returns a copy with a different Z </summary>
    public readonly Point3 WithZ(double z) => new Point3(X, Y, z);

    /// <summary> Adding a Vector3 to a Point3 produces a new Point3 </summary>
    public static Point3 operator+(Point3 p, Vector3 v) => Geo.P3(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    /// <summary> Adding a Vector3 to a Point3 produces a new Point3 </summary>
    public static Point3 operator +(Point3 p, Point3 v) => Geo.P3(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    /// <summary> scale a vector by a factor </summary>
    public static Point3 operator *(Point3 p, double scale) => Geo.P3(p.X * scale, p.Y * scale, p.Z * scale);

    /// <summary> Subtractng a Vector3 from a Point3 produces a new Point3 </summary>
    public static Point3 operator -(Point3 p, Vector3 v) => Geo.P3(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

    /// <summary> Subtracting two points creates a vector from the second point to the 1st point </summary>
    public static Vector3 operator -(Point3 p1, Point3 p2) => Geo.V3(p1.X - p2.X, p1.Y - p2.Y, p1.Z - p2.Z);

    /// <summary> Converting to a Vector3 = same as Point3 - Origin </summary>
    public static explicit operator Vector3(Point3 p) => Geo.V3(p.X, p.Y, p.Z);

	/// <summary> Demotes a Point3 to a Point2, whatever plane we're on is assumed </summary>
	public static explicit operator Point2(Point3 p) => new Point2(p.X, p.Y);

	/// <summary>   Uses Equality operator to compare to points </summary>
	public static bool operator==(Point3 a, Point3 b) => a.Equals(b);

    /// <summary>   Uses Equality operator to compare to points </summary>
    public static bool operator !=(Point3 a, Point3 b) => !a.Equals(b);

    /// <summary>   Gets the axis value, 0=x, 1=y, 2=z</summary>
    public double this[int n] => n switch {
                        0 => X,
                        1 => Y,
                        2 => Z,
                        _ => throw new ArgumentOutOfRangeException("n"),
                    };

    /// <returns>whether any input is NaN</returns>
    public bool IsNil => double.IsNaN(X); 

    private static unsafe Point3 FromByteStm(ByteStm stm)
    {
        // The 24-byte block is X, Y and Z at offsets 0, 8 and 16.
        Point3 pt; stm.Read(&pt, 24); return pt;
    }
    private static unsafe void ToByteStm(Point3 pt, ByteStm stm)
    {
        stm.Write(&pt, 24);
    }
    /// <summary>
    /// Equals and GetHashCode round to 6 decimals, which is tighter than Approx's 0.001 per axis.
    /// </summary>
    private double XRound => Math.Round(X, 6);
    private double YRound => Math.Round(Y, 6);
    private double ZRound => Math.Round(Z, 6);
}
