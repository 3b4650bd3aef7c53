/*
 * Cylinder surface record with vertex, axis direction and radius; RefDir is filled in separately
 * after construction.
 */
namespace Flux.Internal
{
	internal class IGSCylinder : IGSEnt
	{
		public readonly int Vertex;
		public readonly int Direction;
		public readonly double Radius;
		public int RefDir;

		public IGSCylinder(int vertex, int axisdir, double radius)
		{
			this.Vertex = vertex;
			this.Direction = axisdir;
			this.Radius = radius;
		}
	}
}
