/*
 * Copious data entity wrapping a Curve3 that Transform moves by the given matrix.
 */
namespace Flux.Internal
{
	internal class IGSCopiousData : IGSEnt
	{
		public readonly Curve3 Curve;

		public IGSCopiousData(Curve3 curve)
		{
			this.Curve = curve;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Curve.Xform(mat);
			return true;
		}
	}
}
