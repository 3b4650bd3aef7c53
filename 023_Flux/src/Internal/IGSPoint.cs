/*
 * Point entity whose Transform multiplies its Point3 by the matrix.
 */
namespace Flux.Internal
{
	internal class IGSPoint : IGSEnt
	{
		public Point3 Pt;

		public override bool Transform(Matrix3 mat)
		{
			this.Pt *= mat;
			return true;
		}
	}
}
