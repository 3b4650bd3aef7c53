using System;

namespace Flux
{
	/// <summary>
	/// Lazily filled value-type fields: the field is computed on the first read, while it still
	/// holds its empty marker (null, NaN, Nil, or what isEmpty says), and kept from then on.
	/// </summary>
	public static class CachedExtensions
	{
		public static T Cached<T>(ref this T? value, Func<T> compute) where T : struct => value ??= compute();
		public static double Cached(ref this double value, Func<double> compute) => value.IsNaN() ? (value = compute()) : value;
		public static Point2 Cached(ref this Point2 value, Func<Point2> compute) => value.IsNil ? (value = compute()) : value;
		public static CoordSystem Cached(ref this CoordSystem value, Func<CoordSystem> compute) => value.IsNil ? (value = compute()) : value;
		public static T Cached<T>(ref this T value, Func<T, bool> isEmpty, Func<T> compute) where T : struct => isEmpty(value) ? (value = compute()) : value;
	}
}
