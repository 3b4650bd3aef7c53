/*
 * NURBS curve entity; Transform applies the matrix to the wrapped spline and returns true.
 */
namespace Flux.Internal
{
	internal class IGSSplineCurve : IGSEnt
	{
		public readonly NurbCurve3 Spline;

		public IGSSplineCurve(NurbCurve3 spline)
		{
			this.Spline = spline;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Spline.Xform(mat);
			return true;
		}
	}
}
