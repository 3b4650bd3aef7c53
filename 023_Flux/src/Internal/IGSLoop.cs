/*
 * Loop entity listing edge tuples of two integers and a flag, plus UV curves.
 */
using System.Collections.Generic;

namespace Flux.Internal
{
	internal class IGSLoop : IGSEnt
	{
		public readonly List<System.Tuple<int, int, bool>> Edges = new List<System.Tuple<int, int, bool>>();
		public readonly List<int> CurveUV = new List<int>();
	}
}
