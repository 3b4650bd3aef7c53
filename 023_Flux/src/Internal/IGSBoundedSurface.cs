/*
 * Bounded surface record holding a surface number, its curve numbers and a flag for UV curves.
 */
namespace Flux.Internal
{
	internal class IGSBoundedSurface : IGSEnt
	{
		private bool UVCurves;
		public int NSurface;
		public readonly int[] Curves;

		public IGSBoundedSurface(bool iUVCurves, int nSurface, int[] curves)
		{
			this.UVCurves = iUVCurves;
			this.NSurface = nSurface;
			this.Curves = curves;
		}
	}
}
