/*
 * Conic arc entity; Transform passes the matrix to the wrapped conic curve and reports success.
 */
namespace Flux.Internal
{
	internal class IGSConicArc : IGSEnt
	{
		public readonly ConicCurve3 Arc;

		public IGSConicArc(ConicCurve3 arc)
		{
			this.Arc = arc;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Arc.Xform(mat);
			return true;
		}
	}
}
