/*
 * Offset surface record with normal, distance and base surface; Transform multiplies only the
 * normal by the matrix.
 */
namespace Flux.Internal
{
	internal class IGSOffsetSurface : IGSEnt
	{
		private Vector3 Normal;
		private double D;
		private int Surface;

		public IGSOffsetSurface(Vector3 normal, double dist, int surf)
		{
			this.Normal = normal;
			this.D = dist;
			this.Surface = surf;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Normal *= mat;
			return true;
		}
	}
}
