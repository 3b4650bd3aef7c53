/*
 * Numeric helpers for doubles: comparisons that treat differences below 1e-6 as equal, linear
 * interpolation and its inverse, clamping, rounding, sign tests against a range, and C-style
 * formatting. The ToS methods format with BA.InvariantCulture.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dradetor;

public static partial class DoubleExtensions
{
	/// <summary>
	/// Interpolates from a at 0 to b at 1: fLie 0.25 between 0 and 8 gives 2, and values outside
	/// 0..1 extrapolate.
	/// </summary>
	public static double Along(this double fLie, double a, double b)
	=>
	a * (1f - fLie) + (b * fLie);

	public static bool Between(this double f, double a, double b)
	=>
	f >= a && f <= b;

	public static double Clamp(this double val, double min, double max)
	=>
	val < min ? min : val > max ? max : val;

	public static double Clamp(this double val)
	=>
	val < 0d ? 0d : val > 1d ? 1d : val;

	///<summary> Returns true if doubles differ; two NaNs count as equal</summary>
	public static bool AnDiff(this double a, double b)
	=>
	!a.IsNaN() ? a != b : !b.IsNaN();

	public static double D2R(this double degrees)
	=>
	degrees / 57.29577951308232;

	public static bool EQ(this double a, double b)
	=>
	Math.Abs(a - b) < 1e-6;

	public static bool EQ(this double a, double b, double fThreshold)
	=>
	Math.Abs(a - b) < fThreshold;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool IsZero(this double a) // aka "null".  Sorry.
	=>
	a > -1e-6 && a < 1e-6;

	public static bool IsInteger(this double a)
	=>
	a.EQ(Math.Round(a));

	public static bool In(this double a, double min, double max)
	=>
	a >= min && a <= max;

	public static bool IsOdd(this double a)
	=>
	((int)Math.Round(a) & 1) == 1;

	public static bool IsOne(this double a)
	=>
	Math.Abs(a - 1) < 1e-6;

	/// <summary>
	/// Inverse of Along: 2 between 0 and 8 gives 0.25; equal a and b divide by zero and give an
	/// infinity or NaN.
	/// </summary>
	public static double LieOn(this double f, double a, double b)
	=>
	(f - a) / (b - a);

	///<summary> Does not need to be this, but sure</summary>
	public static bool IsNaN(this double fValue)
	=>
	double.IsNaN(fValue);

	public static bool IsZero(this double a, double delta)
	=>
	Math.Abs(a) < delta;

	public static string Printf(this double f, string fmt)
	{
		int min = 0;
		int decimals = -1;
		char type = '\0';
		bool zeroes = false;
		bool left = false;
		bool dot = false;
		bool prefix = true;
		bool plus = false;
		bool removeZeros = false;

		// Flags '-', '0', '+' and '~' only count before any digit or dot; digits before the dot
		// set the minimum width and digits after it set the decimals. The first of f, F, g, G, x,
		// X ends the scan, and other characters are ignored.
		foreach (char c in fmt) {
			switch (c) {
				case '%': //skip
				break;

				case '-' when prefix:
				left = true;
				break;

				case '0' when prefix:
				zeroes = true;
				break;

				case '+' when prefix:
				plus = true;
				break;

				case '~' when prefix:
				removeZeros = true;
				break;

				case '.': // decimals follow C convention which BA doesn't
				// A second dot makes the format invalid, and null is returned.
				if (dot) { return null; }

				dot = true;
				prefix = false;
				break;

				default:
				if (char.IsDigit(c)) {
					if (dot)
					{ decimals = (decimals < 0 ? 0 : decimals) * 10 + (c - '0'); }
					else { min = min * 10 + (c - '0'); }
					prefix = false;
				}
				else if ("fFgGxX".Contains(c)) {
					type = c;
				}
				break;
			}
			if (type != '\0') { break; }
		}
		// Without a type letter the value is printed with plain invariant formatting, and width
		// and flags are ignored.
		if (type == '\0') { return f.ToString(BA.InvariantCulture); }

		if (decimals == -1) { decimals = 6; }
		string s;
		switch (char.ToUpper(type)) {
			case 'X': // doesn't do floats
			// X truncates toward zero and formats the integer in hex; decimals are not used.
			int n = (int)f;
			s = n.ToString(type.ToString(BA.InvariantCulture));
			break;

			default:
			// "%.2f" on 3.14159 builds the format "f2" and gives "3.14".
			s = f.ToString(type.ToString(BA.InvariantCulture) + decimals);
			break;
		}
		if (plus) {
			if (f >= 0) { s = "+" + s; }
		}
		int padding = min - s.Length;
		if (padding > 0) {
			if (left) { s = s + new string(' ', padding); }
			// Zeros go after a leading sign: "%08.2f" on -3.5 gives "-0003.50".
			else { s = zeroes ? s.Insert(s[0] == '-' || s[0] == '+' ? 1 : 0, new string('0', padding)) : new string(' ', padding) + s; }
		}

		if (removeZeros) {
			// With "%~.3f", 2.5 becomes "2.500" and then "2.5"; a dot left at the end after
			// stripping is removed too.
			while (s.Length > 1 && s.EndsWith("0"))
			{ s = s[0..(s.Length - 1)]; }

			if (s.Length > 1 && s.EndsWith("."))
			{ s = s[0..(s.Length - 1)]; }
		}
		return s;
	}
	public static double Round(this double a, double leastcount)
	{
		// Snaps to the nearest multiple: 7.3 with 0.5 gives 0.5 * Round(14.6) = 7.5.
		return leastcount * Math.Round(a / leastcount);
	}

	public static double Round(this double a, int decimals)
	{
		return Math.Round(a, decimals);
	}

	/// <summary>Rounds like a calculator, ``rounds negative numbers down``.</summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int RoundN(this double a) // Ordinary, not Banker's, rounding
	=>
	a < 0 ? (int)(a - 0.5) : (int)(a + 0.5);

	public static double R2D(this double radians)
	=>
	radians * 57.29577951308232;

	///<summary> Return -1, 0, or 1 from a, considering "a" the halfspace containing b</summary>
	public static int Sign(this double f, double a, double b, bool iFudge = true)
	{
		// Reversed bounds are swapped and the result negated: f 12 with a 10 and b 0 gives -1,
		// while f 5 gives 0.
		int sign = 1;
		if (b < a) {
			BA.Swap(ref a, ref b);
			sign = -1;
		}

		// With the fudge on, values within 1e-6 of either bound count as inside.
		if (iFudge && f.EQ(a)) { return 0; }
		if (iFudge && f.EQ(b)) { return 0; }

		if (f < a) { return -sign; }
		if (f > b) { return sign; }
		return 0;
	}

	///<summary> 0 if within fudge factor</summary>
	public static int Sign(this double a, double threshold = 1e-6)
	=>
	a > threshold
		? 1 : a < -threshold
		? -1 : 0;

	public static string ToS(this double a)
	{
		return Math.Round(a, 6).ToString(BA.InvariantCulture);
	}

	public static string ToS(this double a, int cDecimals)
	{
		if (cDecimals == -1) { cDecimals = 6; } // prevent momo deviations
		return Math.Round(a, cDecimals).ToString(BA.InvariantCulture); ;
	}

	public static string ToSAngle(this double f, int decimals = -1)
	{
		if (decimals == -1) { decimals = 3; }
		return $"{f.R2D().ToS(decimals)}°";
	}

	public static string ToSWithUnit(this double a, EUnit unit, int decimals = -1)
	{
		// The value is taken as millimetres and divided by 25.4 for inches: 50.8 with EUnit.Inch
		// rounds to 2 decimals and prints "2" before the unit text.
		if (unit == EUnit.Inch) { a /= 25.4; }
		if (decimals == -1) { decimals = unit == EUnit.Inch ? 2 : 1; }
		return a.ToS(decimals) + unit.ToS();
	}
}
