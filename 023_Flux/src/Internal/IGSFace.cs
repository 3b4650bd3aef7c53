/*
 * Face entity with a surface number, its curve numbers and whether the first curve is the outer
 * one.
 */
namespace Flux.Internal
{
	internal class IGSFace : IGSEnt
	{
		public readonly bool FirstIsOuter;
		public readonly int NSurface;
		public readonly int[] Curves;

		public IGSFace(int surf, int[] curves, bool firstisouter)
		{
			this.NSurface = surf;
			this.Curves = curves;
			this.FirstIsOuter = firstisouter;
		}
	}
}
