namespace Dradetor
{
	public static partial class Geo
	{
		/// <summary>The size scaled down, keeping its proportions, so neither side is above max.</summary>
		public static Size2 Clamp(Size2 size, double max)
		{
			var big = Math.Max(size.X, size.Y);
			return big > max ? size * (max / big) : size;
		}

		/// <summary>As <see cref="Clamp(Size2, double)"/>; with fit, a smaller size is scaled up too, so its larger side is max.</summary>
		public static Size2 Clamp(Size2 size, double max, bool fit)
		{
			var big = Math.Max(size.X, size.Y);
			return fit && big > 0 ? size * (max / big) : Clamp(size, max);
		}
	}
}
