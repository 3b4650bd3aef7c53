/*
 * Trimmed surface record with a surface number, curve numbers and an Untrimmed flag.
 */
namespace Flux.Internal
{
	internal class IGSTrimSurf : IGSEnt
	{
		public readonly int NSurface;
		public readonly int[] Curves;
		public bool Untrimmed;

		public IGSTrimSurf(int surf, int[] curves)
		{
			this.NSurface = surf;
			this.Curves = curves;
		}
	}
}
