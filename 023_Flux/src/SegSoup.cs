/*
 * Chains loose segments into polylines. Each segment is hooked onto a matching end of an existing
 * chain within 0.001. GetPlines then merges chains end to end and pulls out the closed ones,
 * repeating with looser tolerances, and returns closed loops ahead of open chains as
 * counter-clockwise closed Plines.
 */
using System.Collections.Generic;

namespace Flux
{
	class SegSoup
	{
		private readonly List<PwlContour2> mPwls = new ();
		public SegSoup(IEnumerable<Point2f> pairedPts = null)
		{
			if (pairedPts != null)
			{
				var e = pairedPts.GetEnumerator();
				while (e.MoveNext())
				{
					var a = e.Current;
					e.MoveNext();
					AddSeg(a, e.Current);
				}
			}
		}
		
		public void AddSeg(Point2 a, Point2 b)
		{
			foreach (var ls in mPwls)
				if (ls.JoinSeg(a, b, .001))
					return;
			mPwls.Add(new (a, b));
		}

		public IEnumerable<Pline> GetPlines()
		{
			var multi = mPwls.ToList();
			var loops = new List<PwlContour2>();
			
			// The passes use 0.001, 0.01, 0.1 and 1; the bound's slack lets 1 pass despite
			// rounding from repeated multiplication.
			for (var tol = .001; tol <= 1.000001; tol *= 10)
			{
				for (var i = 0; i < multi.Count; ++i)
				{
					var cont = multi[i];
					for (var j = i + 1; j < multi.Count; ++j)
						if (cont.JoinPoly(multi[j], tol))
						{
							multi.RemoveAt(j);
							// A merge moves this chain's ends, so the scan restarts just after i
							// to retry chains already passed.
							j = i;
						}
				}
				for (var i = 0; i < multi.Count; ++i)
					if (multi[i].IsClosed(tol))
					{
						var result = multi[i];
						multi.RemoveAt(i);
						loops.Add(result);
					}

			}
			
			// The soup is replaced by the merged chains, so a later call starts from them.
			mPwls.Clear();
			mPwls.AddRange(loops.Concat(multi));
			return mPwls.Select( a => a.Pline.CloseCCW());
		}
	}

	class PwlContour2
	{
		private Point2 mFirst, mLast;
		private List<Point2> mPts;
		private Bound2 _bound = Bound2.Empty;

		public PwlContour2(Point2 a, Point2 b)
		{
			mPts = new () { (mFirst = a), (mLast = b) };
		}
		
		public Bound2 Bound
		{
			get
			{
				if (_bound.IsEmpty)
					mPts.ForEach( a => { _bound.Union(a); });
				return _bound;
			}
		}

		public Int32 Count => mPts.Count - 1;
		public Pline Pline => new (mPts);
		
		/// <summary>
		/// More than two points are required, so a single segment whose ends coincide is not a
		/// loop.
		/// </summary>
		public Boolean IsClosed(Double threshold) => mPts.Count > 2 && mFirst.EQ(mLast, threshold);
		
		public Boolean JoinSeg(Point2 a, Point2 b, Double threshold)
		{
			if (mLast.EQ(a, threshold))
				mPts.Add(mLast = b);
			else if (mLast.EQ(b, threshold))
				mPts.Add(mLast = a);
			else if (mFirst.EQ(a, threshold))
				mPts.Insert(0, mFirst = b);
			else if (mFirst.EQ(b, threshold))
				mPts.Insert(0, mFirst = a);
			else
				return false;
			Bound.Union(a);
			Bound.Union(b);
			return true;
		}
		
		/// <summary>
		/// Attaches o at the matching end, reversing it when needed and skipping the shared point;
		/// e.g. p-q joined with p-s gives s-p-q.
		/// </summary>
		public Boolean JoinPoly(PwlContour2 o, Double threshold)
		{
			if (mLast.EQ(o.mFirst, threshold)) 
			{
				mLast = o.mLast;
				mPts.AddRange(o.mPts.Skip(1));
			}
			else if (mLast.EQ(o.mLast, threshold)) 
			{
				mLast = o.mFirst;
				mPts.AddRange(o.mPts.Reversed().Skip(1));
			}
			else if (mFirst.EQ(o.mFirst, threshold)) 
			{
				mFirst = o.mLast;
				var pts = mPts;
				mPts = o.mPts.Reversed().ToList();
				mPts.AddRange(pts.Skip(1));
			}
			else if (mFirst.EQ(o.mLast, threshold)) 
			{
				mFirst = o.mFirst;
				var pts = mPts;
				mPts = o.mPts.ToList();
				mPts.AddRange(pts.Skip(1));
			}
			else
				return false;
			Bound.Union(o.Bound);
			return true;
		}
	}
}
