/*
 * Cuts meshes with an axis-aligned plane by way of collision tests. The constructor builds one
 * collider over all meshes and unions their bounds, and a section's points are taken in pairs and
 * joined into polylines by a segment soup.
 */
namespace Flux
{
	partial class CollisionChalkSlicer : IAlignedMeshSlicer
	{
		private readonly Collider mCollider;
		private readonly Bound3 mBound;
		public CollisionChalkSlicer (IEnumerable<Mesh3> _meshes)
		{
			var meshes = _meshes.ToList();
			mCollider = new Collider(meshes);
			var c = Bound3.Empty;
			meshes.ForEach(a=>c.Union(a.Bound));
			mBound = c;
		}
		
		public IEnumerable<Pline> GetSection(Single at, Boolean alongX, List<Point2f> dbgIntersectionSegPts)
		{
			var intersectionPts = GetIntersectionSegments(at, alongX).ToList();
			dbgIntersectionSegPts?.AddRange(intersectionPts);
			
			var soup = new SegSoup(intersectionPts);
			return soup.GetPlines();
		}
		
		/// <summary>
		/// The cutting plane is a rectangle at the given ordinate spanning the bound in the other
		/// two axes: Y and Z when cutting across X, otherwise X and Z.
		/// </summary>
		private static Collider CreateSlicer (Single ord, Boolean alongX, Bound3 b)
		{
			if (alongX)
			{
				var points = new []
				{
					new Point3(ord, b.YMin, b.ZMin), new Point3(ord, b.YMax, b.ZMin),
					new Point3(ord, b.YMax, b.ZMax), new Point3(ord, b.YMin, b.ZMax),
				};
				return new (new Polygon3(points, Vector3.XAxis).ToPlane().Mesh3);
			}
			else
			{
				var points = new []
				{
					new Point3(b.XMin, ord, b.ZMin), new Point3(b.XMax, ord, b.ZMin),
					new Point3(b.XMax, ord, b.ZMax), new Point3(b.XMin, ord, b.ZMax),
				};
				return new (new Polygon3(points, Vector3.YAxis).ToPlane().Mesh3);
			}
		}
	}
}
