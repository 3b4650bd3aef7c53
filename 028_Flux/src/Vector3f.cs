/*
 * Single-precision 3D vector with a fixed 12-byte layout copied raw to and from ByteStm. It
 * converts implicitly both ways with the double Vector3, so going to this type quietly drops
 * precision, and its tolerance tests use 1e-6 per component.
 */
using System.Runtime.InteropServices;

namespace Flux;

[StructLayout(LayoutKind.Explicit, Size = cSize)]
[AuPrimitive]
public struct Vector3f
{
	public static Vector3f Zero = new Vector3f(0, 0, 0);
	public static readonly Vector3f Min = new (float.MinValue, float.MinValue, float.MinValue);
	public static readonly Vector3f Max = new (float.MaxValue, float.MaxValue, float.MaxValue);

	[FieldOffset(0)]public float X; // (4)
	[FieldOffset(4)]public float Y; // (4)
	[FieldOffset(8)]public float Z; // (4)
	private const int cSize = 12; // 3 x Single

	//--------------------------

	public Vector3f(double x, double y, double z)
	{
		// Each double is narrowed to float here, which every operator relies on since they compute
		// in float and pass through this constructor.
		X = (float)x;
		Y = (float)y;
		Z = (float)z;
	}
	/// <summary>
	/// Per-component test, so a vector like (1e-7, 0, 0) counts as zero.
	/// </summary>
	public bool IsZero => (Math.Abs(X) < 1e-6 && Math.Abs(Y) < 1e-6 && Math.Abs(Z) < 1e-6);
	public Vector3f(string s)
	{
		// Needs at least three comma-separated parts, each parsed by BA.ParseF; fewer makes
		// indexing q throw.
		var q = s.Split(',').Select(BA.ParseF).ToArray();
		X = q[0];
		Y = q[1];
		Z = q[2];
	}

	public bool EQ(Vector3f other)
	{
		return (Math.Abs(X - other.X) < 1e-6 && Math.Abs(Y - other.Y) < 1e-6 && Math.Abs(Z - other.Z) < 1e-6);
	}

	//--------------------------

	public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

	public float LengthSquared => X * X + Y * Y + Z * Z;

	//--------------------------

	public static Vector3f operator *(Vector3f a, Vector3f b)
	{
		// Cross product, as in Vector3, computed in float.
		return new Vector3f(
			a.Y * b.Z - a.Z * b.Y,
			a.Z * b.X - a.X * b.Z,
			a.X * b.Y - a.Y * b.X);
	}

	public static Vector3f operator -(Vector3f a, Vector3f b)
	{
		return new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	}

	public static Vector3f operator *(Vector3f a, double factor)
	{
		return new Vector3f(a.X * factor, a.Y * factor, a.Z * factor);
	}
	public static Vector3f operator +(Vector3f a, Vector3f b)
	{
		return new Vector3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	}

	/// <summary>
	/// Implicit even though it narrows: values beyond float range become infinity and small
	/// differences are lost.
	/// </summary>
	public static implicit operator Vector3f(Vector3 pt)
	{
		return new Vector3f(pt.X, pt.Y, pt.Z);
	}

	public static explicit operator Point3(Vector3f vec)
	{
		return Geo.P3(vec.X, vec.Y, vec.Z);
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

	unsafe public static void ToByteStm(Vector3f vec, ByteStm stm)
	{
		// Writes exactly cSize bytes from the struct's address, matching the explicit layout.
		stm.Write(&vec, cSize);
	}
	unsafe public static Vector3f FromByteStm(ByteStm stm)
	{
		Vector3f q;
		stm.Read(&q, cSize);
		return q;
	}
}
