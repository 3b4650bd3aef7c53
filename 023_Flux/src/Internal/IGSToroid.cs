/*
 * Torus record with center and axis numbers and major and minor radii; RefDir is assigned after
 * construction.
 */
namespace Flux.Internal
{
	internal class IGSToroid : IGSEnt
	{
		public readonly int Center;
		public readonly int AxisDir;
		public readonly double Major;
		public readonly double Minor;
		public int RefDir;

		public IGSToroid(int center, int axisdir, double major, double minor)
		{
			this.Center = center;
			this.AxisDir = axisdir;
			this.Major = major;
			this.Minor = minor;
		}
	}
}
