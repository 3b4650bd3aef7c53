/*
 * Stores a point as three single-precision floats packed into a fixed 12-byte layout, so the
 * byte-stream read and write copy the struct's raw memory. Doubles passed to the constructors are
 * narrowed to float. Equality can be checked in two ways: EQ allows a small distance, and the
 * cached comparers match points once each coordinate is rounded. Conversions to and from Point3,
 * Vector3f and Point2 let the struct mix with the rest of the geometry code.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Flux;

[StructLayout(LayoutKind.Explicit, Size = 12)]
[AuPrimitive]
[Immutable]
[DebuggerDisplay("{X},{Y},{Z}")]
public struct Point3f
{
	/// <summary>
	/// Holds one comparer per decimal count and is created on first use, so repeated calls with the
	/// same count return the same instance.
	/// </summary>
	static Dictionary<int, EQComparer>? sComparers;

	[FieldOffset(0)]
	public readonly float X;
	[FieldOffset(4)]
	public readonly float Y;
	[FieldOffset(8)]
	public readonly float Z;

	public Point3f( double x, double y, double z)
	 {
		X = (float)x;
		Y = (float)y;
		Z = (float)z;
	}
	public Point3f(string s)
	 {
		// The text must hold exactly three comma-separated numbers, such as "1,2.5,-3". Any other
		// count throws a FormatException.
		var a = s.Split(',').Select(a => a.ToFloat()).ToArray();
		if (a.Length != 3) throw new FormatException($"Cannot convert '{s}' to Point3f");
		X = a[0];
		Y = a[1];
		Z = a[2];
 	}

	public static IEqualityComparer<Point3f> Comparer(int decimals) {
		sComparers ??= [];
		if(!sComparers.TryGetValue(decimals, out var cm))
			sComparers[decimals] = cm = new EQComparer(decimals);
		return cm;
	}
	class EQComparer(int d) : IEqualityComparer<Point3f>
	{
		int m = d;
		public bool Equals(Point3f a, Point3f b) {
			return
				a.X.Round(m) == b.X.Round(m) &&
				a.Y.Round(m) == b.Y.Round(m) &&
				a.Z.Round(m) == b.Z.Round(m)
			;
		}

		/// <summary>
		/// The hash is built from the same rounded values that Equals compares, so points that
		/// compare equal also hash alike.
		/// </summary>
		public int GetHashCode(Point3f a) {
			return a.Z.Round(m).GetHashCode() + 23 *
					(a.Y.Round(m).GetHashCode() + 23 *
						(a.X.Round(m).GetHashCode() + 17));
		}
	}

	/// <summary>
	/// The differences are taken in double, so the squares do not lose float precision.
	/// </summary>
	public double DistToSq(Point3f b) {
		double dx = X - b.X;
		double dy = Y - b.Y;
		double dz = Z - b.Z;
		return dx * dx + dy * dy + dz * dz;
	}
	public double DistTo(Point3f b) => Math.Sqrt(DistToSq(b));
	public readonly bool EQ(Point3f b) {
		double dx = X - b.X;
		double dy = Y - b.Y;
		double dz = Z - b.Z;
		// A squared threshold of 1e-12 means the points count as equal when they are less than
		// 1e-6 apart.
		return dx * dx + dy * dy + dz * dz < 1e-12;
	}

	public Point3f Midpoint(Point3f b) => new((X + b.X) / 2f, (Y + b.Y) / 2f, (Z + b.Z) / 2f);

	//-------------
	public override string ToString() => $"{X.ToS()},{Y.ToS()},{Z.ToS()}";
	/// <summary>
	/// When BA.Testing is set, this uses the ToS formatting of ToString. Otherwise it uses the
	/// default float formatting.
	/// </summary>
	public string ToCurl() => BA.Testing ? ToString() : $"{X},{Y},{Z}";
	public readonly string ToS(int n) => $"{X.ToS(n)},{Y.ToS(n)},{Z.ToS(n)}";

	public static implicit operator Point3(Point3f pt) => Geo.P3(pt.X, pt.Y, pt.Z);
	public static implicit operator Point3f(Point3 pt) => new(pt.X, pt.Y, pt.Z);

	public static explicit operator Point2(Point3f p) => new(p.X, p.Y);
	public static Point3f operator+(Point3f p, Vector3f v)=> new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
	public static Point3f operator-(Point3f p, Vector3f v)=> new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
	public static Vector3f operator-(Point3f a, Point3f b)=> new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Point3f operator*(Point3f p, double f) => new(p.X * f, p.Y * f, p.Z * f);
	public static implicit operator Vector3f(Point3f vec) => new(vec.X, vec.Y, vec.Z);


	//-------------------------
	public static unsafe void ToByteStm(Point3f pt, ByteStm stm) {
		// Writes all 12 bytes of the fixed layout directly. FromByteStm reads them back in the
		// same order.
		stm.Write(&pt, sizeof(Point3f));
	}
	public static unsafe Point3f FromByteStm(ByteStm stm) {
		Point3f a;
		stm.Read(&a, sizeof(Point3f));
		return a;
	}
}
