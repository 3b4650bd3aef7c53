namespace Flux;

using static System.Math;

/// <summary>
/// A fast point-in-pline test, for many queries against an outline that doesn't change.
///
/// Points are pre-rotated, tested against AABBs, then against scanline bands of edges
/// with ray casting. Points lying on a band border are resolved by a child tester.
/// </summary>
public class PointInPlineTester
{
	double mCos;
	double mSin;

	/// Unrotated bound for the quick AABB test.
	Bound2d mUnrotatedBound;

	/// Ambiguity-fallback
	PointInPlineTester mChild;

	readonly List<Band> mBands = new();
	readonly List<Edge> mEdges = new();
	readonly List<Event> mEvents = new();

	Bound2d mRotatedBound;
	Point2[] mPts; // Raw, rotated points


	/// Inits without pre-applied tolerance
	public PointInPlineTester(Pline p, double curveDiscretizationTolerance) :
		this(p.HasCurves ? p.Discretize(curveDiscretizationTolerance).ToArray() : p.RawPts) { }


	public PointInPlineTester(Point2[] plinePts)
	{
		var count = plinePts.Length;

		mPts = new Point2[count];

		// Rotate all points
		{
			// The fixed 0.99 rad rotation makes exactly horizontal or vertical edges unlikely,
			// since those would land on band borders.
			var angle = 0.99;
			mCos = Cos(angle);
			mSin = Sin(angle);

			mUnrotatedBound = new Bound2d(plinePts);
			for ( var i = 0; i < mPts.Length; i++ )
				mPts[i] = plinePts[i].Rotate(mSin, mCos);

			mRotatedBound = new Bound2d(mPts);
		}


		// Gather pre-rotated edges and construct band-events
		{

			// Add an empty edge
			mEdges.Add(new Edge());

			for ( var i = 0; i < mPts.Length; i++ )
			{
				var ptA = mPts[i];
				var ptB = mPts[(i + 1) % count];

				if ( ptA.Y > ptB.Y )
					BA.Swap(ref ptA, ref ptB);

				var edge = new Edge
				{
					YMin = ptA.Y,
					YMax = ptB.Y
				};

				if ( ptA.X < ptB.X )
				{
					edge.XMin = ptA.X;
					edge.XMax = ptB.X;
					edge.Dir = 0;
				}
				else
				{
					edge.XMax = ptA.X;
					edge.XMin = ptB.X;
					edge.Dir = 1;
				}

				var edgeIndex = mEdges.Count;
				mEdges.Add(edge);

				mEvents.Add(new Event { Index = edgeIndex, Y = edge.YMin });
				mEvents.Add(new Event { Index = -edgeIndex, Y = edge.YMax });
			}

		}

		{
			mEvents.Sort();
			var ymin = mEvents[0].Y;
			var active = new List<int>();

			for ( var i = 0; i < mEvents.Count; i++ )
			{
				var e = mEvents[i];

				// When the Y changes, create the band for the previous line
				if ( i > 0 && !e.Y.EQ(mEvents[i - 1].Y) )
				{
					// ymin is NaN only when the first point is NaN.
					if ( !ymin.IsNaN() )
						mBands.Add(new Band { YMin = ymin, YMax = e.Y, Edges = active.ToArray() });

					ymin = e.Y;
				}

				var val = e.Index;
				if ( val > 0 )
					active.Add(val);
				else
					active.Remove(-val);
			}
		}
	}



	public bool Contains(Point2 pt0)
	{
		// Quick AABB test
		if ( !mUnrotatedBound.Contains(pt0) ) return false;

		// Rotate
		var pt = pt0.Rotate(mSin, mCos);

		// Another quick AABB test
		if ( pt.X <= mRotatedBound.XMin || pt.X >= mRotatedBound.XMax ) return false;
		if ( pt.Y <= mRotatedBound.YMin || pt.Y >= mRotatedBound.YMax ) return false;

		var ptY = pt.Y;

		// Binary search for the scanline
		var low = 0;
		var high = mBands.Count;

		while ( true )
		{
			var mid = (low + high) / 2;
			var band = mBands[mid];

			// Bands overlap by 1e-6, so a point on a border matches a band.
			if ( ptY < band.YMin - 1E-6 )
				high = mid;
			else if ( ptY > band.YMax + 1E-6 )
				low = mid + 1;
			else
			{
				// Found the scanline...
				var ins = 0;
				var edges = band.Edges;
				for ( var i = 0; i < edges.Length; i++ )
				{
					var edge = mEdges[edges[i]];

					// Interpolate the X of the edge at Y
					var t = (ptY - edge.YMin) / (edge.YMax - edge.YMin);
					double x;

					if ( edge.Dir == 0 ) { x = edge.XMin * (1 - t) + edge.XMax * t; }
					else { x = edge.XMin * t + edge.XMax * (1 - t); }

					// A point on an edge counts as outside.
					if ( pt.X.EQ(x) ) return false;
					if ( pt.X < x ) ins++;
				}

				// Undecided -> child test
				if ( ptY < band.YMin + 1E-6 || ptY > band.YMax - 1E-6 )
				{
					// A point near a band border is retested on the rotated points, which rotates
					// them once more.
					if ( mChild == null )
						mChild = new PointInPlineTester(mPts);

					return mChild.Contains(pt);
				}

				return (ins & 1) != 0;
			}

			if ( high <= low )
				Except.CodingError(19);
		}
	}




	/// Temporary data for constructing the edge band grid
	struct Event : IComparable<Event>
	{
		public int Index;
		public double Y;

		public override string ToString()
		{
			return Index > 0
				? $"{Index - 1} enter at {Y}"
				: $"{Index + 1} leave at {Y}";
		}


		public int CompareTo(Event other)
		{
			if ( Y != other.Y )
				return Y < other.Y ? -1 : 1;

			// At equal Y, leave events sort before enter events.
			return Index - other.Index;
		}
	}

	struct Band
	{
		public double YMin;
		public double YMax;
		public int[] Edges;
	}

	struct Edge
	{
		public double XMin;
		public double XMax;
		public double YMin;
		public double YMax;
		public int Dir;
	}
}
