/*
 * Matrix entity that stores one Matrix3; it does not override Transform.
 */
namespace Flux.Internal
{
	internal class IGSMatrix : IGSEnt
	{
		public Matrix3 Xfm;

		public IGSMatrix(Matrix3 xfm)
		{
			this.Xfm = xfm;
		}
	}
}
