/*
 * Size2 and Size3 hold two or three float dimensions, parse and write them as "x"-separated text,
 * and copy their raw bytes to and from a ByteStm. Ordering compares the product of the dimensions,
 * so sizes with equal area or volume compare as equal even when their sides differ.
 */
using System.Runtime.InteropServices;

namespace Dradetor
{
	[StructLayout(LayoutKind.Explicit, Size = 8), AuPrimitive]
	public struct Size2 : IComparable<Size2>, IComparable
	{
		[FieldOffset(00)] public float X;
		[FieldOffset(04)] public float Y;

		public Size2(double x, double y) { X = (float)x; Y = (float)y; }
		public bool IsZero => X.IsZero() && Y.IsZero();
		public static Size2 Zero = new Size2(0, 0);

		public Size2(string value)
		{
			// "10x20" gives X 10 and Y 20; parts are parsed as double and narrowed to float, and
			// fewer than two parts throw at the indexing below.
			double[] dims = value.Split('x').Select(v => v.ToDouble()).ToArray();
			X = (float)dims[0];
			Y = (float)dims[1];
		}

		public bool EQ(Size2 other, double threshold)
			=> X.EQ(other.X, threshold) && Y.EQ(other.Y, threshold);

		/// <summary>
		/// Compares areas only: 2x8 (16) against 4x3 (12) is positive, and 2x8 against 4x4 is zero.
		/// </summary>
		public int CompareTo(Size2 other)
			=> (X * Y).CompareTo(other.X * other.Y);

		/// <summary>
		/// Anything that is not a Size2, null included, is compared as Zero, so any size with
		/// positive area compares greater.
		/// </summary>
		public int CompareTo(object obj)
			=> this.CompareTo(obj is Size2 sz ? sz : Zero);

		public override string ToString() => ToS(2);
		public string ToS(int decimals) => $"{X.ToS(decimals)} x {Y.ToS(decimals)}";

		/// <summary>
		/// Writes the compact "10x20" form that the string constructor splits, unlike ToS, which
		/// puts spaces around the x.
		/// </summary>
		public string ToCurl() => "{0}x{1}".Fmt(X, Y);

		public static Size2 operator *(Size2 size, double f) => new Size2(size.X * f, size.Y * f);
		public static Size2 operator /(Size2 size, double f) => new Size2(size.X / f, size.Y / f);

		/// <summary>
		/// Copies the struct's 8 bytes as laid out by the field offsets, X then Y; Size3 does the
		/// same with 12 bytes.
		/// </summary>
		public static unsafe void ToByteStm(Size2 size, ByteStm stm) => stm.Write(&size, 8);
		public static unsafe Size2 FromByteStm(ByteStm stm) { Size2 size; stm.Read(&size, 8); return size; }
	}

	[StructLayout(LayoutKind.Explicit, Size = 12), AuPrimitive]
	public struct Size3 : IComparable<Size3>, IComparable
	{
		[FieldOffset(00)] public float X;
		[FieldOffset(04)] public float Y;
		[FieldOffset(08)] public float Z;

		public Size3(double x, double y, double z) { X = (float)x; Y = (float)y; Z = (float)z; }
		public static Size3 Zero = new Size3(0, 0, 0);

		public Size3(string value)
		{
			double[] dims = value.Split('x').Select(v => v.ToDouble()).ToArray();
			X = (float)dims[0];
			Y = (float)dims[1];
			Z = (float)dims[2];
		}

		public int CompareTo(Size3 other)
			=> (X * Y * Z).CompareTo(other.X * other.Y * other.Z);

		public int CompareTo(object obj) => CompareTo(obj is Size3 ? (Size3)obj : Zero);
		public bool IsZero => X.IsZero() && Y.IsZero() && Z.IsZero();

		public override string ToString() => ToS(2);
		public string ToS(int decimals) => $"{X.ToS(decimals)} x {Y.ToS(decimals)} x {Z.ToS(decimals)}";

		public string ToCurl() => "{0}x{1}x{2}".Fmt(X, Y, Z);

		public static Size3 operator *(Size3 size, double f) => new Size3(size.X * f, size.Y * f, size.Z * f);

		public static unsafe void ToByteStm(Size3 size, ByteStm stm) => stm.Write(&size, 12);
		public static unsafe Size3 FromByteStm(ByteStm stm) { Size3 size; stm.Read(&size, 12); return size; }
	}
}
