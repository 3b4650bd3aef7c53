/*
 * IGES arc entity whose Transform applies the matrix to its wrapped Arc3.
 */
namespace Flux.Internal
{
	internal class IGSArc : IGSEnt
	{
		public readonly Arc3 Arc;

		public IGSArc(Arc3 arc)
		{
			this.Arc = arc;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Arc.Xform(mat);
			return true;
		}
	}
}
