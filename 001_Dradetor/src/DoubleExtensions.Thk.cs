namespace Dradetor;

public static partial class DoubleExtensions {
	/// <summary>
	/// The tolerance two sheet thicknesses are taken as equal within: half a percent of the
	/// thickness, at least 0.001.
	/// </summary>
	public static float ThkDelta(float thk) => Math.Max(Math.Abs(thk) * 0.005f, 0.001f);

	/// <summary><see cref="EqThk(float, float)"/> for thicknesses held as doubles.</summary>
	public static bool EqThk(this double a, double b) => ((float)a).EqThk((float)b);
}
