/*
 * Vector entity whose Transform multiplies its Vector3 by the matrix.
 */
namespace Flux.Internal
{
	internal class IGSVector : IGSEnt
	{
		public Vector3 Vec;

		public override bool Transform(Matrix3 mat)
		{
			this.Vec *= mat;
			return true;
		}
	}
}
