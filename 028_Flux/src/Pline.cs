/*
 * Stores a 2D polyline whose segments are straight lines or circular arcs, and provides ways to
 * build, edit, measure, offset, slice, compare and serialize it. Points live in mPts. While every
 * segment is straight, mKnots2 stays empty and each point is a vertex. Once an arc is added,
 * SyncKnots builds one knot per vertex: the knot's low 24 bits index mPts, its high bits hold
 * marks, and an arc vertex is followed in mPts by its center. A closed pline does not repeat its
 * first point, because the closing segment runs back to it. Edits call Modified, which drops the
 * area, bound, perimeter and centroid cached in mDecalStore and clears the flags behind the lazily
 * computed winding, convexity, self-intersection and overlap answers.
 */
namespace Flux;

using System.Text;
using static Painting;
using static CodingError;

[AuPrimitive]
public class Pline
{
	/// <summary>
	/// Knot flag bits above the point index. CURVED means the vertex starts an arc and is followed
	/// in mPts by its center, and CCW gives that arc's direction. CIRCLE makes the arc a full
	/// circle, and TAGGED and OVERLAP are copied onto the Segment built from the knot.
	/// </summary>
	private const int CURVED = 1 << 24;
	private const int CCW = 1 << 25;
	private const int TAGGED = 1 << 26;
	private const int CIRCLE = 1 << 29;
	private const int OVERLAP = 1 << 30;

	/// <summary>
	/// Mask that extracts the mPts index from a knot. Prepend and RemoveKnot shift knots with plain
	/// integer adds and subtracts, which rely on the index staying inside these 24 bits.
	/// </summary>
	private const int IDX = (1 << 24) - 1;
	/// <summary>
	/// Static, so one lock is shared by every Pline. It guards the cache reads and writes made by
	/// Area, Bound, Perimeter and Centroid.
	/// </summary>
	private static readonly object _locker = new();

	/// <summary>
	/// Each xxxChecked bit records that the matching answer (CCW, Convex, Intersecting,
	/// HasOverlapSegs) has been computed. Modified clears these bits so the next read recomputes
	/// the answer. Closed, Circle, Outside, Frozen and the Con flags survive edits.
	/// </summary>
	[Flags]
	private enum EFlags
	{
		Closed = 1,
		HasCurves = 2,
		Outside = 4,
		Circle = 8,
		CCW = 16,
		CCWChecked = 32,
		Convex = 64,
		ConvexChecked = 128,
		Intersecting = 256,
		IntersectingChecked = 512,
		Frozen = 2048,
		CCWIndeterminate = 4096,
		HasOverlapSegs = 8192,
		HasOverlapSegsChecked = 16384,
		NodesSnapped = 32768,
		OnBackFace = 65536,
		ConMarking = 131072,
		ConForming = 262144,
	};

	/// <summary>
	/// All points in storage order: the vertices, plus the center stored right after each curved
	/// vertex.
	/// </summary>
	private Arr<Point2> mPts;
	/// <summary>
	/// Empty while every segment is straight; otherwise it holds one knot per vertex, in vertex
	/// order.
	/// </summary>
	private Arr<int> mKnots2;
	/// <summary>
	/// Opaque cache read and written through Decal; CopyTo clones it and ToByteStm writes it out.
	/// </summary>
	private byte[]? mDecalStore;
	private EFlags mFlags;

	public Pline()
	{
	}

	public Pline(IEnumerable<Point2> ptsIn)
	{
		// The input is buffered into a list so it is enumerated only once and the point array can
		// be sized exactly. No knots are created and Modified is not called.
		var pts = ptsIn.ToList();
		mPts = new(pts.Count);
		foreach (var pt in pts)
			mPts.Add(pt);
	}

	public Pline(IEnumerable<Segment> segs)
	{
		// Each segment contributes only its start point, plus its center when curved, so the
		// result stops at the start of the last segment unless the caller adds the end, as
		// operator * does.
		foreach (var seg in segs)
			Add(seg);
	}

	public Pline(string s)
	{
		new PlineConverter().Convert(this, s);
	}

	public static void Concat(ref Pline a, Pline b)
	{
		// When a is null or empty, it receives the b reference itself rather than a copy. A null
		// or empty b leaves a unchanged; otherwise Append throws if either pline is closed.
		if (a == null || a.Count == 0)
		{
			a = b;
			return;
		}

		if (b is not { Count: > 0 })
			return;

		a.Append(b);
	}

	public static Pline? MakeCircle(Point2 cen, double radius)
	{
		// The circle starts at angle zero and is always CCW: IsClosed turns the single curved knot
		// holding the start point and center into a CCW circle.
		var pt = new Point2(cen.X + radius, cen.Y);
		var pline = new Pline();
		pline.Add(pt, cen, true).IsClosed = true;
		return pline;
	}

	public static Pline MakeCircle(Point2 startPt, Point2 cen)
	{
		var pline = new Pline();
		pline.Add(startPt, cen, true).IsClosed = true;
		return pline;
	}

	public static Pline MakePolygon(Point2 cen, double radius, int sides)
	{
		// The first vertex sits straight above cen at HALFPI and the following vertices use
		// increasing angles, so the polygon runs CCW. For 4 sides the vertices are at 90, 180, 270
		// and 360 degrees.
		return new Pline(sides.Generate(a =>
				cen.RadialMove(radius, HALFPI + a * TAU / sides)))
			.Close();
	}

	public static Pline? MakeCircle(Point2 a, Point2 b, Point2 c)
	{
		var cen = Geo.Get3PCircleCenter(a, b, c);
		// Returns null when the helper reports no center; otherwise the circle passes through a
		// and starts at angle zero from the center.
		return cen.IsNil ? null : MakeCircle(cen, cen.DistTo(a));
	}

	public static Pline MakeLine(Point2 p1, Point2 p2)
	{
		var pline = new Pline();
		pline.Add(p1);
		pline.Add(p2);
		return pline;
	}

	public static Pline MakeLine(double x1, double y1, double x2, double y2) => MakeLine(Geo.P2(x1, y1), Geo.P2(x2, y2));

	public static Pline MakeRectangle(double left, double bottom, double right, double top)
	{
		// The coordinates are sorted so swapped arguments still give a rectangle, and the vertices
		// run CCW from the bottom-left corner. IsClosed is set while the pline is still empty, so
		// the setter neither removes nor re-adds a point.
		var pline = new Pline { IsClosed = true };
		BA.Sort(ref left, ref right);
		BA.Sort(ref bottom, ref top);
		pline.AddM(Geo.P2(left, bottom,
			right, bottom,
			right, top,
			left, top));
		return pline;
	}

	public static Pline MakeRectangle(Bound2d b)
	{
		var pline = new Pline { IsClosed = true };
		var minX = b.XMin;
		var maxX = b.XMax;
		var minY = b.YMin;
		var maxY = b.YMax;
		pline.AddM(Geo.P2(minX, minY,
			maxX, minY,
			maxX, maxY,
			minX, maxY));
		return pline;
	}

	public static Pline MakeRectangle(Bound2 b)
	{
		var pline = new Pline { IsClosed = true };
		var minX = b.XMin;
		var maxX = b.XMax;
		var minY = b.YMin;
		var maxY = b.YMax;
		pline.AddM(Geo.P2(minX, minY,
			maxX, minY,
			maxX, maxY,
			minX, maxY));
		return pline;
	}

	public static Pline MakeArc(Point2 start, Point2 cen, Point2 end, bool iCCW)
	{
		var pline = new Pline();
		pline.Add(start, cen, iCCW);
		pline.Add(end);
		return pline;
	}

	public static Pline? MakeArc(Point2 start, double tangentSlope, Point2 end)
	{
		// Builds the arc that leaves start along tangentSlope and ends at end. Its center is where
		// the chord's perpendicular bisector meets the normal to the tangent at start. side tells
		// which side of the chord a point 100 units along the tangent lies on. Zero means the
		// tangent runs along the chord and no arc exists; -1 selects a CCW arc.
		var p1 = start.RadialMove(100, tangentSlope);
		var side = p1.Side(start, end);
		if (side == 0)
			return null;
		var mid = start.Midpoint(end);
		var midSlope = start.AngleTo(end);
		var p6 = mid.RadialMove(100, midSlope - side * HALFPI);
		var p7 = start.RadialMove(100, tangentSlope - side * HALFPI);
		// If the bisector and the normal do not meet, there is no center and null is returned.
		if (!Geo.LineXLine(mid, p6, start, p7, out var cen))
			return null;
		return MakeArc(start, cen, end, side == -1);
	}

	public static Pline MakeArc(Point2 start, Point2 mid, Point2 end)
	{
		var pline = new Pline();
		// The Segment built from three points supplies the center and direction; end is then added
		// as the final vertex.
		pline.Add(start, mid, end);
		pline.Add(end);
		return pline;
	}

	#region Add Vertices

	public Pline Add(Point2 pt)
	{
		// Once knots exist, the new point needs its own straight knot holding its index. Without
		// knots, the point list alone describes the vertex.
		if (!mKnots2.IsEmpty)
			mKnots2.Add(mPts.Count);
		mPts.Add(pt);
		Modified();
		return this;
	}

	public void Prepend(Point2 pt)
	{
		// update knot pts
		if (!mKnots2.IsEmpty)
		{
			// Every stored index grows by one because the point array shifts right, and a straight
			// knot 0 is inserted for the new first point.
			for (var i = mKnots2.Count - 1; i >= 0; i--)
				++mKnots2._[i];

			mKnots2.Insert(0, 0);
		}

		mPts.Insert(0, pt);
		Modified();
	}

	// Used when adding a vertex to a curved pline.
	public Pline Add(Point2 pt, Point2 cen, bool iCCW)
	{
		// Gives existing straight vertices explicit knots before the first curved knot is stored.
		SyncKnots();
		// The knot keeps the index of pt. cen follows at index + 1, and the arc ends at the point
		// after cen.
		var knot = CURVED | (iCCW ? CCW : 0);
		mKnots2.Add(knot + mPts.Count);
		mPts.Add(pt);
		mPts.Add(cen);
		mFlags |= EFlags.HasCurves;
		Modified();
		return this;
	}

	public Pline Add(Point2 pa, Point2 mid, Point2 pb) => Add(new Segment(pa, mid, pb));

	public Pline Add(double x, double y) => Add(new Point2(x, y));

	public Pline Add(double x, double y, double cx, double cy, bool iCCW) => Add(new(x, y), new(cx, cy), iCCW);

	/// <summary>
	/// A curved segment adds its start and center, a straight one only its start; B is never added
	/// here.
	/// </summary>
	public Pline Add(Segment seg) => seg.IsCurved ? Add(seg.A, seg.Center, seg.IsCCW) : Add(seg.A);

	public Pline Add(Segment seg, bool tagIt)
	{
		Add(seg);
		// The tag goes on the knot just created for seg's start, which Segs and the indexer read
		// back as IsTagged.
		if (tagIt)
			TagLastSegment();

		return this;
	}

	/// <summary>
	/// The sign of fBulge picks the direction (positive adds a CCW arc), and a magnitude above 1
	/// means a major arc. Values above 1e6 are added as straight vertices.
	/// </summary>
	public Pline AddB(Point2 a, Point2 b, double fBulge)
	{
		if (fBulge > 1e6)
			fBulge = 0;
		if (fBulge.IsZero())
			return Add(a);
		var leftSide = fBulge > 0;
		if (!leftSide)
			fBulge = -fBulge;
		var isMajor = fBulge > 1;
		double cot;
		// cot is 1/tan(2·atan(fBulge)), with the angle replaced by PI minus it for a major arc.
		// The sign flips when isMajor equals leftSide, so a minor CCW arc gets its center left of
		// the chord and a major CCW arc gets it on the right.
		if (isMajor)
			cot = 1 / Math.Tan(Math.PI - Math.Atan(fBulge) * 2);
		else
			cot = 1 / Math.Tan(Math.Atan(fBulge) * 2);
		if (isMajor == leftSide)
			cot = -cot;
		var halfDx = (b.X - a.X) / 2;
		var halfDy = (b.Y - a.Y) / 2;
		// The center is the chord midpoint moved along the left perpendicular (-halfDy, halfDx)
		// scaled by cot. With fBulge 1, a at (0,0) and b at (2,0), cot is about 0, so the center
		// is (1,0) and the arc is a half circle.
		var cen = a.Move(halfDx - halfDy * cot, halfDy + halfDx * cot);
		return Add(a, cen, leftSide);
	}

	public Pline AddM(IEnumerable<Point2> pts)
	{
		pts.ForEach(pt =>
			Add(pt));
		return this;
	}

	/// <summary>Adds the points in order.</summary>
	public Pline AddM(params Point2[] pts) => AddM((IEnumerable<Point2>)pts);

	#endregion


	public Tuple<int, double> AdjustLie(Tuple<int, double> lie, double dist)
	{
		// Walks dist along the pline from a (segment, fraction) position, backward when dist is
		// negative, using up each segment's length in turn. It wraps across the seam of a closed
		// pline but stops at either end of an open one. Example on an open pline with segments of
		// length 10: (0, 0.5) moved by 12 takes the remaining 5 units of segment 0, steps to (1,
		// 0), then takes 0.7 of segment 1, giving (1, 0.7).
		var nSegs = Count;
		var nSeg = lie.Item1;
		var percFromSegStart = lie.Item2;

		while (!dist.IsZero())
		{
			if (dist < 0)
			{
				// At a segment start, a backward move steps to the end of the previous segment. At
				// segment 0 of an open pline the walk stops and the rest of dist is ignored.
				if (percFromSegStart.IsZero())
				{
					if (nSeg == 0)
					{
						if (IsOpen)
							break;
						nSeg = nSegs;
					}
					nSeg--;
					percFromSegStart = 1;
				}

				var segLength = this[nSeg].Length;
				var percOfSeg = Math.Min(-dist / segLength, percFromSegStart);
				percFromSegStart -= percOfSeg;
				dist += percOfSeg * segLength;
			}
			else
			{
				// At a segment end, a forward move steps to the start of the next segment. At the
				// last segment of an open pline the walk stops.
				if (percFromSegStart.EQ(1))
				{
					if (nSeg == nSegs - 1)
					{
						if (IsOpen)
							break;
						nSeg = 0;
					}
					else
						nSeg++;
					percFromSegStart = 0;
				}

				var segLength = this[nSeg].Length;
				var percOfSeg = Math.Min(dist / segLength, 1 - percFromSegStart);
				percFromSegStart += percOfSeg;
				dist -= percOfSeg * segLength;
			}
		}

		return Tuple.Create(nSeg, percFromSegStart);
	}

	public double AdjustLie(double lie, double dist)
	{
		// A double lie packs the segment index into the integer part. A result sitting exactly at
		// 1 is normalised to the start of the next segment, wrapping modulo Count on a closed
		// pline. For example, 2.9 moved to the end gives 3.0, not 2 + 1.
		var newLie = AdjustLie(new Tuple<int, double>((int)lie, lie - (int)lie), dist);
		return newLie.Item2.EQ(1)
			? (newLie.Item1 + 1) % (IsOpen ? Count + 1 : Count)
			: newLie.Item1 + newLie.Item2;
	}

	/// <summary>
	/// Copies the segments from the other pline to this one.
	/// </summary>
	/// <param name="minJoiningSegLength">
	/// If the joining segment of the other has a length below this, it it not added.
	/// This avoids a very small segment in overlapping curves.
	/// </param>
	public Pline Append(Pline other, double minJoiningSegLength = 1e-6)
	{
		if (this == other)
			return this;

		if (IsClosed || other.IsClosed)
			throw new InvalidOperationException("Cannot append closed Pline");

		// remove this seg if touching, to avoid a very small joining segment that can
		// confuse the winding calc used to determine if it is an outer or inner loop and will break the lookup
		// for SimilarTo since each line will have an extra point.
		if (P2.EQ(other.P1, minJoiningSegLength))
			RemoveLastSeg();

		foreach (var seg in other.Segs)
			Add(seg, seg.IsTagged);

		// make sure that the last point gets added (in case the last segment is short)
		Add(other.P2);

		return this;
	}

	public Pline Close()
	{
		IsClosed = true;
		return this;
	}

	public Pline CloseCCW()
	{
		// The pline is closed first because Winding reports Unknown for open plines. A CW loop is
		// reversed, while an Unknown one is left as it is.
		Close();

		if (Winding == EWinding.CW)
			Reverse();

		return this;
	}

	public Pline Open()
	{
		IsClosed = false;
		return this;
	}

	public IEnumerable<Pline> CleanupLoops()
	{
		// Runs PlineBoolean's loop-clean operation on this pline alone; the result may be several
		// plines.
		return PlineBoolean.DoOperation(PlineBoolean.EOp.LoopClean, new[] { this });
	}

	public bool Crossing(Bound2 rect)
	{
		// Returns true when any node lies in rect, or when rect.Crossing accepts any segment.
		if (Nodes.Any(pt =>
			    rect.Contains(pt)))
			return true;

		return Segs.Any(s =>
			rect.Crossing(s));
	}

	public bool Crossing(Bound2 rect, Matrix2 xfm)
	{
		if (xfm == null || xfm.IsIdentity)
			return Crossing(rect);

		// A non-identity transform is applied to a clone, so this pline is not changed.
		return Clone().Xform(xfm).Crossing(rect);
	}

	public bool QContains(Point2 pt)
	{
		// The bound test rejects distant points cheaply. A point inside or on the boundary
		// (Contains >= 0) counts as contained.
		if (!Bound.Contains(pt))
			return false;

		return Contains(pt) >= 0;
	}

	public int Contains(Point2 ptInput, double threshold = 0)
	{
		// Returns 1 inside, 0 on the boundary and -1 outside. Circles compare the radius with the
		// distance to the center, and convex loops use the edge-side test. Any other shape casts a
		// ray to the right in a rotated frame and counts crossings with the y-monotone pieces from
		// GetRotatedMonotoneSegs; an odd count means inside.
		if (threshold == 0)
			threshold = Geo.Eps;

		if (IsCircle)
		{
			var seg0 = this[0];
			return (seg0.Radius - seg0.Center.DistTo(ptInput)).Sign(Geo.Eps);
		}

		if (IsConvex)
			return ConvexContains(ptInput);

		// Up to ten frames are tried, at 0.99, 1.98 and so on up to 9.9 radians. A frame is
		// abandoned when the ray passes through the top or bottom end of a piece, where a crossing
		// could be double-counted or missed. If every frame fails, the point is reported outside.
		for (var angle = 0.99; angle < 10; angle += 0.99)
		{
			var c = 0;
			var overlap = false;
			var rotPt = ptInput.Rotate(angle);

			foreach (var segment in GetRotatedMonotoneSegs(angle))
			{
				var bnd = segment.ExactBound;

				// Pieces lying wholly left of the point, or wholly above or below it, cannot meet
				// the rightward ray.
				if (bnd.XMax < rotPt.X - threshold)
					continue;
				if (bnd.YMax < rotPt.Y - threshold)
					continue;
				if (bnd.YMin > rotPt.Y + threshold)
					continue;

				var int1 = segment.GetHRayIntersection(rotPt);
				if (int1.IsNil)
					continue;

				// An intersection whose X is within threshold of the point means the point lies on
				// the boundary.
				if (int1.X < rotPt.X + threshold)
					return 0;

				if (rotPt.Y.EQ(bnd.YMax) || rotPt.Y.EQ(bnd.YMin))
				{
					overlap = true;
					break;
				}

				++c;
			}

			if (overlap)
				continue;

			return (c & 1) == 1 ? 1 : -1;
		}

		return -1;
	}

	public void CopyTo(Pline p)
	{
		// Overwrites p's flags, points, knots and cache with copies of this pline's. Frozen is
		// dropped so the copy can be edited.
		p.mFlags = mFlags & ~EFlags.Frozen;
		p.mPts = mPts.Clone();
		p.mKnots2 = mKnots2.Clone();
		p.mDecalStore = Decal.Clone(mDecalStore);
	}

	public Pline Clone()
	{
		var pl = new Pline();
		CopyTo(pl);
		return pl;
	}

	/// <summary>
	/// Removes duplicate points and, optionally, collinear vertices.
	/// </summary>
	public Pline Cleanup(bool removeCollinear = true, double threshold = 0)
	{
		// A circle is returned untouched.
		if (IsCircle)
			return this;

		if (threshold == 0)
			threshold = Geo.Eps;

		var wasModified = false;

		if (mKnots2.IsEmpty)
		{
			// Without knots, each point is compared with the next one. On an open pline Count is
			// one short, so the last point is never compared with the first. Walking downward
			// keeps the indexes still to be visited valid after each RemoveAt.
			var origCount = mPts!.Count;

			// remove duplicates
			for (var i = Count - 1; i >= 0; i--)
				if (mPts[i].EQ(mPts.After(i), threshold))
					mPts.RemoveAt(i);

			// remove collinear
			if (removeCollinear)
			{
				// An open pline keeps its first vertex, and its last point is never visited; on a
				// closed pline any vertex may be removed.
				var start = !IsClosed ? 1 : 0;
				for (var i = Count - 1; i >= start; i--)
				{
					var pt0 = mPts.Before(i);
					var pt2 = mPts.After(i);
					var pt1 = mPts[i];

					if (pt1.DistToLine(pt0, pt2) >= threshold)
						continue;

					// keep pts not on seg
					var percOn = pt1.LieOn(pt0, pt2);
					// A vertex near the line but outside its neighbours' span is a turn-back, not
					// a collinear point, so it stays. With neighbours (0,0) and (5,0), the vertex
					// (10,0) lies at 2 and is kept, while (3,0) lies at 0.6 and is removed.
					if (percOn is < 0 or > 1)
						continue;

					mPts.RemoveAt(i);
				}
			}

			wasModified = mPts.Count != origCount;
		}
		else
		{
			// With knots, each knot's vertex is compared with the next knot's vertex. When only
			// one knot is left, its arc is marked as a full circle instead of being removed.
			var count = mKnots2.Count;

			// remove duplicates
			for (var i = Count - 1; i >= 0; i--)
			{
				var knot = mKnots2[i];

				if (mPts[knot & IDX].EQ(mPts[mKnots2.After(i) & IDX], threshold))
				{
					if (mKnots2.Count == 1) // make into circle
					{
						mKnots2[0] |= CIRCLE;
						mFlags |= EFlags.Circle | EFlags.Convex | EFlags.ConvexChecked;
					}
					else
						RemoveKnot(i);
				}
			}

			// remove collinear
			if (removeCollinear)
			{
				var start = !IsClosed ? 1 : 0;
				for (var i = Count - 1; i >= start; i--)
				{
					var nSegs = mKnots2.Count;
					// seg0 ends at vertex i and seg1 starts there, so removing knot i merges the
					// two.
					var seg0 = this[(i + nSegs - 1) % nSegs];
					var seg1 = this[i];

					if (seg0.IsCurved != seg1.IsCurved)
						continue;

					// Arcs merge only when they share direction, center and radius. If the merged
					// arc starts where it ends, the knot that remains is marked CIRCLE. Knot 0 is
					// never merged here.
					if (seg0.IsCurved)
					{
						if (seg0.IsCCW != seg1.IsCCW)
							continue;
						if (!seg0.Center.EQ(seg1.Center, threshold))
							continue;
						if (!seg0.Radius.EQ(seg1.Radius, threshold))
							continue;
						if (mKnots2.Count == 1)
						{
							mKnots2[0] |= CIRCLE;
							mFlags |= EFlags.Circle | EFlags.Convex | EFlags.ConvexChecked;
						}
						else if (i > 0)
						{
							if (seg0.A.EQ(seg1.B))
								mKnots2[i - 1] |= CIRCLE;

							RemoveKnot(i);
						}
					}
					else
					{
						// Two straight segments merge when the shared vertex lies within threshold
						// of the line joining their outer ends.
						var dist = seg0.B.DistToLine(seg0.A, seg1.B);
						if (dist < threshold)
							RemoveKnot(i);
					}
				}
			}

			wasModified = mKnots2.Count != count;
		}

		if (wasModified)
			Modified();

		return this;
	}

	public Pline EnsureCCW()
	{
		// Unlike CloseCCW, this leaves an open pline untouched.
		if (IsClosed && Winding == EWinding.CW)
			Reverse();
		return this;
	}

	public Pline Freeze()
	{
		// Once frozen, Modified raises a coding error, so any edit that goes through it fails
		// until Unfreeze.
		IsFrozen = true;
		return this;
	}

	private void RemoveKnot(int n)
	{
		// Removes knot n and its one or two points. Both RemoveAt calls use the same index because
		// the center slides down into the start's slot. Every later knot is then lowered by the
		// number of points removed, and HasCurves is recomputed. Callers call Modified themselves.
		var knot = mKnots2[n];
		var size = (ushort)((knot & CURVED) != 0 ? 2 : 1);
		mKnots2.RemoveAt(n);

		for (var i = 0; i < size; i++)
			mPts.RemoveAt(knot & IDX);

		for (var i = n; i < mKnots2.Count; i++)
			mKnots2[i] -= size;

		Set(EFlags.HasCurves, mKnots2.Any(a => (a & CURVED) != 0));
	}

	public double DistTo(Point2 pt) => pt.DistTo(GetClosestPoint(pt));

	public Pline DiscretizeP(double fError)
	{
		// Builds a straight-only copy that keeps this pline's open or closed state.
		return new Pline(Discretize(fError))
		{
			IsClosed = IsClosed
		};
	}

	public IEnumerable<Point2> Discretize(double fError, int minSegs = 0)
	{
		// For plines with arcs, yields each segment's start followed by cStep - 1 interior arc
		// points spaced evenly by angle; the next segment's start supplies each arc's end, and an
		// open pline ends with P2. A straight-only pline yields its raw points, so a closed one
		// does not repeat its first point.
		if (HasCurves)
		{
			foreach (var seg in Segs)
			{
				yield return seg.A;

				if (!seg.IsCurved)
					continue;

				var radius = seg.Radius;
				var arcAngle = seg.AngularSpan;
				var cStep = Geo.GetArcSteps(radius, arcAngle, fError, 256, true, minSegs);
				var startAngle = seg.Center.AngleTo(seg.A);

				// The step is negative for CW arcs so the walk follows the arc from A toward B. A
				// CCW quarter arc split into 4 steps advances PI/8 per point and yields 3 interior
				// points.
				var angStep = arcAngle / cStep * (seg.IsCCW ? 1 : -1);
				for (var cI = 1; cI < cStep; ++cI)
				{
					startAngle += angStep;
					yield return seg.Center.RadialMove(radius, startAngle);
				}
			}

			if (!IsClosed)
				yield return P2;
		}
		else
			foreach (var pt in mPts)
				yield return pt;
	}

	public IEnumerable<PtTangent> DiscretizeWithTangent(double fError)
	{
		// Yields the same points as Discretize, each with the tangent slope arriving at it and the
		// slope leaving it; at a vertex the two differ by the turn.
		int nSegs = Count;

		// A closed loop's first vertex is entered from the end of the last segment. An open pline
		// has no incoming segment, so its own starting slope is used.
		double slopeIn = IsClosed ? this[nSegs - 1].GetSlopeAt(1) : this[0].GetSlopeAt(0);

		for (int i = 0; i < nSegs; i++)
		{
			Segment seg = this[i];
			double slopeOut = seg.GetSlopeAt(0);

			yield return new PtTangent(seg.A, slopeIn, slopeOut);

			slopeIn = slopeOut;

			if (seg.IsCurved)
			{
				double radius = seg.Radius;
				double arcAngle = seg.AngularSpan;
				int cStep = Geo.GetArcSteps(radius, arcAngle, fError, 256, true, 0);
				double angle = seg.Center.AngleTo(seg.A);
				double angStep = arcAngle / cStep * (seg.IsCCW ? 1 : -1);

				for (int cI = 1; cI < cStep; ++cI)
				{
					angle += angStep;
					// Interior arc points share one slope: the radial angle turned by +90 degrees
					// on CCW arcs and -90 on CW ones.
					var slope = angle;
					if (seg.IsCCW)
						slope += MathUtil.PI / 2;
					else
						slope -= MathUtil.PI / 2;
					yield return new PtTangent(seg.Center.RadialMove(radius, angle), slope, slope, true);
				}

				// After an arc, the next vertex is entered along the arc's end tangent.
				slopeIn = seg.GetSlopeAt(1);
			}
		} // for

		if (!IsClosed)
		{
			double slopeOut = this[nSegs - 1].GetSlopeAt(1);
			yield return new PtTangent(P2, slopeOut, slopeOut);
		}
	}

	public Point2 GetClosestPoint(Point2 pt, out int nSeg)
	{
		// Scans segments from last to first. It first takes the distance to the segment's infinite
		// line or full circle, which never exceeds the true distance, so a segment whose bound
		// already reaches the best distance is skipped without the exact projection. Only a
		// strictly closer segment replaces the best, so ties keep the higher index. An empty pline
		// returns Point2.Nil with nSeg 0.
		var minDist = double.MaxValue;
		var retPt = Point2.Nil;
		nSeg = 0;

		for (int i = Count - 1; i >= 0; i--)
		{
			var seg = this[i];
			var cDist = seg.IsCurved
				? Math.Abs(pt.DistTo(seg.Center) - seg.Radius)
				: pt.DistToLine(seg.A, seg.B);

			if (cDist >= minDist)
				continue;

			var segPt = seg.GetClosestPoint(pt);
			cDist = segPt.DistTo(pt);
			if (cDist < minDist)
			{
				minDist = cDist;
				retPt = segPt;
				nSeg = i;
			}
		}

		return retPt;
	}

	public Point2 GetClosestPoint(Point2 pt) => GetClosestPoint(pt, out _);

	public int GetClosestSeg(Point2 pt)
	{
		GetClosestPoint(pt, out int nSeg);
		return nSeg;
	}

	public int GetClosestNode(Point2 pt) => GetClosestNode(pt, out _);

	public int GetClosestNode(Point2 pt, out double dist)
	{
		dist = double.MaxValue;
		var index = 0;
		// stop is the last node index: Count on an open pline, whose end point is a node, and
		// Count - 1 on a closed one. Ties keep the higher index.
		var stop = IsOpen ? Count : Count - 1;
		for (var i = stop; i >= 0; --i)
		{
			var dist2 = pt.DistTo(GetNode(i));
			if (!(dist2 < dist))
				continue;

			dist = dist2;
			index = i;
		}

		return index;
	}

	public Pline GetConvexHull(double fDiscretize = .01)
	{
		// Arcs are discretized with error fDiscretize first, so the hull of a curved pline is
		// straight-only and approximate.
		var pts = Discretize(fDiscretize).ToList();
		var retA = Geo.GetConvexHull(pts);
		return new Pline(retA) { IsClosed = true };
	}

	public IEnumerable<Segment> GetRotatedMonotoneSegs(double angle)
	{
		// Produces straight pieces in the frame rotated by angle, each monotone in y, for the
		// crossing count in Contains. A straight segment becomes its rotated chord, and a
		// horizontal one is dropped because it has no y extent. An arc is split by
		// GetMonotonePieces and replaced by chords through arcMinXPt or through the arc start;
		// pieces with no y extent are dropped here too.
		foreach (var seg in Segs)
		{
			var rotA = seg.A.Rotate(angle);
			var rotB = seg.B.Rotate(angle);
			var ySign = Math.Sign(rotB.Y - rotA.Y);

			if (!seg.IsCurved)
			{
				if (ySign != 0)
					yield return new(rotA, rotB);
				continue;
			}

			var arcMinX = seg.ExactBound.XMin;
			Vector2 arcMinXPt = seg.PointAt(arcMinX);

			seg.GetMonotonePieces(out var o1, out var o2);
			int o1Sign = 0;
			int o2Sign = 0;
			if (!o1.IsNil)
			{
				var s1A = o1.Rotate(angle);
				var s1B = arcMinXPt.Rotate(angle);
				o1Sign = Math.Sign(s1B.Y - s1A.Y);
			}

			if (!o2.IsNil)
			{
				var s2A = arcMinXPt.Rotate(angle);
				var s2B = o2.Rotate(angle);
				o2Sign = Math.Sign(s2B.Y - s2A.Y);
			}
			// There are cases of segs with points that overlap but with a bulge big
			// enough that the arc can have a big bulge. If at least one has different
			// y direction then we are on them.
			if (o1Sign > 0 || o2Sign < 0)
			{
				if (o1Sign != 0)
					yield return new(o1.Rotate(angle), arcMinXPt.Rotate(angle));

				if (o2Sign != 0)
					yield return new(arcMinXPt.Rotate(angle), o2.Rotate(angle));

				continue;
			}

			if (seg.IsCCW)
				(o1, o2) = (o2, o1);

			if (o1Sign > 0)
				yield return new(o1.Rotate(angle), rotA);
			if (o2Sign < 0)
				yield return new(rotA, o2.Rotate(angle));
		}
	}

	public double GetSegLength(int i)
	{
		// Straight segments get their length without building a Segment. An arc ends at the point
		// after its center, and circle marks are applied before the length is taken.
		if (mKnots2.IsEmpty)
			return mPts![i].DistTo(mPts.After(i));

		var knot1 = mKnots2[i];
		var i1 = knot1 & IDX;
		if ((knot1 & CURVED) == 0)
			return mPts![i1].DistTo(mPts.After(i1));
		var seg = new Segment(mPts![i1], mPts[i1 + 1], mPts.After(i1 + 1), (knot1 & CCW) != 0);
		if (IsCircle || (knot1 & CIRCLE) != 0)
			seg.SetCircle(true);

		return seg.Length;
	}

	/// <summary>
	/// Reverses the pline.
	/// </summary>
	public Pline Reverse()
	{
		// Without knots the points are reversed in place, so a closed loop's first vertex becomes
		// the old last one. With knots the pline is rebuilt from the last segment backward: each
		// arc starts at its old end B with the opposite direction, so it traces the same curve,
		// and tags move with their segments.
		if (mKnots2.IsEmpty)
		{
			mPts!.Reverse();
		}
		else
		{
			var pline = new Pline();

			for (var i = Count - 1; i >= 0; i--)
			{
				var seg = this[i];
				if (seg.IsCurved)
					pline.Add(seg.B, seg.Center, !seg.IsCCW);
				else
					pline.Add(seg.B);
				if (seg.IsTagged)
					pline.TagLastSegment();
			}

			if (!IsClosed)
				pline.Add(P1);
			else
				pline.IsClosed = true;

			// CopyTo replaces every flag with the rebuilt pline's flags, so the outer, Con and
			// back-face marks are saved here and restored afterwards.
			var keep = mFlags & (EFlags.Outside | EFlags.ConMarking | EFlags.ConForming | EFlags.OnBackFace);
			pline.CopyTo(this);
			mFlags |= keep;
		}

		Modified();
		return this;
	}

	// Roll the vertexes of the Pline by some amount substracting it from all the
	// indexes. Only works for closed plines.
	public Pline Roll(int n)
	{
		if (IsClosed && n != 0)
		{
			// A negative n gets the segment count added until it is in range, so on 4 segments -1
			// becomes 3. The pline is then rebuilt from that segment onward and copied back over
			// this one.
			int size = Count;

			while (n < 0) n += size;

			Pline pline = new Pline();

			for (int i = 0; i < size; i++)
				pline.Add(this[(i + n) % size]);

			pline.IsClosed = true;
			pline.CopyTo(this);
		}

		return this;
	}

	public bool GetFastIntersections(Point2 ptref, double angle, List<Point2> intersections)
	{
		// We are using the line equation
		// xs(y2-y1)-ys(x2-x1)+y1(x2-x1)-x1(y2-y1) = 0
		// defines a line
		var interFound = false;

		// Rotate the vertex the appropriate amount so we are only interested
		// in intersections that happen coming from the bottom.
		var pts = RawPts;
		// Finds where the line through ptref at angle crosses the raw point chain, treating every
		// segment as straight. The result is true only when an interpolated crossing was added.
		var size = pts.Length;

		var cos = Math.Cos(-angle);
		var sin = Math.Sin(-angle);
		// Line(p) is p's rotated y minus ptref's, so it is zero exactly on the search line and its
		// sign tells the side.
		var yShift = -ptref.Rotate(sin, cos).Y;

		double Line(Point2 p) => (p.X * sin) + (p.Y * cos) + yShift;

		var prevP = pts[0];
		double prevValue = Line(prevP);
		var prevSign = prevValue <= 0.0 ? -1 : 1;

		// If the first point is on the search line there may be pairs in the same y slope
		// that we have to skip removing them
		if (prevValue.IsZero())
		{
			if (IsClosed)
			{
				// When the first point of a closed chain is on the line, a rolled copy starting at
				// the first point off the line is used, so the starting side is defined.
				var first = pts.IndexOf(a => !Line(a).IsZero());
				if (first > 0)
				{
					pts = pts.Rolled(first).ToArray();
					prevP = pts[0];
					prevValue = Line(prevP);
					prevSign = prevValue <= 0 ? -1 : 1;
				}
			}
			else if (pts.Length > 1)
			{
				for (var i = 1; i < pts.Length; i++)
				{
					double v = Line(pts[i]);
					if (v.IsZero())
						continue;
					prevSign = (v <= 0.0 ? -1 : 1) * (i % 2 == 1 ? -1 : 1);
					break;
				}
			}
		}

		// The walk runs backward from the last point, so the first pair checked is the last point
		// against pts[0].
		for (var i = size - 1; i >= 0; i--)
		{
			var p = pts[i];
			var value = Line(p);
			// The cut-off is shifted by Eps toward the previous side, so a point within Eps of the
			// line is classed opposite to the previous point. With prevSign 1 and value 0.5·Eps,
			// sign becomes -1.
			var sign = value <= Geo.Eps * prevSign ? -1 : 1;

			if (sign != prevSign)
			{
				// We have crossed the search line
				if (value.EQ(prevValue))
				{
					// Too close to call so if we are comparing top of the first crossing add it 
					// otherwise add the one we started
					if (!prevValue.IsZero())
						intersections.Add(p);
					else if (!value.IsZero())
						intersections.Add(prevP);
				}
				else
				{
					// We need to find the intersection
					var fraction = -prevValue / (value - prevValue);
					if (fraction < 0.0)
						fraction = 0.0;
					else if (fraction > 1.0)
						fraction = 1.0;
					intersections.Add(fraction.Along(prevP, p));
					interFound = true;
				}
			}

			prevP = p;
			prevValue = value;
			prevSign = sign;
		}

		return interFound;
	}

	public List<Tuple<Point2, int>> GetIntersections(Point2 a, Point2 b, bool iExtrapolate = false)
	{
		var intPoints = new List<Point2>();
		var ret = new List<Tuple<Point2, int>>();

		// Each intersection is paired with the index of the segment that produced it. intPoints is
		// reused and cleared for each segment.
		for (int i = 0, n = Count; i < n; ++i)
		{
			this[i].GetIntersections(a, b, intPoints, iExtrapolate, false);
			foreach (var intP in intPoints)
				ret.Add(Tuple.Create(intP, i));
			intPoints.Clear();
		}

		return ret;
	}

	public bool HasIntersections(Point2 a, Point2 b, bool iExtrapolate)
	{
		var intPoints = new List<Point2>();
		// Stops at the first segment that reports a hit.
		foreach (var seg in Segs)
		{
			seg.GetIntersections(a, b, intPoints, iExtrapolate, false);
			if (intPoints.Count > 0)
				return true;
		}

		return false;
	}

	public Bound2 GetBound(Matrix2? xfm)
	{
		// A null transform returns the cached Bound. Otherwise the bound is rebuilt from
		// transformed points, or from each transformed segment when there are arcs, and is not
		// cached.
		if (xfm == null)
			return Bound;

		if (mPts.IsEmpty)
			return Bound2.Empty;

		var ret = new Bound2(P1 * xfm, P2 * xfm);

		if (mKnots2.IsEmpty)
		{
			for (int i = 1; i < mPts.Count; i++)
				ret.Union(mPts._[i] * xfm);
		}
		else
		{
			foreach (var cSeg in Segs)
				ret.Union(cSeg.Xformed(xfm).Bound);
		}

		return ret;
	}

	public bool GetIsCurved(int segmentIndex)
	{
		if (mKnots2.IsEmpty)
			return false;
		// A circle counts as curved at any index without reading its knot.
		if (IsCircle)
			return true;
		return (mKnots2._[segmentIndex] & CURVED) != 0;
	}

	/// <summary>
	/// Node indexes count vertices only. With knots, the knot's point index is used, which skips
	/// arc centers.
	/// </summary>
	public Point2 GetNode(int nNode) => mKnots2.IsEmpty ? mPts![nNode] : mPts![mKnots2[nNode] & IDX];

	public Pline? GetNotch(Point2 pt1, Point2 pt2)
	{
		// Find the closest points on this and make sure they
		// are within tolerance
		var ptThis = GetClosestPoint(pt1, out var nThis);
		var segThis = this[nThis];
		if (ptThis.DistToSq(pt1) > Geo.Eps)
			return null;

		var ptOther = GetClosestPoint(pt2, out var nOther);
		var segOther = this[nOther];
		if (ptOther.DistToSq(pt2) > Geo.Eps)
			return null;

		// Verify that the segments are not parallel
		if (!segThis.IsExtensionOf(segOther) && segThis.IsParallelTo(segOther))
			return null;

		Pline pline;

		if (IsClosed)
		{
			Pline p1, p2;

			if (segThis.IsCurved && segOther.IsCurved)
			{
				// Hits on arcs are rounded to the nearest node: segment 3 at lie 0.7 gives node 4,
				// and at lie 0.4 gives node 3.
				var i = (int)(nThis + segThis.GetLie(ptThis) + 0.5);
				var j = (int)(nOther + segOther.GetLie(ptOther) + 0.5);

				if (nThis == nOther)
				{
					if (i == j)
						return null;

					p1 = Slice(i, j);
					p2 = Slice(j, i);
				}
				else
				{
					var isInverted = segThis.GetLie(j > nOther ? segOther.B : segOther.A) < 0;
					if (isInverted)
					{
						p1 = Slice(j, nThis);
						p2 = Slice(nThis, j);
					}
					else
					{
						p1 = Slice(nThis + 1, j);
						p2 = Slice(j, nThis + 1);
					}
				}
			}
			else
			{
				// Pieces run from the segment after each hit to the other hit's segment, so the
				// partly covered hit segments are dropped.
				p1 = Slice(nThis + 1, nOther);
				p2 = Slice(nOther + 1, nThis);
			}

			pline = p2.Perimeter < p1.Perimeter ? p2 : p1;
		}
		else
		{
			if (nThis > nOther)
				(nThis, nOther) = (nOther, nThis);

			// Both points on one segment leave no notch.
			if (nThis >= nOther)
				return null;
			pline = Slice(nThis + 1, nOther);
		}

		pline.Cleanup();
		pline.IsOuter = IsOuter;
		return pline;
	}

	/// <summary>
	/// Outward normal vector at <paramref name="lie"/> position.
	/// </summary>
	public Vector2 GetNormalAt(double lie)
	{
		// The integer part of lie picks the segment and the fraction the position. A fraction of 1
		// moves to the next segment's start; positions past the end clamp to the end of an open
		// pline or wrap on a closed one.
		var seg = (int)lie;
		lie -= seg;

		if (lie.EQ(1))
		{
			seg++;
			lie = 0;
		}

		var nSegs = Count;
		if (seg >= nSegs)
		{
			if (IsOpen)
			{
				seg = nSegs - 1;
				lie = 1;
			}
			else
				seg %= nSegs;
		}

		double angle;
		// At an interior node, or any node of a closed loop, the incoming and outgoing tangents
		// are averaged so the normal bisects the corner.
		if (lie.IsZero()
		    && (seg != 0 || IsClosed))
		{
			// trapezoid at node
			angle = this[seg].GetSlopeAt(0);
			var diff = Geo.NormalizeAngle(angle - this[(seg + nSegs - 1) % nSegs].GetSlopeAt(1));
			angle -= diff / 2;
		}
		else
			angle = this[seg].GetSlopeAt(lie);

		// Turning by -90 degrees points to the right of travel, which is outward on a CCW loop. On
		// a CCW square, the bottom edge running toward +X has slope 0 and gets the normal (0,-1).
		// Open plines and loops of unknown winding get this same choice.
		if (Winding == EWinding.CW)
			angle += MathUtil.PI / 2.0;
		else
			angle -= MathUtil.PI / 2.0;

		return new(Math.Cos(angle), Math.Sin(angle));
	}

	public Point2 GetPointAt(double fLie)
	{
		int segment = (int)fLie;
		fLie -= segment;
		// Any lie from Count upward gives P2 on an open pline; on a closed one it gives the start
		// of segment 0 and the fraction is discarded.
		if (segment >= Count)
		{
			if (IsOpen)
				return P2;
			segment = 0;
			fLie = 0;
		}

		return this[segment].GetPointAt(fLie);
	}

	public double GetTurnAngle(int nNode)
	{
		int nSegs = Count;
		// slopeIn leaves node nNode and slopeOut arrives there from the previous segment, wrapping
		// to the last segment at node 0. Their normalized difference is the turn at that node.
		var slopeIn = this[nNode].GetSlopeAt(0);
		var slopeOut = this[(nNode + nSegs - 1) % nSegs].GetSlopeAt(1);
		return Geo.NormalizeAngle(slopeIn - slopeOut);
	}

	public Pline Move(double dx, double dy)
	{
		var vec = new Vector2(dx, dy);
		// Arc centers are stored among the points, so shifting every point moves the arcs intact.
		for (var i = mPts.Count - 1; i >= 0; i--)
			mPts._[i] += vec;

		Modified();
		return this;
	}

	public Pline Move(Vector2 vec) => Move(vec.X, vec.Y);

	public IList<Pline> Offset(double dist)
	{
		var offset = OffsetLoopy(dist, out _);
		// OffsetLoopy can leave self-overlapping loops; CleanupLoops splits and cleans them,
		// possibly into several plines. A circle's offset is a single circle and skips that step.
		return IsCircle
			? new[] { offset }
			: offset.CleanupLoops().ToList();
	}

	public Pline OffsetLoopy(double dist, out bool isSegConsumed)
	{
		// Offsets each segment by dist, then joins neighbours by moving their shared end to the
		// intersection of the extended offset segments. When there are several intersections, the
		// one nearest the next segment's start is used. Neighbours that do not meet keep their
		// gap. isSegConsumed reports a join landing more than Eps past the end of the next
		// segment.
		isSegConsumed = false;

		if (IsCircle)
		{
			var sega = this[0];
			var cen = sega.Center;
			// A circle shrinks by dist, keeps its start angle and has its radius floored at 0.001;
			// radius 5 with dist 2 gives radius 3.
			var newRad = Math.Max(sega.Radius - dist, .001);
			return MakeCircle(cen.RadialMove(newRad, cen.AngleTo(sega.A)), cen);
		}


		var segsx = Segs.Select(a =>
			a.Offset(dist)).ToList();

		var origCount = segsx.Count;

		for (var i = 0; i < origCount; i++)
		{
			// An open pline has no joint between its last and first segments, so i = 0 is skipped.
			if (!IsClosed && i <= 0)
				continue;

			var j = (i + origCount - 1) % origCount;

			var segn = segsx[i];
			var segp = segsx[j];

			var x = segn.GetIntersections(segp, true, true, true);
			if (x == null)
				continue;

			var newp = x[0];

			if (x.Length > 1)
				newp = x.MinBy(a => a.DistToSq(segn.A));

			segsx[j] = segp.IsCurved
				? new(segp.A, segp.Center, newp, segp.IsCCW)
				: new(segp.A, newp);

			if (segn.GetLie(newp) > 1 + Geo.Eps)
				isSegConsumed = true;

			segsx[i] = segn.IsCurved
				? new(newp, segn.Center, segn.B, segn.IsCCW)
				: new(newp, segn.B);
		} // for i

		var ret = new Pline();

		// Each segment adds its start and then its end B, which leaves a duplicate vertex wherever
		// the next start equals B, and a straight bridge across any gap. Cleanup removes the
		// duplicates, and closing drops the final repeat of the first point.
		for (var i = 0; i < segsx.Count; i++)
		{
			ret.Add(segsx[i]);
			ret.Add(segsx[i].B);
		}

		if (IsClosed)
			ret.IsClosed = true;

		ret.Cleanup();
		return ret;
	}

	/// <summary>
	/// Picks the offset piece whose bounding box has the largest area.
	/// </summary>
	public Pline OffsetOne(double dist) => Offset(dist).MaxBy(a => a.Bound.Area);

	public Pline QuickOffset(double dist)
	{
		// Accepts only straight closed plines. Each edge is moved dist to its right (its direction
		// turned by -90 degrees), and each new vertex is where consecutive moved edges meet. The
		// first pass pairs the closing edge with edge 0, so new vertex i replaces old vertex i.
		if (HasCurves || IsOpen)
			Except.CodingError(E.NotSupported);

		var pts = RawPts;
		var nPts = pts.Length;

		var ptpp = pts[nPts - 1];
		var ptp = pts[0];
		var slope = ptpp.AngleTo(ptp) - HALFPI;
		ptpp = ptpp.RadialMove(dist, slope);
		ptp = ptp.RadialMove(dist, slope);

		var cSign = false;
		var maxOff = Math.Abs(dist);

		var newVerList = new List<Point2>();

		for (var i = 0; i < nPts; i++)
		{
			var ptn = pts[i];
			var ptnn = pts[(i + 1) % nPts];

			slope = ptn.AngleTo(ptnn) - HALFPI;
			ptn = ptn.RadialMove(dist, slope);
			ptnn = ptnn.RadialMove(dist, slope);

			// Find the link that joins the offseted points
			if (!Geo.LineXLine(ptpp, ptp, ptn, ptnn, out var pInt))
				pInt = ptn.Midpoint(ptp);
			else
			{
				// Make sure that the joint is within a distance that is twice
				// the max offset from the two segments.
				var box2 = new Bound2(new[] { ptpp, ptp, ptn, ptnn }).InflatedL(maxOff);
				if (!box2.Contains(pInt))
				{
					pInt = ptn.Midpoint(ptp);
					cSign = true;
				}
			}

			newVerList.Add(pInt);
			ptpp = ptn;
			ptp = ptnn;
		} // for i

		Pline newPline = new Pline(newVerList).Close();

		if (!cSign)
			return newPline;
		{
			var offsets = newPline.CleanupLoops().ToList();
			if (offsets.Count == 1)
				newPline = offsets[0];
		}
		return newPline;
	}

	public Pline Rotate(double angle)
	{
		var mat = Matrix2.Rotation(angle);
		return Xform(mat);
	}

	public Pline Rotate(Point2 cen, double angle)
	{
		var mat = Matrix2.Rotation(cen, angle);
		return Xform(mat);
	}
		
	public Pline RemoveLast()
	{
		// A closed or empty pline is returned unchanged.
		if (!IsClosed && Count != 0)
		{
			if (mKnots2.IsEmpty)
				mPts!.RemoveLast();
			else
				RemoveKnot(mKnots2.Count - 1);

			Modified();
		}

		return this;
	}

	public Pline RemoveSlits(double epsilon = Geo.Eps)
	{
		// Removes vertices at zero-width spikes. A vertex goes when the nearer neighbour lies
		// within epsilon of the line from the vertex to the farther neighbour and both neighbours
		// lie on the same side of the vertex. With (0,0), (10,0), (4,0) the vertex (10,0) is
		// removed; with (0,0), (5,0), (10,0) the neighbours are opposite and (5,0) stays.
		if (Count <= 2)
			return this;

		var actuallyDidSomething = false;
		var first = Count - (IsClosed ? 1 : 2);
		var stop = !IsClosed ? 1 : 0;
		bool rem;

		if (mKnots2.IsEmpty)
		{
			for (var i = first; i >= stop; --i)
			{
				var seg0 = mPts[i];
				var seg1 = mPts.Before(i);
				var seg2 = mPts.After(i);
				var dist10 = seg0.DistTo(seg1);
				var dist02 = seg0.DistTo(seg2);

				if (dist10 > dist02)
					rem = seg2.DistToLine(seg0, seg1) < epsilon;
				else
					rem = seg1.DistToLine(seg0, seg2) < epsilon;

				// Make sure that they are not on opposite sides of seg0
				if (rem && (seg1 - seg0).Opposing(seg2 - seg0))
					rem = false;

				if (!rem)
					continue;

				mPts.RemoveAt(i);
				actuallyDidSomething = true;
			}
		}
		else
		{
			for (var i = first; i >= stop; --i)
			{
				var knot0 = mKnots2[i];
				var knot1 = mKnots2.Before(i);
				var knot2 = mKnots2.After(i);

				// A vertex is skipped when the segment arriving at it or leaving it is an arc.
				if (((knot1 & CURVED) != 0) || ((knot0 & CURVED) != 0))
					continue;

				var seg0 = mPts[knot0 & IDX];
				var seg1 = mPts[knot1 & IDX];
				var seg2 = mPts[knot2 & IDX];

				if (seg0.DistTo(seg1) > seg0.DistTo(seg2))
					rem = seg2.DistToLine(seg0, seg1) < epsilon;
				else
					rem = seg1.DistToLine(seg0, seg2) < epsilon;

				// Make sure that they are not on opposite sides of seg0
				if (rem && (seg1 - seg0).Opposing(seg2 - seg0))
					rem = false;

				if (!rem)
					continue;

				RemoveKnot(i);
				actuallyDidSomething = true;
			}
		}

		if (actuallyDidSomething)
			Modified();

		return this;
	}

	public Pline[] SegReplaced(int index, Segment newSeg)
	{
		// Replaces segment index with newSeg, which must share its start or its end with the old
		// segment. The segments before and after go into pl0 and pl1, newSeg joins the side it
		// touches, and the two sides are rejoined when TryAppend can connect them. A circle
		// replacing the only segment returns that circle alone.
		if (newSeg.IsCircle && Count == 1)
			return new[] { newSeg.ToPline() };

		var  seg = this[index];
		var pl0 = new Pline();
		var pl1 = new Pline();
		Pline pl2;

		for (var i = 0; i < index; ++i)
			pl0.Add(this[i]);
		pl0.Add(seg.A);

		for (var i = index + 1; i < Count; ++i)
			pl1.Add(this[i]);
		pl1.Add(P2);

		pl2 = newSeg.ToPline();
		if (newSeg.A.EQ(seg.A))
		{
			if (pl0.Count <= 0)
				pl0 = pl2;
			else
				pl0.TryAppend(pl2);
		}
		else if (newSeg.B.EQ(seg.B))
		{
			if (pl1.Count <= 0)
				pl1 = pl2;
			else
				pl1.TryAppend(pl2);
		}
		else
			Except.CodingError(E.NotSupported);

		if (pl0.Count <= 0)
			return new[] { pl1 };
		if (pl1.Count <= 0 || pl0.TryAppend(pl1))
			return new[] { pl0 };

		return new[] { pl0, pl1 };
	}

	public IEnumerable<Pline> RemoveSlices(List<(double, double)> slices)
	{
		// Keeps the parts of this pline outside the given lie ranges, which are taken in
		// increasing order. With four segments and the slices [(1, 2)], Slice(0, 1) and then
		// Slice(2, 4) are yielded; a single slice (0, Count) yields nothing.
		var nSegs = Count;

		if (slices.Count == 1 && slices[0].Item1 == 0.0 && slices[0].Item2 == nSegs)
		{
			yield break;
		}

		var sLie = 0.0;
		Pline? rem = null;
		foreach ((var s, var e) in slices)
		{
			// A slice that starts where the previous one ended leaves no gap, so nothing is
			// yielded for it.
			if (sLie != s)
			{
				rem = Slice(sLie, s);
			}
			else
				rem = null;

			sLie = e;
			if (rem is { Count: > 0 })
				yield return rem;
		}

		if (sLie < nSegs)
			yield return Slice(sLie, nSegs);
	}

	public void SaveMMF(MMF f)
	{
		// Writes a circle as its center and radius. Anything else is written as its start point,
		// one command per segment, and an end marker that says open or closed.
		var seg0 = this[0];

		if (IsCircle)
		{
			f.OutF(MMF.E.Circle, seg0.Center).OutF(seg0.Radius);
			return;
		}

		var pt0 = seg0.A;
		f.OutF(IsOpen ? MMF.E.OpenPline : MMF.E.Pline, pt0);
		var segCount = Count;
		for (var i = 0; i < segCount; i++)
		{
			var seg = this[i];
			var pt1 = seg.B;

			if (seg.IsCurved)
			{
				// The arc command is an offset from ArcPtRadCWNear: +1 for CCW and +2 for a major
				// arc, so a CCW major arc uses the base plus 3. Each arc command is followed by
				// its end point and radius.
				var mj = seg.IsMajorArc ? 1 : 0;
				var ccw = seg.IsCCW ? 1 : 0;
				var cw =
					MMF.E.ArcPtRadCWNear + ccw + (mj * 2); // 8 + ccw + mj * 2
				f.OutF(cw, pt1).OutF(seg.Radius);
			}
			else
			{
				// The closing straight segment of a closed loop is left out because the closed end
				// marker implies it. Lines with constant X or Y write only the coordinate that
				// changes.
				if (i == segCount - 1 && !IsOpen)
					continue;

				if (pt0.X.EQ(pt1.X))
					f.OutF(MMF.E.VLine, pt1.Y);
				else if (pt0.Y.EQ(pt1.Y))
					f.OutF(MMF.E.HLine, pt1.X);
				else
					f.OutF(MMF.E.Line, pt1);
			}

			pt0 = pt1;
		}

		f.Out(IsOpen ? MMF.E.ExPline : MMF.E.ExPlineClosed);
	}

	public Tuple<double, Vector2>? SimilarTo(Pline other, bool sameAngle, double fudge)
	{
		// Looks for a rotation and translation that map this pline onto other within fudge. Each
		// of other's segments is tried as the match for segment 0, and every following segment
		// must then match in order with the same slope difference. The result means other is this
		// pline rotated about the origin by the angle, then moved by the vector. Identical text
		// returns (0, zero) at once, and sameAngle accepts only a zero rotation.
		var segCount = Count;
		if (segCount != other.Count
		    || IsOpen != other.IsOpen
		    || HasCurves != other.HasCurves)
			return null;

		if (ToString() == other.ToString())
			return Tuple.Create(0.0, Vector2.Zero);

		var thisSeg0 = this[0];

		for (int i = 0; i < segCount; i++)
		{
			var otherSeg0 = other[i];
			if (!thisSeg0.SimilarTo(ref otherSeg0, fudge))
				continue;

			var slopeDiff = Geo.NormalizeAngle(otherSeg0.GetSlopeAt(0) - thisSeg0.GetSlopeAt(0), 1e-3);
			if (sameAngle && !slopeDiff.IsZero(1e-3))
				continue;

			var valid = true;

			for (var j = 1; j < segCount; j++)
			{
				var thisSegN = this[j];
				var otherSegN = other[(i + j) % segCount];

				if (!thisSegN.SimilarTo(ref otherSegN, fudge))
				{
					valid = false;
					break;
				}

				var diff = Geo.NormalizeAngle(otherSegN.GetSlopeAt(0) - thisSegN.GetSlopeAt(0), 1e-3);

				if (!slopeDiff.EQ(diff, 1e-3))
				{
					valid = false;
					break;
				}
			} // for j

			if (!valid)
				continue;

			// found solution
			var rotation = Geo.NormalizeAngle(otherSeg0.GetSlopeAt(0) - thisSeg0.GetSlopeAt(0));
			var translation = otherSeg0.A - thisSeg0.A.Rotate(rotation);
			return Tuple.Create(rotation, translation);
		}

		return null;
	}

	public IEnumerable<VTuple<double, Vector2>> SimilarToPossibilities(Pline other, double fudge)
	{
		// Yields every matching cyclic alignment lazily, without the text shortcut or the
		// same-angle filter.
		var segCount = Count;
		if (segCount != other.Count
		    || IsOpen != other.IsOpen
		    || HasCurves != other.HasCurves)
			yield break;

		var thisSeg0 = this[0];

		for (int i = 0; i < segCount; i++)
		{
			var otherSeg0 = other[i];
			if (!thisSeg0.SimilarTo(ref otherSeg0, fudge))
				continue;

			var slopeDiff = Geo.NormalizeAngle(otherSeg0.GetSlopeAt(0) - thisSeg0.GetSlopeAt(0), 1e-3);

			var valid = true;

			for (var j = 1; j < segCount; j++)
			{
				var thisSegN = this[j];
				var otherSegN = other[(i + j) % segCount];

				if (!thisSegN.SimilarTo(ref otherSegN, fudge))
				{
					valid = false;
					break;
				}

				var diff = Geo.NormalizeAngle(otherSegN.GetSlopeAt(0) -
				                              thisSegN.GetSlopeAt(0), 1e-3);

				if (!slopeDiff.EQ(diff, 1e-3))
				{
					valid = false;
					break;
				}
			} // for j

			if (!valid)
				continue;

			// found solution
			var rotation = Geo.NormalizeAngle(otherSeg0.GetSlopeAt(0) - thisSeg0.GetSlopeAt(0));
			var translation = otherSeg0.A - thisSeg0.A.Rotate(rotation);
			yield return VTuple.Create(rotation, translation);
		}
	}

	public bool IdenticalTo(Pline other, bool samePositionAndOrientation, double delta = 0)
	{
		// Compares raw points and knots in storage order, so the same shape starting at another
		// vertex does not match; knot 0 is not compared. vec1 is the offset between the first
		// points, and every further point pair must show that same offset, after rotating other's
		// points about its first point when the slopes differ. delta is the tolerance for squared
		// length, angle and offsets alike.
		if (Count != other.Count
		    || IsOpen != other.IsOpen
		    || HasCurves != other.HasCurves)
			return false;

		for (int i = 1, knots = mKnots2.Count; i < knots; i++)
		{
			if (other.mKnots2[i] != mKnots2[i])
				return false;
		}

		if (delta == 0)
			delta = Geo.Eps;

		var translation = other.mPts![0];
		var vec1 = translation - mPts![0];
		if (samePositionAndOrientation && !vec1.LengthSquared.IsZero(delta))
			return false;

		var angle = this[0].GetSlopeAt(0) - other[0].GetSlopeAt(0);
		if (samePositionAndOrientation && !angle.IsZero(delta))
			return false;

		if (angle.IsZero(delta))
		{
			for (int i = 1, n = mPts!.Count; i < n; i++)
			{
				if (!vec1.EQ(other.mPts![i] - mPts![i], delta))
					return false;
			}
		}
		else
		{
			for (int i = 1, n = mPts!.Count; i < n; i++)
			{
				if (!vec1.EQ(other.mPts![i].Rotate(translation, angle) - mPts![i], delta))
					return false;
			}
		}

		return true;
	}

	public Pline? Slice(double start, double end, bool iNeverClose = false, bool iCleanup = true, bool iRemoveCollinear = false)
	{
		// Copies the part of this pline between two lies, each a segment index plus a fraction.
		// Values just below zero, down to -0.001, snap to 0. On an open pline, equal lies give a
		// two-point degenerate line and start > end throws.
		var nSegs = Count;
		var closed = false;

		if (start < 0 || end < 0)
		{
			if (start > -0.001)
				start = 0;

			if (end > -0.001)
				end = 0;

			if (start < 0 || end < 0)
				throw new CodingError(CodingError.E.SliceNegParam);
		}

		if (nSegs == 0)
			return null;

		if (IsClosed)
		{
			if (start > nSegs + Geo.Eps
			    || end > nSegs + Geo.Eps)
				throw new CodingError(CodingError.E.ObtuseSlice);

			// On a closed loop, equal lies take the whole loop, which stays closed unless
			// iNeverClose is set. A circle sliced at 0 comes back as a clone, or, with
			// iNeverClose, as an open pline of two arcs joined at the segment's Midpoint.
			if (start.EQ(end))
			{
				closed = true;
				if (IsCircle && start.IsZero())
				{
					if (!iNeverClose)
						return Clone();
					var pl = new Pline();
					pl.Add(P1, this[0].Center, true);
					pl.Add(this[0].Midpoint, this[0].Center, true);
					pl.Add(P1);
					return pl;
				}
			} // closed and overlapping points

			// end is pushed past start by adding Count, so a slice can wrap over the seam.
			while (end <= start)
				end += nSegs;
		}
		else
		{
			if (start.EQ(end))
			{
				var pl = new Pline();
				var pt = GetPointAt(start);
				pl.Add(pt).Add(pt);
				return pl;
			}

			if (start > end)
				throw new CodingError(CodingError.E.ReverseSlice);
		}

		var ret = new Pline();
		var reachedEnd = false;

		// Each pass adds one segment from the current lie, with its center, direction and tag,
		// then jumps to the next whole segment; once that passes end, the end point is added.
		// Closed, 4 segments, Slice(3.5, 0.5): end becomes 4.5, segment 3 is added from 0.5 and
		// segment 0 from 0, then 5 > 4.5 adds GetPointAt(0.5).
		do
		{
			var segment = (int)start;
			start -= segment;

			if (start.EQ(1))
			{
				segment++;
				start = 0;
			}

			var seg = this[segment % nSegs];
			if (seg.IsCurved)
				ret.Add(seg.GetPointAt(start), seg.Center, seg.IsCCW);
			else
				ret.Add(seg.GetPointAt(start));
			if (seg.IsTagged)
				ret.TagLastSegment();

			start = segment + 1;

			if (start > end)
			{
				ret.Add(GetPointAt(end % nSegs));
				reachedEnd = true;
				break;
			}
		} while (start < nSegs || !IsOpen);

		if (!reachedEnd)
			ret.Add(P2);

		if (closed && !iNeverClose)
			ret.IsClosed = true;

		// When end falls on a node, as in Slice(0, 2) on an open pline, node 2 is added and then
		// the end point again; Cleanup removes that duplicate.
		if (iCleanup)
			ret.Cleanup(iRemoveCollinear);

		ret.IsOuter = IsOuter;
		return ret;
	}

	public Pline? Detoured(Pline detour, Point2 discard)
	{
		// Replaces the stretch between detour's end points with detour, which must be open and
		// have both ends within squared distance Geo.Eps of this pline. On an open pline the parts
		// before and after are joined to detour, which is reversed on a clone when its ends come
		// in the opposite order. On a closed loop, the part between the ends that lies farther
		// from discard is kept; the longer part is kept when discard is Nil or both are equally
		// far.
		if (!detour.IsOpen)
			return null;

		// Find the closest points on this and make sure they
		// are within tolerance
		var ptStart = GetClosestPoint(detour.P1, out var nSegS);
		if (ptStart.DistToSq(detour.P1) > Geo.Eps) // made up value
			return null;

		var segStart = this[nSegS];
		var prStart = nSegS + segStart.GetLie(ptStart);

		var ptEnd = GetClosestPoint(detour.P2, out var nSegE);
		if (ptEnd.DistToSq(detour.P2) > Geo.Eps) // made up value
			return null;

		var segEnd = this[nSegE];
		var prEnd = nSegE + segEnd.GetLie(ptEnd);

		Pline newPline;

		if (IsOpen)
		{
			if (prStart > prEnd)
			{
				(prStart, prEnd) = (prEnd, prStart);
				detour = detour.Clone().Reverse();
			}

			// The slices keep short end pieces (iCleanup is false) and the joins accept 0.001
			// gaps. A failed join returns null.
			newPline = Slice(0, prStart, true, false)!;
			if (!newPline.TryAppend(detour, 0.001, 0.001))
				return null;
			if (!newPline.TryAppend(Slice(prEnd, Count, true, false)!, 0.001, 0.001))
				return null;
		}
		else
		{
			var sliceA = Slice(prStart, prEnd, true, false)!;
			var sliceR = Slice(prEnd, prStart, true, false)!;

			if (discard.IsNil || sliceA.DistTo(discard).EQ(sliceR.DistTo(discard)))
				newPline = sliceA.Perimeter > sliceR.Perimeter ? sliceA : sliceR;
			else
				newPline = sliceA.DistTo(discard) < sliceR.DistTo(discard) ? sliceR : sliceA;

			if (!newPline.TryAppend(detour))
				return null;
			newPline.IsClosed = true;
		}

		newPline.Cleanup();
		newPline.IsOuter = IsOuter;
		return newPline;
	}

	public Profile? ToProfile()
	{
		// Tries to read this closed outline as a bent profile. The outline's two end segments must
		// split it into two sides with equal segment counts and match in length within 0.1. The
		// sides are then walked in pairs, alternating straight legs (odd i, which must be
		// parallel) with bends (even i, arcs turning opposite ways). Each leg adds a PrSeg with
		// its length and bend angle in degrees, and any shape that does not fit returns null.
		if (IsOpen || Count < 4)
			return null;

		var nSegs = Count;

		int st = -1;
		int en = -1;

		// A segment counts as an end when the nodes at both its ends turn by more than one degree.
		// Going down, the first such segment found is en and the second is st; a third makes the
		// outline unreadable.
		var prevExtreme = Math.Abs(GetTurnAngle(0)) > 1.0 * MathUtil.D2R;
		for (var i = nSegs - 1; i >= 0; --i)
		{
			var localExtreme = Math.Abs(GetTurnAngle(i)) > 1.0 * MathUtil.D2R;
			if (localExtreme && prevExtreme)
			{

				if (en == -1)
					en = i;
				else if (st == -1)
					st = i;
				else
					return null;
			}

			prevExtreme = localExtreme;
		}

		if (st == -1 || en == -1)
			return null;

		if (!this[st].Length.EQ(this[en].Length, 0.1))
			return null;

		// Both sides need equal counts: with 10 segments, st 2 and en 7 give 5 on each side (7 - 2
		// and 2 + 10 - 7).
		var straightCount = en - st;
		if (st + nSegs - en != straightCount)
			return null;

		double width = 0;
		var angleAcc = 0.0;
		var revert = false;
		var posWinding = false;
		// matAngle holds the mean length of the two end segments.
		var matAngle = (this[st].Length + this[en].Length) / 2;
		Point2 cutPt = Point2.Zero;
		Point2 ptC = Point2.Zero;

		var IcutA = this[0];
		var IcutB = this[0];
		var profile = new Profile("St37", matAngle) { KFactor = .4 };

		var maxl = double.MinValue;
		Point2 dispPlace = Point2.Zero;
		for (var i = 1; i < straightCount; i++)
		{
			// segA walks forward from st and segB backward from it, so each pass pairs facing
			// segments on the two sides.
			var segA = this[st + i];
			var segB = this[(st + nSegs - i) % nSegs];

			if (i % 2 == 1)
			{
				if (segA.IsCurved || segB.IsCurved)
					return null;

				// Too many different angles 
				if ((segA.B - segA.A).CosineTo(segB.A - segB.B) < 0.999847)
					return null;

				if (i == 1)
				{
					posWinding = segA.A.ExactLeftOf(segB.B, segB.A) == 1;
					cutPt = dispPlace = segA.A;
					maxl = segA.Length;
				}
				else
				{
					var currAngle = Geo.NormalizeAngle(IcutA.A.AngleTo(IcutA.B) - segA.A.AngleTo(segA.B));
					if (angleAcc > Math.PI + 1e-3)
						currAngle = revert
							? MathUtil.TWO_PI - currAngle
							: MathUtil.TWO_PI + currAngle;
					if (revert != currAngle > 0.0)
						currAngle = -currAngle;
					var incrementalAngle = Math.Abs(currAngle) > Math.PI / 2 + 1e-3;

					Point2 ip;
					if (incrementalAngle)
					{
						ip = ptC.RadialMove(width + matAngle, IcutA.A.AngleTo(IcutA.B));
					}
					else
					{
						if (revert == posWinding)
							Geo.LineXLine(segB.A, segB.B, IcutB.A, IcutB.B, out ip);
						else
							Geo.LineXLine(segA.A, segA.B, IcutA.A, IcutA.B, out ip);
						if (ip.IsNil)
							return null;
					}

					// testDim is measured along the previous leg between the last cut point and
					// the new corner, both projected onto that leg. The longest leg so far sets
					// the profile's Origin and Rotation.
					var testDim = cutPt.SnapToLine(IcutA.A, IcutA.B).DistTo(ip.SnapToLine(IcutA.A, IcutA.B));

					profile.Segments.Add(
						new PrSeg(profile, testDim, currAngle.R2D(), width, 0, 1, 0.0));

					if (maxl < testDim)
					{
						maxl = testDim;
						profile.Origin = dispPlace;
						profile.Rotation = posWinding ? IcutB.Slope.R2D() : IcutA.Slope.R2D();
					}

					if (posWinding)
					{
						Geo.LineXLine(segB.A, segB.B, IcutB.A, IcutB.B, out dispPlace);
					}
					else
						Geo.LineXLine(segA.A, segA.B, IcutA.A, IcutA.B, out dispPlace);


					if (angleAcc > Math.PI - 1e-3)
						dispPlace = ip.SnapToLine(segA.A, segA.B);


					cutPt = ip;
					if (incrementalAngle)
						cutPt = ptC.RadialMove(width + matAngle, segA.B.AngleTo(segA.A));

					if (i == straightCount - 1)
					{
						testDim = segA.B.DistTo(cutPt.SnapToLine(segA.A, segA.B));
						profile.Segments.Add(
							new PrSeg(profile, testDim, 90.0, width, 0, 1, 0.0));
						if (maxl < testDim)
						{
							maxl = testDim;
							profile.Origin = dispPlace;
							profile.Rotation = posWinding ? segB.Slope.R2D() : segA.Slope.R2D();
						}
					}
				} // if (i == 1) else

				IcutB = segB;
				IcutA = segA;
			} // if odd
			else
			{
				// Bends must be arcs turning opposite ways. The radius on the side chosen by
				// revert and posWinding becomes width for the following legs.
				if (!segA.IsCurved || !segB.IsCurved)
					return null;

				if (segA.IsCCW == segB.IsCCW)
					return null;
				// only works for parallel (on I beams or channels where thickness is equal
				revert = segA.Center.LeftOf(IcutA.A, IcutA.B);
				width = revert ^ !posWinding ? segA.Radius : segB.Radius;
				angleAcc = segA.AngularSpan;
				ptC = segA.Center;
			}// if (even)
		} // for

		return profile.Segments.Count > 1 ? profile : null;
	}

	public override string ToString() => ToString(6);

	public string ToCurl()
	{
		// Writes 6 decimals under testing and 9 otherwise.
		var decimalPoints = BA.Testing ? 6 : 9;
		return ToString(decimalPoints);
	}

	/// <summary>
	/// Check if the other pline can be appended to this one. If either end
	/// of other is colocated with either of our ends.
	/// </summary>
	/// <param name="other">Pline to check connectivity with.</param>
	/// <param name="e">Epsilon. 0 to use reasonable.</param>
	public bool CanAppend(Pline other, double e = 0)
	{
		if (IsClosed || other.IsClosed || this == other)
			return false;

		if (e == 0)
			e = Geo.Eps;

		if (P1.EQ(other.P1, e) || P1.EQ(other.P2, e)) return true;

		if (P2.EQ(other.P1, e) || P2.EQ(other.P2, e)) return true;

		return false;
	}

	public void MarkLastSegOverlapping()
	{
		// SyncKnots guarantees there is a knot to mark. The last knot gets OVERLAP, which Segs
		// reports as IsOverlap.
		SyncKnots();
		mKnots2![^1] |= OVERLAP;
		mFlags |= EFlags.HasOverlapSegs;
	}

	public Pline Unfreeze()
	{
		IsFrozen = false;
		return this;
	}

	public void SnapNodes()
	{
		// Rounds every stored point, arc centers included, to six decimals. NodesSnapped makes
		// repeat calls do nothing until Modified clears it, and this method does not call Modified
		// itself.
		if ((mFlags & EFlags.NodesSnapped) != 0)
			return;

		mFlags |= EFlags.NodesSnapped;

		for (var i = mPts.Count - 1; i >= 0; i--)
		{
			var p = mPts[i];
			mPts[i] = new(Math.Round(p.X, 6),
				Math.Round(p.Y, 6));
		}
	}

	public void TagLastSegment()
	{
		// After Add(seg), the last knot is that segment's start, so the tag lands on the segment
		// just added.
		SyncKnots();
		mKnots2![^1] |= TAGGED;
	}

	/// <summary>
	/// Within our Eps tolerance, if this ends where p begins, then p is appended to us.
	/// Note that our start point does not change.
	/// Likewise, if our start point is where p ends (to within tolerance),
	/// we reverse p, and append p to us, which will end at our start point.
	/// Same is done assuming this start point is to match p's end point.
	/// In the unlikely event that both ends match, this will be closed.
	/// A new Pline is not created, p is just appended to this.
	/// </summary>
	/// <param name="e">endpoint tolerance. 0 to use logical tolerance</param>
	public bool TryAppend(Pline p, double e = 0, double minJoiningSegLength = 0.001)
	{
		// The first of the four end pairings that matches wins. Joining at our start reverses this
		// pline, appends and reverses back, so the result then starts at p's far end. p is
		// reversed only on a clone, leaving the caller's pline intact. If the two ends then meet,
		// the result is closed and made CCW.
		if (IsClosed || p.IsClosed || this == p)
			return false;

		if (e == 0)
			e = Geo.Eps;

		Point2 thisP2 = P2;
		Point2 p2 = p.P2;

		if (thisP2.EQ(p.P1, e))
			Append(p, minJoiningSegLength);
		else if (thisP2.EQ(p2, e))
		{
			p = p.Clone();
			p.Reverse();
			Append(p, minJoiningSegLength);
		}
		else if (P1.EQ(p.P1, e))
		{
			Reverse();
			Append(p, minJoiningSegLength);
			Reverse();
		}
		else if (P1.EQ(p2, e))
		{
			Reverse();
			p = p.Clone();
			p.Reverse();
			Append(p, minJoiningSegLength);
			Reverse();
		}
		else
			return false;

		if (P1.EQ(P2, e))
			CloseCCW();

		return true;
	}

	/// <summary>
	/// Within our Eps tolerance, if this ends where p begins, then p is appended to us.
	/// Note that our start point does not change.
	/// A new Pline is not created, p is just appended to this.
	/// </summary>
	/// <param name="e">endpoint tolerance. 0 to use logical tolerance</param>
	public bool TryAppendNoReverse(Pline p, double e = 0)
	{
		if (IsClosed || p.IsClosed || this == p)
			return false;

		if (e == 0) e = Geo.Eps;

		if (!P2.EQ(p.P1, e))
			return false;

		// The join drops this pline's end vertex only when it lies within Geo.Eps of p's start.
		Append(p, Geo.Eps);
		if (P1.EQ(P2, e))
			CloseCCW();
		return true;
	}

	public static Pline operator *(Pline pline, Matrix3 xfm)
	{
		// Each segment is transformed and added by its start, so an open pline needs its
		// transformed end added, while a closed one is closed instead.
		Pline ret = new Pline(pline.Segs.Select(a =>
			a * xfm));

		if (pline.IsClosed)
			ret.Close();
		else
			ret.Add((Point2)(pline.P2 * xfm));
		return ret;
	}

	/// <summary>
	/// Transform our points, then reverse us as needed.
	/// </summary>
	public Pline Xform(Matrix2 xfm)
	{
		// Transforms every stored point, arc centers included. A mirror reverses each arc's sweep,
		// so the CCW bits are flipped to keep arcs on the mirrored curve, and a closed loop is
		// then reversed to restore its winding.
		for (var i = mPts.Count - 1; i >= 0; i--)
			mPts._[i] *= xfm;

		if (xfm.IsMirror) // flip winding
		{
			if (!mKnots2.IsEmpty)
			{
				for (int i = mKnots2.Count - 1; i >= 0; i--)
				{
					if ((mKnots2._[i] & CURVED) != 0)
						mKnots2._[i] ^= CCW;
				}
			}

			if (IsClosed)
				Reverse();
		}

		Modified();
		return this;
	}

	public Pline Xformed(Matrix2 xfm) => Clone().Xform(xfm);

	public Pline Xformed(Matrix3 xfm) => Clone() * xfm;

	#region Properties

	public double Area
	{
		get
		{
			// Cached under the shared lock. A circle uses PI·r². Anything else applies the
			// shoelace sum to Discretize(0.01) points paired circularly, so an open pline is
			// measured as if closed; half the absolute value makes winding irrelevant. The unit
			// square (0,0), (1,0), (1,1), (0,1) sums to -2, giving 1.
			lock (_locker)
			{
				if (!Decal.TryGetValue(mDecalStore, DE.Area, out double area))
				{
					if (mPts.Count == 0)
						area = 0;
					else if (IsCircle)
					{
						area = this[0].Radius;
						area *= area * Math.PI;
					}
					else
					{
						area = Discretize(0.01).SelectPairCircular((a, b) =>
							b.X * a.Y - a.X * b.Y).Sum();

						area = Math.Abs(area) / 2.0;
					}

					Decal.Set(ref mDecalStore, DE.Area, area);
				}

				return area;
			}
		}
	}

	public Bound2 Bound
	{
		get
		{
			if (mPts.IsEmpty)
				return Bound2.Empty;

			// Cached like Area. Straight plines use the union of their points; curved ones use the
			// union of each segment's Bound.
			lock (_locker)
			{
				if (Decal.TryGetValue(mDecalStore, DE.Bound2, out Bound2 ret))
					return ret;

				ret = new(P1, P2);

				if (mKnots2.IsEmpty)
				{
					for (var i = 1; i < mPts.Count; i++)
						ret.Union(mPts._[i]);
				}
				else
				{
					foreach (var seg in Segs)
						ret.Union(seg.Bound);
				}

				Decal.Set(ref mDecalStore, DE.Bound2, ret);

				return ret;
			}
		}
	}

	public Point2 Centroid
	{
		get
		{
			if (mPts.IsEmpty)
				return Point2.Zero;

			// Splits the discretized outline into triangles with the origin. Each triangle adds
			// its signed area times the mean of its three corners, the origin included, hence the
			// division by 3; the sums are then divided by the total signed area. A circle returns
			// its center without caching.
			lock (_locker)
			{
				if (Decal.TryGetValue(mDecalStore, DE.Centroid, out Point2 ret))
					return ret;

				if (IsCircle)
					return this[0].Center;

				double xTotal = 0;
				double yTotal = 0;
				double areaTotal = 0;

				Discretize(0.1).ForEachPairCircular((p1, p2) =>
				{
					var cArea = (p1.X * p2.Y - p1.Y * p2.X) / 2.0;
					var cXCenter = (p1.X + p2.X) / 3.0;
					var cYCenter = (p1.Y + p2.Y) / 3.0;

					xTotal += cXCenter * cArea;
					yTotal += cYCenter * cArea;
					areaTotal += cArea;
				});

				ret = new(xTotal / areaTotal, yTotal / areaTotal);

				Decal.Set(ref mDecalStore, DE.Centroid, ret);

				return ret;
			}
		}
	}

	public Bound2d ExactBound
	{
		get
		{
			if (mPts.IsEmpty)
				return Bound2d.Empty;

			var ret = Bound2d.Empty;

			// Not cached; curved plines use the union of each segment's ExactBound.
			if (mKnots2.IsEmpty)
			{
				for (var i = 0; i < mPts.Count; i++)
					ret.Union(mPts._[i]);
			}
			else
			{
				foreach (var seg in Segs)
					ret.Union(seg.ExactBound);
			}

			return ret;
		}
	}

	/// <summary>
	/// Counts segments, not points: 3 vertices give 3 segments closed or 2 open.
	/// </summary>
	public int Count => (mKnots2.IsEmpty ? mPts!.Count : mKnots2.Count) - (IsClosed ? 0 : 1);

	public bool HasCurves => (mFlags & EFlags.HasCurves) != 0;

	public bool HasOverlapSegs
	{
		get
		{
			// Computed on first read after an edit by scanning Segs for overlap marks.
			if ((mFlags & EFlags.HasOverlapSegsChecked) == 0)
			{
				mFlags = (mFlags & ~EFlags.HasOverlapSegs) |
				         EFlags.HasOverlapSegsChecked;
				if (Segs.Any(a => a.IsOverlap))
					mFlags |= EFlags.HasOverlapSegs;
			}

			return (mFlags & EFlags.HasOverlapSegs) != 0;
		}
	}

	public bool IsCircle => (mFlags & EFlags.Circle) != 0;

	public bool IsConForming
	{
		get => (mFlags & EFlags.ConForming) != 0;
		set => Set(EFlags.ConForming, value);
	}

	public bool IsConMarking
	{
		get => (mFlags & EFlags.ConMarking) != 0;
		set => Set(EFlags.ConMarking, value);
	}

	public bool IsFrozen
	{
		get => (mFlags & EFlags.Frozen) != 0;
		set => Set(EFlags.Frozen, value);
	}

	public bool IsLine => Count == 1 && !IsClosed && !HasCurves;

	public bool IsOpen
	{
		get => (mFlags & EFlags.Closed) == 0;
		set => IsClosed = !value;
	}

	public bool IsOnBackFace
	{
		get => (mFlags & EFlags.OnBackFace) != 0;
		set => Set(EFlags.OnBackFace, value);
	}

	public bool IsOuter
	{
		get => (mFlags & EFlags.Outside) != 0;
		set => Set(EFlags.Outside, value);
	}

	public bool IsClosed
	{
		get => (mFlags & EFlags.Closed) != 0;
		set
		{
			// Closing a pline that holds one arc start and its center turns it into a full CCW
			// circle. Otherwise a last vertex equal to the first is removed, since the closing
			// segment supplies it. Opening repeats the first point at the end, so the old closing
			// segment becomes a real segment.
			if (value == IsClosed)
				return;

			if (value) // make closed
			{
				if (mPts.Count == 2 && mKnots2.Count == 1)
				{
					mFlags |= EFlags.Circle;
					mKnots2._[0] = CURVED | CCW | CIRCLE;
				}
				else if (mPts.Count >= 2)
				{
					if (P1.EQ(P2))
						RemoveLastSeg();
				}
				mFlags |= EFlags.Closed;
			}
			else // make open
			{
				// restate the first point at the end
				if (!mPts.IsEmpty)
					Add(P1);
				mFlags &= ~EFlags.Closed;
			}

			Modified();
		}
	}

	public bool IsConvex
	{
		get
		{
			// Computed once per edit, and only for straight closed plines: the side of each
			// vertex's next neighbour is tested against the line from its previous neighbour to
			// the vertex. The loop is convex when all nonzero signs agree, so collinear vertices
			// are ignored. Curved or open plines report false.
			if ((mFlags & EFlags.ConvexChecked) == 0)
			{
				var cv = true;
				if (!HasCurves && IsClosed)
				{
					int curSign = 0;
					for (var i = mPts.Count - 1; i >= 0; i--)
					{
						int sign = mPts.After(i).ExactSide(mPts.Before(i), mPts._[i]);

						if (sign != 0)
						{
							if (curSign == 0)
								curSign = sign;

							if (curSign != sign)
							{
								cv = false;
								break;
							}
						}
					} // for
				}
				else
					cv = false;

				Set(EFlags.Convex, cv);
				mFlags |= EFlags.ConvexChecked;
			}

			return (mFlags & EFlags.Convex) != 0;
		}
	}

	public bool IsSelfIntersecting
	{
		get
		{
			if ((mFlags & EFlags.IntersectingChecked) == 0)
			{
				mFlags &= ~EFlags.Intersecting;

				// Open plines report false. A curved loop counts only when both a coarse (error
				// 1.0) and a fine (Geo.TessErr) straight copy intersect themselves.
				if (!IsOpen)
				{
					if (HasCurves)
					{
						if (SelfIntersector.Intersects(DiscretizeP(1.0))
							&& SelfIntersector.Intersects(DiscretizeP(Geo.TessErr)))
							mFlags |= EFlags.Intersecting;
					}
					else if (SelfIntersector.Intersects(this))
						mFlags |= EFlags.Intersecting;
				}

				mFlags |= EFlags.IntersectingChecked;
			} // if not checked

			return (mFlags & EFlags.Intersecting) != 0;
		}
	}

	public int LongestSeg
	{
		get
		{
			var longest = 0;
			var farthest = 0.0;

			var nSeg = Count;
			// Ties keep the higher index, and an empty pline gives 0.
			for (var i = nSeg - 1; i >= 0; i--)
			{
				var dist = this[i].Length;
				if (!(dist > farthest))
					continue;
				farthest = dist;
				longest = i;
			}

			return longest;
		}
	}

	public int LowestNode
	{
		get
		{
			var ret = 0;
			var best = P1;
			// count is the last node index. The lowest Y wins, and Y values equal within tolerance
			// are decided by the smaller X.
			var count = Count - (!IsOpen ? 1 : 0);

			for (var i = count; i >= 0; i--)
			{
				var cPoint = mKnots2.IsEmpty ? mPts![i] : mPts![mKnots2[i] & IDX];
				if (((cPoint.Y.EQ(best.Y)) && (cPoint.X < best.X)) || cPoint.Y < best.Y)
				{
					best = cPoint;
					ret = i;
				}
			}

			return ret;
		}
	}

	/// <summary>
	/// Gets the first point of the curve.
	/// </summary>
	public Point2 P1
	{
		get => mPts.IsEmpty ? Point2.Nil : mPts._[0];
	}

	/// <summary>
	/// Gets the last point of the curve.
	/// </summary>
	public Point2 P2
	{
		get
		{
			if (mPts.IsEmpty)
				return Point2.Nil;
			// A closed loop ends where it starts; with knots, the end is the last knot's point
			// rather than the last stored point.
			if (IsClosed)
				return mPts._[0];
			if (!mKnots2.IsEmpty)
				return mPts._[mKnots2.Final() & IDX];
			return mPts.Final();
		}
	}

	public double Perimeter
	{
		get
		{
			lock (_locker)
			{
				// Cached under the shared lock as the sum of segment lengths.
				if (!Decal.TryGetValue(mDecalStore, DE.Perimeter, out double per))
				{
					per = Segs.Sum(a => a.Length);
					Decal.Set(ref mDecalStore, DE.Perimeter, per);
				}

				return per;
			}
		}
	}

	public Point2[] RawPts
	{
		get
		{
			// Trims the backing array to Count and returns that array itself, so writing to it
			// changes this pline without Modified clearing the cached values.
			if (mPts.Count != mPts._.Length)
				Array.Resize(ref mPts._, mPts.Count);
			return mPts._;
		}
	}

	public IEnumerable<Point2> Nodes
	{
		get
		{
			// Vertices in order, skipping arc centers, with P2 added for an open pline.
			var segCount = Count;
			if (mKnots2.IsEmpty)
			{
				for (int i = 0; i < segCount; ++i)
				{
					yield return mPts!._[i];
				}
			}
			else
			{
				for (int i = 0; i < segCount; i++)
				{
					yield return mPts!._[mKnots2._[i] & IDX];
				}
			}

			if (IsOpen)
				yield return P2;
		}
	}

	public IEnumerable<Segment> Segs
	{
		get
		{
			// Builds segments on demand. With knots, a straight segment runs from its point to the
			// next one. An arc runs from its point through the center at i0 + 1 to the point
			// after, wrapping to 0 for a closing arc. Tag, overlap and circle marks come from the
			// knot.
			var segCount = Count;

			if (mKnots2.IsEmpty)
			{
				for (int i = 0; i < segCount; ++i)
					yield return new(mPts!._[i], mPts.After(i));
			}
			else
			{
				for (int i = 0; i < segCount; i++)
				{
					var knot = mKnots2._[i];
					var i0 = knot & IDX;
					if ((knot & CURVED) == 0)
					{
						var line = new Segment(mPts!._[i0], mPts.After(i0))
							{ IsTagged = (knot & TAGGED) != 0 };
						if ((knot & OVERLAP) != 0)
							line.IsOverlap = true;
						yield return line;
						continue;
					}

					Segment seg = new(mPts!._[i0], mPts![i0 + 1], mPts._[(i0 + 2) % mPts.Count], (knot & CCW) != 0);
					if (IsCircle || (knot & CIRCLE) != 0)
						seg.SetCircle(true);
					if ((knot & TAGGED) != 0)
						seg.IsTagged = true;
					if ((knot & OVERLAP) != 0)
						seg.IsOverlap = true;
					yield return seg;
				}
			}
		}
	}

	public StdShapeDesc ShapeDesc => new ShapeRecognizer(this).Recognize();


	/// <summary>
	/// Get segment AtIndex
	/// </summary>
	public Segment this[int i]
	{
		get
		{
			// Builds one segment as Segs does, but does not set IsOverlap.
			if (mKnots2.IsEmpty)
				return new(mPts!._[i], mPts.After(i));

			var knot = mKnots2._[i];
			var i0 = knot & IDX;
			if ((knot & CURVED) == 0)
				return new Segment(mPts!._[i0], mPts.After(i0)) { IsTagged = (knot & TAGGED) != 0 };

			var seg = new Segment(mPts!._[i0], mPts[i0 + 1], mPts._[(i0 + 2) % mPts.Count], (knot & CCW) != 0);
			if (IsCircle || (knot & CIRCLE) != 0)
				seg.SetCircle(true);
			if ((knot & TAGGED) != 0)
				seg.IsTagged = true;
			return seg;
		}
	}

	public EWinding Winding
	{
		get
		{
			// Finds the segment reaching lowest in y, then decides the direction at that extreme.
			// A horizontal bottom edge running toward +X means CCW. At a lowest vertex, the
			// reversed incoming tangent is compared with the outgoing one. An arc bottoming out
			// inside its span uses its own direction. Undecidable cases, open loops and empty
			// loops give Unknown, and the answer is cached until Modified.
			if (!IsClosed || Count < 1)
				return EWinding.Unknown;

			if ((mFlags & EFlags.CCWChecked) == 0)
			{
				var extremeI = 0;
				var nSegs = Count;
				var minY = double.MaxValue;

				for (var i = nSegs - 1; i >= 0; --i)
				{
					var seg = this[i];
					double segExtreme;
					if (seg.IsCurved)
					{
						// An arc whose lowest possible y, center minus radius, is above the best
						// found so far is skipped without computing its exact bound.
						if (seg.Center.Y - seg.Radius > minY)
							continue;
						segExtreme = seg.ExactBound.YMin;
					}
					else
						segExtreme = Math.Min(seg.A.Y, seg.B.Y);

					if (!(segExtreme < minY))
						continue;
					extremeI = i;
					minY = segExtreme;
				}

				var test = -1;
				var segTest = this[extremeI];

				if (!segTest.IsCurved && segTest.A.Y.EQ(segTest.B.Y)) // seg0 is line and horizontal
				{
					if (!segTest.A.X.EQ(segTest.B.X))
						test = segTest.A.X < segTest.B.X ? 1 : 0;
				}
				else
				{
					var minAngle = 9999.0;
					var maxAngle = 9999.0;
					if (minY.EQ(segTest.A.Y))
					{
						minAngle = Geo.NormalizeAngle(this[(extremeI + nSegs - 1) % nSegs].GetSlopeAt(0.999) +
						                              Math.PI);
						maxAngle = segTest.GetSlopeAt(0.001);
					}
					else if (minY.EQ(segTest.B.Y))
					{
						var seg = this[(extremeI + 1) % nSegs];
						minAngle = Geo.NormalizeAngle(segTest.GetSlopeAt(0.999) + Math.PI);
						maxAngle = seg.GetSlopeAt(0.001);
					}
					else if (segTest.IsCurved)
					{
						test = segTest.IsCCW ? 1 : 0;
					}

					if (minAngle != 9999.0)
					{
						// Angles below -PI/2 are moved up by 2·PI so both lie in one continuous
						// range; a larger reversed incoming angle then means CCW.
						if (minAngle < -MathUtil.HALF_PI)
							minAngle += MathUtil.TWO_PI;
						if (maxAngle < -MathUtil.HALF_PI)
							maxAngle += MathUtil.TWO_PI;
						if (!minAngle.EQ(maxAngle))
							test = minAngle > maxAngle ? 1 : 0;
					} // if !=
				} // if

				Set(EFlags.CCW | EFlags.CCWIndeterminate, false);
				if (test == -1)
					mFlags |= EFlags.CCWIndeterminate;
				else if (test == 1)
					mFlags |= EFlags.CCW;

				mFlags |= EFlags.CCWChecked;
			} // if

			if ((mFlags & EFlags.CCWIndeterminate) != 0) return EWinding.Unknown;
			if ((mFlags & EFlags.CCW) == 0) return EWinding.CW;
			return EWinding.CCW;
		}
	}

	#endregion

	#region private functions

	private int ConvexContains(Point2 pt)
	{
		// Called from Contains for convex loops. The point is inside when it lies on the same side
		// of every edge. The method returns -1 at the first edge that disagrees, and 0 when the
		// sides agree but some edge line passes through the point.
		var curSign = 0;
		var hasCollinear = false;

		for (var i = mPts!.Count - 1; i >= 0; i--)
		{
			var sign = pt.Side(mPts._[i], mPts.After(i));
			if (sign == 0)
				hasCollinear = true;
			else
			{
				if (curSign == 0)
					curSign = sign;

				if (curSign != sign)
					return -1;
			}
		}

		return hasCollinear ? 0 : 1;
	}

	private void Modified()
	{
		// Raises a coding error on a frozen pline. It then drops the four cached values and clears
		// the Checked flags and NodesSnapped, so lazily computed answers are rebuilt.
		if (IsFrozen)
			Except.CodingError(E.ModifyFrozen);

		if (mDecalStore != null)
			Decal.EraseM(ref mDecalStore, DE.Area, DE.Bound2, DE.Perimeter, DE.Centroid);

		Set(EFlags.CCWChecked | EFlags.ConvexChecked | EFlags.IntersectingChecked | EFlags.HasOverlapSegsChecked | EFlags.NodesSnapped, false);
	}

	private void RemoveLastSeg()
	{
		// On a closed loop a coding error is raised and nothing is removed. With knots, the last
		// knot goes, together with its point and its center when curved.
		if (IsClosed)
		{
			Except.CodingError(E.LastSegmentIsNeeded);
			return;
		}

		if (mKnots2.IsEmpty)
		{
			if (mPts!.Count > 0)
				mPts.RemoveLast();
		}
		else
		{
			var knot = mKnots2.Final();
			mPts.RemoveLast(); // knot endpoint
			if ((knot & CURVED) != 0)
				mPts.RemoveLast(); // knot center point
			mKnots2.RemoveLast();
		}

		Modified();
	}

	#endregion

	public string ToString(int decimals)
	{
		// Writes compact path text: O for an outer loop, a C record for a circle, otherwise M and
		// the start point followed by A, H, V or L records. A letter is written only when it
		// changes, and Z marks a closed loop. A closed unit square from (0,0) writes M, H, V, H,
		// Z, with the closing vertical edge implied.
		StringBuilder s = new StringBuilder();

		if (IsOuter)
			s.Append('O');

		if (IsCircle)
		{
			var seg0 = this[0];
			s.AppendFormat("C{0},{1}", seg0.Center.ToS(decimals),
				seg0.Radius.ToS(decimals));
			return s.ToString();
		}

		const char stC = 'M';
		var prevCommand = stC;

		s.Append(stC);
		s.Append(P1.ToS(decimals) + " ");

		const char arcC = 'A';
		const char horzC = 'H';
		const char vertC = 'V';
		const char lineC = 'L';

		var itC = Count;

		if (IsClosed && itC > 0 && !this[Count - 1].IsCurved)
			--itC; // closing segment is not required to be written in closed plines

		for (var i = 0; i < itC; i++)
		{
			var seg = this[i];

			if (seg.IsCurved)
			{
				if (prevCommand != arcC)
					s.Append(prevCommand = arcC);
				// An arc record holds end point, radius, major flag and CCW flag.
				s.AppendFormat("{0},{1},{2},{3} ", seg.B.ToS(decimals),
					seg.Radius.ToS(decimals),
					seg.IsMajorArc ? 1 : 0,
					seg.IsCCW ? 1 : 0);
			}
			else if (seg.A.Y.EQ(seg.B.Y))
			{
				if (prevCommand != horzC)
					s.Append(prevCommand = horzC);
				s.Append(seg.B.X.ToS(decimals) + " ");
			}
			else if (seg.A.X.EQ(seg.B.X))
			{
				if (prevCommand != vertC)
					s.Append(prevCommand = vertC);
				s.Append(seg.B.Y.ToS(decimals) + " ");
			}
			else
			{
				if (prevCommand != lineC)
					s.Append(prevCommand = lineC);
				s.Append(seg.B.ToS(decimals) + " ");
			}
		}

		if (IsClosed)
			s.Append('Z');

		return s.ToString().TrimEnd();
	}

	private void SyncKnots()
	{
		// Switches to explicit knots by giving each existing point a straight knot equal to its
		// index. Nothing happens when knots already exist or there are no points.
		if (!mPts.IsEmpty && mKnots2.IsEmpty)
		{
			mKnots2.Count = mPts.Count;
			for (var i = 0; i < mPts.Count; i++)
				mKnots2._[i] = i;
		}
	}

	private void Set(EFlags flag, bool value)
	{
		if (value)
			mFlags |= flag;
		else
			mFlags &= ~flag;
	}

	public static Pline? FromByteStm(ByteStm stm)
	{
		// Reads what ToByteStm writes: a presence byte (any nonzero value counts), variable-length
		// point and knot counts, the points, the raw knots, the flags and the cache. Flags are
		// restored as stored, so cached checks and Frozen carry over.
		if (stm.ReadByte() == 0)
			return null;

		var pline = new Pline();
		var ptCount = stm.ReadIntV();
		var knotCount = stm.ReadIntV();
		pline.mPts = new(ptCount);
		for (var i = 0; i < ptCount; i++)
			pline.mPts.Add(Point2.FromByteStm(stm));
		if (knotCount != 0)
			pline.mKnots2 = new(knotCount);
		for (var i = 0; i < knotCount; i++)
			pline.mKnots2.Add(stm.ReadInt32());
		pline.mFlags = (EFlags)stm.ReadInt32();
		pline.mDecalStore = stm.ReadByteArray();
		return pline;
	}

	public static void ToByteStm(Pline? pline, ByteStm stm)
	{
		if (pline == null)
		{
			stm.WriteByte(0);
			return;
		}

		// The reader tests only for 0, so the 2 written here just marks the pline as present.
		stm.WriteByte(2);
		stm.WriteIntV(pline.mPts!.Count);
		stm.WriteIntV(pline.mKnots2!.Count);
		foreach (var p in pline.mPts)
			Point2.ToByteStm(p, stm);
		foreach (var k in pline.mKnots2)
			stm.WriteInt32(k);
		stm.WriteInt32((int)pline.mFlags);
		stm.WriteByteArray(pline.mDecalStore);
	}

	/// <summary>
	/// A discretized point with the tangent slopes arriving at it and leaving it. The two are equal
	/// at arc interior points, which also set ArcInterior.
	/// </summary>
	public struct PtTangent(Point2 p, double slopein, double slopeout, bool arcInterior = false)
	{
		public Point2 Pt = p;
		public readonly double SlopeIn = slopein;
		public readonly double SlopeOut = slopeout;
		public readonly bool ArcInterior = arcInterior;
	}
}
