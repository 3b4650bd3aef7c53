/*
 * NURBS surface entity; Transform applies the matrix to the wrapped surface and returns true.
 */
namespace Flux.Internal
{
	internal class IGSSplineSurface : IGSEnt
	{
		public readonly NurbSurface Nurb;

		public IGSSplineSurface(NurbSurface nurb)
		{
			this.Nurb = nurb;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Nurb.Xform(mat);
			return true;
		}
	}
}
