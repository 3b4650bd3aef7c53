/*
 * Subfigure definition with depth, name and a list of member entity numbers that is filled after
 * construction.
 */
using System.Collections.Generic;

namespace Flux.Internal
{
	internal class IGSSubFigureDef : IGSEnt
	{
		private int Depth;
		public readonly string Name;
		public readonly List<int> Ents;

		public IGSSubFigureDef(int depth, string name)
		{
			this.Depth = depth;
			this.Name = name;
			this.Ents = new List<int>();
		}
	}
}
