/*
 * Plane surface record holding vertex, normal and reference-direction integers; only Normal is
 * exposed.
 */
namespace Flux.Internal
{
	internal class IGSPlaneSurface : IGSEnt
	{
		private int Vertex;
		public readonly int Normal;
		private int RefDir;

		public IGSPlaneSurface(int vertex, int normal, int refdir)
		{
			this.Vertex = vertex;
			this.Normal = normal;
			this.RefDir = refdir;
		}
	}
}
