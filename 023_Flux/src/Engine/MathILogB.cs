using System;

namespace Flux;

/// <summary>Math.ILogB, which .NET Framework lacks (GRDRecognizer).</summary>
static class MathILogB
{
	extension(Math)
	{
		/// <summary>The base-2 exponent of x: int.MinValue for 0, int.MaxValue for NaN and infinity.</summary>
		public static int ILogB(double x)
		{
			if (x == 0) return int.MinValue;
			if (double.IsNaN(x) || double.IsInfinity(x)) return int.MaxValue;
			var exp = (int)((BitConverter.DoubleToInt64Bits(x) >> 52) & 0x7FF);
			// Subnormals are scaled up by 2^54 first.
			return exp != 0 ? exp - 1023 : ILogB(x * 18014398509481984.0) - 54;
		}
	}
}
