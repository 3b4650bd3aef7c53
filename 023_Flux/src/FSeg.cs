/*
 * A segment between two points with an integer id; any NaN coordinate marks it corrupt.
 */
using static System.Math;

namespace Flux
{
	class FSeg
	{
		public readonly Point2 A, B;
		public readonly int Id;
		public FSeg(Point2 a, Point2 b, int id = Int32.MinValue)
		{
			A = a; B = b; Id = id;
		}
		
		public Boolean IsCorrupt => new []{ A.X, A.Y, B.X, B.Y }.Any( a => a.IsNaN() );
	}

}
