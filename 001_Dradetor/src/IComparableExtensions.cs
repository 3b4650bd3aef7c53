/*
 * Clamps a comparable value into [min, max]; if min exceeds max, max wins because it is checked
 * last.
 */
namespace  Dradetor; 

public static class IComparableExtensions {
	public static T Clamp<T>(this T input, T min, T max) 
		where T : IComparable<T>
		{
		if (input.CompareTo(min)<0)  input = min;
		if (input.CompareTo(max)>0)  input = max;
		return input;
		}

	}
