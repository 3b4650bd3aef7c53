/*
 * Clamps a double into a DRange and compares two floats within a tolerance that ThkDelta derives
 * from the first one.
 */
namespace Dradetor;

public static partial class DoubleExtensions {
	public static double Clamp(this double val, DRange range) 
		=> val < range.Min ? range.Min : val > range.Max ? range.Max : val;

	public static bool EqThk(this float a, float b) 
		=> FloatExtensions.EQ(a, b, ThkDelta(a));
	}
