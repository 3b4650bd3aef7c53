/*
 * Float versions of the double helpers; comparisons and rounding run in double arithmetic, and
 * results are cast back to float where a float is returned.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dradetor;

public static class FloatExtensions
{
	public static float Along(this double fLie, float a, float b)
	=>
	(float)(a * (1f - fLie) + (b * fLie));

	public static bool Between(this float f, double a, double b)
	=>
	f >= a && f <= b;

	public static float Clamp(this float val, double min, double max)
	=>
	val < min ? (float)min : val > max ? (float)max : val;

	public static float R2D(this float radians) // Vector3 only takes floats.  Sorry.
	=>
	(float)(radians * 57.29577951308232);

	/// <summary>
	/// Uses the same 1e-6 tolerance as the double EQ.
	/// </summary>
	public static bool EQ(this float a, float b)
	=>
	Math.Abs(a - b) < 1e-6;

	public static bool EQ(this float a, float b, double delta)
	=>
	Math.Abs(a - b) < delta;

	public static float D2R(this float degrees) // Vector3 only takes floats.  Sorry.
	=>
	(float)(degrees / 57.29577951308232);

	public static bool IsNaN(this float fValue)
	=>
	float.IsNaN(fValue);

	public static bool IsZero(this float a) // aka "null".  Sorry.
	=>
	Math.Abs(a) < 1e-6;

	public static string ToS(this float a)
	{
		return Math.Round(a, 6).ToString(BA.InvariantCulture);
	}

	public static float Round(this float f, int decimals = 0)
	{
		return (float)Math.Round(f, decimals);
	}

	/// <summary>
	/// Halves round away from zero: 2.5 gives 3 and -2.5 gives -3.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int RoundN(this float a) // Ordinary, not Banker's, rounding
	=>
	a < 0 ? (int)(a - 0.5) : (int)(a + 0.5);

	public static string ToS(this float a, int decimals)
	{
		return Math.Round(a, decimals).ToString(BA.InvariantCulture); ;
	}

	public static float ToFloat(this string s, float fDefault = 0f)
	{
		// Any parse failure yields fDefault, which is 0 unless given.
		if (!BA.TryParse(s, out float d)) { return fDefault; }
		return d;
	}

	///<summary> Convert inch values to mm, on a copy</summary>
	public static float[] ToMM(this float[] vals)
	{
		if (vals == null || vals.Length == 0) { return vals; }
		// Works on a copy, so the caller's array is unchanged (1 becomes 25.4 in the copy); null
		// or empty input is returned as the same reference.
		vals = vals.ToArray();
		for (int n = 0; n < vals.Length; n++) { vals[n] *= 25.4f; }
		return vals;
	}
}
