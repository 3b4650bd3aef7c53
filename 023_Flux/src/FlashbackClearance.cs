/*
 * For each plate position, crosses every closed path, projected to XY, with a line at that
 * ordinate. It lazily yields one list per plate of (other coordinate, height) points, enumerating
 * the paths again for each plate.
 */
using static System.Math;

namespace Flux
{
	class FlashbackClearance
	{
		private readonly List<Single> mPoss;
		private readonly Boolean mAlongX;
		private readonly Single mRibThickness;
		
		public FlashbackClearance (List<Single> platePositions, Single ribThickness, Boolean alongX)
		{
			mPoss = platePositions;
			mRibThickness = ribThickness;
			mAlongX = alongX;
		}
		
		public IEnumerable<List<Point2>> Compute (IEnumerable<List<Point3>> paths)
		{
			foreach (var ord in mPoss)
			{
				var pts = new List<Point2>();
				var pa = mAlongX ? Geo.P2(ord, 0) : Geo.P2(0, ord);
				var pb = mAlongX ? Geo.P2(ord, 1000) : Geo.P2(1000, ord);
				foreach (var path in paths)
				{
					var pline = new Pline(path.Select(a => new Point2(a.X, a.Y))){ IsClosed = true};
					var xs = pline.GetIntersections(pa, pb, true);
					if (xs.Any())
					{
						foreach (var x in xs)
						{
							var param = pline[x.Item2].GetLie(x.Item1);
							// Height is linear along the crossed path segment, and the modulo
							// wraps the closing segment back to the first vertex; e.g. Z 10 and 20
							// at param 0.25 give 12.5.
							var z = path[x.Item2].Z*(1-param) + path[(x.Item2+1)%path.Count].Z*param;
							pts.Add(mAlongX ? Geo.P2(x.Item1.Y, z) : Geo.P2(x.Item1.X, z));
						}
					}
				}
				yield return pts;
			}
		}
	}

}
