using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flux
{
	[StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
	[AuPrimitive]
	public struct DRange : IComparable<DRange>
	{
		const int SizeInBytes = 8;
		/// <summary>
		/// Tolerance used by Overlaps and Subtract, so touching or nearly touching spans count as
		/// overlapping.
		/// </summary>
		const double DELTA = 1e-6;

		[FieldOffset(0)]
		public float Min;
		[FieldOffset(4)]
		public float Max;

		public DRange(double min, double max)
		{
			if (min > max)
			{
				Min = (float)max;
				Max = (float)min;
			}
			else
			{
				Min = (float)min;
				Max = (float)max;
			}
		}

		/// <summary>
		/// Iterates backwards so a split that inserts at i does not shift spans still to be
		/// visited. Example: [0,10] minus [3,4] gives [0,3] and [4,10].
		/// </summary>
		public static void Subtract(List<DRange> spans, DRange sub)
		{
			for (int i = spans.Count - 1; i >= 0; --i)
			{
				DRange span = spans[i];
				if (sub.Min + DELTA <= span.Max && sub.Max - DELTA >= span.Min)
				{
					bool left = sub.Min < span.Min + DELTA;
					bool right = sub.Max > span.Max - DELTA;
					if (left && right)
						spans.RemoveAt(i);
					else if (left)
						spans[i] = new DRange(sub.Max, span.Max);
					else if (right)
						spans[i] = new DRange(span.Min, sub.Min);
					else
					{
						spans[i] = new DRange(sub.Max, span.Max);
						spans.Insert(i, new DRange(span.Min, sub.Min));
					}
				}
			}
		}

		/// <summary>Smallest range holding all the values (Empty when there are none).</summary>
		public DRange(IEnumerable<double> values)
		{
			this = Empty;
			foreach (double v in values)
				Union(v);
		}

		public static DRange Zero = new DRange(0, 0);

		/// <summary>Range covering both.</summary>
		public static DRange operator +(DRange a, DRange b)
		{
			a.Union(b);
			return a;
		}

		/// <summary>Range widened to hold v (from Empty: v alone), as the engine gathers spans.</summary>
		public static DRange operator +(DRange a, double v) { a.Union(v); return a; }

		public static DRange operator +(DRange a, float v) { a.Union(v); return a; }

		/// <summary>Common part of both (Empty when they do not meet).</summary>
		public static DRange operator *(DRange a, DRange b)
		{
			a.Intersection(b);
			return a;
		}

		public DRange(IEnumerable<DRange> ranges)
		{
			Min = float.MaxValue;
			Max = float.MinValue;
			foreach (DRange a in ranges)
			{
				Min = Math.Min(Min, a.Min);
				Max = Math.Max(Max, a.Max);
			}
		}

		/// <summary>
		/// "0" parses to Empty and "min:max" is sorted; the inverse of ToString.
		/// </summary>
		public DRange(string value)
		{
			if (value == "0")
				this = DRange.Empty;
			else
			{
				double[] vs = value.Split(':').Select(a => a.ToDouble(0)).ToArray();
				Min = (float)vs[0];
				Max = (float)vs[1];

				if (Min > Max)
					BA.Swap(ref Min, ref Max);
			}
		}

		public bool Overlaps(DRange other)
		{
			if (Max < other.Min - DELTA)
				return false;
			if (other.Max < Min - DELTA)
				return false;
			return true;
		}

		public DRange Translated(double x)
		{
			return new DRange(Min + x, Max + x);
		}

		public bool Contains(double d)
		{
			return d >= Min && d <= Max;
		}

		public bool Contains(DRange sub)
		{
			return Contains(sub.Min) && Contains(sub.Max);
		}

		public override string ToString()
		{
			if (IsEmpty)
				return "0";
			return string.Format("{0}:{1}", Min, Max);
		}

		public string ToCurl() { return ToString(); }

		public readonly float Mid { get { return (Min + Max) / 2f; } }
		public readonly float Length { get { return Max - Min; } }
		/// <summary>
		/// Inverted bounds so the first Union adopts the added value; also serves as the result of
		/// an empty intersection.
		/// </summary>
		public static DRange Empty = new DRange() { Min = float.MaxValue, Max = float.MinValue };
		public bool IsEmpty { get { return Min > Max; } }

		public int CompareTo(DRange other)
		{
			if (Min != other.Min)
				return Min < other.Min ? (-1) : (1);
			if (Max != other.Max)
				return Max < other.Max ? (-1) : (1);
			return 0;
		}

		public void Union(DRange other)
		{
			Min = Math.Min(Min, other.Min);
			Max = Math.Max(Max, other.Max);
		}

		public void Union(double value)
		{
			Min = Math.Min(Min, (float)value);
			Max = Math.Max(Max, (float)value);
		}

		/// <summary>
		/// The parts covered by both sets of spans: every overlap of a span of a with a span of b,
		/// in ascending order.
		/// </summary>
		public static List<DRange> Intersection(List<DRange> a, List<DRange> b)
		{
			var ret = new List<DRange>();
			foreach (var x in a)
				foreach (var y in b)
				{
					var r = x;
					r.Intersection(y);
					if (!r.IsEmpty)
						ret.Add(r);
				}
			ret.Sort();
			return ret;
		}

		public void Intersection(DRange other)
		{
			Min = Math.Max(Min, other.Min);
			Max = Math.Min(Max, other.Max);
			if (Min > Max)
				this = DRange.Empty;
		}

		unsafe static DRange FromByteStm(ByteStm stm)
		{
			DRange d;
			stm.Read(&d, SizeInBytes);
			return d;
		}

		unsafe static void ToByteStm(DRange dr, ByteStm stm)
		{
			stm.Write(&dr, SizeInBytes);
		}
	}

	public struct NRange
	{
		public int From;
		public int ToExcluding;
		/// <summary>
		/// The default (0,0) counts as empty because From &gt;= ToExcluding.
		/// </summary>
		public static NRange Empty;

		/// <summary>
		/// Covers a whole array: [0, arrCount).
		/// </summary>
		public NRange(int arrCount) { From = 0; ToExcluding = arrCount; }
		public NRange(int fromInclusive, int toExclusive) { From = fromInclusive; ToExcluding = toExclusive; }
		public int Count { get { return ToExcluding - From; } }

		public bool IsEmpty { get { return From >= ToExcluding; } }
		public bool Contains(int n) { return n >= From && n < ToExcluding; }

		/// <summary>
		/// Grows only one end per call; on Empty (0,0) n=5 gives [0,6).
		/// </summary>
		public void ExpandToInclude(int n)
		{
			if (n < From)
				From = n;
			else if (n >= ToExcluding)
				ToExcluding = n + 1;
		}

		public bool Intersects(NRange other)
		{
			return ToExcluding > other.From && From < other.ToExcluding;
		}

		public NRange Union(NRange other)
		{
			return new NRange(Math.Min(From, other.From), Math.Max(ToExcluding, other.ToExcluding));
		}

		public override string ToString()
		{
			return $"[{From},{ToExcluding})";
		}
	}
}
