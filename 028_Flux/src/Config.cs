namespace Flux {
	/// <summary>Tolerances of the shape code.</summary>
	public static class Config {
		/// <summary>Smallest length or squared length treated as non-zero.</summary>
		public const double FEPS = 1e-6;
	}
}
