using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>Membership test used by the readers: <c>type.In("LINE", "ARC")</c>.</summary>
public static class SetExtensions
{
	public static bool In<T>(this T value, params T[] set) => set.Contains(value);
}

/// <summary>Range slicing of arrays, which .NET Framework's System.Memory lacks.</summary>
internal static class RangeSpanExtensions
{
	public static Span<T> AsSpan<T>(this T[] array, Range range)
	{
		var (offset, length) = range.GetOffsetAndLength(array.Length);
		return new Span<T>(array, offset, length);
	}
}
