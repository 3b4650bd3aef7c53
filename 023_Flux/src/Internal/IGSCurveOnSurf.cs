/*
 * Curve-on-surface record that ties a surface to a UV curve and a 3D curve, with a preference
 * value.
 */
namespace Flux.Internal
{
	internal class IGSCurveOnSurf : IGSEnt
	{
		private int Surface;
		public readonly int CurveUV;
		public readonly int Curve3D;
		private int Prefer;

		public IGSCurveOnSurf(int surf, int cuv, int c3d, int prefer)
		{
			this.Surface = surf;
			this.CurveUV = cuv;
			this.Curve3D = c3d;
			this.Prefer = prefer;
		}
	}
}
