/*
 * Edge record with a curve number and two (V, Idx) integer pairs; only Curve is exposed.
 */
namespace Flux.Internal
{
	internal class IGSEdge : IGSEnt
	{
		private int V1;
		private int Idx1;
		private int V2;
		private int Idx2;
		public readonly int Curve;

		public IGSEdge(int curve, int v1, int idx1, int v2, int idx2)
		{
			this.V1 = v1;
			this.Idx1 = idx1;
			this.V2 = v2;
			this.Idx2 = idx2;
			this.Curve = curve;
		}
	}
}
