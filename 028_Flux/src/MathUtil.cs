namespace Flux {
	/// <summary>Angle constants.</summary>
	public static class MathUtil {
		public const double PI = Math.PI, HALF_PI = Math.PI / 2, QUARTER_PI = Math.PI / 4, TWO_PI = 2 * Math.PI, D2R = Math.PI / 180;
	}

	public static class MathExt {
		public static double Min(params double[] values) => values.Min();
	}

	/// <summary>Math functions called as members of double.</summary>
	public static class DoubleMathExtensions {
		/// <summary>The angle brought into -PI..PI.</summary>
		public static double NormalizeAngle(this double angle) => Geo.NormalizeAngle(angle);
		public static double Sqrt(this double a) => Math.Sqrt(a);
		public static double Sin(this double a) => Math.Sin(a);
		public static double Cos(this double a) => Math.Cos(a);
		public static double Tan(this double a) => Math.Tan(a);
		public static double Ceiling(this double a) => Math.Ceiling(a);
		public static double Max(this double a, double b) => Math.Max(a, b);
	}
}
