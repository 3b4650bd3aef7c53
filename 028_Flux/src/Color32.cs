/*
 * Packs an ARGB color into one 32-bit value whose bytes B, G, R and A overlap Value at offsets 0
 * to 3, so on little-endian hardware Value reads as 0xAARRGGBB. It parses and formats colors by
 * name, #hex or decimal, using name maps built lazily by reflection over the public static Color32
 * fields. It also converts colors to WPF brushes, grays and darker shades.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Flux
{
	[StructLayout(LayoutKind.Explicit, Size=4)]
	[AuPrimitive]
	public readonly struct Color32 : IComparable<Color32>
	{
		[FieldOffset(0)]
		public readonly UInt32	Value;
		[FieldOffset(0)]
		public readonly byte   	B;
		[FieldOffset(1)]
		public readonly byte   	G;
		[FieldOffset(2)]
		public readonly byte   	R;
		[FieldOffset(3)]
		public readonly byte   	A;

		public Color32(int r, int g, int b)
		{
			// Value is assigned first because a struct constructor must set every field; the byte
			// writes then fill the overlapping bytes.
			Value = 0;
			A = 255; R = (byte)r; G = (byte)g; B = (byte)b;
		}

		public Color32(int a, int r, int g, int b)
		{
			Value = 0;
			A = (byte)a; R = (byte)r; G = (byte)g; B = (byte)b;
		}

		public Color32(uint argb)
		{
			A = R = G = B = 0;
			Value = argb;
		}

		/// <summary>
		/// Scales only R, G and B; the result always gets alpha 255.
		/// </summary>
		public static Color32 operator *(Color32 c, double f)
			=> new Color32((int)(c.R * f), (int)(c.G * f), (int)(c.B * f));

		public Color32 WithAlpha(int a)
			=> new Color32(a, R, G, B);

		public Color32(string s)
		{
			A = B = R = G = 0;

			InitMaps();
			// Names match case-insensitively, so "red" finds Red.
			if (sMap1.TryGetValue(s, out uint val)) { Value = val; return; }

			if (s.StartsWith("#"))
			{
				string sub = s;
				Value = UInt32.Parse(sub.Substring(1, sub.Length-1), NumberStyles.HexNumber);
				// A six-digit form such as #FF8000 parses with alpha 0, so alpha is forced to 255,
				// giving 0xFFFF8000. Eight-digit forms keep their alpha.
				if (A == 0 && s.Length == 7) A = 255;
				return;
			}
			Value = UInt32.Parse(s);
		}

		public Color32 Darkened()
			=> new Color32(
				Math.Min(this.R, (byte)160), Math.Min(this.G, (byte)160), Math.Min(this.B, (byte)160));

		public static Color32 Gray(byte b)		=> new Color32(b, b, b);

		/// <summary>
		/// Any zero alpha counts, so Transparent is nil as well as Nil.
		/// </summary>
		public bool IsNil => A == 0;

		public static Color32 Random
		{
			get
			{
				if (sR == null) sR = new Random();

				// Each channel is drawn from 128 to 255, so the weighted average is at least
				// 128/255 and IsDark is false.
				return new Color32(sR.Next(128, 256), sR.Next(128, 256), sR.Next(128, 256));
			}
		}

		public bool IsDark
		{
			get
			{
				var avg = (double)R * 0.001172549019607843 +			// .299/255
						  (double)G * 0.0023019607843137255 +			// .587/255 
						  (double)B * 0.0004470588235294118;			// .114/255

				// For example, pure blue (0,0,255) averages 0.114 and counts as dark.
				return avg < 0.5;
			}
		}

		public int CompareTo(Color32 other)
		{
			return Value.CompareTo(other.Value);
		}

		public int DistTo(Color32 other)
		{
			// Gives the squared RGB distance with alpha ignored; black to white is 3 × 255² =
			// 195075.
			int x = this.R - other.R;
			int y = this.G - other.G;
			int z = this.B - other.B;

			return	x*x + y*y + z*z;
		}

		public override bool Equals(object? obj)
		{
			if (obj == null || obj.GetType() != typeof(Color32)) return false;

			return this == (Color32)obj;
		}

		public override string ToString()
		{
			InitMaps();

			if (sMap2.TryGetValue(Value, out var s)) return s;

			// X8 always gives eight digits, so an opaque 0xFF123456 is shortened to #123456 while
			// other alphas keep all eight.
			s = "#" + Value.ToString("X8");
			if (s.Length == 9 && s.StartsWith("#FF")) s = "#" + s.Substring(3, s.Length-3);
			return s;
		}

		public System.Windows.Media.Brush ToBrush()
		{
			var oBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(A, R, G, B));
			// Freezing makes the brush unmodifiable, so WPF can share it across threads.
			oBrush.Freeze();

			return oBrush;
		}

		public string ToCurl() => ToString();

		public Color32 ToGray()
		{
			// Takes a weighted sum of the channels, truncated to a byte, and keeps alpha.
			byte v = (byte) (R*0.2126 + G*0.7152 + B*0.0722);
			return new Color32(A, v, v, v);
		}

		public override int GetHashCode()
		{
			return Value.GetHashCode();
		}

		public static bool operator == (Color32 a, Color32 b)
		{
			return a.Value == b.Value;
		}

		public static bool operator != (Color32 a, Color32 b)
		{
			return a.Value != b.Value;
		}

		private static Random? sR;
		private static Dictionary<string, uint>? sMap1;
		private static Dictionary<uint, string>? sMap2;

		static void InitMaps()
		{
			if (sMap1 == null)
			{
				sMap1 = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
				sMap2 = new Dictionary<uint, string>();

				// Each public static Color32 field adds its name and value to both maps; for a
				// repeated value, the last field read names it in sMap2.
				foreach (var fi in typeof(Color32).GetFields(BindingFlags.Static | BindingFlags.Public))
				{
					if (fi.FieldType == typeof(Color32))
					{
						var color = (Color32)fi.GetValue(null)!;
						sMap1[fi.Name] = color.Value;
						sMap2[color.Value] = fi.Name;
					}
				}
			}
		}
		/// <summary>
		/// These read and write the color as its single 32-bit Value.
		/// </summary>
		private static Color32 FromByteStm(ByteStm stm) => new Color32(stm.ReadUInt32());
		private static void ToByteStm(Color32 c, ByteStm stm) => stm.WriteUInt32(c.Value);

		public static Color32	Black	= new Color32(0xFF000000);
		public static Color32	Blue	= new Color32(0xFF0000FF);
		public static Color32	Red		= new Color32(0xFFFF0000);
		public static Color32	DarkRed		= new Color32(0xFF800000);
		public static Color32	Green	= new Color32(0xFF00FF00);
		public static Color32	DarkGreen	= new Color32(0xFF008000);
		public static Color32	Cyan	= new Color32(0xFF00FFFF);
		public static Color32	DarkCyan	= new Color32(0xFF008080);
		public static Color32	DarkBlue	= new Color32(0xFF00008B);
		public static Color32	White	= new Color32(0xFFFFFFFF);
		public static Color32	Magenta	= new Color32(0xFFFF00FF);
		public static Color32	Rose	= new Color32(0xFFFFB0B0);
		public static Color32	Yellow	= new Color32(0xFFFFFF00);
		public static Color32	DarkYellow	= new Color32(0xFF808000);
		public static Color32	Orange	= new Color32(0xFFFF6A00);
		public static Color32	Transparent	= new Color32(0x00FFFFFF);
		public static Color32	Nil		= new Color32(0);
	}
}
