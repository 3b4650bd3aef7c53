namespace Flux;

/// <summary>Curve helpers of the IGES reader.</summary>
static class Curve3Extensions
{
	/// <summary>The curve as a line or an arc where it is one (within 1e-6), else the curve itself.</summary>
	public static Curve3 Wrap(this Curve3 c) => c?.GetSimplified(1e-6);
}
