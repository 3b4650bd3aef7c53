/*
 * Null-tolerant string and collection helpers: case-insensitive equality where two nulls match,
 * blank checks covering null or whitespace, and an eager ForEach. IsBlank on a collection uses
 * Count when available and otherwise checks for a first element.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrateTo.Cmd.CS
{
	public static class Extention
	{
		public static bool EqualsIC(this string s, string other)
		{
			return s is null ? other is null : other is null ? false : s.Equals(other, StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsBlank(this string s) => string.IsNullOrWhiteSpace(s);

		public static void ForEach<T>(this IEnumerable<T> collection, Action<T> pred)
		{
			foreach (var item in collection)
				pred(item);
		}
		public static bool IsBlank<T>(this IEnumerable<T> coll)
		{
			if (coll is null)
				return true;

			if (coll is ICollection<T> c)
				return c.Count == 0;

			return coll.Any() is false;
		}
	}
}
