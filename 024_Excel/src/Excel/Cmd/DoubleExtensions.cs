/*
 * Small double helpers for colour maths: Clamp bounds a value to [min, max], and IsZero tests
 * nearness to zero within a tolerance.
 */
using System.Runtime.CompilerServices;

namespace Excel.Cmd;

/// <summary>
/// The digits after the decimal point
/// </summary>
public static class DoubleExtensions
{
	public const int EDigits = 6;
	public const double Epsilon = 1E-06;
	
    public static double Clamp(this double val, double min, double max)
    {
	    if ( val < min )
		    return min;

	    return val > max ? max : val;
    }
    
	/// <summary>
	/// The test is strict, so a value exactly equal to delta is not zero. The overload without
	/// delta uses 1E-06 the same way.
	/// </summary>
	public static bool IsZero(this double a, double delta) => Math.Abs(a) < delta;
	
	// a == 0.0
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool IsZero(this double a) => a is > (-Epsilon) and < Epsilon;
}
