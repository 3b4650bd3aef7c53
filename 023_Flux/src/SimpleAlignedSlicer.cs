/*
 * Slices triangle meshes with an axis-aligned plane by testing the edges of every triangle against
 * the ordinate. Each cut triangle gives one segment as a pair of 2D points, (Y, Z) when cutting
 * across X and (X, Z) otherwise. GetSection joins those pairs into polylines through a segment
 * soup.
 */
namespace Flux
{
	class SimpleAlignedSlicer : IAlignedMeshSlicer
	{
		private readonly List<Tuple<Point3f, Point3f, Point3f>> mTris;
		public SimpleAlignedSlicer(IEnumerable<Mesh3> meshes) { mTris = meshes.SelectMany( a => a.GetTriangles()).ToList(); }

		public IEnumerable<Pline> GetSection(Single at, Boolean alongX, List<Point2f> dbgIntersectionSegPts)
		{
			var intersectionPts = GetIntersectionSegments(at, alongX).ToList();	
			dbgIntersectionSegPts?.AddRange(intersectionPts);
			
			var soup = new SegSoup(intersectionPts);
			return soup.GetPlines();
		}

		private IEnumerable<Point2f> GetIntersectionSegments(Single ordinate, Boolean alongX)
		{
			// Pick points on boundary and move to plane of slice
			var pts = new List<Point3f>();
			foreach (var tri in mTris)
			{
				pts.Clear();
				var (a, b, c) = tri;
				var t = new [] { a, b, c };
				var ordinates = new [] { alongX ? a.X : a.Y, alongX ? b.X : b.Y, alongX ? c.X : c.Y };
				for (var i = 0; i < 3; ++i)
				{
					// Intersect with plane
					var formerOrdinate = ordinates[i];
					var nextOrdinate = ordinates[(i + 1) % 3];
					// A vertex at the ordinate counts as above, so an edge crosses only when its
					// ends lie on opposite sides; ordinates (3, 3, 1) cut at 3 give the in-plane
					// edge, while (3, 3, 5) gives nothing.
					if (formerOrdinate < ordinate && nextOrdinate >= ordinate)
					{
						// Interpolating always from the lower vertex to the upper one makes two
						// triangles sharing an edge compute the identical point, which lets the
						// soup join them; e.g. ordinates 2 and 6 cut at 3 give lie 0.25.
						var lie = (ordinate - formerOrdinate) / (nextOrdinate - formerOrdinate);
						pts.Add(Interpolate(t[i], t[(i+1)%3], lie));
					}
					else if (formerOrdinate >= ordinate && nextOrdinate < ordinate)
					{
						var lie = (ordinate - nextOrdinate) / (formerOrdinate - nextOrdinate);
						pts.Add(Interpolate(t[(i+1)%3], t[i], lie));
					}
				}
				if (pts.Count == 3)
				{
					Double minDist = Single.MaxValue;
					var ix = -1;
					for (var i = 0; i < 3; ++i)
					{
						var d = pts[i].DistToSq(pts[(i + 1) % 3]);
						if (d < minDist)
						{
							ix = i;
							minDist = d;
						}
					}
					if (BA.DeveloperMC && minDist > .001)
						FX.Out(EOut.Warning, $"Tri-plane 3 pt reduction: {minDist}");
					pts.RemoveAt(ix);
				}
				
				if (pts.Count == 1)
				{
					FX.Out(EOut.Error, $"Ords: {ordinates[0]}, {ordinates[1]}, {ordinates[2]} ordinate {ordinate}");
				} 
				else if (pts.Count == 2)
				{
					var p = alongX ? new Point2f(pts[0].Y, pts[0].Z) : new Point2f(pts[0].X, pts[0].Z);
					var q = alongX ? new Point2f(pts[1].Y, pts[1].Z) : new Point2f(pts[1].X, pts[1].Z);
					yield return p;
					yield return q;
				}
				else if (BA.DeveloperMC && pts.Any())
					FX.Out(EOut.Warning, $"Tri-plane intersection pts {pts.Count}");
			}
		}
		
		internal static Point3f Interpolate (Point3f a, Point3f b, Double lie) => new 
			(
				a.X + (b.X - a.X)*lie,
				a.Y + (b.Y - a.Y)*lie,
				a.Z + (b.Z - a.Z)*lie
			);
	}
}
