/*
 * Turns a pline into a point polygon and tidies it. Simplify builds an instance holding the input
 * and its exact bound. The outer path discretizes arcs, rebuilds the bound from those points
 * inflated by 0.001, runs EarUnclip, RemoveDeepUNotches and RemoveShallowVs on the same list, then
 * closes and unloops it. The inner path only discretizes and unloops. Cleanup drops coincident and
 * collinear points, with a tolerance tied to the bound.
 */
namespace Flux;

using static System.Math;
using static Geo;
using static Painting;

/// <summary>
/// Discretizes and simplifies a pline
/// </summary>
public class PlineSimplifier
{
	public static Pline Simplify(Pline input, bool iOuter = true)
	{
		var inst = new PlineSimplifier(input);
		return iOuter ? inst.DoProcessOuter() : inst.DoProcessInner();
	}

	public static List<Point2> Discretize(Pline pline) => new PlineSimplifier(pline).Discretize();

	readonly Pline mInput;

	/// <summary>
	/// Bound used for size-relative tolerances; the outer path replaces it with the bound of the
	/// discretized points.
	/// </summary>
	Bound2d mBound;


	PlineSimplifier(Pline input)
	{
		mInput = input;
		mBound = mInput.ExactBound;
	}




	Pline DoProcessOuter()
	{
		var pts = Discretize();

		mBound = new Bound2d(pts);
		mBound = mBound.InflatedL(0.001);

		EarUnclip(pts);
		RemoveDeepUNotches(pts);
		RemoveShallowVs(pts);

		var p = new Pline(pts).Close();
		return PlineUnlooper.Unloop(p);
	}


	/// <summary>
	/// Discretizes and unloops.
	/// </summary>
	Pline DoProcessInner()
	{
		var pts = Discretize();
		return PlineUnlooper.Unloop(new Pline(pts).Close());
	}

	void Cleanup(List<Point2> pts)
	{
		// Tolerance for squared distances: the diagonal squared over a million, capped at 0.01, so
		// a diagonal of 50 gives 0.0025.
		var tol = Min(0.01, mBound.Diagonal * mBound.Diagonal / 1_000_000);

		// Remove points overlapping with their neighboring points
		if ( pts.Count < 3 )
			return;

		// Walks backward so removals leave unvisited indices intact, and stops below three points.
		for ( var i = pts.Count - 1; i >= 0; i-- )
		{
			var n = (i + 1) % pts.Count;
			if ( pts[i].DistToSq(pts[n]) < tol )
			{
				pts.RemoveAt(i);
				if ( pts.Count < 3 ) return;
			}
		}

		// Colinear neighbors
		for ( var i = pts.Count - 1; i >= 0; i-- )
		{
			var count = pts.Count;
			var n = (i + 1) % count;
			var p = (i + count - 1) % count;

			var d = pts[i].DistToLineSq(pts[p], pts[n]);
			if ( d < tol )
			{
				pts.RemoveAt(i);
				// count was read before the removal, so after removing from three points the loop
				// stops.
				if ( count < 4 ) return;
			}
		}
	}


	List<Point2> Discretize()
	{
		var pts = new List<Point2>();

		// Chord tolerance for arc steps: 1% of the bound diagonal, at most 1.
		var cookedTolerance = Min(mInput.Bound.Diagonal / 100, 1);


		// Insert cutpoints at the quadrant points of arcs that reach the bound
		var copy = new Pline();
		var inset = mInput.Bound.InflatedL(-1E-3);
		foreach ( var s in mInput.Segs )
		{
			if ( !s.IsCurved )
			{
				copy.Add(s);
				continue;
			}

			copy.Add(s.A, s.Center, s.IsCCW);
			var qs = s.GetInteriorQuadrantLies();

			foreach ( var lie in qs )
			{
				if ( lie is < 0.01 or > 0.99 ) // Let's not
					continue;

				var pt = s.GetPointAt(lie);
				// Quadrant points inside the bound inset by 1E-3 get no cutpoint.
				if ( inset.Contains(pt) )
					continue;

				copy.Add(pt, s.Center, s.IsCCW);
			}
		}

		copy.Close();

		var pline = copy;
		for ( int i = 0, n = pline.Count; i < n; i++ )
		{
			var seg = pline[i];
			pts.Add(seg.A);

			if ( !seg.IsCurved )
				continue;

			var radius = seg.Radius;
			var span = seg.AngularSpan;

			// Small clockwise arcs (radius under 6.4, or under 12.8 when the span is below
			// 1.5717963267948964) add no points of their own. Only when the span exceeds
			// 3.142592653589793 is the crossing of the neighbors' lines added, and only if it lies
			// within squared distance 0.1 of the center.
			if ( !seg.IsCCW && (radius < 6.4 || span < 1.5717963267948964 && radius < 12.8) )
			{
				if ( span <= 3.142592653589793 )
					continue;

				var pred = pline[(i + n - 1) % n];
				var succ = pline[(i + 1) % n];

				if ( !LineXLine(pred.A, pred.B, succ.A, succ.B, out var pt) || pt.DistToSq(seg.Center) >= 0.1 )
					continue;
				else
				{
					pts.Add(pt);
					continue;
				}
			}

			var steps = GetArcSteps(radius, span, cookedTolerance);
			if ( steps == 2 ) steps = 3;

			var theta = seg.Center.AngleTo(seg.A);
			var step = seg.AngularSpan / steps * (seg.IsCCW ? 1 : -1);
			// Counterclockwise arcs place points at mid-step angles on radius / cos(step/2), so
			// chords between them touch the circle; a step of 0.2 on radius 10 gives about 10.05.
			if ( seg.IsCCW )
			{
				var midRadius = radius / Cos(step / 2);
				theta += step / 2;
				for ( int j = 0; j < steps; j++ )
				{
					pts.Add(seg.Center.RadialMove(midRadius, theta));
					theta += step;
				}

				continue;
			}

			// Clockwise arcs add steps minus one points on the arc itself; the start is already
			// added and the end comes from the next segment.
			for ( var j = 1; j < steps; j++ )
			{
				theta += step;
				pts.Add(seg.Center.RadialMove(radius, theta));
			}
		}

		Cleanup(pts);
		return pts;
	}

	/// <summary>
	/// After this all neighbors are nonPlaney and anti-spikeyish
	/// </summary>
	void EarUnclip(List<Point2> pts)
	{
		if ( pts.Count < 3 )
			return;

		// Candidate edges are up to a tenth of the diagonal (at most 10). The bulge limit is a
		// fiftieth of the diagonal (at most 2.1); both are squared here.
		var sqd = Min(mBound.Diagonal * mBound.Diagonal / 100, 100);
		var maxBulgeSq = Min(mBound.Diagonal * mBound.Diagonal / 2500, 4.41);

		for ( int i = pts.Count - 1; i >= 0; i-- )
		{
			var count = pts.Count;
			var n = (i + 1) % count;

			var cur = pts[i];
			var next = pts[n];

			if ( IsAligned(cur, next) )
				continue;

			var distSq = cur.DistToSq(next);
			if ( distSq > sqd )
				continue;

			var prev = pts[(i + count - 1) % count];
			// Both corners of the edge must turn the same way by LeftOf, and both adjoining edges
			// must be at least sqrt(2) times as long as it.
			if ( !next.LeftOf(prev, cur) )
				continue;

			var afterNext = pts[(n + 1) % count];
			if ( !afterNext.LeftOf(cur, next) )
				continue;

			if ( prev.DistToSq(cur) < distSq * 2 || next.DistToSq(afterNext) < distSq * 2 )
				continue;

			if ( !LineXLine(prev, cur, next, afterNext, out var xs) )
				continue;

			// The crossing point of the adjoining edges' lines replaces the edge if it stays
			// close. That means within the bulge limit, within squared distance distSq / 3.5 of
			// the edge, inside the bound, and inside the edge's box inflated by 0.1.
			var dist = xs.DistToLineSq(cur, next);
			if ( dist > maxBulgeSq )
				continue;

			//..but no opposites, would hinder "Perpify"
			if ( dist > distSq / 3.5 )
				continue;

			if ( !mBound.Contains(xs) )
				continue;

			var range = new Bound2(cur, next).InflatedL(0.1);
			if ( !range.Contains(xs) )
				continue;

			// cur becomes the crossing point and next is dropped, folding two corners into one.
			pts[i] = xs;
			pts.RemoveAt(n);
		}
	}

	/// <summary>
	/// Edges parallel to an axis are left alone by EarUnclip and RemoveShallowVs.
	/// </summary>
	static bool IsAligned(Point2 pa, Point2 pb) => pa.X.EQ(pb.X) || pa.Y.EQ(pb.Y);


	/// <summary>
	/// 5x5-notches and worse get smashed.
	/// The notch pointy bits(mCurr) get snapped to their neighboring segs.
	/// </summary>
	void RemoveDeepUNotches(List<Point2> pts)
	{
		var MAX_WIDTH_SQ = 5.1 * 5.1;
		var MAX_DIST_SQ = 25.1 * 25.1;

		var changed = false;
		for ( int i = pts.Count - 1; i >= 0; i-- )
		{
			var count = pts.Count;
			if ( count < 7 ) return;

			var curr = pts[i];
			var next = pts[(i + 1) % count];
			var outOfCurr = curr.AngleTo(next);

			var pred = pts[(i + count - 1) % count];
			var intoCurr = pred.AngleTo(curr);
			var inOutAngle = NormalizeAngle(intoCurr - outOfCurr);
			// Needs turns within 0.02 of PIHALF at both curr and next, with the same sign, forming
			// a U.
			if ( !inOutAngle.EQ(PIHALF, 0.02) )
				continue;

			var afterNext = pts[(i + 2) % count];
			var intoNext = next.AngleTo(afterNext);

			var outInAngle = NormalizeAngle(outOfCurr - intoNext);
			if ( !outInAngle.EQ(PIHALF, 0.02) )
				continue;

			var prevDistSq = pred.DistToSq(curr);
			var nextDistSq = afterNext.DistToSq(next);
			var dSq = curr.DistToSq(next);

			// Qualifies when the base is under 5.1, or when the sides match within 0.01 in squared
			// length, the base is under 25.1 and the sides are under 5.1.
			var j = false;
			if ( dSq < MAX_WIDTH_SQ ) j = true;

			if ( prevDistSq.EQ(nextDistSq, 0.01) && dSq < MAX_DIST_SQ && prevDistSq < MAX_WIDTH_SQ )
				j = true;

			if ( !j )
				continue;

			// The shorter side's outer point is projected onto the longer side's line, and both
			// notch corners move there; Cleanup then removes the duplicates.
			var snapped = prevDistSq > nextDistSq ? afterNext.SnapToLine(pred, curr) : pred.SnapToLine(next, afterNext);
			pts[(i + 1) % count] = pts[i] = snapped;
			changed = true;
		}

		if ( changed ) Cleanup(pts);
	}

	/// <summary>
	/// 1x30 and worse get smashed.
	/// The notch pointy bits(mCurr) get snapped to their neighboring segs.
	/// </summary>
	void RemoveShallowVs(List<Point2> pts)
	{
		var thick = 1d;
		var MAX_SQD = 900d;

		// Tests against the outline offset by 1 and unlooped; candidate vertices are those where
		// next is not LeftOf pred–curr, with both sides at most 30.
		var box = new Pline(pts).Close().QuickOffset(thick);
		box = PlineUnlooper.Unloop(box);
		var tester = new PointInPlineTester(box.RawPts);

		var any = false;
		for ( int i = pts.Count - 1; i >= 0; i-- )
		{
			var count = pts.Count;
			var pred = pts[(i + count - 1) % count];
			var curr = pts[i];
			var next = pts[(i + 1) % count];

			if ( next.LeftOf(pred, curr) ) continue;
			if ( IsAligned(curr, next) ) continue; // Noop?
			if ( IsAligned(pred, curr) ) continue; // Theoretically can't happen...
			if ( pred.DistToSq(curr) > MAX_SQD || curr.DistToSq(next) > MAX_SQD ) continue;

			// curr is dropped only if its foot on pred–next and the nine points Along that line
			// from 0.1 to 0.9 all lie inside the offset outline.
			if ( !tester.Contains(curr.SnapToLine(pred, next)) )
				continue;

			var allInside = true;
			for ( var j = 0.1; j <= 0.91; j += 0.1 )
			{
				var rem = Along(j, pred, next);
				if ( !tester.Contains(rem) )
				{
					allInside = false;
					break;
				}
			}

			if ( allInside )
			{
				pts.RemoveAt(i);
				any = true;
			}
		}

		if ( any ) Cleanup(pts);
	}
}
