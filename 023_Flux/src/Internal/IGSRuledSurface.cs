/*
 * Ruled surface record joining two curve numbers, with a private flipped flag.
 */
namespace Flux.Internal
{
	internal class IGSRuledSurface : IGSEnt
	{
		public readonly int Curve1;
		public readonly int Curve2;
		private bool Flipped;

		public IGSRuledSurface(int curve1, int curve2, bool iFlipped)
		{
			this.Curve1 = curve1;
			this.Curve2 = curve2;
			this.Flipped = iFlipped;
		}
	}
}
