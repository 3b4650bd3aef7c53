/*
 * Holds a four-sided float margin in Left, Bottom, Right, Top order and moves it between text,
 * unit-converted and raw binary forms. The string constructor and ToCurl use the same
 * comma-separated order, with a bare "0" for an all-zero margin, so one can read what the other
 * writes.
 */
using static System.Math;
using System.Runtime.InteropServices;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Dradetor
{
	[AuPrimitive]
	[StructLayout(LayoutKind.Explicit, Size = 16)]
	public struct Margin2 : IEquatable<Margin2>
	{
		public static readonly Margin2 Zero = default;

		/// <summary>
		/// The explicit offsets fix the field order Left, Bottom, Right, Top across the struct's 16
		/// bytes, and FromByteStm and ToByteStm copy those bytes as they are, so reordering these
		/// fields changes the binary format.
		/// </summary>
		[FieldOffset(00)] public float Left;
		[FieldOffset(04)] public float Bottom;
		[FieldOffset(08)] public float Right;
		[FieldOffset(12)] public float Top;

		public Margin2(double l, double b, double r, double t) { Left = (float)l; Right = (float)r; Bottom = (float)b; Top = (float)t; }
		internal Margin2(Flux.API.Margin2 m) : this(m.Left, m.Bottom, m.Right, m.Top) { }

		public Margin2(string value)
		{
			if (value == "0") { Left = Right = Bottom = Top = 0; return; }
			// Values map in order: "1,2,3,4" gives Left 1, Bottom 2, Right 3, Top 4, and fewer
			// than four values throw at the indexing below.
			float[] c = value.Split(',').Select(a => a.ToFloat()).ToArray();
			Left = c[0]; Bottom = c[1]; Right = c[2]; Top = c[3];
		}

		public Margin2 ToMM(EUnit? unit)
			=> new Margin2(Left.ToMM(unit), Bottom.ToMM(unit), Right.ToMM(unit), Top.ToMM(unit));

		public string XL(EUnit unit = EUnit.mm, int decimals = -1)
			=> Left.ToUnit(unit, decimals) + "," + Bottom.ToUnit(unit, decimals) + "," + Right.ToUnit(unit, decimals) + "," + Top.ToUnit(unit, decimals);

		public bool IsZero => Left.IsZero() && Right.IsZero() && Bottom.IsZero() && Top.IsZero();

		public override string ToString() => ToS(3);
		public string ToS(int decimals) => Left.ToS(decimals) + "," + Bottom.ToS(decimals) + "," + Right.ToS(decimals) + "," + Top.ToS(decimals);
		public string ToCurl() => IsZero ? "0" : Left + "," + Bottom + "," + Right + "," + Top;

		#region Binary I/O
		public static unsafe Margin2 FromByteStm(ByteStm stm) { Margin2 m; stm.Read(&m, sizeof(Margin2)); return m; }
		public static unsafe void ToByteStm(Margin2 m, ByteStm stm) => stm.Write(&m, sizeof(Margin2));
		#endregion

		public bool Equals(Margin2 other)
			=> Left.EQ(other.Left) && Right.EQ(other.Right) && Top.EQ(other.Top) && Bottom.EQ(other.Bottom);

		/// <summary>
		/// Sum of both side margins, e.g. Left 2 and Right 3 give 5; Vertical does the same for Top
		/// and Bottom.
		/// </summary>
		public float Horizontal => Left + Right;

		public float Vertical => Top + Bottom;
	}
}
