/*
 * Represents a 2D axis-aligned box as four floats, with `Bound2d` as a double-precision
 * counterpart. `Empty` holds inverted extremes, minimum at `MaxValue` and maximum at `-MaxValue`,
 * so the first `Union` with any point or box replaces all four edges, and `IsEmpty` spots it by a
 * minimum above its maximum. The collection constructors start from `Empty` and widen by `Union`,
 * so an empty sequence leaves the box empty. Text round-trips through `ToString` and the string
 * constructor as "0", "" or "xmin,ymin:xmax,ymax". Binary form is the raw 16-byte struct, hooked
 * into `Decal` by `Init`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flux;

/// <summary>
/// The explicit 16-byte layout fixes the byte order of the four floats, which `GetBytes`,
/// `FromBytes` and the `ByteStm` helpers copy as raw memory.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16), AuPrimitive]
public struct Bound2
{
	// Layout kind explicit ensures no copied fields are layed out (e.g. from nested classes)
	[FieldOffset(0)] public float XMin;
	[FieldOffset(4)] public float YMin;
	[FieldOffset(8)] public float XMax;
	[FieldOffset(12)] public float YMax;

	/// <summary>
	/// Built with the non-sorting constructor, because the sorting one would swap the pairs and
	/// yield the largest possible box instead of an empty one.
	/// </summary>
	public static Bound2 Empty = new(float.MaxValue, float.MaxValue, -float.MaxValue, -float.MaxValue, true);
	/// <summary>
	/// All-zero default, a point box at the origin: `IsZero` is true and `IsEmpty` is false.
	/// </summary>
	public static Bound2 Zero;

	/// <summary>
	/// Each pair is sorted before narrowing to float, so (5, 0, 1, 2) gives XMin 1, XMax 5, YMin 0,
	/// YMax 2.
	/// </summary>
	public Bound2(double left, double bottom, double right, double top)
	{
		BA.Sort(ref left, ref right);
		BA.Sort(ref bottom, ref top);
		XMin = (float)left;
		XMax = (float)right;
		YMin = (float)bottom;
		YMax = (float)top;
	}

	// Takes the values as they are, without sorting
	private Bound2(double left, double bottom, double right, double top, bool iNil)
	{
		// Keeping the values unsorted lets callers build inverted boxes, such as `Empty` or a
		// non-overlapping intersection, that `IsEmpty` then reports.
		XMin = (float)left;
		XMax = (float)right;
		YMin = (float)bottom;
		YMax = (float)top;
	}

	public Bound2(string value)
	{
		// Blank text gives `Empty` and "0" gives the all-zero box, matching what `ToString` writes
		// for those cases.
		if (string.IsNullOrWhiteSpace(value))
			this = Empty;
		else if (value == "0")
			this = default;
		else
		{
			// Splitting on both ',' and ':' reads "1,2:3,4" as XMin 1, YMin 2, XMax 3, YMax 4,
			// unsorted; fewer than four parts makes the indexing below throw.
			var a = value.Split([',', ':']).Select(s => s.ToDouble()).ToArray();
			XMin = (float)a[0];
			YMin = (float)a[1];
			XMax = (float)a[2];
			YMax = (float)a[3];
		}
	}

	/// <summary>
	/// The points may come in any order; Min and Max pick each edge.
	/// </summary>
	public Bound2(Point2 a, Point2 b)
	{
		XMin = (float)Math.Min(a.X, b.X);
		XMax = (float)Math.Max(a.X, b.X);
		YMin = (float)Math.Min(a.Y, b.Y);
		YMax = (float)Math.Max(a.Y, b.Y);
	}

	public Bound2(Point2 a)
	{
		// Zero-size box, not an empty one.
		XMin = XMax = (float)a.X;
		YMin = YMax = (float)a.Y;
	}

	public Bound2(IEnumerable<Point2> pts)
	{
		this = Empty;
		foreach (Point2 pt in pts)
			Union(pt);
	}

	public Bound2(IEnumerable<Point2f> pts)
	{
		this = Empty;
		foreach (Point2f pt in pts)
			Union(pt);
	}

	public Bound2(IEnumerable<Pline> plines)
	{
		this = Empty;
		foreach (Pline pl in plines)
			Union(pl.Bound);
	}

	public Bound2(IEnumerable<Bound2> bounds)
	{
		this = Empty;
		foreach (Bound2 bound in bounds)
			Union(bound);
	}

	public Bound2(Size2 size)
		: this(0, 0, size.X, size.Y) { }

	/// <summary>
	/// Copies without reordering, so an inverted `Bound2d` stays inverted after narrowing.
	/// </summary>
	public Bound2(Bound2d b)
		: this(b.XMin, b.YMin, b.XMax, b.YMax, true) { }

	public readonly Point2f Center => new((XMin + XMax) / 2, (YMin + YMax) / 2);

	public readonly Size2 Size => new(Width, Height);

	public readonly double Area => Width * Height;

	public readonly double Diagonal
	{
		get
		{
			var dx = XMax - XMin;
			var dy = YMax - YMin;
			return Math.Sqrt(dx * dx + dy * dy);
		}
	}

	public readonly float Height => YMax - YMin;

	/// <summary>
	/// A zero-width or zero-height box is not empty; only an inverted axis counts.
	/// </summary>
	public readonly bool IsEmpty => XMin > XMax || YMin > YMax;

	// True if 4 values are 0
	public readonly bool IsZero => XMin == 0 && YMin == 0 && XMax == 0 && YMax == 0;

	public readonly Point2f Midpoint => new((XMin + XMax) / 2, (YMin + YMax) / 2);

	public readonly float Width => XMax - XMin;

	public readonly DRange XSpan => new(XMin, XMax);

	public readonly DRange YSpan => new(YMin, YMax);

	public Bound2 MergeAdjacent(Bound2 b, double fudge)
	{
		// Merges only when b sits beside this box along x with matching y edges, or, in the second
		// test, above or below it with matching x edges, all compared by `EQ` with `fudge`. For
		// example, (0,0,1,1) and (1,0,2,1) become (0,0,2,1). This box is changed in place and
		// returned; otherwise it stays as is and `Empty` is returned.
		if (YMin.EQ(b.YMin, fudge) && YMax.EQ(b.YMax, fudge) && (XMin.EQ(b.XMax, fudge) || XMax.EQ(b.XMin, fudge)))
		{
			Union(b);
			return this;
		}
		if (XMin.EQ(b.XMin, fudge) && XMax.EQ(b.XMax, fudge) && (YMin.EQ(b.YMax, fudge) || YMax.EQ(b.YMin, fudge)))
		{
			Union(b);
			return this;
		}
		return Empty;
	}

	/// <summary>
	/// Edges are inclusive.
	/// </summary>
	public readonly bool Contains(Point2 a) => a.X >= XMin && a.X <= XMax && a.Y >= YMin && a.Y <= YMax;

	/// <summary>
	/// Any box with finite edges contains `Empty`, since `Empty`'s inverted extremes pass every
	/// comparison.
	/// </summary>
	public readonly bool Contains(Bound2 other) => XMin <= other.XMin && XMax >= other.XMax && YMin <= other.YMin && YMax >= other.YMax;

	public readonly bool EQ(Bound2 other) => EQ(other, 1e-6);

	public readonly bool EQ(Bound2 other, double epsilon)
		=> XMin.EQ(other.XMin, epsilon) && XMax.EQ(other.XMax, epsilon) && YMax.EQ(other.YMax, epsilon) && YMin.EQ(other.YMin, epsilon);

	public readonly ECorner GetClosestCorner(Point2 pt)
	{
		// Comparing twice the coordinate with the sum of the edges avoids dividing. A point
		// exactly on the centre line counts as left or bottom: for a box from 0 to 10, x = 5 gives
		// 10 > 10, which is false.
		bool right = 2 * pt.X > XMin + XMax, top = 2 * pt.Y > YMin + YMax;
		if (right && top)
			return ECorner.TopRight;
		if (right)
			return ECorner.BottomRight;
		return top ? ECorner.TopLeft : ECorner.BottomLeft;
	}

	public Point2 GetCorner(EDir9 dir)
	{
		// Starts at the bottom-left. A horizontal part of `Nil` moves x to the centre and `E`
		// moves it to `XMax`. A vertical part of `N` moves y to `YMax` and `Nil` moves it to the
		// centre. Any other part keeps the minimum edge.
		double x = XMin, y = YMin;
		switch (dir.Horizontal())
		{
			case EDir9.Nil:
				x = (XMin + XMax) / 2;
				break;
			case EDir9.E:
				x = XMax;
				break;
		}
		switch (dir.Vertical())
		{
			case EDir9.N:
				y = YMax;
				break;
			case EDir9.Nil:
				y = (YMin + YMax) / 2;
				break;
		}
		return new(x, y);
	}

	public readonly Point2 GetCorner(ECorner corner)
	{
		// Unlisted values fall back to the bottom-left corner.
		return corner switch
		{
			ECorner.BottomRight => new(XMax, YMin),
			ECorner.TopLeft => new(XMin, YMax),
			ECorner.TopRight => new(XMax, YMax),
			ECorner.BottomLeft => new(XMin, YMin),
			_ => new(XMin, YMin),
		};
	}

	public bool FarFrom(Point2 pt, double fDistance)
	{
		// True once the point lies outside the box grown by `fDistance` on every side; x is tested
		// first, then y.
		if (pt.X < XMin - fDistance || pt.X > XMax + fDistance)
			return true;

		return pt.Y < YMin - fDistance || pt.Y > YMax + fDistance;
	}

	public readonly bool OnBorder(Point2 pt, double eps = 0)
	{
		// A zero `eps` is replaced by 1e-6, so a tolerance of exactly zero cannot be requested.
		if (eps == 0)
			eps = 1e-6;

		// A point near a vertical edge must also lie within the y range widened by `eps`; likewise
		// for horizontal edges below.
		if (pt.X.EQ(XMin, eps) || pt.X.EQ(XMax, eps))
			return pt.Y.Between(YMin - eps, YMax + eps);

		if (pt.Y.EQ(YMin, eps) || pt.Y.EQ(YMax, eps))
			return pt.X.Between(XMin - eps, XMax + eps);

		return false;
	}

	public static Bound2 Interp(Bound2 a, Bound2 b, double f)
	{
		// f = 0 gives a and f = 1 gives b; with a.XMin 0, b.XMin 10 and f 0.25, XMin is 2.5.
		var f2 = 1 - f;
		return new(a.XMin * f2 + b.XMin * f, a.YMin * f2 + b.YMin * f, a.XMax * f2 + b.XMax * f, a.YMax * f2 + b.YMax * f);
	}

	public readonly Bound2 InflatedL(double dist)
	{
		// An empty box stays `Empty` rather than being grown from its sentinel values. A negative
		// `dist` larger than half the width flips the edges, and the sorting constructor swaps
		// them back: width 2 with dist -3 gives width 4.
		return IsEmpty ? Empty : new Bound2(XMin - dist, YMin - dist, XMax + dist, YMax + dist);
	}

	public readonly Bound2 InflatedF(double factor) => InflatedF(factor, Midpoint);

	/// <summary>
	/// Sum of the four absolute edge differences; 0 for identical boxes.
	/// </summary>
	public double AlignDist(Bound2 b)
		=> Math.Abs(XMin - b.XMin) + Math.Abs(XMax - b.XMax) + Math.Abs(YMin - b.YMin) + Math.Abs(YMax - b.YMax);

	// Inflate relative to a given point
	public readonly Bound2 InflatedF(double factor, Point2 pm)
	{
		// Scales each edge's offset from pm by `factor`, so a box from 0 to 4 about pm.X = 0 with
		// factor 2 becomes 0 to 8; factor 1 leaves it unchanged, and a negative factor mirrors it
		// before the constructor re-sorts.
		if (IsEmpty)
			return Empty;
		var deltaRight = (XMin - pm.X) * factor;
		var deltaLeft = (XMax - pm.X) * factor;
		var deltaUp = (YMax - pm.Y) * factor;
		var deltaDown = (YMin - pm.Y) * factor;
		return new Bound2(pm.X + deltaRight, pm.Y + deltaDown, pm.X + deltaLeft, pm.Y + deltaUp);
	}

	public readonly bool Intersects(Bound2 other)
	{
		// Touching edges count as intersecting.
		if (XMin > other.XMax || XMax < other.XMin || YMax < other.YMin || YMin > other.YMax)
			return false;
		return true;
	}

	public readonly Bound2 Round(int d) => new(XMin.Round(d), YMin.Round(d), XMax.Round(d), YMax.Round(d));

	public override string ToString()
	{
		// `IsZero` is tested first, so the all-zero box writes "0" rather than coordinates;
		// invariant formatting keeps the decimal point parseable by the string constructor.
		if (IsZero)
			return "0";
		if (!IsEmpty)
			return FormattableString.Invariant($"{XMin},{YMin}:{XMax},{YMax}");
		return "";
	}

	public string ToCurl() => ToString();

	public readonly Bound2 Translated(double dx, double dy) => new(XMin + dx, YMin + dy, XMax + dx, YMax + dy);

	public readonly Bound2 Translated(Vector2 v) => new(XMin + v.X, YMin + v.Y, XMax + v.X, YMax + v.Y);

	// Get bound for 90 counter-clockwise rotation
	public readonly Bound2 Rotated90() => new(-YMax, XMin, -YMin, XMax);

	public static Bound2 operator *(Bound2 b, Matrix2 m)
	{
		// Only the bottom-left and top-right corners are transformed; the point constructor
		// reorders them into minimum and maximum.
		var a = b.GetCorner(ECorner.BottomLeft) * m;
		var c = b.GetCorner(ECorner.TopRight) * m;
		return new(a, c);
	}

	public void Union(Point2 pt)
	{
		// Changes this box in place; on `Empty` the first point sets all four edges.
		Point2f p = pt;
		XMin = Math.Min(XMin, p.X);
		XMax = Math.Max(XMax, p.X);
		YMin = Math.Min(YMin, p.Y);
		YMax = Math.Max(YMax, p.Y);
	}

	public void Union(Bound2 b)
	{
		XMin = Math.Min(XMin, b.XMin);
		XMax = Math.Max(XMax, b.XMax);
		YMin = Math.Min(YMin, b.YMin);
		YMax = Math.Max(YMax, b.YMax);
	}

	/// <summary>
	/// Returns a widened copy and leaves b unchanged.
	/// </summary>
	public static Bound2 operator +(Bound2 b, Point2 p)
	{
		float x = (float)p.X, y = (float)p.Y;
		return new(Math.Min(b.XMin, x), Math.Min(b.YMin, y), Math.Max(b.XMax, x), Math.Max(b.YMax, y));
	}

	public static Bound2 operator +(Bound2 a, Bound2 b)
		=> new(Math.Min(a.XMin, b.XMin), Math.Min(a.YMin, b.YMin), Math.Max(a.XMax, b.XMax), Math.Max(a.YMax, b.YMax));

	public static Bound2 operator *(Bound2 a, Bound2 b)
		=> new(Math.Max(a.XMin, b.XMin), Math.Max(a.YMin, b.YMin), Math.Min(a.XMax, b.XMax), Math.Min(a.YMax, b.YMax), true);

	public readonly bool CrossingLineSeg(Point2 a, Point2 b)
	{
		// Casts 0 to 3 to `ECorner` and pairs each with the next one modulo 4 to form the four
		// edges, stopping at the first one `LineSegXLineSeg` reports.
		for (int i = 0; i < 4; ++i)
			if (Geo.LineSegXLineSeg(a, b, GetCorner((ECorner)i), GetCorner((ECorner)((i + 1) % 4)), out _))
				return true;
		return false;
	}

	public readonly bool CrossingLine(Point2 a, Point2 b)
	{
		// Degenerate boxes: a point box never crosses, and a line-shaped box crosses when both of
		// its end corners lie within 1e-6 squared distance of the line.
		if (Area.IsZero())
		{
			if (Width.IsZero() && Height.IsZero())
				return false;
			var cs = new Point2[] { GetCorner(ECorner.BottomLeft), GetCorner(ECorner.TopRight) };
			if (cs.All(p => p.DistToLineSq(a, b).IsZero(1e-6)))
				return true; // Big assumption, edge is aligned with a and/or b
		}
		int sOld = 0;
		// Visits five corners so the first one is checked again after the last. A zero `Side`, or
		// a side opposite to the previous corner's, means the line passes through or between
		// corners. The starting `sOld` of 0 can only match a zero side.
		for (int i = 0; i < 5; ++i)
		{
			var p = GetCorner((ECorner)(i % 4));
			var s = p.Side(a, b);
			if (s == 0 || s == -sOld)
				return true;
			sOld = s;
		}
		return false;
	}

	public readonly bool Crossing(Segment seg)
	{
		var pts = new List<Point2>();
		for (int i = 0; i < 4; ++i)
		{
			// The list is shared across edges, so any point found on an edge ends the search.
			seg.GetIntersections(GetCorner((ECorner)i), GetCorner((ECorner)((i + 1) % 4)), pts, false, false);
			if (pts.Count > 0)
				return true;
		}
		return false;
	}

	public readonly IEnumerable<Point2> GetIntersections(Segment seg, bool iExtrapolate = false)
	{
		var pts = new List<Point2>();
		// Gathers intersections from all four edges into one list, passing `iExtrapolate` through.
		for (int i = 0; i < 4; ++i)
			seg.GetIntersections(GetCorner((ECorner)i), GetCorner((ECorner)((i + 1) % 4)), pts, false, iExtrapolate);
		return pts;
	}

	public static Bound2 operator *(Bound2 b, Matrix3 xfm)
	{
		var x1 = b.XMin;
		var x2 = b.XMax;
		var y1 = b.YMin;
		var y2 = b.YMax;
		// The flat array holds the four corners as x, y, z triples at z = 0: bottom-left,
		// bottom-right, top-right, top-left.
		var pts = Geo.P3(new double[] { x1, y1, 0, x2, y1, 0, x2, y2, 0, x1, y2, 0 });
		return new(pts.Select(p => (Point2)(p * xfm)));
	}

	internal static void Init()
	{
		// Registers raw-byte converters with `Decal` under the type name, then maps `DE.Bound2` to
		// that name.
		Decal.RegisterType(nameof(Bound2), typeof(Bound2), a => GetBytes((Bound2)a), (b, n, l) => FromBytes(b, n));
		Decal.Register(DE.Bound2, nameof(Bound2), null);
	}

	/// <summary>
	/// Copies the 16 bytes in field order XMin, YMin, XMax, YMax, in the machine's byte order.
	/// </summary>
	private static unsafe byte[] GetBytes(Bound2 r) => BA.ToByteArray(&r, sizeof(Bound2));

	private static unsafe Bound2 FromByteStm(ByteStm stm)
	{
		Bound2 r;
		stm.Read(&r, sizeof(Bound2));
		return r;
	}

	private static unsafe void ToByteStm(Bound2 bound, ByteStm stm)
		=> stm.Write(&bound, sizeof(Bound2));

	private unsafe static Bound2 FromBytes(byte[] data, int n)
	{
		Bound2 r;
		BA.Copy(data, &r, n, sizeof(Bound2));
		return r;
	}
}

/// <summary>
/// Double-precision box, like `Bound2` but without the sorting constructor's narrowing, and without
/// serialization.
/// </summary>
public struct Bound2d
{
	public double XMin;
	public double YMin;
	public double XMax;
	public double YMax;
	/// <summary>
	/// Inverted extremes so that `Union` replaces them and `IsEmpty` is true.
	/// </summary>
	public static Bound2d Empty = new()
	{
		XMin = double.MaxValue,
		YMin = double.MaxValue,
		YMax = -double.MaxValue,
		XMax = -double.MaxValue,
	};

	public Bound2d(Point2 a, Point2 b)
	{
		XMin = Math.Min(a.X, b.X);
		XMax = Math.Max(a.X, b.X);
		YMin = Math.Min(a.Y, b.Y);
		YMax = Math.Max(a.Y, b.Y);
	}

	public Bound2d(double x1, double y1, double x2, double y2)
	{
		// Orders each pair with Min and Max, so the corners may come in any order.
		XMin = Math.Min(x1, x2);
		XMax = Math.Max(x1, x2);
		YMin = Math.Min(y1, y2);
		YMax = Math.Max(y1, y2);
	}

	public Bound2d(Bound2 b)
	{
		XMin = b.XMin;
		XMax = b.XMax;
		YMin = b.YMin;
		YMax = b.YMax;
	}

	public Bound2d(IEnumerable<Pline> plines)
	{
		// `double.MinValue` equals `-double.MaxValue`, so this is the same starting state as
		// `Empty`.
		XMin = YMin = double.MaxValue;
		XMax = YMax = double.MinValue;
		foreach (Pline pl in plines)
			Union(pl.ExactBound);
	}

	public Bound2d(IEnumerable<Point2> pts)
	{
		XMin = YMin = double.MaxValue;
		XMax = YMax = double.MinValue;
		foreach (Point2 pt in pts)
		{
			XMin = Math.Min(XMin, pt.X);
			XMax = Math.Max(XMax, pt.X);
			YMin = Math.Min(YMin, pt.Y);
			YMax = Math.Max(YMax, pt.Y);
		}
	}

	/// <summary>
	/// Each side grows by its own margin value; the ordering constructor reorders edges a negative
	/// margin flips.
	/// </summary>
	public Bound2d AddMargin(Margin2 margin) => new(XMin - margin.Left, YMin - margin.Bottom,
		XMax + margin.Right, YMax + margin.Top);

	public bool OnEdge(Point2 a, double d)
	{
		// Same test as `Bound2.OnBorder`, but with explicit inclusive ranges and no default for d.
		if (a.X.EQ(XMin, d) || a.X.EQ(XMax, d))
			return a.Y >= YMin - d && a.Y <= YMax + d;

		if (a.Y.EQ(YMin, d) || a.Y.EQ(YMax, d))
			return a.X >= XMin - d && a.X <= XMax + d;

		return false;
	}

	/// <summary>
	/// Allows a fixed 1e-6 slack on every side, unlike the exact `Bound2.Contains`.
	/// </summary>
	public bool Contains(Point2 a) => a.X >= XMin - 1e-6 && a.X <= XMax + 1e-6 && a.Y >= YMin - 1e-6 && a.Y <= YMax + 1e-6;

	public Point2 GetCorner(ECorner corner)
	{
		return corner switch
		{
			ECorner.BottomRight => new(XMax, YMin),
			ECorner.TopLeft => new(XMin, YMax),
			ECorner.TopRight => new(XMax, YMax),
			ECorner.BottomLeft => new(XMin, YMin),
			_ => new(XMin, YMin),
		};
	}

	/// <summary>
	/// The object initializer does no reordering and no empty check, so shrinking a box of width 2
	/// by 2 leaves XMin above XMax, and `IsEmpty` reports it.
	/// </summary>
	public Bound2d InflatedL(double dist) => new()
	{
		XMin = XMin - dist,
		YMin = YMin - dist,
		XMax = XMax + dist,
		YMax = YMax + dist,
	};

	public Bound2d Translated(double dx, double dy) => new(XMin + dx, YMin + dy, XMax + dx, YMax + dy);

	public void Union(Bound2d r)
	{
		XMin = Math.Min(XMin, r.XMin);
		XMax = Math.Max(XMax, r.XMax);
		YMin = Math.Min(YMin, r.YMin);
		YMax = Math.Max(YMax, r.YMax);
	}

	public void Union(Point2 p)
	{
		XMin = Math.Min(XMin, p.X);
		XMax = Math.Max(XMax, p.X);
		YMin = Math.Min(YMin, p.Y);
		YMax = Math.Max(YMax, p.Y);
	}

	public double Area => (XMax - XMin) * (YMax - YMin);

	public double Diagonal
	{
		get
		{
			var dx = XMax - XMin;
			var dy = YMax - YMin;
			return Math.Sqrt(dx * dx + dy * dy);
		}
	}

	public Point2 Center => new((XMin + XMax) / 2, (YMin + YMax) / 2);

	public double Width => XMax - XMin;

	public double Height => YMax - YMin;

	public bool IsEmpty => XMin > XMax || YMin > YMax;
}
