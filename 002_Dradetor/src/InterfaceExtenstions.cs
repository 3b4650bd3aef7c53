using System;

namespace Dradetor;

public static class InterfaceExtenstions
{
	///<summary> Check if a value is logically between other values, regardless of their order</summary>
	public static bool Between<T>(this T val, T min, T max, bool exmin = false, bool exmax = false)
	where T : IComparable
	{
		int r = min.CompareTo(max);
		// Swapping lets bounds be passed in either order; for example 5.Between(10, 1) is true.
		if (r > 0) { BA.Swap(ref min, ref max); }

		r = min.CompareTo(val);
		if (exmin ? r >= 0 : r > 0) { return false; }

		r = val.CompareTo(max);
		return exmax ? r < 0 : r <= 0;
	}
}
