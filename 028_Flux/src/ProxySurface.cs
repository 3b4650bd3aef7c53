/*
 * Has no geometry of its own: outer points come only from HMesh, and Evaluate returns the origin.
 */
namespace Flux
{
	public sealed class ProxySurface : Surface
    {
        public override void GetOuterPoints( List<Point3f> pts )
        {
            HMesh?.GetOuterPoints( pts );
        }
        public override Point3 Evaluate ( double u, double v )
        {
            return Point3.Zero;
        }
    }
}
