/*
 * A 32-bit ARGB color whose packed uint and four channel bytes share one storage, with named
 * constants, parsing from names or hex text, WPF brush and pen conversion, and ordering by packed
 * value. Names are resolved through two dictionaries built lazily by reflection and shared by the
 * string constructor and ToString, so a name parses back to the color that prints as it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Dradetor
{
	// Explicit Byte Layout
	// Value is AARRGGBB in hex, stored as B G R A in byte order.
	//
	[StructLayout(LayoutKind.Explicit, Size = 4)]
	[AuPrimitive]
	public partial struct Color32 : IComparable<Color32>
	{
		// many predefined color values
		public static readonly Color32 Black = new Color32(0xff000000);
		public static readonly Color32 Blue = new Color32(0xff0000ff);
		public static readonly Color32 Red = new Color32(0xffff0000);
		public static readonly Color32 DarkRed = new Color32(0xff800000);
		public static readonly Color32 Green = new Color32(0xff00ff00);
		public static readonly Color32 DarkGreen = new Color32(0xff008000);
		public static readonly Color32 Cyan = new Color32(0xff00ffff);
		public static readonly Color32 DarkBlue = new Color32(0xff00008b);
		public static readonly Color32 White = new Color32(0xffffffff);
		public static readonly Color32 NearWhite = new Color32(240,240,246);
		public static readonly Color32 Magenta = new Color32(0xffff00ff);
		public static readonly Color32 Yellow = new Color32(0xffffff00);
		public static readonly Color32 DarkYellow = new Color32(0xff808000);
		public static readonly Color32 Transparent = new Color32(0x00ffffff);
		public static readonly Color32 DarkOrange = new Color32(0xFFff8c00);
		public static readonly Color32 Orange = new Color32(0xFFffa500);
		public static readonly Color32 OrangeRed = new Color32(0xFFff4500);
		public static readonly Color32 Nil = new Color32(0);

		// Overlap UInt32 with ARGB value (list members in 'packed' order)
		[FieldOffset(0)] public readonly uint Value;

		/// <summary>
		/// On a little-endian machine offset 0 is the low byte of Value, so B, G, R and A read the
		/// BB, GG, RR and AA parts of 0xAARRGGBB.
		/// </summary>
		[FieldOffset(0)] public readonly byte B;
		[FieldOffset(1)] public readonly byte G;
		[FieldOffset(2)] public readonly byte R;
		[FieldOffset(3)] public readonly byte A;

		#region ctor's
		public Color32(int r, int g, int b)
		{
			// Every field must be assigned; Value is cleared first because writing it later would
			// wipe the channel bytes.
			Value = 0;
			A = 255;
			R = (byte)r;
			G = (byte)g;
			B = (byte)b;
		}
		public Color32(int a, int r, int g, int b)
		{
			Value = 0;
			A = (byte)a;
			R = (byte)r;
			G = (byte)g;
			B = (byte)b;
		}
		/// <summary>
		/// Fractions in 0..1 are scaled and truncated, e.g. 0.5 becomes 127; the chained
		/// constructor sets A to 255, which this body then replaces.
		/// </summary>
		public Color32(int a, double r, double g, double b) : this((int)(255 * r), (int)(255 * g), (int)(255 * b))
		{
			A = (byte)a;
		}
		public Color32(uint argb)
		{
			// Value covers all four bytes, so it is written last to survive.
			A = R = G = B = 0;
			Value = argb;
		}
		public Color32 WithAlpha(int a) => PX.Clr(a, R, G, B);
		#endregion // ctor's

		static Random sR;
		public static Color32 Random
		{
			get {
				if (sR == null)
					sR = new Random();
				// Next excludes its upper bound, so each channel is 64..255, and alpha is 255.
				return new Color32(sR.Next(64,256), sR.Next(64,256), sR.Next(64,256));
			}
		}

		/// <summary>
		/// The weights are 0.299, 0.587 and 0.114 divided by 255, giving a luma in 0..1; pure blue
		/// scores 0.114 and counts as dark, while white scores 1.0.
		/// </summary>
		public bool IsDark => 0.001172549019607843 * R + 0.0023019607843137255 * G + 0.0004470588235294118 * B < 0.5;
		public Color32 Inverse => new Color32(A, 255 - R, 255 - G, 255 - B);

		public Color32(string s)
		{
			B = G = R = A = 0;
			InitMaps();
			uint result;
			// Names match case-insensitively, e.g. "red" finds Red; a "#" prefix means hex,
			// anything else is decimal, and uint.Parse throws on bad text.
			if (sMap1.TryGetValue(s, out result))
				Value = result;
			else if (s.StartsWith("#")) {
				Value = uint.Parse(s.Substring(1), System.Globalization.NumberStyles.HexNumber);
				// "#FF0000" parses to 0x00FF0000 with A 0, so it becomes 0xFFFF0000; an
				// eight-digit form keeps its own alpha.
				if (A == 0 && s.Length == 7)
					A = 255;	// Got '#FFFFFF' form, so force opaque.
			}
			else
				Value = uint.Parse(s);
		}

		// Create Color32 with all channels capped at 160, to provide dark color shades.
		public Color32 Darkened() => PX.Clr(Math.Min((byte)160,R), Math.Min((byte)160,G), Math.Min((byte)160,B));

		// Create grayscale shade with given value (0x00=>0xff)
		public static Color32 Gray(byte b) => PX.Clr(b,b,b);

		/// <summary>
		/// Only alpha is tested, so Transparent is nil although its Value is not zero.
		/// </summary>
		public bool IsNil => A == 0;

		// Convert Color32 to hue, saturation and lightness values, each in [0...1].
		//
		private (double, double, double) ToHSV()
		{
			double r = R / 255.0;
			double g = G / 255.0;
			double b = B / 255.0;
			double max = r;
			double min = r;
			if (g > max) max = g;
			if (b > max) max = b;
			if (g < min) min = g;
			if (b < min) min = b;
			double h;
			double v = (max + min) / 2.0;
			h = 0;
			double r2 = max - min;
			// When all channels match, hue and saturation stay 0; pure red gives hue 0, lightness
			// 0.5 and saturation 1.
			if (R != G || G != B) {
				if (r == max)
					h = (g - b) / r2;
				else if (g == max)
					h = 2.0 + (b - r) / r2;
				else if (b == max)
					h = 4.0 + (r - g) / r2;
				if (h < 0.0)
					h += 6.0;
				h /= 6.0;
			}
			double s = 0;
			if (max != min) {
				if (v <= 0.5)
					s = r2 / (max + min);
				else
					s = r2 / (2.0 - max - min);
				s = Math.Max(0.0, Math.Min(s, 1.0));
			}
			return (h, s, v);
		}
		static Dictionary<string, uint> sMap1;
		static Dictionary<uint, string> sMap2;
		/// <summary>
		/// Alpha is the most significant key, then red, green and blue.
		/// </summary>
		public int CompareTo(Color32 other) => Value.CompareTo(other.Value);

		/// <summary>
		/// Squared RGB distance, ignoring alpha, from 0 up to 195075 for black against white.
		/// </summary>
		public int DistTo(Color32 other)
		{
			int r = (R - other.R);
			int g = (G - other.G);
			int b = (B - other.B);
			return r * r + g * g + b * b;
		}

		public override bool Equals(object obj)
		{
			if (obj == null || obj.GetType() != typeof(Color32))
				return false;

			return (this == (Color32)obj);
		}

		public override string ToString()
		{
			InitMaps();
			string result;
			// Colors without a name print as eight hex digits, e.g. Color32(1,2,3) is 0xFF010203,
			// shown as "#010203".
			if (sMap2.TryGetValue(Value, out result))
				return result;
			result = "#" + Value.ToString("X8");
			if (result.Length == 9 && result.StartsWith("#FF"))
				result = "#"+result.Substring(3);	// Get canonical 6-character web color string.
			return result;
		}

		public string ToCurl() => ToString();

		public override int GetHashCode() => Value.GetHashCode();

		public System.Windows.Media.Brush ToBrush(bool freeze=true)
		{
			var brush = new SolidColorBrush(Color.FromArgb(A, R, G, B));
			if (freeze)
				brush.Freeze();
			return brush;
		}
		public System.Windows.Media.Pen ToPen(double thickness=1, bool freeze=true)
		{
			Brush brush = new SolidColorBrush(Color.FromArgb(A, R, G, B));
			var pen = new System.Windows.Media.Pen(brush, thickness);
			if (freeze)
				pen.Freeze();
			return pen;
		}

		/// <summary>
		/// The hue is wrapped into 0..6 once, then gives a rising ramp below 1, n2 up to 3, a
		/// falling ramp up to 4, and n1 beyond.
		/// </summary>
		internal static double HueToRgb(double n1, double n2, double hue)
		{
			if (hue < 0.0)
				hue += 6.0;
			else if (hue >= 6.0)
				hue -= 6.0;
			if (hue < 1.0)
				return n1 + (n2 - n1) * hue;
			if (hue < 3.0)
				return n2;
			if (hue < 4.0)
				return n1 + (n2 - n1) * (4 - hue);
			return n1;
		}

		#region Static members

		public static bool operator ==(Color32 a, Color32 b) => a.Value == b.Value;
		public static bool operator !=(Color32 a, Color32 b) => a.Value != b.Value;

		// Build maps based on field values in this structure.
		// - Restricted to Color32 fields.
		private static void InitMaps()
		{
			// Both maps are built together on first use and reused after that.
			if (sMap1 == null) {
				sMap1 = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
				sMap2 = new Dictionary<uint, string>();

				foreach (FieldInfo fi in typeof(Color32).GetFields(BindingFlags.Public | BindingFlags.Static)) {
					if (fi.FieldType == typeof(Color32)) {
						Color32 clr = (Color32)fi.GetValue(null);
						sMap1[fi.Name] = clr.Value;
						sMap2[clr.Value] = fi.Name;
					}
				}
			}
		}

		/// <summary>
		/// A color is streamed as its four-byte packed Value.
		/// </summary>
		private static Color32 FromByteStm(ByteStm stm) => new Color32(stm.ReadUInt32());
		private static void ToByteStm(Color32 c, ByteStm stm) => stm.WriteUInt32(c.Value);

		#endregion // Static members
	}
}
