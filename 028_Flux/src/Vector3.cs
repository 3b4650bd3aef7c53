/*
 * Double-precision 3D vector with a fixed 24-byte layout that ByteStm reads and writes as raw
 * bytes. The angle, alignment and opposing tests all build on CosineTo and Length, and GetXYFromZ
 * builds a perpendicular basis from a normal. Equality comes in two strengths: Equals and
 * GetHashCode compare components rounded to six decimals, while == and EQ compare squared distance
 * against 1e-12. The * operator between two vectors is the cross product; Dot gives the dot
 * product.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Flux;

[DebuggerDisplay("{X},{Y},{Z}")]
[AuPrimitive]
[StructLayout(LayoutKind.Explicit, Size = cSize)]
public struct Vector3 : IEquatable<Vector3>
{
	public static Vector3 Zero = Geo.V3(0, 0, 0);

	/// <summary>The X and Y parts (Z dropped).</summary>
	public Vector2 ToVector2() => new Vector2(X, Y);
	public static Vector3 XAxis = Geo.V3(1, 0, 0);
	public static Vector3 YAxis = Geo.V3(0, 1, 0);
	public static Vector3 ZAxis = Geo.V3(0, 0, 1);

	[FieldOffset(0)] public double X; // (8)
	[FieldOffset(8)] public double Y; // (8)
	[FieldOffset(16)] public double Z; // (8)

	private const int cSize = 24; // 3 x Double

	//--------------------------
	public Vector3(double x, double y, double z = 0)
	{
		X = x;
		Y = y;
		Z = z;
	}
	public Vector3(string value)
	{
		// The literal "0" gives the zero vector; any other text must hold at least three
		// comma-separated numbers, or indexing q throws.
		if (value == "0") { X = Y = Z = 0; return; }

		var q = value.Split(',').Select(s => s.ToDouble()).ToArray();
		X = q[0];
		Y = q[1];
		Z = q[2];
	}
	//--------------------------

	public bool AlignedTo(Vector3 vec)
	{
		// The absolute value makes opposite-pointing vectors count as aligned too, not only
		// same-direction ones.
		var q = Math.Abs(CosineTo(vec));
		return q > 0.99999847;
	}

	public readonly double AngleTo(Vector3 v2)
	{
		var z = CosineTo(v2);
		return Geo.Acos(z);
	}

	public readonly double CosineTo(Vector3 v2)
	{
		var dot = (X * v2.X + Y * v2.Y + Z * v2.Z);
		var d = Length * v2.Length;
		// If either vector has near-zero length the cosine is reported as 0, so a zero vector is
		// treated as perpendicular to everything.
		if (Math.Abs(d) < 1e-12) return 0; // TSnap.test3() two tangent = 0
		// Clamping keeps rounding error from pushing the ratio outside [-1, 1], which an arc
		// cosine cannot take.
		return (dot / d).Clamp(-1, 1);
	}
	public readonly double CosineToAlreadyNormalized(Vector3 v2)
	{
		// This requires pre normalized vectors
		return (X * v2.X + Y * v2.Y + Z * v2.Z);
	}

	public void GetXYFromZ(out Vector3 x, out Vector3 y)
	{
		Vector3 n = Normalized();
		// 1. Get world vectors nearest to it
		var ax = Math.Abs(n.X);
		var ay = Math.Abs(n.Y);
		var az = Math.Abs(n.Z);
		// Picks the world axis on which the normal has the smallest component, the one least
		// parallel to it; ties go to the later axis. For n = (0,0,1), ax < ay fails on 0 < 0 and
		// ay < az holds, so x starts as YAxis.
		if (ax < ay && ax < az)
			x = XAxis;
		else
			if (ay < az)
			x = YAxis;
		else
			x = ZAxis;

		// 2. use cross product to to get both right angles to this new vector
		y = (n * x).Normalized();
		// With n = (0,0,1) and x = YAxis, y = n × x = (-1,0,0), then x = y × n = (0,1,0), giving
		// two unit vectors at right angles to each other and to n.
		x = (y * n).Normalized();
	}

	public readonly Vector3 Normalized()
	{
		var len = Length;
		// Near-zero vectors come back unchanged rather than being divided by a tiny length.
		return len < 1e-12 ? this : Geo.V3(X / len, Y / len, Z / len);
	}
	
	public readonly bool Opposing(Vector3 v2) // angle more than 90 deg
	{
		return CosineTo(v2) < 0;
	}

	public readonly Vector3 Rotate(EAxis a, double angle)
	{
		// https://en.wikipedia.org/wiki/Rotation_matrix

		var sa = Math.Sin(angle);
		var ca = Math.Cos(angle);

		double x, y, z;
		// The angle is in radians, as Math.Sin takes it, and any axis value other than X or Y
		// rotates about Z. Example about Z by π/2: (1,0,0) becomes (0,1,0).
		switch (a)
		{
			case EAxis.X:
				y = Y * ca - Z * sa;
				z = Y * sa + Z * ca;
				x = X;
				break;

			case EAxis.Y:
				z = Z * ca - X * sa;
				x = Z * sa + X * ca;
				y = Y;
				break;

			default:
				x = X * ca - Y * sa;
				y = X * sa + Y * ca;
				z = Z;
				break;
		}
		return Geo.V3(x, y, z);
	}

	public readonly Vector3 Round(int decimals)
	{
		return new Vector3(X.Round(decimals), Y.Round(decimals), Z.Round(decimals));
	}

	public readonly string ToS(int decimals = -1)
	{
		return $"{X.ToS(decimals)},{Y.ToS(decimals)},{Z.ToS(decimals)}";
	}

	public override string ToString()
	{
		return $"{X.ToS()},{Y.ToS()},{Z.ToS()}";
	}
	public string ToCurl()
	{
		if (BA.Testing)
			return ToString(); // ambiguity e.g. 1,2,3 could be a point3 or vector3, so we need to specify 'v[z,1,2,3]'
		else
			return $"{X},{Y},{Z}";
	}

	//--------------------------

	public override int GetHashCode()
	{
		// http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
		return XRound.GetHashCode() + 31 * YRound.GetHashCode() + 71 * ZRound.GetHashCode();
	}

	public override bool Equals(object obj)
	{
		// A boxed value of any other type, Vector3f included, is never equal.
		if (obj == null || obj.GetType() != typeof(Vector3)) return false;
		return Equals((Vector3)obj);
	}

	public readonly bool EQ(Vector3 other)
	{
		var dx = X - other.X;
		var dy = Y - other.Y;
		var dz = Z - other.Z;
		// Inclusive bound, whereas == uses a strict < against the same 1e-12.
		return dx * dx + dy * dy + dz * dz <= 1e-12;
	}

	public bool Equals(Vector3 other)
	{
		// Six-decimal rounding matches GetHashCode, so values equal here hash alike; two values on
		// either side of a rounding boundary can pass == yet fail here.
		return XRound == other.XRound && YRound == other.YRound && ZRound == other.ZRound;
	}

	public static Vector3 operator +(Vector3 v1, Vector3 v2)
	{
		return new Vector3(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z);
	}

	public static Vector3 operator *(Vector3 v, double factor)
	{
		return new Vector3(v.X * factor, v.Y * factor, v.Z * factor);
	}

	public static Vector3 operator /(Vector3 v, double factor)
	{
		// Multiplies by the reciprocal; a zero factor yields infinite or NaN components rather
		// than an exception.
		double f = 1 / factor;
		return Geo.V3(v.X * f, v.Y * f, v.Z * f);
	}

	public static Vector3 operator -(Vector3 v)
	{
		return new Vector3(-v.X, -v.Y, -v.Z);
	}

	public readonly double Dot(Vector3 b)
	{
		return X * b.X + Y * b.Y + Z * b.Z;
	}

	public static Vector3 operator *(Vector3 a, Vector3 b)
	{
		// CROSS product!!
		return new Vector3(
			a.Y * b.Z - a.Z * b.Y,
			a.Z * b.X - a.X * b.Z,
			a.X * b.Y - a.Y * b.X);
	}

	public static Vector3 operator -(Vector3 v1, Vector3 v2)
	{
		return new Vector3(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z);
	}

	public static Vector3 operator *(Vector3 v, Matrix2 xfm)
	{
		// Only X and Y go through the 2D transform; Z is carried over unchanged.
		var q = new Vector2(v.X, v.Y) * xfm;
		return new Vector3(q.X, q.Y, v.Z);
	}

	public static bool operator ==(Vector3 v1, Vector3 v2)
	{
		var dx = v1.X - v2.X;
		var dy = v1.Y - v2.Y;
		var dz = v1.Z - v2.Z;
		return dx * dx + dy * dy + dz * dz < 1e-12;
	}

	public static bool operator !=(Vector3 v1, Vector3 v2)
	{
		return !(v1 == v2);
	}

	public static implicit operator Vector3(Vector3f v)
	{
		return new Vector3(v.X, v.Y, v.Z);
	}

	public static explicit operator Point3(Vector3 v)
	{
		return new Point3(v.X, v.Y, v.Z);
	}

	public static explicit operator Vector2(Vector3 v)
	{
		return new Vector2(v.X, v.Y);
	}

	public static explicit operator Vector3(Vector2 v)
	{
		return new Vector3(v.X, v.Y, 0);
	}

	public readonly bool IsZero => (Math.Abs(X) < 1e-12 && Math.Abs(Y) < 1e-12 && Math.Abs(Z) < 1e-12);

	public readonly bool IsZero2(double limit) => (Math.Abs(X) < limit && Math.Abs(Y) < limit && Math.Abs(Z) < limit);

	public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

	public readonly double LengthSquared => X * X + Y * Y + Z * Z;

	private double XRound { get => Math.Round(X, 6); }
	private double YRound { get => Math.Round(Y, 6); }
	private double ZRound { get => Math.Round(Z, 6); }

	//--------------------------

	private unsafe static Vector3 FromByteStm(ByteStm stm)
	{
		Vector3 v;
		// Copies cSize raw bytes straight into the struct, which depends on the explicit layout of
		// three doubles at offsets 0, 8 and 16.
		stm.Read(&v, cSize);
		return v;
	}

	private unsafe static void ToByteStm(Vector3 vec, ByteStm stm)
	{
		stm.Write(&vec, cSize);
	}
}
