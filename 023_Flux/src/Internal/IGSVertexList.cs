/*
 * Vertex list entity; Transform hands the point array to the matrix's own Transform.
 */
namespace Flux.Internal
{
	internal class IGSVertexList : IGSEnt
	{
		private readonly Point3[] Pts;

		public IGSVertexList(Point3[] pts)
		{
			this.Pts = pts;
		}

		public override bool Transform(Matrix3 mat)
		{
			mat.Transform(this.Pts);
			return true;
		}
	}
}
