/*
 * Piecewise cubic curve entity; Transform applies the matrix to the wrapped curve and returns
 * true.
 */
namespace Flux.Internal
{
	internal class IGSPolynomial : IGSEnt
	{
		public readonly PiecewiseCubic3 Curve;

		public IGSPolynomial(PiecewiseCubic3 curve)
		{
			this.Curve = curve;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Curve.Xform(mat);
			return true;
		}
	}
}
