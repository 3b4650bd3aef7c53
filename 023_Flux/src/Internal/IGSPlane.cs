/*
 * Plane entity with normal, D value and outer number; Transform multiplies only the normal by the
 * matrix.
 */
namespace Flux.Internal
{
	internal class IGSPlane : IGSEnt
	{
		public Vector3 Normal;
		private double D;
		public readonly int Outer;

		public IGSPlane(Vector3 normal, double d, int outer)
		{
			this.Normal = normal;
			this.D = d;
			this.Outer = outer;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Normal *= mat;
			return true;
		}
	}
}
