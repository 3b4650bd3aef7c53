/*
 * Sphere record with center and radius; AxisDir and RefDir are set after construction.
 */
namespace Flux.Internal
{
	internal class IGSSphere : IGSEnt
	{
		private int Center;
		private double Radius;
		public int AxisDir;
		public int RefDir;

		public IGSSphere(int center, double radius)
		{
			this.Center = center;
			this.Radius = radius;
		}
	}
}
