/*
 * Represents a 3D axis-aligned box as six floats in a 24-byte layout, following the same scheme as
 * `Bound2`. The public constructor sorts each axis pair. `Empty` holds inverted extremes that the
 * first `Union` overwrites, and the collection constructors and `operator +` build on it. Text
 * uses "0", "" or "xmin,ymin,zmin:xmax,ymax,zmax", and binary form is the raw struct, registered
 * with `Decal` by `Init`.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace Flux;

/// <summary>
/// The explicit 24-byte layout fixes the float order XMin, YMin, ZMin, XMax, YMax, ZMax that the
/// raw-byte helpers copy.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24), AuPrimitive, DebuggerDisplay("{XMin},{YMin},{ZMin} to {XMax},{YMax},{ZMax}")]
public struct Bound3
{
	// Layout kind explicit ensures no copied fields are layed out (e.g. from nested classes)
	[FieldOffset(0)] public float XMin;
	[FieldOffset(4)] public float YMin;
	[FieldOffset(8)] public float ZMin;
	[FieldOffset(12)] public float XMax;
	[FieldOffset(16)] public float YMax;
	[FieldOffset(20)] public float ZMax;

	public Bound3(double xmin, double ymin, double zmin, double xmax, double ymax, double zmax)
	{
		// Sorting each pair makes (3,0,0, 1,1,1) store XMin 1 and XMax 3.
		BA.Sort(ref xmin, ref xmax);
		BA.Sort(ref ymin, ref ymax);
		BA.Sort(ref zmin, ref zmax);
		XMin = (float)xmin;
		YMin = (float)ymin;
		ZMin = (float)zmin;
		XMax = (float)xmax;
		YMax = (float)ymax;
		ZMax = (float)zmax;
	}

	public Bound3(Size3 size)
	{
		// Spans from the origin without sorting, so a negative size component leaves that axis
		// inverted and `IsEmpty` true.
		XMin = YMin = ZMin = 0;
		XMax = size.X;
		YMax = size.Y;
		ZMax = size.Z;
	}

	public Bound3(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
			this = Empty;
		else if (value == "0")
			this = default;
		else
		{
			// Six numbers go through the sorting constructor, unlike `Bound2`'s string parsing,
			// which keeps its values as read.
			double[] a = value.Split(',', ':').Select(s => s.ToDouble()).ToArray();
			this = new Bound3(a[0], a[1], a[2], a[3], a[4], a[5]);
		}
	}

	public Bound3(IEnumerable<Bound3> bounds)
	{
		// Starting from `Empty` makes an empty sequence yield an empty box.
		this = Empty;
		foreach (var bound in bounds)
			Union(bound);
	}

	public Bound3(IEnumerable<Point3f> pts)
	{
		this = Empty;
		foreach (Point3f pt in pts)
			Union(pt);
	}

	public Bound3(IEnumerable<Point3> pts)
	{
		this = Empty;
		foreach (Point3 pt in pts)
			Union(pt);
	}

	public Bound3(IEnumerable<Point3f> pts, Matrix3 xfm)
	{
		this = Empty;
		// Each point is transformed before it widens the box.
		foreach (Point3f pt in pts)
			Union(pt * xfm);
	}

	public static Bound3 Interp(Bound3 a, Bound3 b, double f)
	{
		var f2 = 1 - f;
		return new(a.XMin * f2 + b.XMin * f, a.YMin * f2 + b.YMin * f, a.ZMin * f2 + b.ZMin * f,
			a.XMax * f2 + b.XMax * f, a.YMax * f2 + b.YMax * f, a.ZMax * f2 + b.ZMax * f);
	}

	public readonly bool Contains(Point3 pt)
	{
		return pt.X >= XMin && pt.Y >= YMin && pt.Z >= ZMin && pt.X <= XMax && pt.Y <= YMax && pt.Z <= ZMax;
	}

	/// <summary>
	/// Exact float equality with no tolerance.
	/// </summary>
	public readonly bool ExactSame(Bound3 b)
		=> XMin == b.XMin && YMin == b.YMin && ZMin == b.ZMin && XMax == b.XMax && YMax == b.YMax && ZMax == b.ZMax;

	public readonly bool Intersects(Bound3 r)
	{
		// Touching faces count as intersecting; each axis can rule out overlap on its own.
		if (XMin > r.XMax || r.XMin > XMax)
			return false;
		if (YMin > r.YMax || r.YMin > YMax)
			return false;
		return ZMin <= r.ZMax && r.ZMin <= ZMax;
	}

	public readonly Bound3 InflatedF(double factor)
	{
		// Scales the half-extents about the midpoint: a range of 0 to 4 with factor 2 has centre 2
		// and half-extent 4, giving -2 to 6. Unlike `Bound2`, an empty box is not special-cased.
		var center = (Vector3f)Midpoint;
		var dx = factor * (XMax - XMin) / 2;
		var dy = factor * (YMax - YMin) / 2;
		var dz = factor * (ZMax - ZMin) / 2;
		return new(center.X - dx, center.Y - dy, center.Z - dz, center.X + dx, center.Y + dy, center.Z + dz);
	}

	public readonly Bound3 InflatedL(double dist) => new(XMin - dist, YMin - dist, ZMin - dist,
		XMax + dist, YMax + dist, ZMax + dist);

	// Return true if the bound in any dimension is on the hull defined by full
	public bool IsOnHull(Bound3 full)
	{
		// The non-strict comparisons count touching a face of `full` as on the hull, so only a box
		// strictly inside returns false.
		if (XMin <= full.XMin || YMin <= full.YMin || ZMin <= full.ZMin)
			return true;
		if (XMax >= full.XMax || YMax >= full.YMax || ZMax >= full.ZMax)
			return true;
		return false;
	}

	public Bound3 Round() => new(XMin.Round(0), YMin.Round(0), ZMin.Round(0), XMax.Round(0), YMax.Round(0), ZMax.Round(0));

	public override string ToString()
	{
		if (IsZero)
			return "0";
		if (IsEmpty)
			return "";
		return $"{XMin.ToS(5)},{YMin.ToS(5)},{ZMin.ToS(5)}:{XMax.ToS(5)},{YMax.ToS(5)},{ZMax.ToS(5)}";
	}

	public string ToCurl() => ToString();

	public static explicit operator Bound2(Bound3 b)
		=> new(b.XMin, b.YMin, b.XMax, b.YMax);

	/// <summary>
	/// Unites both boxes through the collection constructor, which starts from `Empty`.
	/// </summary>
	public static Bound3 operator +(Bound3 a, Bound3 b) => new(new Bound3[] { a, b });

	public static Bound3 operator +(Bound3 a, Vector3 vec)
		=> new(a.XMin + vec.X, a.YMin + vec.Y, a.ZMin + vec.Z, a.XMax + vec.X, a.YMax + vec.Y, a.ZMax + vec.Z);

	public void Union(Point3f pt)
	{
		XMin = Math.Min(XMin, pt.X);
		YMin = Math.Min(YMin, pt.Y);
		ZMin = Math.Min(ZMin, pt.Z);
		XMax = Math.Max(XMax, pt.X);
		YMax = Math.Max(YMax, pt.Y);
		ZMax = Math.Max(ZMax, pt.Z);
	}

	public void Union(Point3 pt)
	{
		// The point is narrowed to float before each comparison.
		XMin = Math.Min(XMin, (float)pt.X);
		YMin = Math.Min(YMin, (float)pt.Y);
		ZMin = Math.Min(ZMin, (float)pt.Z);
		XMax = Math.Max(XMax, (float)pt.X);
		YMax = Math.Max(YMax, (float)pt.Y);
		ZMax = Math.Max(ZMax, (float)pt.Z);
	}

	public void Union(Bound3 r2)
	{
		XMin = Math.Min(XMin, r2.XMin);
		YMin = Math.Min(YMin, r2.YMin);
		ZMin = Math.Min(ZMin, r2.ZMin);
		XMax = Math.Max(XMax, r2.XMax);
		YMax = Math.Max(YMax, r2.YMax);
		ZMax = Math.Max(ZMax, r2.ZMax);
	}

	public void Union(IEnumerable<Point3f> pts)
	{
		foreach (Point3f pt in pts)
			Union(pt);
	}

	public bool IsEmpty => XMin > XMax || YMin > YMax || ZMin > ZMax;

	public bool IsZero => XMin == 0 && YMin == 0 && XMax == 0 && YMax == 0 && ZMin == 0 && ZMax == 0;

	public Point3f[] Hull
	{
		get
		{
			var x1 = XMin;
			var y1 = YMin;
			var z1 = ZMin;
			var x2 = XMax;
			var y2 = YMax;
			var z2 = ZMax;
			// Bottom face at z1 first, then top face at z2, each ordered (x1,y1), (x2,y1),
			// (x2,y2), (x1,y2).
			var xyz = new double[] { x1, y1, z1, x2, y1, z1, x2, y2, z1, x1, y2, z1, x1, y1, z2, x2, y1, z2, x2, y2, z2, x1, y2, z2 };
			Point3f[] pts = new Point3f[8];
			for (int i = 0, j = 0; i < 24; i += 3, ++j)
				pts[j] = new(xyz[i], xyz[i + 1], xyz[i + 2]);
			return pts;
		}
	}

	public readonly Point3f Midpoint => new((XMin + XMax) / 2, (YMin + YMax) / 2, (ZMin + ZMax) / 2);

	public readonly Point3 Min => new(XMin, YMin, ZMin);

	public readonly Point3 Max => new(XMax, YMax, ZMax);

	public double Diagonal
	{
		get
		{
			var dx = XMax - XMin;
			var dy = YMax - YMin;
			var dz = ZMax - ZMin;
			return Math.Sqrt(dx * dx + dy * dy + dz * dz);
		}
	}

	public Size3 Size => new(XMax - XMin, YMax - YMin, ZMax - ZMin);

	public double Volume
	{
		get
		{
			var dx = XMax - XMin;
			var dy = YMax - YMin;
			var dz = ZMax - ZMin;
			return dx * dy * dz;
		}
	}

	public DRange XSpan => new(XMin, XMax);

	public DRange YSpan => new(YMin, YMax);

	public DRange ZSpan => new(ZMin, ZMax);

	/// <summary>
	/// The object initializer bypasses the sorting constructor, keeping the minimums above the
	/// maximums.
	/// </summary>
	public static readonly Bound3 Empty = new()
	{
		XMin = float.MaxValue,
		YMin = float.MaxValue,
		ZMin = float.MaxValue,
		XMax = -float.MaxValue,
		YMax = -float.MaxValue,
		ZMax = -float.MaxValue
	};

	internal static void Init()
	{
		// Registers raw-byte converters with `Decal` under the type name, then maps `DE.Bound3` to
		// that name.
		Decal.RegisterType(nameof(Bound3), typeof(Bound3), a => ToBytes((Bound3)a), (b, n, l) => FromBytes(b, n));
		Decal.Register(DE.Bound3, nameof(Bound3), null);
	}

	private static unsafe Bound3 FromByteStm(ByteStm stm)
	{
		Bound3 r;
		stm.Read(&r, sizeof(Bound3));
		return r;
	}

	private static unsafe void ToByteStm(Bound3 bound, ByteStm stm) => stm.Write(&bound, sizeof(Bound3));

	private static unsafe byte[] ToBytes(Bound3 r) => BA.ToByteArray(&r, sizeof(Bound3));

	private unsafe static Bound3 FromBytes(byte[] data, int n)
	{
		Bound3 r;
		BA.Copy(data, &r, n, sizeof(Bound3));
		return r;
	}
}
