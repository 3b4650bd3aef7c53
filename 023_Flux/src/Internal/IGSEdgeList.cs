/*
 * Edge list entity holding an array of edge records.
 */
namespace Flux.Internal
{
	internal class IGSEdgeList : IGSEnt
	{
		public readonly IGSEdge[] Edges;

		public IGSEdgeList(IGSEdge[] edges)
		{
			this.Edges = edges;
		}
	}
}
