/*
 * Cone surface record storing vertex, direction, radius and semi-angle; RefDir is settable after
 * construction.
 */
namespace Flux.Internal
{
	internal class IGSCone : IGSEnt
	{
		private int Vertex;
		private int Direction;
		private double Radius;
		private double SemiAngle;
		public int RefDir;

		public IGSCone(int vertex, int dir, double radius, double semiangle)
		{
			this.Vertex = vertex;
			this.Direction = dir;
			this.Radius = radius;
			this.SemiAngle = semiangle;
		}
	}
}
