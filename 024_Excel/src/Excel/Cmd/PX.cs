/*
 * Color32 packs an ARGB colour into one 32-bit value whose bytes overlap the A, R, G and B fields,
 * and PX.Clr gives short factories for it. A colour can be built from channels, from a packed
 * uint, or from a name, hex or decimal string. Names come from the public static Color32 fields,
 * which InitMaps gathers by reflection into two tables; ToString uses the same tables. Helpers
 * derive darker, inverted and pastel variants, the pastel one by a round trip through a hue,
 * saturation and lightness triple. Others convert to WPF brushes and pens.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Excel.Cmd;

/// <summary>
/// The three-argument Clr gives an opaque colour, and the four-argument one takes alpha first.
/// </summary>
public class PX
{
	public static Color32 Clr(int r, int g, int b) => new(r, g, b);

	public static Color32 Clr(int a, int r, int g, int b) => new(a,r,g,b);
}

/// <summary>
/// Alpha at MSB then RGB
/// RGB have no special meaning: we don't do gamma corrections
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 4)]
public struct Color32: IComparable<Color32>
{
	/// <summary>
	/// Created on the first read of Random and then shared. Next(64, 256) yields 64 to 255, so
	/// random colours are opaque and never near black.
	/// </summary>
	static System.Random? sR;
	public static Color32 Random
	{
		get
		{
			sR ??= new System.Random();
			return new(sR.Next(64, 256), sR.Next(64, 256), sR.Next(64, 256));
		}
	}

	/// <summary>
	/// Actual 32 bit value
	/// </summary>
	[System.Runtime.InteropServices.FieldOffset(0)] 
	public readonly uint Value;
	
	/// <summary>
	/// The explicit offsets put B at byte 0 and A at byte 3. On little-endian hardware, Value
	/// therefore reads as 0xAARRGGBB; for example, Red is 0xFFFF0000.
	/// </summary>
	[System.Runtime.InteropServices.FieldOffset(0)] 
	public readonly byte  B;
	[System.Runtime.InteropServices.FieldOffset(1)] 
	public readonly byte  G;
	[System.Runtime.InteropServices.FieldOffset(2)] 
	public readonly byte  R;

	[System.Runtime.InteropServices.FieldOffset(3)] 
	public readonly byte  A;
  
	/// <summary>
	/// Only alpha is tested, so Transparent (0x00FFFFFF) counts as nil as well as Nil.
	/// </summary>
	public bool IsNil => A == 0;

	public Color32(int r, int g, int b)
	{
		// Value shares storage with the four bytes. It must still be assigned, so it is zeroed
		// first and the channel bytes then overwrite it.
		Value = 0;
		A = 0xff;
		R = (byte)r;
		G = (byte)g;
		B = (byte)b;
	}

	/// <summary>
	/// New Color32( 0, 255, 0);
	/// </summary>
	/// <param name="r"></param>
	/// <param name="g"></param>
	/// <param name="b"></param>
	public Color32( int a, int r, int g, int b)
	{
		Value = 0;
		A = (byte)a;
		R = (byte)r;
		G = (byte)g;
		B = (byte)b;
	}

	/// <summary>
	/// New Color( 0.0, 1.0, 0.0);
	/// </summary>
	/// <param name="r"></param>
	/// <param name="g"></param>
	/// <param name="b"></param>
	public Color32(int a, double r, double g, double b)
		:
		this((int)(255 * r), (int)(255 * g), (int)(255 * b))
	{
		// The chained constructor truncates 0..1 channels (0.5 gives 127) and sets alpha to 255.
		// This line then replaces that alpha.
		A = (byte)a;
	}

	/// <summary>
	/// Copy Constructor uint rgba
	/// </summary>
	/// <param name="argb"></param>
	public Color32(uint argb)
	{
		// Value is written last, so it alone decides all four channels.
		R = G = B = A = 0;
		Value = argb;
	}

	public Color32 WithAlpha(int a)
	{
		return PX.Clr(a, R, G, B);
	}
	/// <summary>
	///	Construct from name (or number string)
	/// </summary>
	/// <param name="s"></param>
	public Color32(string s)
	{
		R = G = B = A = 0;
		
		InitMaps();

		// Names match without regard to case, so "red" gives 0xFFFF0000.
		if ( sMap1.TryGetValue(s, out var v) ) {
			Value = v;
			return;
		}
			
		// Six hex digits parse with alpha 0, which is then raised to 255, so "#ED8527" gives
		// 0xFFED8527. Eight digits keep their own alpha.
		if ( s.StartsWith("#") ) {
			Value = uint.Parse(s.Substring(1), NumberStyles.HexNumber);
			if (A == 0 && s.Length == 7) {
				A = 0xff;
			}

			return;
		}
			
		// Anything else is read as a decimal uint. uint.Parse throws FormatException for text that
		// is neither a name nor a number.
		Value = uint.Parse(s);
	}

	public Color32 Darkened()
	{
		// Caps each channel at 160 and makes the result opaque, so (200, 100, 250) becomes (160,
		// 100, 160).
		return PX.Clr(Math.Min(R, (byte)160), Math.Min(G, (byte)160), Math.Min(B, (byte)160));
	}

	public static Color32 Gray(byte b)=> PX.Clr(b, b, b);


	public bool IsDark
	{
		get
		{
			// YCrCb formula: Y = 0.299 * R + 0.587 * G + 0.114 * B
			// RGB ranges from 0 to 255
			const double div = 1.0 / 255;
			const double rFactor = 0.299 * div;
			const double gFactor = 0.587 * div;
			const double bFactor = 0.114 * div;

			// Weighted luma in 0..1, with alpha ignored. Gray 128 gives about 0.502 and is not
			// dark; gray 127 gives about 0.498 and is dark.
			var result = rFactor * R + gFactor * G + bFactor * B;
			
			const double threashold = 0.5;
			return result < threashold;
		}
	}
	
	/// <summary>
	/// Alpha is kept and each channel is mirrored, so (10, 200, 255) becomes (245, 55, 0).
	/// </summary>
	public Color32 Inverse => new((int)A, 0xff - R, 0xff - G, 0xff - B);


	public Color32 ToPastel()
	{
		var (h, s, v) = ToHSV();
		
		// Pure red converts to (0, 1, 0.5). After clamping to s 0.6 and third value 0.75,
		// converting back gives about (229, 153, 153), a light red with the original alpha.
		s = s.Clamp(0.3, 0.6);
		v = v.Clamp(0.75, 0.95);
		
		var pastel = FromHSV(h, s, v, A);
		
		return pastel;
	}
	
	(double H, double S, double V) ToHSV()
	{
		var rr = R / 255.0;
		var gg = G / 255.0;
		var bb = B / 255.0;

		var max = rr;
		var min = rr;

		if (gg > max) max = gg;
		if (bb > max) max = bb;

		if (gg < min) min = gg;
		if (bb < min) min = bb;

		// The third component is the lightness (max + min) / 2. Saturation below uses the matching
		// lightness formula, which FromHSV inverts.
		var l = (max + min) / 2.0d;
		var h = 0.0d;

		var r = max - min;
		// Grays keep hue 0. For any other colour max - min is positive, so the divisions are safe.
		// Each branch covers a sixth of the hue circle, and the result is scaled to 0..1 at the
		// end.
		if (R != G || G != B)
		{
			if (rr == max)
			{
				h = (gg - bb) / r;
			}
			else if (gg == max)
			{
				h = (2.0d + (bb - rr) / r);
			}
			else if (bb == max)
			{
				h = (4.0d + (rr - gg) / r);
			}

			if (h < 0)
			{
				h += 6;
			}

			h /= 6;
		}

		double s = 0;
		if (max != min)
		{
			s = l <= .5d ? r / (max + min) : r / (2 - max - min);
			s = Math.Max(0, Math.Min(s, 1));
		}

		return (h, s, l);
	}
	
	private static Color32 FromHSV(double h, double s, double v, int A = 0xff)
	{
		double r = 0, g = 0, b = 0;

		// A zero third value gives black, and zero saturation gives the gray v. Otherwise h is
		// wrapped to 0..1 and spread over six sectors.
		if ( !v.IsZero() )
		{
			if (s.IsZero())
			{
				var d = v;
				r = d;
				g = d;
				b = d;
			}
			else
			{
				h = (h - Math.Floor(h)) * 6.0d;

				// t1 and t2 are the upper and lower channel levels. For h 0, s 0.6, v 0.75, t1 is
				// 0.9 and t2 is 0.6.
				var t1 = v <= .5d ? v * (1.0d + s) : (v + s) - (v * s);
				var t2 = 2.0d * v - t1;

				// The three channels sample the same hue ramp, two sectors apart.
				r = Clr(t2, t1, h + 2.0d);
				g = Clr(t2, t1, h);
				b = Clr(t2, t1, h - 2.0d);
			}
		}

		return new Color32(A, r, g, b);

		// Wraps the hue once into 0..6. The level rises from n1 to n2 over 0..1, holds at n2 up to
		// 3, falls back over 3..4, and stays at n1 after that.
		double Clr(double n1, double n2, double hue)
		{
			if (hue < 0)
			{
				hue += 6d;
			}
			else if (hue >= 6)
			{
				hue -= 6d;
			}

			if (hue < 1d)
			{
				return n1 + ((n2 - n1) * hue);
			}
			
			if ( hue < 3 ) {
				return n2;
			}
				
			if (hue < 4)
			{
				return n1 + ((n2 - n1) * (4 - hue));
			}

			return n1;
		}
	}
	
	
	/// <summary>
	/// Orders by the packed value, so alpha weighs most, then red, green and blue.
	/// </summary>
	public int CompareTo(Color32 other) => Value.CompareTo(other.Value);

    public int DistTo(Color32 other)
    {
	    // Squared RGB distance with alpha ignored; black to white is 3 × 255² = 195075.
	    int rd = R - other.R;
	    int gd = G - other.G;
	    int bd = B - other.B;

	    return rd * rd + gd * gd + bd * bd;
    }

	#region Overrides
	
    public override bool Equals(object obj)
    {
	    // Only a boxed Color32 can be equal. The comparison uses the packed value, which agrees
	    // with GetHashCode.
	    if (ReferenceEquals(obj, null) || obj.GetType() != typeof(Color32) )
		    return false;

	    return this == (Color32)obj;
    }

    public override string ToString()
    {
	    InitMaps();
	    if ( sMap2.TryGetValue(Value, out var v) )
		    return v;
	    
	    // An unnamed colour prints as hex, and an opaque one drops the FF prefix: 0xFF123456
	    // prints as "#123456", which the string constructor reads back as opaque.
	    v = "#" + Value.ToString("X");
	    if ( v.Length == 9  &&  v.StartsWith("#FF") ) {
		    v = "#" + v.Substring(3);
	    }
			    
	    return v;
    }
    
   
    public string ToCurl()
    {
    	return ToString();
    }

    public override int GetHashCode()
    {
	    return Value.GetHashCode();
    }
   
    public Brush ToBrush(bool freeze = true)
    {
	    // A frozen brush cannot be changed and can be used from other threads. Pass false to keep
	    // it editable.
	    var brush = new SolidColorBrush(Color.FromArgb(A, R, G, B));
	    
	    if ( freeze ) {
		    brush.Freeze();
	    }

	    return brush;
    }

    public Pen ToPen(double thickness = 1 , bool freeze = true)
    {
	    var pen = new Pen(new SolidColorBrush(Color.FromArgb(A, R, G, B)), thickness);

	    if ( freeze ) {
		    pen.Freeze();
	    }
	    
	    return pen;
    }
    
    #endregion

    #region Operators
    
    public static bool operator ==(Color32 a, Color32 b) => a.Value == b.Value;
	public static bool operator !=(Color32 a, Color32 b) => a.Value != b.Value;
  
    #endregion

    #region Statics

    public static readonly Color32 Black = new(0xFF000000);
	public static readonly Color32 Blue = new(0xFF0000FF);
	public static readonly Color32 Red = new(0xFFFF0000);
	public static readonly Color32 DarkRed = new(0xFF800000);
	public static readonly Color32 Green = new(0xFF00FF00);
	public static readonly Color32 DarkGreen = new(0xFF008000);
	public static readonly Color32 Cyan	= new(0xFF00FFFF);
	public static readonly Color32 DarkBlue = new(0xFF00008B);
	public static readonly Color32 White = new(0xFFFFFFFF);
	public static readonly Color32 NearWhite = new(240, 240, 246);
	public static readonly Color32 Magenta = new(0xFFFF00FF);
	public static readonly Color32 Yellow = new(0xFFFFFF00);
	public static readonly Color32 DarkYellow = new(0xFF808000);
	public static readonly Color32 Transparent = new(0x00FFFFFF);
	public static readonly Color32 DarkOrange = new(0xFFFF8C00);
	public static readonly Color32 Orange = new(0xFFFFA500);
	public static readonly Color32 OrangeRed = new(0xFFFF4500);
	public static readonly Color32 Nil = new(0x00000000);

    static  Dictionary<string, uint>? sMap1;
    static Dictionary<uint, string>? sMap2;

    /// <summary>
    /// Runs once and fills both tables from every public static Color32 field. sMap1 maps names to
    /// values without regard to case, and sMap2 maps values back to names for ToString.
    /// </summary>
    static void InitMaps()
    {
	    if ( sMap1 == null ) {
		    sMap1 = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
		    sMap2 = new Dictionary<uint, string>();
		    
		    // collect ALL names from Statics as well
		    var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public ;
		    foreach ( var f in typeof(Color32).GetFields(flags) ) {
			    if ( f.FieldType == typeof(Color32) ) {
				    var c = (Color32)f.GetValue(null)!;
				    sMap1[f.Name] = c.Value;
				    sMap2[c.Value] = f.Name;
			    }
		    }
	    }
    }
    #endregion
};
