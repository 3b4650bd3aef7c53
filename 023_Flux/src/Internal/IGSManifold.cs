/*
 * Manifold entity listing shell numbers with a parallel list of Agrees flags.
 */
using System.Collections.Generic;

namespace Flux.Internal
{
	internal class IGSManifold : IGSEnt
	{
		public readonly List<int> Shells = new List<int>();
		public readonly List<bool> Agrees = new List<bool>();
	}
}
