using System;

namespace Flux;

/// <summary>Rounding to the nearest whole number, as the engine calls it without a count of decimals.</summary>
public static class RoundExtensions
{
	public static double Round(this double a) => Math.Round(a);

	public static float Round(this float a) => (float)Math.Round(a);
}
