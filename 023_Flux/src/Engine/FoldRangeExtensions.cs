using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>Range helpers the fold centering uses on DRange.</summary>
public static class FoldRangeExtensions
{
	/// <summary>The range grown to hold the value.</summary>
	public static DRange Unioned(this DRange r, double value)
	{
		var u = r;
		u.Union(value);
		return u;
	}

	/// <summary>Distance of a machine X from the machine centre (X 0).</summary>
	public static double AnDist(this double x) => System.Math.Abs(x);

	/// <summary>The ranges in ascending order, with neighbours closer than gap merged into one.</summary>
	public static List<DRange> GetJoined(this IEnumerable<DRange> ranges, double gap)
	{
		var result = new List<DRange>();
		foreach (var r in ranges.OrderBy(a => a.Min))
		{
			if (result.Count > 0 && r.Min - result[result.Count - 1].Max <= gap)
				result[result.Count - 1] = result[result.Count - 1].Unioned(r);
			else
				result.Add(r);
		}
		return result;
	}
}
