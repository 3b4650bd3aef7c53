/*
 * Removes very short segments from a closed pline by running the passes CleanA to CleanH in a
 * fixed order over shared static working lists. Clean copies the segments into mSeg, with their
 * lengths in mLen and the turn at each vertex in mTurn. Every pass walks the indices backward, so
 * deleting the current entry leaves the entries still to visit in place. Passes change their
 * neighbors only through SetStart, SetEnd and RemoveSeg, which keep the lists and the count mn in
 * step and set mChanged. A new closed pline replaces the input only when something changed.
 */
namespace Flux;

using System.Collections.Generic;
using static MiscExtensions1;
using static Geo;
using static DoubleExtensions;
using static BA;
using static System.Math;


/// <summary>
/// Removes short segs.
/// </summary>
public class PlineSanitizer
{
	/// <summary>
	/// Live segment count. It starts at the pline's count and drops by one per RemoveSeg, so the
	/// modular neighbor indices wrap over the current list.
	/// </summary>
	static int mn;
	static List<double> mLen = new();
	static List<Segment> mSeg = new();
	/// <summary>
	/// Turn at the start of segment i: its start slope minus the previous segment's end slope,
	/// normalized. A product of two turns below zero means they go opposite ways, a zigzag.
	/// </summary>
	static List<double> mTurn = new();
	static bool mChanged;
	static Pline mPline;


	public static void Clean(ref Pline pline)
	{
		// Open and circular plines are returned unchanged.
		if ( pline.IsOpen || pline.IsCircle )
			return;

		mn = (mPline = pline).Count;
		// Plines of eight or fewer segments are left untouched.
		if ( mn <= 8 )
			return;

		// Besides testing, this fills mLen, which every pass reads, so it must run before them.
		if ( !AnyShortSegs() )
			return;

		// The working state is reset here for each call that gets past the early exits.
		mChanged = false;
		mSeg.Clear();
		mSeg.AddRange(pline.Segs);
		GatherAngles();

		// Order matters: each pass sees the segments, lengths and turns left by the one before it.
		CleanA();
		CleanB();
		CleanC();
		CleanD();
		CleanE();
		CleanF();
		CleanG();

		CleanH();

		if ( mChanged )
		{
			// The rebuilt pline is closed and keeps IsOuter; otherwise the caller's reference
			// stays as passed.
			var p = new Pline(mSeg).Close();
			p.IsOuter = pline.IsOuter;
			pline = p;
		}
	}


	/// <summary>
	/// Stores every segment length and reports whether any is under 2, the largest threshold any
	/// pass uses.
	/// </summary>
	static bool AnyShortSegs()
	{
		mLen.Clear();
		var foundAny = false;
		for ( int i = 0; i < mn; i++ )
		{
			var len = mPline.GetSegLength(i);
			if ( len < 2 )
				foundAny = true;

			mLen.Add(len);
		}

		return foundAny;
	}

	/// <summary>
	/// Zero-length segs
	/// </summary>
	static void CleanA()
	{
		for ( int i = mn - 1; i >= 0; i-- )
		{
			// A segment of at most 1E-3 collapses to its midpoint: the previous segment now ends
			// there and the next one starts there, so the outline stays connected.
			if ( mLen[i] <= 1E-3 )
			{
				var mid = mSeg[i].Midpoint;

				var i0 = (i + mn - 1) % mn;
				var i1 = (i + 1) % mn;
				SetEnd(i0, mid);
				SetStart(i1, mid);
				RemoveSeg(i);
			}
		}


		// An arc of length at most 1 merges into a neighbor arc longer than 2 with the same
		// direction and a center within 0.01 (squared 1E-4). The neighbor is stretched over the
		// removed arc's far endpoint, and the previous neighbor is tried first.
		for ( int i = mn - 1; i >= 0; i-- )
		{
			if ( mLen[i] <= 1 )
			{
				var s1 = mSeg[i];
				if ( !s1.IsCurved )
					continue;

				var i0 = (i + mn - 1) % mn;
				var i1 = (i + 1) % mn;
				var s0 = mSeg[i0];
				if ( mLen[i0] > 2 && s0.IsCurved && s1.Center.DistToSq(s0.Center) < 1E-4 && s1.IsCCW == s0.IsCCW )
				{
					SetEnd(i0, s1.B);
					RemoveSeg(i);
				}
				else
				{
					var s2 = mSeg[i1];
					if ( mLen[i1] > 2 && s2.IsCurved && s1.Center.DistToSq(s2.Center) < 1E-4 && s1.IsCCW == s2.IsCCW )
					{
						SetStart(i1, s1.A);
						RemoveSeg(i);
					}
				}
			}
		}
	}




	/// <summary>
	/// Small segs bordered by 2 curves (not neccessarily touching).
	/// </summary>
	static void CleanB()
	{
		for ( int i = mn - 1; i >= 0; i-- )
		{
			if ( mLen[i] > 0.2 )
				continue;

			var seg = mSeg[i];
			if ( seg.IsCurved )
				continue;

			var i0 = (i + mn - 1) % mn;
			var i1 = (i + 1) % mn;
			var s0 = mSeg[i0];
			var s1 = mSeg[i1];
			// A straight piece of at most 0.2 qualifies when a neighbor arc longer than 0.5 has
			// its circle within 0.01 of the piece's adjoining end.
			var ok = mLen[i0] > 0.5 && s0.IsCurved && seg.B.DistTo(s0.Center).EQ(s0.Radius, 0.01);
			if ( !ok ) ok = mLen[i1] > 0.5 && s1.IsCurved && seg.A.DistTo(s1.Center).EQ(s1.Radius, 0.01);
			if ( !ok )
				continue;

			var xs = s1.GetIntersections(s0, true, true, true);
			// With no intersection between the neighbors, the piece is kept.
			if ( xs == null )
				continue;

			var pt = xs[0];
			// With several intersections, the one nearest the piece's midpoint joins the
			// neighbors.
			if ( xs.Length > 1 ) pt = xs.MinBy(a => a.DistToSq(seg.Midpoint));

			SetEnd(i0, pt);
			SetStart(i1, pt);
			RemoveSeg(i);
		}
	}


	/// <summary>
	/// Short and sharp-turning segs.
	/// </summary>
	static void CleanC()
	{
		for ( int i = mn - 1; i >= 0; i-- )
		{
			if ( mLen[i] >= 0.25 )
				continue;

			var i0 = (i + mn - 1) % mn;
			var i1 = (i + 1) % mn;

			// Both neighbors must be longer than twice the piece, capped at 0.5; a 0.1 piece needs
			// neighbors over 0.2, and a 0.24 piece needs neighbors over 0.48.
			var maxLen = Min(0.5, mLen[i] * 2);
			if ( mLen[i0] <= maxLen )
				continue;

			if ( mLen[i1] <= maxLen )
				continue;

			if ( mTurn[i] * mTurn[i1] >= 0 )
				continue;

			var s0 = mSeg[i0];
			var s1 = mSeg[i1];

			var xs = s0.GetIntersections(s1, true, true, true);
			if ( xs == null )
				continue;

			var pt = xs[0];
			if ( xs.Length > 1 ) pt = xs.MinBy(a => a.DistToSq(mSeg[i].Midpoint));

			var intersects = false;
			var lie = s0.GetLie(pt);
			// The join point is accepted if s0.GetLie gives 0 to 1 and it is within 1 of s0's end,
			// or the same holds for s1 and its start, so the new corner stays near the old one.
			if ( lie is >= 0 and <= 1 && s0.B.DistToSq(pt) < 1 )
				intersects = true;
			else
			{
				lie = s1.GetLie(pt);
				if ( lie is >= 0 and <= 1 && s1.A.DistToSq(pt) < 1 )
					intersects = true;
			}

			if ( !intersects )
				continue;

			SetEnd(i0, pt);
			SetStart(i1, pt);
			RemoveSeg(i);
		}
	}


	/// <summary>
	/// Short and sharp v-turning segs.
	/// </summary>
	static void CleanD()
	{
		for ( int i = mn - 1; i >= 0; i-- )
		{
			if ( mLen[i] >= 0.25 )
				continue;

			var i0 = (i + mn - 1) % mn;
			var i1 = (i + 1) % mn;

			// The neighbors need at least twice the piece's length, capped at 0.25; unlike in
			// CleanC, an equal length passes.
			var maxLen = Min(0.25, mLen[i] * 2);
			if ( mLen[i0] < maxLen )
				continue;

			if ( mLen[i1] < maxLen )
				continue;

			var e0 = mTurn[i];
			var e1 = mTurn[i1];

			// Accepts a zigzag, or two turns that are both within ±0.5235987755982988.
			var cond = e0 * e1 < 0 || (e0.Between(-0.5235987755982988, 0.5235987755982988) && e1.Between(-0.5235987755982988, 0.5235987755982988));
			if ( !cond )
				continue;

			var s0 = mSeg[i0];
			var s1 = mSeg[i1];
			if ( s0.Orthogonal || s1.Orthogonal )
				continue;

			// Both neighbors are pulled to the piece's midpoint, so they meet there.
			var pt = mSeg[i].Midpoint;
			SetEnd(i0, pt);
			SetStart(i1, pt);
			RemoveSeg(i);
		}
	}



	/// <summary>
	/// Short segs between opposite turns; one neighbor is extended onto the other.
	/// </summary>
	static void CleanE()
	{
		var border = 1;
		for ( int i = mn - 1; i >= 0; i-- )
		{
			if ( mLen[i] >= 0.2 )
				continue;

			var i0 = (i + mn - 1) % mn;
			var i1 = (i + 1) % mn;
			if ( mLen[i0] < border )
				continue;

			if ( mLen[i1] < border )
				continue;

			if ( mTurn[i] * mTurn[i1] >= 0 )
				continue;

			var s0 = mSeg[i0];
			var s1 = mSeg[i1];

			bool xShorten;
			// Chooses the neighbor to stretch. If only one is orthogonal, the other one moves;
			// otherwise the shorter one moves. For lengths 3 and 5 with equal orthogonality, the
			// previous segment is made to end at the next one's start.
			if ( s0.Orthogonal != s1.Orthogonal )
				xShorten = s1.Orthogonal;
			else
				xShorten = mLen[i0] < mLen[i1];

			if ( xShorten )
				SetEnd(i0, mSeg[i1].A);
			else
				SetStart(i1, mSeg[i0].B);

			RemoveSeg(i);
		}
	}



	/// <summary>
	/// Small segs nearly collinear with a longer neighbor.
	/// </summary>
	static void CleanF()
	{
		for ( int i = mn - 1; i >= 0; i-- )
		{
			if ( mLen[i] > 0.25 )
				continue;

			var seg = mSeg[i];
			if ( seg.IsCurved )
				continue;

			// prev
			var i0 = (i + mn - 1) % mn;
			// Merges into a longer previous segment when the piece's start lies within 0.025 of
			// the line from that segment's start to the piece's end.
			if ( mLen[i0] > mLen[i] )
			{
				var s0 = mSeg[i0];
				if ( !s0.Orthogonal && seg.A.DistToLineSq(s0.A, seg.B) < 0.025 * 0.025 )
				{
					SetEnd(i0, seg.B);
					RemoveSeg(i);
					// Index i is gone, so the next-neighbor test is skipped.
					continue;
				}
			}

			// Next
			var i1 = (i + 1) % mn;
			if ( mLen[i1] > mLen[i] )
			{
				var s1 = mSeg[i1];
				// Mirror case: a longer next segment absorbs the piece when the piece's end lies
				// within 0.025 of the line from the piece's start to that segment's end.
				if ( !s1.Orthogonal && seg.B.DistToLineSq(seg.A, s1.B) < 0.025 * 0.025 )
				{
					SetStart(i1, seg.A);
					RemoveSeg(i);
				}
			}
		}
	}


	/// <summary>
	/// Short and sharply turned segs with non-orthogonal neighbors.
	/// </summary>
	static void CleanG()
	{
		for ( int i = mn - 1; i >= 0; i-- )
		{
			if ( mLen[i] >= 2 )
				continue;

			var i0 = (i + mn - 1) % mn;
			var i1 = (i + 1) % mn;

			var e0 = mTurn[i];
			var e1 = mTurn[i1];

			if ( e0 * e1 >= 0 )
				continue;

			// Both turns must lie outside -2.443 to 2.443, and they must already have opposite
			// signs.
			if ( e0.Between(-2.443, 2.443) || e1.Between(-2.443, 2.443) )
				continue;

			var s0 = mSeg[i0];
			var s1 = mSeg[i1];

			if ( s0.Orthogonal || s1.Orthogonal )
				continue;

			var pt = mSeg[i].Midpoint;

			SetEnd(i0, pt);
			SetStart(i1, pt);
			RemoveSeg(i);
		}
	}



	/// <summary>
	/// Two consecutive short segs whose outer neighbors intersect nearby.
	/// </summary>
	static void CleanH()
	{
		var border = 0.2;
		for ( int i = mn - 1; i >= 0; i-- )
		{
			// Two removals per hit can leave i past the shrunken list, so such indices are
			// skipped.
			if ( i >= mLen.Count )
				continue;

			if ( mLen[i] > border )
				continue;

			var i0 = (i + mn - 1) % mn;
			if ( mLen[i0] > 0.2 )
				continue;

			// i_0 is the segment before i0. The two short pieces i0 and i sit between i_0 and i1,
			// and both outer segments need at least 0.5.
			var i_0 = (i + mn - 2) % mn;
			if ( mLen[i_0] < 0.5 )
				continue;

			var i1 = (i + 1) % mn;
			if ( mLen[i1] < 0.5 )
				continue;

			var s_ = mSeg[i_0];
			var s1 = mSeg[i1];
			var xs = s_.GetIntersections(s1, true, true, true);

			if ( xs == null )
				continue;

			var pt = xs[0];

			// The outer segments' intersection must lie within 0.4 of s_'s end, s1's start and the
			// second short piece's start.
			if ( s_.B.DistToSq(pt) > 0.4 * 0.4 )
				continue;

			if ( s1.A.DistToSq(pt) > 0.4 * 0.4 )
				continue;

			var s0 = mSeg[i];
			if ( s0.A.DistToSq(pt) > 0.4 * 0.4 )
				continue;

			SetEnd(i_0, pt);
			SetStart(i1, pt);

			// The higher index is removed first so the lower one still names its segment. When i
			// is 0, i0 is the last index and goes first.
			if ( i > i0 )
			{
				RemoveSeg(i);
				RemoveSeg(i0);
			}
			else
			{
				RemoveSeg(i0);
				RemoveSeg(i);
			}
		}
	}



	/// <summary>
	/// Moves the end of this seg.
	/// </summary>
	static void SetEnd(int n, Point2 pt)
	{
		var seg = mSeg[n];

		// An arc whose circle passes within 1E-5 of the new end keeps its center and direction.
		// Otherwise it becomes a three-point arc through its start, its midpoint shifted by half
		// the end's move, and the new end.
		if ( seg.IsCurved )
		{
			if ( seg.Center.DistTo(pt).EQ(seg.Radius, 0.00001) )
			{
				SetSeg(n, new Segment(seg.A, seg.Center, pt, seg.IsCCW));
				return;
			}
			else
			{
				var d = pt - seg.B;
				SetSeg(n, new Segment(seg.A, seg.Midpoint + d / 2, pt));
			}
		}
		else
			SetSeg(n, new Segment(seg.A, pt));
	}

	/// <summary>
	/// Moves the start of this seg-
	/// </summary>
	static void SetStart(int n, Point2 pt)
	{
		var seg = mSeg[n];

		if ( seg.IsCurved )
		{
			// Same rule as SetEnd, applied to the start point.
			if ( seg.Center.DistTo(pt).EQ(seg.Radius, 0.00001) )
			{
				SetSeg(n, new Segment(pt, seg.Center, seg.B, seg.IsCCW));
				return;
			}
			else
			{
				var d = pt - seg.A;
				SetSeg(n, new Segment(pt, seg.Midpoint + d / 2, seg.B));
			}
		}
		else
		{
			SetSeg(n, new Segment(pt, seg.B));
		}
	}


	/// <summary>
	/// Refreshes the cached length and marks a change. Turns are rebuilt only in RemoveSeg, and
	/// each pass calls RemoveSeg after its SetStart or SetEnd calls.
	/// </summary>
	static void SetSeg(int n, Segment seg)
	{
		mSeg[n] = seg;
		mLen[n] = seg.Length;
		mChanged = true;
	}

	/// <summary>
	/// Keeps mSeg, mLen and mn aligned, and rebuilds every turn because each later index shifts
	/// down.
	/// </summary>
	static void RemoveSeg(int n)
	{
		mSeg.RemoveAt(n);
		mLen.RemoveAt(n);
		--mn;
		GatherAngles();

		mChanged = true;
	}

	static void GatherAngles()
	{
		mTurn.Clear();
		for ( int i = 0; i < mn; i++ )
		{
			var s0 = mSeg[i];
			var s1 = mSeg[(i + mn - 1) % mn];

			var ang = NormalizeAngle(s0.GetSlopeAt(0) - s1.GetSlopeAt(1));
			mTurn.Add(ang);
		}
	}
}
