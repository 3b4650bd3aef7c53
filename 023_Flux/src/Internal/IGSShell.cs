/*
 * Shell entity listing face numbers with matching Agrees flags.
 */
using System.Collections.Generic;

namespace Flux.Internal
{
	internal class IGSShell : IGSEnt
	{
		public readonly List<int> Faces = new List<int>();
		public readonly List<bool> Agrees = new List<bool>();
	}
}
