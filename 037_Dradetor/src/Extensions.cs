using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
	/// <summary>Members the program's pages call on the core's types.</summary>
	internal static class DradetorAppExtensions
	{
		/// <summary>Reads a stored value when one of type T is there.</summary>
		public static bool TryGet<T>(this IDictionary<string, object> dict, string key, ref T val)
		{
			if (!dict.TryGetValue(key, out var obj) || obj is not T t)
				return false;
			val = t;
			return true;
		}

		/// <summary>A length with the unit of the settings, to prec decimals.</summary>
		public static string ToSWithUnit(this float a, int prec) => ((double)a).ToSWithUnit(PX.Env.Unit, prec);

		/// <summary>Enumerates the filter's choices again and gives them.</summary>
		public static List<Filter.Choice> EnumeratedChoices(this Filter filter, bool iRetainSelected)
		{
			filter.EnumerateChoices(iRetainSelected);
			return filter.AllChoices;
		}

		/// <summary>A copy whose sort and filter lists can change without changing this one.</summary>
		public static ViewSet Clone(this ViewSet set)
		{
			var copy = new ViewSet { Title = set.Title, Path = set.Path, LastFilter = set.LastFilter?.Clone() };
			copy.SortBy.AddRange(set.SortBy);
			copy.FilterBy.AddRange(set.FilterBy.Select(x => x.Clone()));
			return copy;
		}
	}
}
