/*
 * Composite curve entity listing the integers of its member curves.
 */
namespace Flux.Internal
{
	internal class IGSCompositeCurve : IGSEnt
	{
		public readonly int[] Curves;

		public IGSCompositeCurve(int[] curves)
		{
			this.Curves = curves;
		}
	}
}
