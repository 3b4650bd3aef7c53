/*
 * Helpers that replace every capital D with E in a string and lazily drop null items from a
 * sequence.
 */
using System;
using System.Collections.Generic;

namespace Flux.Internal
{
	internal static class Extensions
	{
		public static string D2E(this string s)
		{
			return s.Replace('D', 'E');
		}

		public static IEnumerable<T> NonNull2<T>(this IEnumerable<T> src) where T : class
		{
			foreach (var t in src)
			{
				if (t != null)
				{
					yield return t;
				}
			}
		}
	}
}
