/*
 * Half-precision 3D vector packed into 6 bytes for compact storage through ByteStm. It converts
 * implicitly to and from Vector3f and explicitly from and to Vector3, and offers loose equality:
 * EQ with a 1e-3 tolerance, and comparers that round to a chosen number of decimals.
 */
using System.Runtime.InteropServices;

namespace Flux;

[StructLayout(LayoutKind.Explicit, Size = cSize)]
[AuPrimitive] //e.g. 6.31654358e-44,7.9555131e-43
public struct Vector3h
{
	[FieldOffset(0)]public Half X; // (2)
	[FieldOffset(2)]public Half Y; // (2)
	[FieldOffset(4)]public Half Z; // (2)
	const int cSize = 6; // 3 x Half

	//--------------------------

	public Vector3h(float x, float y, float z)
	{
		X = (Half)x;
		Y = (Half)y;
		Z = (Half)z;
	}

	public Vector3h(string s)
	{
		var q = s.Split(',').Select(a => a.ToDouble()).ToArray();
		// Unlike the other vector parsers, an exact part count is checked, so both too few and too
		// many parts raise a FormatException.
		if (q.Length != 3) 
			throw new FormatException("Cannot convert '" + s + "' to Vector3h"); 

		X = (Half)q[0];
		Y = (Half)q[1];
		Z = (Half)q[2];
	}

	public Vector3h(double x, double y, double z)
	{
		X = (Half)x;
		Y = (Half)y;
		Z = (Half)z;
	}

	//--------------------------

    public override string ToString()
    {
        return $"{X},{Y},{Z}";
    }

	public string ToCurl()
	{
		return ToString();
	}

	public static implicit operator Vector3h(Vector3f pt)
	{
		return new Vector3h(pt.X, pt.Y, pt.Z);
	}

	public static explicit operator Vector3h(Vector3 pt)
	{
		return new Vector3h(pt.X, pt.Y, pt.Z);
	}

	public static implicit operator Vector3f(Vector3h h3)
	{
		return new Vector3f((float)h3.X, (float)h3.Y, (float)h3.Z);
	}

	public static explicit operator Vector3(Vector3h h3)
	{
		return Geo.V3((float)h3.X, (float)h3.Y, (float)h3.Z);
	}

	public bool EQ(Vector3h b)
	{
		var q = (float)X;
		var q2 = (float)b.X;
		// Each component is widened to float and compared with an absolute tolerance of 1e-3,
		// which suits Half's coarse precision.
		if (Math.Abs(q - q2) > 1e-3) return false;

		q = (float)Y;
		q2 = (float)b.Y;
		if (Math.Abs(q - q2) > 1e-3) return false;

		q = (float)Z;
		q2 = (float)b.Z;
		if (Math.Abs(q - q2) > 1e-3) return false;
		return true;
	}

	public static IEqualityComparer<Vector3h> Comparer(int decimals)
	{
		// One comparer per decimal count is created on first request and reused afterwards from
		// the lazily built dictionary.
		if (sDict == null) sDict = new(); // key is decimals

		if (sDict.TryGetValue(decimals, out var c)) return c;
		return sDict[decimals] = new EQComparer(decimals); 
	}

    //--------------------------

	unsafe public static void ToByteStm(Vector3h vec, ByteStm stm)
	{
		stm.Write(&vec, cSize);
	}
	unsafe public static Vector3h FromByteStm(ByteStm stm)
	{
		Vector3h q;
		stm.Read(&q, cSize);
		return q;
	}
	static Dictionary<int, EQComparer> sDict; // key is Decimals
	class EQComparer : IEqualityComparer<Vector3h>
	{
		int m;
		public EQComparer(int decimals)
		{
			m = decimals;
		}
		public bool Equals(Vector3h a, Vector3h b)
		{
			var aa = (Vector3f)a;
			var bb = (Vector3f)b;
			// Two vectors are equal when every component, widened to float, rounds to the same
			// value at m decimals.
			return (aa.X.Round(m) == bb.X.Round(m) && aa.Y.Round(m) == bb.Y.Round(m) && aa.Z.Round(m) == bb.Z.Round(m));
		}

		public int GetHashCode(Vector3h a)
		{
			var aa = (Vector3f)a;
			return aa.Z.Round(m).GetHashCode() + 23 * (aa.Y.Round(m).GetHashCode() + 23 * (aa.Z.Round(m).GetHashCode() + 17));
		}
	}
}
