namespace Flux
{
	partial class CollisionChalkSlicer
	{
		/// <summary>
		/// Yields points in pairs, each pair being where one triangle of the meshes crosses the slicing
		/// plane at ordinate (the chalk of the plane against the meshes), projected like SimpleAlignedSlicer.
		/// </summary>
		private IEnumerable<Point2f> GetIntersectionSegments(Single ordinate, Boolean alongX)
		{
			var chalk = new List<Point3f>();
			mCollider.GetChalk(CreateSlicer(ordinate, alongX, mBound), chalk);
			foreach (var p in chalk)
				yield return alongX ? new Point2f(p.Y, p.Z) : new Point2f(p.X, p.Z);
		}
	}
}
