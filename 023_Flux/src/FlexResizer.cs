using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Flux;
class FlexResizer
{
	List<Excursion> mExcursions;
	E3Flex         mFlex;
	E3Plane        mPlane;
	Bound3         mBound;
	double         mFlexScale;
	double         mShift;
	double         mMaxShift;
	Vector2        mVShift;
	Point2         mA;
	Point2         mB;
	Point2         mC;
	Point2         mD;

	public FlexResizer( E3Flex flex, double shift, double scale )
	{
		mBound      = (mFlex   = flex).Bound.InflatedL(0.01);
		mShift      = shift;
		mFlexScale  = scale;
		mMaxShift   = 2.0*System.Math.Abs(mShift);
	}

	public void AdjustPlane( E3Plane plane )
	{
		// Shifts under 0.001 in size are ignored.
		if(mShift.IsZero(0.001))
			return;
		// A growing flex only shifts neighbouring plates sideways; the overlap and reshaping work
		// below runs only when it shrinks.
		if(mShift > 0.0)
		{
			plane.AdjustLateral(mFlex, mShift);
			return;
		}
		mPlane = plane;
		if(mFlex.Leeward  != plane && 
		   !mFlex.Windward.Contains(plane) &&
		   !plane.Bound.InflatedL(0.01).Intersects(mBound))
		   return;
		// In case we have an open trim curve loop on this side, make extensions to each that intersect
		// into perpendiculars that are pushed into the adjacent plane.  This will ensure that we get at
		// least a segment for overlapping, and we will have knuckles formed on the edge, which makes the
		// flex panel push resistance far more consistent with a live plane connection.
		Bound2 trimBound = new Bound2(mFlex.Trims);
		Matrix3 inv = plane.InvXfm;
		double      thick = plane.Thickness;
		// Runs i = 1 then 0: the tail edge (YMax) first, then the head edge (YMin).
		for(int i = 1; i >= 0; --i) // do both edges
		{
			bool head = (i == 0);
			double yEdge   = head ? trimBound.YMin : trimBound.YMax;
			CoordSystem cs = head ? mFlex.Socket
								  : mFlex.GetTailCS(1.0);
			Vector3     normal = cs.VecY*inv;
			// The tail normal is negated so that on both edges the shift points the same way
			// relative to the panel.
			if(!head)
				normal = -normal;
			mVShift = (Vector2)normal*mShift;
			DRange ZMinMax  = new DRange(0.0, thick*(mPlane.IsFlipped? -1: 1));
			var    trimLines = mFlex.Trims.ToList();
			for(int j = 0; j < trimLines.Count; ++j) // need index
			{
				Pline pline = trimLines[j];
				for(int k = 0; k < pline.Count; ++k) // need index
				{
					Segment seg = pline[k];
					if(seg.IsCurved)
						continue;
					if(!seg.A.Y.EQ(yEdge, 0.001) ||
					   !seg.B.Y.EQ(yEdge, 0.001))
					   continue;
					// Now we have a line that is on the edge
					if(!ZMinMax.Contains(((cs.Org + cs.VecX*seg.A.X)*inv).Z)) // range is z
						continue; // not on thickness of plane
					Point2 pa = (Point2)((cs.Org + cs.VecX* seg.A.X)*inv);
					Point2 pb = (Point2)((cs.Org + cs.VecX* seg.B.X)*inv);
					// pa and pb are 2d endpoints of the trim on the flex. I need to see if pa to pb,
					// lined up with the normal of the line, intersect any of the segments in the
					// true shapes of the plane.
					Pline pSlice = TestAllContours(pa, pb);
					if(pSlice != null)
					{
						// compute transform to straighten and stretch slice
						double ag0   = seg.A.AngleTo(seg.B);
						// The slice is moved to the plane-space edge start, rotated flat,
						// optionally mirrored, scaled by the flex scale across the edge, then
						// rotated and placed back onto the original flex segment, so it replaces
						// that segment in flex coordinates.
						double ag    = pa.AngleTo(pb);
						Matrix2 xfm  = Matrix2.Translation(-(Vector2)pa)*
									   Matrix2.Rotation(-ag);
						// adjust for mirror
						if((cs.VecZ*inv).Z < 0 ^ inv.HasMirror)
							xfm *= Matrix2.VMirror; 
						xfm *= Matrix2.Scaling(1.0, mFlexScale)*
							   Matrix2.Rotation(ag0)*
							   Matrix2.Translation((Vector2)seg.A);
						mExcursions ??= new List<Excursion>();
						mExcursions.Add(	new Excursion 
						                     { 
												NTrim = j, 
												NSeg = k, 
												Slice = pSlice.Xform(xfm) 
											} 
										);
					}
				}
			}
		}
	}

	public void UpdateFlex()
	{
		if(mExcursions == null)
			return;
		// now sort them all along the flex
		mExcursions = mExcursions.OrderBy(a=>a.NTrim)
		                         .ThenBy(a=>a.NSeg).ToList();
		List<Pline> newTrims = mFlex.Trims.ToList();
		Excursion excur = mExcursions.First();
		mExcursions.RemoveAt(0);
		for(int i = 0; i < newTrims.Count; ++i)
		{
			Pline pline    = newTrims[i];
			Pline newTrim  = new Pline();
			for(int j = 0; j < pline.Count; ++j)
			{
				// Excursions are consumed in the (NTrim, NSeg) order sorted above, so each
				// matching segment is replaced by its slice while all others are copied unchanged.
				if(i == excur.NTrim && j == excur.NSeg)
				{
					foreach(Segment seg in excur.Slice.Segs)
						newTrim.Add(seg);
					if(mExcursions.Count > 0)
					{
						excur = mExcursions.First();
						mExcursions.RemoveAt(0);
					}
				}
				else
					newTrim.Add(pline[j]);
			}
			newTrims[i] = newTrim.Close().Cleanup(true, 0.001);
		}
		// shift back to 0
		double yShift = new Bound2(newTrims).YMin;
		for(int i = 0; i < newTrims.Count; ++i)
			newTrims[i] = newTrims[i].Move(0.0, -yShift);
		mFlex.Trims = newTrims;
	}

	class Overlap
	{
		public int    NSeg;
		public double Lie0;
		public double Lie1;
		public bool   Reverse;
		public double LieA;
		public Pline  PSlice;
		public double PStart;
		public double PEnd;
		public Pline  FSlice;
	}

	void ComputeExcursion( Pline pline, Overlap over )
	{
		int     nsegs = pline.Count;
		Segment seg   = pline[over.NSeg];
		over.PSlice   = new Pline();
		bool intFound = false; 
		// zero lie, first.
		// first find the intersection of shifted seg
		Point2 p = seg.GetPointAt(over.Lie0);
		// A start point within 0.2 of seg.A (0.04 squared) means the overlap reached the segment
		// end, so the shifted line is traced back to where it crosses earlier segments.
		if(p.DistToSq(seg.A) < 0.04)
		{
			// need to find what was clipped out...
			for(int i = 1; i < nsegs/2; ++i)
			{
				// check backwards from others
				int itest = (over.NSeg + nsegs - i) % nsegs;
				var testSeg = pline[itest];
				Point2 ipnt = GetIntersection(testSeg, seg.A);
				if(!ipnt.IsNil)
				{
					over.PStart = itest+testSeg.GetLie(ipnt); 
					over.PSlice.Add(ipnt);
					// intersection is the lagging edge, so
					// if we are reversed, we need to start with it
					over.FSlice = pline.Slice(over.PStart, over.NSeg, true, true, false).Reverse();
					intFound = true;
					break;
				}
			}
		}
		// Without a crossing, the excursion is a straight push of length |mVShift| out from the
		// point on the segment.
		if(!intFound) // no intersection, so ait it out
		{
			over.PStart = over.NSeg+over.Lie0;
			over.PSlice.Add(p);
			over.PSlice.Add(p + mVShift);
			over.FSlice = Pline.MakeLine(p, p+mVShift);
		}
		intFound = false;
		// find the second intersection
		p = seg.GetPointAt(over.Lie1);
		if(p.DistToSq(seg.B) < 0.04)
		{
			// need to find what was clipped out...
			for(int i = 1; i < nsegs/2; ++i)
			{
				// check forwards from others
				int itest = (over.NSeg+i) % nsegs;
				var testSeg = pline[itest];
				Point2 ipnt = GetIntersection(testSeg, seg.B);
				if(!ipnt.IsNil)
				{
					over.PEnd = itest+testSeg.GetLie(ipnt); 
					over.PSlice.Add(ipnt);
					Pline addL = pline.Slice(over.NSeg+1, over.PEnd, true, true, false).Reverse();
					over.FSlice.Add(addL.P1);
					over.FSlice.IsOpen = true;
					over.FSlice.Append(addL, 1.0E-6);
					intFound = true;
					break;
				}
			}
		}
		if(!intFound) // no intersection, so ait it out
		{
			over.PEnd = over.NSeg+over.Lie1;
			over.PSlice.Add(p + mVShift);
			over.PSlice.Add(p);
			over.FSlice.Add(p + mVShift);
			over.FSlice.Add(p);
		}
		if(over.Reverse)
			over.FSlice.Reverse();
		over.PSlice.Cleanup(true, 0.0);
		over.FSlice.Cleanup(true, 0.0);
	}

	/// <summary>
	/// Shared static buffer; reusing it is not safe across concurrent resizers.
	/// </summary>
	static List<Point2> mTmp = new List<Point2>();
	Point2 GetIntersection( Segment seg, Point2 close )
	{
		mTmp.Clear();
		// mC and mD are the edge endpoints offset by mVShift, so this tests the shifted edge line
		// against the segment.
		seg.GetIntersections(mC, mD, mTmp, true, false); // don't xtend
		if(mTmp.Count == 0)
			return Point2.Nil;
		Point2 pt = mTmp[0];
		if(mTmp.Count > 1)
			pt = mTmp.MinBy(a=>a.DistTo(close));
		// Crossings farther than twice the shift from the reference point are treated as belonging
		// to another part of the contour and rejected.
		if(pt.DistTo(close) > mMaxShift)
			return Point2.Nil; // probably from other side
		return pt;
	}

	List<Overlap> GetOverlaps( Pline contour )
	{
		List<Overlap> overlaps = null;
		for(int i = 0, e = contour.Count; i < e; ++i)
		{
			Segment seg = contour[i];
			if(seg.IsCurved)
				continue;
			// see if the segment is close to line
			if(mA.DistToLineSq(seg.A, seg.B) > 0.0001 ||
			   mB.DistToLineSq(seg.A, seg.B) > 0.0001	)
				continue;
			double lie0 = mA.LieOn(seg.A, seg.B).Clamp();
			double lie1 = mB.LieOn(seg.A, seg.B).Clamp();
			// ignore if same point
			if(lie0.EQ(lie1, 0.001))
				continue;
			double lieA = seg.A.LieOn(mA, mB).Clamp();
			double lieB = seg.B.LieOn(mA, mB).Clamp();
			if(lieA.EQ(lieB, 0.001))
				continue;
			bool reverse = false;
			// Lie0 must come before Lie1 along the segment; Reverse records that the edge runs
			// against the contour direction so the flex slice can be flipped later.
			if(lie0 > lie1)
			{
				double temp;
				temp = lie0; lie0 = lie1; lie1 = temp;
				reverse = true;
			}
			BA.Sort(ref lieA, ref lieB);
			overlaps ??= new List<Overlap>();
			overlaps.Add(
					new Overlap
					{ 
						NSeg = i,
						Lie0 = lie0,
						Lie1 = lie1,
						LieA = lieA,
						Reverse = reverse
					}
				);
		}
		return overlaps;
	}

	/// Tests each contour of the plane in turn and replaces the first one that overlaps
	/// the edge, returning the slice cut out of it.
	Pline TestAllContours( Point2 pa, Point2 pb )
	{
		var contours = mPlane.Contours.ToList(); // copy
		mA = pa;
		mB = pb;
		mC = pa + mVShift;
		mD = pb + mVShift;
		// iterate contours
		for(int i = 0; i < contours.Count; ++i)
		{
			Pline pline = contours[i];
			var res = TestOneContour(pline);
			if(res != null)
			{
				contours[i] = res.Item1; // new contour
				// Only the first overlapping contour is replaced for each edge segment.
				mPlane.SetTrueShape(contours, true);
				return res.Item2; // new slice
			}
		}
		return null;
	}

	Tuple<Pline,Pline> TestOneContour( Pline contour )
	{
		var overlaps = GetOverlaps(contour);
		if(overlaps == null)
			return null;
		foreach(var over in overlaps)
			ComputeExcursion(contour, over);
		// Ordering by PStart lets the new contour be rebuilt by walking around the original,
		// joining each overlap's slice to the original span that runs to the next overlap.
		overlaps = overlaps.OrderBy(a=>a.PStart).ToList();
		Pline tmod = new Pline();
		for(int i = 0; i < overlaps.Count; ++i)
		{
			var over0 = overlaps[i];
			tmod.Append(over0.PSlice, 1.0E-6);
			// The modulo wraps from the last overlap to the first, closing the loop.
			var over1 = overlaps[(i+1)%overlaps.Count];
			if(!over0.PEnd.EQ(over1.PStart))
				tmod.Append(contour.Slice(over0.PEnd, over1.PStart, true, true, false), 1.0E-6);
		}
		tmod.Close().Cleanup(true, 0.0);
		// slice which is created is all at the proper place, but it's unordered. We need to redo this in
		// the proper ordering so that it can be pushed back into the flex duct in one move. 
		overlaps = overlaps.OrderBy(a=>a.LieA).ToList();
		Pline fslice = new Pline();
		fslice.Add(mA);
		foreach(var over in overlaps)
			fslice.Append(over.FSlice, 1.0E-6);
		fslice.Add(mB);
		fslice.Cleanup(true, 0.0);
		fslice = fslice.DiscretizeP(0.05);
		return Tuple.Create(tmod, fslice);
	}

	struct Excursion 
	{
		public int NTrim;
		public int NSeg;
		public Pline Slice;
	}
}
