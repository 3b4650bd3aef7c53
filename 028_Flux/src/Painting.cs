namespace Flux {
	/// <summary>Angle constants and point blending used by the polyline code through <c>using static</c>.</summary>
	public static class Painting {
		public const double HALFPI = Math.PI / 2, PIHALF = Math.PI / 2, TAU = 2 * Math.PI;

		/// <summary>The point at lie along a to b (0 gives a, 1 gives b).</summary>
		public static Point2 Along(double lie, Point2 a, Point2 b) => new Point2(a.X + (b.X - a.X) * lie, a.Y + (b.Y - a.Y) * lie);
	}
}
