/*
 * Axis-aligned 2D rectangle stored as four floats, where XMin > XMax or YMin > YMax marks the
 * empty state that Empty uses. Bounds are built from points, corner pairs, sequences or text,
 * grown in place by Union, and queried or transformed by helpers that return new values. The text
 * from ToString is read back by the string constructor. The raw 16-byte image is copied to and
 * from byte streams using the explicit field layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
	[StructLayout(LayoutKind.Explicit, Size = 16)]
	[AuPrimitive]
	public struct Bound2
	{
		/// <summary>
		/// The extremes are inverted so the first Union with any point or bound replaces every
		/// edge; IsEmpty is true for it and ToString writes it as an empty string.
		/// </summary>
		public static Bound2 Empty = new Bound2() { XMin = float.MaxValue, YMin = float.MaxValue, YMax = float.MinValue, XMax = float.MinValue };
		/// <summary>
		/// All four edges are zero, which ToString writes as "0" instead of a coordinate list.
		/// </summary>
		public static Bound2 Zero;
		[FieldOffset(0)] public float XMin;
		[FieldOffset(4)] public float YMin;
		[FieldOffset(8)] public float XMax;
		[FieldOffset(12)] public float YMax;

		internal Bound2(Flux.API.Bound2 b) :
			this(b.XMin, b.YMin, b.XMax, b.YMax)
		{
		}

		internal Bound2(Flux.API.Point2 a, Flux.API.Point2 b) :
			this(a.X, a.Y, b.X, b.Y)
		{
		}
		public Bound2(double left, double bottom, double right, double top)
		{
			BA.Sort(ref left, ref right);
			BA.Sort(ref bottom, ref top);
			XMin = (float)left;
			YMin = (float)bottom;
			XMax = (float)right;
			YMax = (float)top;
		}
		public Bound2(string value)
		{
			// Blank text gives Empty and "0" gives the zero bound, matching the two special
			// strings ToString writes.
			if (string.IsNullOrWhiteSpace(value))
				this = Empty;
			else if (value == "0")
				this = new Bound2();
			else
			{
				// Splitting on both ',' and ':' accepts the "XMin,YMin:XMax,YMax" form from
				// ToString. Values are stored in the order read without reordering, and fewer than
				// four pieces makes the indexing below throw.
				double[] vs = value.Split(',', ':').Select(s => s.ToDouble(0)).ToArray();
				XMin = (float)vs[0];
				YMin = (float)vs[1];
				XMax = (float)vs[2];
				YMax = (float)vs[3];
			}
		}

		public Bound2(Point a, Point b)
		{
			XMin = (float)Math.Min(a.X, b.X);
			XMax = (float)Math.Max(a.X, b.X);
			YMin = (float)Math.Min(a.Y, b.Y);
			YMax = (float)Math.Max(a.Y, b.Y);
		}

		/// <summary>
		/// Starts from Empty and adds each point, so an empty sequence leaves the result empty.
		/// </summary>
		public Bound2(IEnumerable<Point> pts)
		{
			this = Empty;
			foreach (var a in pts)
				Union(a);
		}
		public Bound2(IEnumerable<Bound2> bounds)
		{
			this = Empty;
			foreach (var a in bounds)
				Union(a);
		}

		public readonly string ToS(int decimals)
		{
			return "{0},{1},{2},{3}".Fmt(XMin.ToS(decimals), YMin.ToS(decimals), XMax.ToS(decimals), YMax.ToS(decimals));
		}

		public readonly double Area { get { return Width * Height; } }
		public readonly Point Center { get { return new Point((XMin + XMax) / 2, (YMin + YMax) / 2); } }
		public readonly Size2 Size { get { return new Size2(Width, Height); } }
		public readonly double Diagonal { get { double dx = XMax - XMin, dy = YMax - YMin; return Math.Sqrt(dx * dx + dy * dy); } }
		public readonly float Height { get { return YMax - YMin; } }
		public readonly bool IsEmpty { get { return XMin > XMax || YMin > YMax; } }
		public readonly bool IsZero { get { return XMin == 0 && YMin == 0 && XMax == 0 && YMax == 0; } }
		public readonly Point Midpoint { get { return new Point((XMin + XMax) / 2, (YMin + YMax) / 2); } }
		public readonly float Width { get { return (XMax - XMin); } }
		public readonly string ToCurl() { return ToString(); }
		internal static void Init() { }

		/// <summary>
		/// Merges only when b has the same Y extent and touches on the left or right, or has the
		/// same X extent and touches above or below, all within fudge. For example, (0,0,5,2) with
		/// (5,0,8,2) becomes (0,0,8,2) and this bound is updated in place. Otherwise this is left
		/// unchanged and Empty is returned.
		/// </summary>
		public Bound2 MergeAdjacent(Bound2 b, double fudge)
		{
			if (YMin.EQ(b.YMin, fudge) && YMax.EQ(b.YMax, fudge) && (XMin.EQ(b.XMax, fudge) || XMax.EQ(b.XMin, fudge)))
			{
				Union(b); return this;
			}
			else if (XMin.EQ(b.XMin, fudge) && XMax.EQ(b.XMax, fudge) && (YMin.EQ(b.YMax, fudge) || YMax.EQ(b.YMin, fudge)))
			{
				Union(b); return this;
			}
			else
				return Empty;
		}
		/// <summary>
		/// Edges are inclusive, so a point on the border is contained.
		/// </summary>
		public readonly bool Contains(Point a)
		{
			return a.X >= XMin && a.X <= XMax && a.Y >= YMin && a.Y <= YMax;
		}
		public readonly bool Contains(Bound2 other)
		{
			return XMin <= other.XMin && XMax >= other.XMax && YMin <= other.YMin && YMax >= other.YMax;
		}
		public readonly bool EQ(Bound2 other)
		{
			return XMin.EQ(other.XMin) && XMax.EQ(other.XMax) && YMax.EQ(other.YMax) && YMin.EQ(other.YMin);
        }

		/// <summary>
		/// Comparing doubled coordinates with the edge sums tests against the center without
		/// dividing. A point exactly on a center line counts as left or bottom.
		/// </summary>
		public readonly ECorner GetClosestCorner(Point pt)
		{
			bool right = pt.X * 2 > XMin + XMax;
			bool top = pt.Y * 2 > YMin + YMax, bottom = !top;

			if ((top)&&(right)) return ECorner.TopRight;
			if (right) return ECorner.BottomRight;
			if (bottom) return ECorner.BottomLeft;
			return ECorner.TopLeft;
		}

		/// <summary>
		/// x starts at XMin and y at YMin. A Nil horizontal part selects the center x and E selects
		/// XMax; a Nil vertical part selects the center y and S selects YMax.
		/// </summary>
		public readonly Point GetCorner(EDir9 dir)
		{
			double x = XMin, y = YMin;
			switch (dir.Horizontal())
			{
				case EDir9.Nil: x = (XMin + XMax) / 2; break;
				case EDir9.E: x = XMax; break;
			}
			switch (dir.Vertical())
			{
				case EDir9.Nil: y = (YMin + YMax) / 2; break;
				case EDir9.S: y = YMax; break;
			}
			return new Point(x, y);
		}

		public readonly Point GetCorner(ECorner corner)
		{
			switch (corner)
			{
				case ECorner.BottomRight: return new Point(XMax, YMin);
				case ECorner.TopLeft: return new Point(XMin, YMax);
				case ECorner.TopRight: return new Point(XMax, YMax);
				default: return new Point(XMin, YMin);
			}
		}

		/// <summary>
		/// Only the bottom-left and top-right corners are transformed. The Point-pair constructor
		/// then orders them, so a mirroring matrix still yields XMin &lt;= XMax.
		/// </summary>
		public static Bound2 operator *(Bound2 b, Matrix m)
		{
			Point ll = b.GetCorner(ECorner.BottomLeft) * m, ur = b.GetCorner(ECorner.TopRight) * m;
			return new Bound2(ll, ur);
		}

		/// <summary>
		/// True when the point lies outside this bound grown by fDistance on every side, e.g. X
		/// range 0..10 with distance 2 and pt.X = 13.
		/// </summary>
		public readonly bool FarFrom(Point pt, double fDistance)
		{
			if (pt.X < XMin - fDistance || pt.X > XMax + fDistance)
				return true;
			return pt.Y < YMin - fDistance || pt.Y > YMax + fDistance;
		}
		/// <summary>
		/// Blends each edge linearly: f = 0 gives a, f = 1 gives b, and f = 0.5 gives the average
		/// of each edge.
		/// </summary>
		public static Bound2 Interp(Bound2 a, Bound2 b, double f)
		{
			double fi = 1.0 - f;
			return new Bound2(a.XMin * fi + b.XMin * f, a.YMin * fi + b.YMin * f, a.XMax * fi + b.XMax * f, a.YMax * fi + b.YMax * f);
		}

		public readonly Bound2 InflatedL(double dist)
		{
			if (IsEmpty)
				return Empty;
			return new Bound2(XMin - dist, YMin - dist, XMax + dist, YMax + dist);
		}

		public readonly Bound2 InflatedF(double factor) { return InflatedF(factor, Midpoint); }

		/// <summary>
		/// Scales each edge's offset from pm by factor, e.g. X range 0..10 with pm.X = 5 and factor
		/// 2 gives -5..15. Empty bounds stay Empty.
		/// </summary>
		public readonly Bound2 InflatedF(double factor, Point pm)
		{
			if (IsEmpty)
				return Empty;
			double dxn = (XMin - pm.X) * factor, dxx = (XMax - pm.X) * factor, dyx = (YMax - pm.Y) * factor, dyn = (YMin - pm.Y) * factor;
			return new Bound2(pm.X + dxn, pm.Y + dyn, pm.X + dxx, pm.Y + dyx);
		}
		/// <summary>
		/// Edges that only touch count as intersecting because the rejecting comparisons are
		/// strict.
		/// </summary>
		public readonly bool Intersects(Bound2 other)
		{
			if (XMin > other.XMax || XMax < other.XMin || YMax < other.YMin || YMin > other.YMax)
				return false;
			return true;
		}
		public override readonly string ToString()
		{
			if (IsZero)
				return "0";
			else if (!IsEmpty)
				return FormattableString.Invariant($"{XMin},{YMin}:{XMax},{YMax}");
			return "";
		}
		public readonly Bound2 Translated(double dx, double dy)
		{
			return new Bound2(XMin + dx, YMin + dy, XMax + dx, YMax + dy);
		}
		/// <summary>
		/// Maps each point (x, y) to (-y, x), a quarter turn counterclockwise; X 0..2, Y 0..1
		/// becomes X -1..0, Y 0..2.
		/// </summary>
		public readonly Bound2 Rotated90()
		{
			return new Bound2(-YMax, XMin, -YMin, XMax);
		}
		/// <summary>
		/// On Empty the first point sets all four edges, since any coordinate beats the
		/// MaxValue/MinValue extremes.
		/// </summary>
		public void Union(Point pt)
		{
			XMin = (float)Math.Min(XMin, pt.X);
			XMax = (float)Math.Max(XMax, pt.X);
			YMin = (float)Math.Min(YMin, pt.Y);
			YMax = (float)Math.Max(YMax, pt.Y);

		}

		public void Union(Bound2 b)
		{
			XMin = Math.Min(XMin, b.XMin);
			XMax = Math.Max(XMax, b.XMax);
			YMin = Math.Min(YMin, b.YMin);
			YMax = Math.Max(YMax, b.YMax);
		}

		/// <summary>
		/// These helpers copy the struct's 16 raw bytes, so the field order in the bytes is XMin,
		/// YMin, XMax, YMax, as fixed by the FieldOffset attributes.
		/// </summary>
		unsafe static byte[] GetBytes(Bound2 r)
		{
			return BA.ToByteArray(&r, 16);
		}
		unsafe static Bound2 FromByteStm(ByteStm stm)
		{
			Bound2 b;
			stm.Read(&b, 16);
			return b;
		}

		unsafe static void ToByteStm(Bound2 bound, ByteStm stm)
		{
			stm.Write(&bound, 16);
		}
		unsafe static Bound2 FromBytes(byte[] data, int n)
		{
			Bound2 b;
			PX.Copy(data, &b, n, 16);
			return b;
		}
	}
}
