/*
 * Boundary record naming a surface and n 3D curves, each with a sense flag, plus a growable list
 * of UV curve integers.
 */
using System.Collections.Generic;

namespace Flux.Internal
{
	internal class IGSBoundary : IGSEnt
	{
		private int Pref;
		public readonly int Surface;
		public readonly int[] Curve3D;
		public readonly bool[] Sense;
		public readonly List<int> CurveUV;

		public IGSBoundary(int nPref, int nSurf, int n)
		{
			this.Pref = nPref;
			this.Surface = nSurf;
			this.Curve3D = new int[n];
			this.Sense = new bool[n];
			this.CurveUV = new List<int>();
		}
	}
}
