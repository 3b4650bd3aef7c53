/*
 * A curve that evaluates to the origin for every parameter and ignores transforms.
 */
namespace Flux
{
	public class ProxyCurve : Curve3
	{
		public override Point3 Evaluate(double t)
		{
			return Point3.Zero;
		}

		public override void Xform(Matrix3 mat)
		{ }
	}
}
