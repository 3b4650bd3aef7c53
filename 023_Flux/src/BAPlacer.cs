/*
 * Chooses positions for a bend op's bend aids along the machine X stroke and parks the ones it
 * does not need. Flat outlines for each Z level are built once through Flats; the same pass fixes
 * mXShift and adds up mVolumeOfLifting, both read later. ComputeSpans scans those outlines along
 * two lines inside the aid's Y band for free X spans, subtracts table zones and flags the ends
 * beside them as hard. DoPlace clears all aids and picks the three-aid, tandem or plain path. Each
 * path takes a count from ComputeBACount and GetBACntPossible, places one or two aids, and parks
 * the rest outside the op's bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;
public class BAPlacer
{
	/// <summary>
	/// An X interval whose ends can be hard limits that an aid's footprint must stay inside (see
	/// IsColliding); Translated, Intersected and Subtract keep each flag with its end.
	/// </summary>
	public struct Span : IEquatable<Span>
	{
		public readonly double Min, Max;
		public readonly bool LowHardLimit, HighHardLimit;

		public Span(DRange span, bool lowLimit, bool highLimit)
			: this(span.Min, span.Max, lowLimit, highLimit)
		{
		}

		/// <summary>
		/// Swaps reversed bounds, so this constructor always yields Min &lt;= Max; only Empty, from
		/// the private constructor, has Min &gt; Max.
		/// </summary>
		public Span(double min, double max, bool lowLimit, bool highLimit)
		{
			if (min <= max) (Min, Max) = (min, max);
			else
				(Max, Min) = (min, max);
			LowHardLimit = lowLimit;
			HighHardLimit = highLimit;
		}

		/// <summary>
		/// The char is unused and only separates this constructor's signature. With Min MaxValue
		/// and Max MinValue, IsEmpty is true and intersecting with Empty stays empty.
		/// </summary>
		private Span(char x)
		{
			Min = double.MaxValue;
			Max = double.MinValue;
			LowHardLimit = HighHardLimit = false;
		}

		/// <summary>
		/// An asterisk on either side marks that end as hard.
		/// </summary>
		public override string ToString() => $"{(LowHardLimit ? "*" : "")}{Min.ToS(2)}:{Max.ToS()}{(HighHardLimit ? "*" : "")}";

		/// <summary>
		/// Only the bounds are compared, through EQ; the hard flags are ignored. PlaceTwoBA relies
		/// on this to see that its two targets are one span.
		/// </summary>
		public bool Equals(Span other) => Min.EQ(other.Min) && Max.EQ(other.Max);

		public Span Translated(double shift) => new(Min + shift, Max + shift, LowHardLimit, HighHardLimit);

		/// <summary>
		/// Each hard flag is set if either input has it, so every span clipped to a stroke with a
		/// hard end gets that flag, even where the stroke did not cut it.
		/// </summary>
		public Span Intersected(Span other)
		{
			var min = Math.Max(Min, other.Min);
			var max = Math.Min(Max, other.Max);
			return min > max
				? Empty
				: new(min, max, LowHardLimit || other.LowHardLimit, HighHardLimit || other.HighHardLimit);

		}

		/// <summary>
		/// Removes sub from each span in place. Iterating from the end means Insert at idx only
		/// moves entries already handled. The 1E-6 slack keeps touching ends from counting as
		/// overlap. Example: 0..100 minus 40..60 gives 0..40 ending with sub's high flag and
		/// 60..100 starting with sub's low flag.
		/// </summary>
		public static void Subtract(List<Span> spans, Span sub)
		{
			for (var idx = spans.Count - 1; idx >= 0; idx--)
			{
				var span = spans[idx];
				if (sub.Min + 1E-6 <= span.Max 
				    && sub.Max - 1E-6 >= span.Min)
				{
					var lowsub = sub.Min < span.Min + 1E-6;
					var highsub = sub.Max > span.Max - 1E-6;
					if (lowsub && highsub)
						spans.RemoveAt(idx);
					else if (lowsub)
						spans[idx] = new(sub.Max, span.Max, sub.LowHardLimit, span.HighHardLimit);
					else if (highsub)
						spans[idx] = new(span.Min, sub.Min, span.LowHardLimit, sub.HighHardLimit);
					else
					{
						spans[idx] = new Span(sub.Max, span.Max, sub.LowHardLimit, span.HighHardLimit);
						spans.Insert(idx, new(span.Min, sub.Min, span.LowHardLimit, sub.HighHardLimit));
					}
				}
			}
			// Also removes Empty entries the caller passed in, because the overlap test never
			// matches them.
			spans.RemoveIf(a => a.IsEmpty);
		}

		public bool IsEmpty => Min > Max;
		public DRange Range => new(Min, Max);
		public double Length => Max - Min;
		public double Mid => (Min + Max) / 2;

		/// <summary>
		/// An Empty stroke given to GetSpanData means the full machine stroke; DoPlace and
		/// TryPlaceBA use it that way.
		/// </summary>
		public static Span Empty = new('E');
	}

	(double level, Pline[] outlines)[] _outlines;
	(double level, Figure figure)[] _flatFigures;
	(double level, Span[] spans) _spanData;

	/// <summary>
	/// Units per pixel for ComputeFlatFigure; a 1000 by 400 bound becomes 250 by 100 pixels.
	/// </summary>
	internal const int BAScale = 4;
	readonly BendOp mOp;
	readonly BendTech mTech;
	readonly BendMachine mMC;
	readonly BendAidDef mBADef;
	readonly double mBAWidth, mBAGapToNext, mBAYMin, mBAYMax, mBAYMid;
	/// <summary>
	/// Set from MappingPt.X inside ComputeOutline, so it holds only after Flats is built, which
	/// SpanDataWithPartCenter ensures before ComputeSpans runs.
	/// </summary>
	double mXShift;
	/// <summary>
	/// Filled while outlines are built and read by ComputeBACount.
	/// </summary>
	double mVolumeOfLifting;
	readonly DRange mLeftRange, mRightRange;
	/// <summary>
	/// Table XMax to the aid's XExtent.Max, truncated to int; ComputeSpans uses it both to match
	/// ends to table edges and to widen spans.
	/// </summary>
	readonly int mExtendTableGap;
	/// <summary>
	/// Indices already added to mVolumeOfLifting, tested through the value that HashSet.Add
	/// returns.
	/// </summary>
	readonly HashSet<int> mLiftCounted = new();

	/// <summary>
	/// Uses the first bend aid whose kind is not NIL; First throws if there is none. Width is twice
	/// the larger side of XExtent, so -40..60 gives 120 and a gap of 130. The Y band is the table's
	/// Y range widened by 30 on both sides.
	/// </summary>
	public BAPlacer(BendOp op)
	{
		mOp = op;
		mTech = mOp.Owner;
		mMC = mTech.BMachine;
		mBADef = mMC.BendAids.First(a => a.Kind != BendAidDef.EKind.NIL);
		mBAWidth = 2 * Math.Max(-mBADef.XExtent.Min, mBADef.XExtent.Max);
		mBAGapToNext = mBAWidth + 10;
		mBAYMin = mBADef.Table.YMin - 30;
		mBAYMax = mBADef.Table.YMax + 30;
		mBAYMid = (mBAYMin + mBAYMax) / 2;
		mLeftRange = mRightRange = mBADef.XExtent;
		mExtendTableGap = (int)(mBADef.XExtent.Max - mBADef.Table.XMax);
	}

	/// <summary>
	/// Built on first read; building it sets mXShift and mVolumeOfLifting, which ComputeSpans and
	/// ComputeBACount need.
	/// </summary>
	public (double level, Pline[] outlines)[] Flats => _outlines ?? (_outlines = ComputeOutlines());

	public (double level, Figure)[] FlatFigures => _flatFigures ?? (_flatFigures = Flats.Select(a => (a.level, ComputeFlatFigure(a.outlines))).ToArray());

	/// <summary>
	/// Spans of the chosen level are shifted back by MappingPt.X, clipped to the stroke (Empty
	/// meaning FullSpan) and stripped of empties. With no qualifying level the result is NaN and no
	/// spans, so GetBACntPossible returns -1.
	/// </summary>
	public (double zPos, Span[] spans) GetSpanData(Span strokeSpan)
	{
		if (SpanDataWithPartCenter.spans == null)
			return (double.NaN, Array.Empty<Span>());

		var (zPos, spans) = SpanDataWithPartCenter;
		var full = strokeSpan.IsEmpty
			? FullSpan
			: strokeSpan;
		spans = spans
			.Select(a => a.Translated(mOp.MappingPt.X))
			.Select(a => a.Intersected(full))
			.Where(a => !a.IsEmpty)
			.ToArray();
		return (zPos, spans);
	}

	/// <summary>
	/// Recomputed on each read, and each read forces Flats.
	/// </summary>
	public int NOptimal => ComputeBACount();

	public double[] ZLevels => Flats.Select(a => a.level).ToArray();

	/// <summary>
	/// Returns first zpos with part center and it's BA spans.
	/// </summary>
	(double zPos, Span[] spans) SpanDataWithPartCenter
	{
		get
		{
			// Levels are tried in Flats order, and ComputeSpans runs lazily until the spans of one
			// level add up to more than a quarter width. If none does, FirstOrDefault gives (0,
			// null), so nothing is cached and the next read searches again.
			if (_spanData.spans == null)
				_spanData = Flats.Select(a => (a.level, ComputeSpans(a.level, a.outlines)))
					.FirstOrDefault(a => a.Item2.Sum(b => b.Length) > mBAWidth / 4);
			return _spanData;
		}
	}

	/// <summary>
	/// Renders the closed outlines white on black with antialiasing, one pixel per BAScale units,
	/// rounded.
	/// </summary>
	Figure ComputeFlatFigure(Pline[] outlines)
	{
		var mesh = new Mesh2(outlines, true);
		var flat = new SimpleVM(() => { Lux.Color = Color32.White; Lux.FillMesh(mesh); });
		var bnd = new Bound2(outlines);
		var scene = new Scene(flat, bnd) { Antialias = true, BgrdColor = Color32.Black };
		var w = (int)(bnd.Width / BAScale + 0.5);
		var h = (int)(bnd.Height / BAScale + 0.5);
		return Lux.RenderToFigure(scene, Geo.P2N(w, h));
	}

	(double, Pline[])[] ComputeOutlines() => ComputeZLevels().Select(a => (a - mOp.DieHeight, ComputeOutline(a))).ToArray();

	/// <summary>
	/// Cuts the outlines with two horizontal lines: one at the band's middle Y and one half an aid
	/// width away. c0 and c1 are one unit apart from X = 0, so LieOn gives X directly. A span
	/// survives only where both lines are covered. Table zones are then removed and the ends
	/// graded.
	/// </summary>
	Span[] ComputeSpans(double level, Pline[] outlines)
	{
		const double SpanHalf = 99_999;
		// Levels are kept minus DieHeight, and adding it back gives the Z that entity bounds are
		// tested against.
		var zpos = level + mOp.DieHeight;
		var c0 = new Point2(0, mBAYMid);
		var c1 = new Point2(1, mBAYMid);
		// Starts nearly unbounded, so intersecting with the first line keeps that line's spans.
		var mergedSpans = new List<DRange> { new(-SpanHalf, SpanHalf) };
		var rad = Geo.HalfPi;
		for (var i = 0; i <= 1; i++)
		{
			var aCen0 = c0.RadialMove((mBAWidth / 2) * i, rad);
			var aCen1 = c1.RadialMove((mBAWidth / 2) * i, rad);
			var currentSpan = new List<double>();
		
			foreach (var outline in outlines)
			{
				var isns = outline.GetIntersections(aCen0, aCen1, true);
				// Crossings in an odd count cannot be paired, so that outline is skipped for this
				// line.
				if (isns.Count.IsOdd())
					continue;
				currentSpan.AddRange(isns.Select(a => a.Item1.LieOn(aCen0, aCen1)).ToList());
			}

			currentSpan.Sort();
			var spans = new List<DRange>();
			// Sorted crossings pair up as covered intervals: an outline crossing at 100 and 900
			// with a hole at 300 and 500 gives 100..300 and 500..900.
			for (var j = 0; j < currentSpan.Count; j += 2)
				spans.Add(new(currentSpan[j], currentSpan[j + 1]));
			// Merge(50), then drop intervals of 80 or less, per line and again after the
			// intersection.
			spans = spans.Merge(50).Where(a => a.Length > 80).ToList();
			mergedSpans = DRange.Intersection(mergedSpans, spans);
		}
		mergedSpans = mergedSpans.Where(a => a.Length > 80).ToList();
		if (mergedSpans.Count == 0)
			return Array.Empty<Span>();
		const double Gap = 10;
		const double StrokeLimit = 5;
		var tables = new List<Pline>();
		var poseSheet = mOp.ZeroPoseSheet;
		// Obstacles inside the Y band come from two sources. Planes with their bottom at this Z
		// contribute their formings as rectangles, but only formings reaching at least one
		// thickness below it. Planes lower than this Z contribute their outer contours.
		foreach (var entry in poseSheet.Entries)
		{
			if (entry.Ent is E3Plane plane)
			{
				var bound = entry.Bound;
				if (bound.ZMin.EQ(zpos))
				{
					var xfm = poseSheet[plane].XfmToMC * Matrix3.Translation(new(-mXShift, 0));
					foreach (var forming in plane.Formings)
					{
						var bf = new Bound3(forming.Bound.Hull, xfm);
						var pline = Pline.MakeRectangle(bf.XMin, bf.YMin, bf.XMax, bf.YMax);
						if (bf.ZMin > zpos - mTech.Thickness || pline.Bound.YMin > mBAYMax || pline.Bound.YMax < mBAYMin)
							continue;
						tables.Add(pline);
					}
				}
				else if (bound.ZMin < zpos - 0.1)
				{
					var xfm = plane.Xfm * poseSheet[plane].XfmToMC * Matrix3.Translation(new(-mXShift, 0));
					var pline = plane.Contours[0] * xfm;
					if (pline.Bound.YMin > mBAYMax || pline.Bound.YMax < mBAYMin)
						continue;
					tables.Add(pline);
				}
			}
		}
		// Obstacle X ranges are inflated by Gap, merged and removed from the spans; their ends are
		// the candidate hard positions.
		var tableSpan = tables.Select(a => new DRange(a.Bound.XMin, a.Bound.XMax)).Select(a => a.InflatedL(Gap)).Merge(0.1);
		foreach (var tspan in tableSpan)
			DRange.Subtract(mergedSpans, tspan);
		var spansAll = new List<Span>();
		var pos = new List<double>();
		foreach (var tspan in tableSpan)
		{
			pos.Add(tspan.Min);
			pos.Add(tspan.Max);
		}

		for (var i=0;i<mergedSpans.Count;i++)
		{
			var span = mergedSpans[i];
			// An end is hard if EQ, with mExtendTableGap as its second argument, matches it to an
			// obstacle end.
			var lowHardLimit = pos.Any(a => a.EQ(span.Min, mExtendTableGap));
			var highHardLimit = pos.Any(a => a.EQ(span.Max, mExtendTableGap));
			// A span with one hard end moves in 5 from that end and gains mExtendTableGap at the
			// other end. A span with no hard end gains at both ends; with two it stays the same.
			// With a gap of 20, 100..500 hard at 100 becomes 105..520.
			if (!(lowHardLimit && highHardLimit))
			{
				if (lowHardLimit)
				{
					span.Min += (float)StrokeLimit;
					span.Max += mExtendTableGap;
				}
				else if (highHardLimit)
				{
					span.Min -= mExtendTableGap;
					span.Max -= (float)StrokeLimit;
				}
				else
				{
					span.Min -= mExtendTableGap;
					span.Max += mExtendTableGap;
				}
			}
			// Spans that collapse are dropped; the flags kept are the ones decided before the
			// shift.
			if (span.Max > span.Min)
				spansAll.Add(new(span.Min, span.Max, lowHardLimit, highHardLimit));
		}
		return spansAll.OrderBy(a => a.Min).ToArray();
	}

	/// <summary>
	/// Height is including DieHeight.
	/// </summary>
	Pline[] ComputeOutline(double zLevel, bool noHoles = false)
	{
		// Holes are dropped when their bounding area is under 360 or when they are circles with a
		// radius under 15.
		bool Include(Pline pline)
		{
			if (pline.Bound.Area < 360)
				return false;
			if (pline.IsCircle)
			{
				var r = pline[0].Radius;
				if (r < 15)
					return false;
			}

			return true;
		}

		// Sets the shift applied to every outline here and later in ComputeSpans.
		mXShift = mOp.MappingPt.X;
		var baseplane = mTech.Model.Baseplane;
		var poseSheet = mOp.ZeroPoseSheet;
		var outlines = new List<Pline>();
		for (var i=0; i< mTech.Ents.Length;i++)
		{
			var ent = mTech.Ents[i];
			if (ent is E3Plane plane)
			{
				var xfm = poseSheet[i].XfmToMC;
				var ctr = plane.CenterPoint * xfm;
				var tv = plane.ThickVector.Normalized() * xfm;
				var zpos = ctr.Z;
				// Z is taken at the bottom face; a downward thickness vector means one thickness
				// comes off the centre's Z.
				if (tv.Z < 0) zpos -= mTech.Thickness;
				// Keeps flat planes only, with |tv.Z| > 0.99, about 8 degrees from Z, whose bottom
				// lies between 0 and this level, with 0.1 slack.
				if (!zpos.Between(-0.1, zLevel + 0.1) || Math.Abs(tv.Z) <= 0.99)
					continue;
				var xfm0 = plane.Xfm * xfm * Matrix3.Translation(new(-mXShift, 0));
				var flatOutline = plane.Contours[0] * xfm0;
				// Material reaching below Y = 0 adds to the lifted volume. Thickness × bound width
				// × bound height in mm³ times 1E-9 gives m³. This runs before the Y band check, so
				// parts outside the band still add weight. Each plane is counted once over all
				// levels.
				if (flatOutline.Bound.YMin < 0 && mLiftCounted.Add(i)) 
					mVolumeOfLifting += plane.Thickness * flatOutline.Bound.Width * flatOutline.Bound.Height * 1E-9;
				// Outlines wholly outside the aid's Y band are skipped.
				if (flatOutline.Bound.YMin > mBAYMax || flatOutline.Bound.YMax < mBAYMin)
					continue;
				outlines.Add(flatOutline);
				// Inner contours that pass Include are added unless noHoles is set;
				// ComputeOutlines always uses the default.
				if (!noHoles)
					outlines.AddRange(plane.Contours.Skip(1)
						.Where(Include)
						.Select(a => a * xfm0));
			}
			else if (ent is E3Flex flex)
			{
				var xfm = poseSheet[i].XfmToMC;
				var ctr = flex.Socket.Org * xfm;
				var tv = flex.Socket.VecZ * xfm;
				// A flex is used only when its FlexLie is zero, its socket lies flat and the
				// socket origin lies within this level plus half a thickness.
				if (!poseSheet[flex].FlexLie.IsZero() ||
				    !ctr.Z.Between(-0.1, zLevel + mTech.Thickness / 2 + 0.1) || Math.Abs(tv.Z) <= 0.99)
					continue;
				var xfm0 = Matrix3.To(flex.Socket) * poseSheet[flex].XfmToMC * Matrix3.Translation(new(-mXShift, 0));
				var outlines1 = flex.Trims.Select(a => a * xfm0).ToList();
				var bound = new Bound2(outlines1);
				if (bound.YMin > mBAYMax || bound.YMax < mBAYMin)
					continue;
				outlines.AddRange(outlines1);
			}
		}
		return outlines.ToArray();
	}

	/// <summary>
	/// Returns a list of all CSys with Z direction in Z axis.
	/// </summary>
	double[] ComputeZLevels()
	{
		// Collects the bottom-face Z of each plane whose thickness vector is AlignedTo Z, rounded
		// to 2 decimals so close levels merge; the array order is the set's and is not sorted.
		var poseSheet = mOp.ZeroPoseSheet;
		var ls = new HashSet<double>();
		for (var i=0; i<mTech.Ents.Length;i++)
		{
			var ent = mTech.Ents[i];
			if (ent is E3Plane plane)
			{
				var xfm = poseSheet[i].XfmToMC;
				var tv = plane.ThickVector * xfm;
				if (!tv.AlignedTo(Vector3.ZAxis)) continue;
				var zpos = (plane.CenterPoint * xfm).Z;
				if (tv.Z < 0) zpos -= mTech.Thickness;
				ls.Add(zpos.Round(2));
			}
		}
		return ls.ToArray();
	}

	/// <summary>
	/// Returns 1 or BACountToPlace. Reading Flats first fills mVolumeOfLifting. The moment is
	/// weight × 9.81 × the overhang -Bound.YMin in metres, ÷ 2 ÷ 500. For 2 L at density 7.85 and
	/// YMin -800: 15.7 × 9.81 × 0.8 / 2 / 500 ≈ 0.12, so the stroke checks decide.
	/// </summary>
	int ComputeBACount()
	{
		_ = Flats;
		if (mMC.BendAids.Count(a => a.Kind != BendAidDef.EKind.NIL) == 1) return 1;
		var density = mTech.Owner.Info.Material.Density;
		var vol = mVolumeOfLifting * 1_000; // convert to L
		var weight = density * vol;
		var required = weight * 9.81 * (-mOp.Bound.YMin * 0.001) / 2 / 500;
		if (required > 1) return BACountToPlace;
		var xStroke = mOp.Bound.XMax - mOp.Bound.XMin;
		var yStroke = -mOp.Bound.YMin;
		// A thickness between 1.5 and 2 matches neither size rule.
		if (mTech.Thickness <= 1.5 && xStroke >= 1500 && yStroke >= 700)
			return BACountToPlace;
		if (mTech.Thickness >= 2 && xStroke >= 2000 && yStroke >= 700)
			return BACountToPlace;
		return 1;
	}

	/// <summary>
	/// A count of -1 parks both aids and stops. A single aid is placed if only one fits, one is
	/// requested, or a side is -1, and any aid left disabled is parked. Two are placed when that
	/// branch is skipped, or when more fit and the single aid is unstable, if both sides have aids.
	/// </summary>
	void PlaceBAImp(int requiredBACnt, double zLevel, Span[] spans, int leftIdx, int rightIdx, Span stroke)
	{
		var bapossible = GetBACntPossible(spans);
		if (bapossible == -1)
		{
			ParkBA(leftIdx, rightIdx, DRange.Empty, stroke);
			return;
		} // no bend limit

		var requireSingle = true;
		if (bapossible == 1 || requiredBACnt == 1 || leftIdx == -1 || rightIdx == -1)
		{
			var idx = PlaceSingleBA(zLevel, spans, leftIdx, rightIdx, stroke);
			ParkBAIfRequired(leftIdx, rightIdx, DRange.Empty, stroke);
			requireSingle = bapossible > 1 && IsSingleBAUnstable(idx, spans);
		}

		if (requireSingle && HasBendAid(leftIdx) && HasBendAid(rightIdx))
			PlaceTwoBA(zLevel, spans, leftIdx, rightIdx);
	}

	bool HasBendAid(int idx) => idx != -1 && mMC.BAKind[idx] != BendAidDef.EKind.NIL;

	/// <summary>
	/// Against the hull of all spans, the aid is unstable if it lies outside, outside 0.2..0.8 of
	/// it, or with more than 700 free beyond its half width on a side; hull 0..2000, X 1000, width
	/// 120 gives 940.
	/// </summary>
	bool IsSingleBAUnstable(int idx, Span[] spans)
	{
		var range = new DRange(spans.Select(a => a.Range));
		var rmin = range.Min;
		var rmax = range.Max;
		var x = mOp.BAPos[idx].X;
		var ratio = x.LieOn(rmin, rmax);
		if (ratio < 0 || ratio > 1) return true;
		return Math.Abs(0.5 - ratio) > 0.3 || Math.Max((x - mBAWidth / 2) - rmin, (rmax - x - mBAWidth / 2)) > 700;
	}

	/// <summary>
	/// Enables both aids. The left aid aims at the first placeable span's low end and the right at
	/// the last one's high end, each inset half a width, and the two stay at least mBAGapToNext
	/// apart.
	/// </summary>
	void PlaceTwoBA(double zLevel, Span[] inputSpans, int leftIdx, int rightIdx)
	{
		var left = mOp.BAPos[leftIdx];
		var right = mOp.BAPos[rightIdx];
		left.Enabled = right.Enabled = true;
		var spans = inputSpans.OrderBy(a => a.Min).ToArray();
		var targetLeftSpan = GetSpanFirstOrDefault(spans, CanPlaceBA);
		var targetRightSpan = GetSpanLastOrDefault(spans, CanPlaceBA);
		// If both aims fall in one span shorter than two widths, the other aid takes the outermost
		// span on its side, even if that span fails CanPlaceBA.
		if (targetLeftSpan.Equals(targetRightSpan) && targetLeftSpan.Length < 2 * mBAWidth)
		{
			var lastspan = spans.Last();
			if (lastspan.Equals(targetLeftSpan))
				targetLeftSpan = spans.First();
			else
				targetRightSpan = lastspan;
		}
		var targetLeftPos = targetLeftSpan.Min + mBAWidth / 2;
		var targetRightPos = Math.Max(targetLeftPos + mBAGapToNext, targetRightSpan.Max - mBAWidth / 2);

		// After a collision the left footprint's right edge is aligned with its span's high end;
		// for the right aid, its left edge is aligned with its span's low end while staying a gap
		// above the left.
		if (IsColliding(spans, targetLeftPos, true))
			targetLeftPos = targetLeftSpan.Max - mLeftRange.Max;

		if (IsColliding(spans, targetRightPos, false))
			targetRightPos = Math.Max(targetLeftPos + mBAGapToNext, targetRightSpan.Min - mRightRange.Min);

		left.X = (float)targetLeftPos.Round(0);
		right.X = (float)targetRightPos.Round(0);
		// NaN Z, meaning no qualifying level, keeps the existing Z.
		if (!zLevel.IsNaN())
			left.Z = right.Z = (float)zLevel;
	}

	/// <summary>
	/// True with no hard end, with one hard end and length over half a width, or with length over a
	/// full width; for width 120, a one-sided span needs more than 60.
	/// </summary>
	bool CanPlaceBA(Span span) => (!span.LowHardLimit && !span.HighHardLimit)
									   || (span.LowHardLimit ^ span.HighHardLimit) && span.Length > mBAWidth / 2
									   || span.Length > mBAWidth;

	/// <summary>
	/// Begins at the middle of the longest span, then takes the hull's middle if the spans cover a
	/// width-wide window there by over half a width without collision. If it still collides, it
	/// goes flush with the low end of the first span, in length order, lacking a hard high end. If
	/// that also collides, it goes flush with the high end of the first span lacking a hard low
	/// end.
	/// </summary>
	int PlaceSingleBA(double zLevel, Span[] inputSpans, int leftIdx, int rightIdx, Span stroke)
	{
		var spans = inputSpans.OrderByDescending(a => a.Length).ToArray();
		var espan1 = spans.First().Mid;
		var isLeft = LeftBA(espan1);
		var bar = new DRange(spans.Select(a => a.Range));
		var baspan = new DRange(bar.Mid - mBAWidth/2, bar.Mid + mBAWidth/2);
		double ToDestSpan(Span a) => a.Range.OverlapDist(baspan);
		if (spans.Sum(ToDestSpan) > 0.5 * mBAWidth && !IsColliding(spans, bar.Mid, isLeft))
		{
			espan1 = bar.Mid;
			isLeft = LeftBA(espan1);
		}

		if (IsColliding(spans, espan1, isLeft))
		{
			var lowerHardLim = GetSpanFirstOrDefault(spans, a => !a.HighHardLimit);
			isLeft = LeftBA(lowerHardLim.Min + mBAWidth / 2);
			espan1 = lowerHardLim.Min - (isLeft ? mLeftRange.Min : mRightRange.Min);
		}
		if (IsColliding(spans, espan1, isLeft))
		{
			var upperHardLim = GetSpanFirstOrDefault(spans, a => !a.LowHardLimit);
			isLeft = LeftBA(upperHardLim.Max - mBAWidth / 2);
			espan1 = upperHardLim.Max - (isLeft ? mLeftRange.Max : mRightRange.Max);
		}

		var idx = isLeft ? leftIdx : rightIdx;
		var ba = mOp.BAPos[idx];
		ba.Enabled = true;
		ba.X = (float)espan1.Round(0);
		if (!zLevel.IsNaN()) ba.Z = (float)zLevel;
		return idx;
		// The right index wins when the left is -1. The left wins when the right is -1, when the
		// position is below the stroke middle and the left has an aid, or when the right has no
		// aid.
		bool LeftBA(double zPos)
		{
			if (leftIdx == -1)
				return false;
			if (rightIdx == -1)
				return true;
			return zPos < stroke.Mid && HasBendAid(leftIdx) || !HasBendAid(rightIdx);
		}
	}

	/// <summary>
	/// A default Span is 0..0, so a zero length means no match and the first span is used; an empty
	/// array throws.
	/// </summary>
	Span GetSpanFirstOrDefault(Span[] spans, Func<Span, bool> comp)
	{
		var result = spans.FirstOrDefault(comp);
		return result.Length.EQ(0)
			? spans.First()
			: result;
	}
	/// <summary>
	/// Same fallback on the last span.
	/// </summary>
	Span GetSpanLastOrDefault(Span[] spans, Func<Span, bool> comp)
	{
		var result = spans.LastOrDefault(comp);
		return result.Length.EQ(0)
			? spans.Last()
			: result;
	}

	/// <summary>
	/// Places the side's footprint at pos and reports a collision when it passes a hard end of any
	/// span it overlaps, comparing values rounded to whole units; soft ends may be passed.
	/// </summary>
	bool IsColliding(IList<Span> inputSpans, double pos, bool left)
	{
		var baSpan = (left ? mLeftRange : mRightRange).Translated(pos);
		var curSpans = inputSpans.Where(a => a.Range.Overlaps(baSpan));
		foreach (var span in curSpans)
		{
			if (span.LowHardLimit && baSpan.Min.Round(0) < span.Min.Round(0))
				return true;
			if (span.HighHardLimit && baSpan.Max.Round(0) > span.Max.Round(0))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Minus one is returned if bend aid is not necessary due to the op.
	/// </summary>
	int GetBACntPossible(Span[] spans)
	{
		// -1 means no aid: no spans, or an op that needs no gauges, swings the baseplane down,
		// bumps, or has an internal angle under twice (90 − MaxAngle) degrees, which is 90 degrees
		// for a MaxAngle of 45.
		if (spans == null || spans.Length == 0)
			return -1;
		var half = (90 - mBADef.MaxAngle) * 2;
		if (!mOp.NeedsGauges || mOp.DoesBaseplaneSwingDown || mOp.IntAngle < half.D2R() - 1E-6 || mOp.IsBumping)
			return -1;
		// Total length over width, truncated and clamped to 1..BACountToPlace.
		var count = ((int)(spans.Sum(a => a.Length) / mBAWidth)).Clamp(1, BACountToPlace);
		// At 1, a lone unplaceable span returns -1, and several spans are counted over their hull:
		// 100..200 and 400..500 with width 120 give 1 by length but 3 by hull, before clamping.
		if (count == 1)
		{
			if (spans.Length == 1 && !CanPlaceBA(spans[0]))
				return -1;
			if (spans.Length > 1)
			{
				var range = new DRange(spans.Select(a => a.Range));
				return ((int)(range.Length / mBAWidth)).Clamp(1, BACountToPlace);
			}
		}

		return count;
	}

	/// <summary>
	/// fullSpan keeps the footprint inside the stroke: -1500..1500 with XExtent -40..60 gives
	/// -1460..1440. The keep-out is the op bound widened by half a width, narrowed to opSpan on any
	/// side with more than a width of room.
	/// </summary>
	void ParkBA(int leftIdx, int rightIdx, DRange opSpan, Span stroke, bool considerOtherBendForPark = false)
	{
		var xExtentMin = mBADef.XExtent.Min;
		var xExtentMax = mBADef.XExtent.Max;
		var fullRange = new Span(stroke.Min - xExtentMin, stroke.Max - xExtentMax, stroke.LowHardLimit,
			stroke.HighHardLimit);
		var fullSpan = fullRange.Range;
		var baHalf = mBAWidth / 2;
		var min = mOp.Bound.XMin - baHalf;
		var max = mOp.Bound.XMax + baHalf;
		if (!opSpan.IsEmpty)
		{
			if (opSpan.Min - fullSpan.Min > mBAWidth)
				min = opSpan.Min - baHalf;
			if (fullSpan.Max - opSpan.Max > mBAWidth)
				max = opSpan.Max + baHalf;
		}

		var isLeftRequired = leftIdx != -1;
		var isRightRequired = rightIdx != -1;
		// If the keep-out is wider than the range, the aids go to its two ends and Enabled is not
		// changed.
		if (fullSpan.Length < max - min)
		{
			if (isLeftRequired) mOp.BAPos[leftIdx].X = (float)fullSpan.Min.Round(0);
			if (isRightRequired) mOp.BAPos[rightIdx].X = (float)fullSpan.Max.Round(0);
			return;
		}

		if (isLeftRequired && isRightRequired)
		{
			// If the keep-out passes the high end, the right aid parks over the full range first
			// and the left one then stays a gap below it; otherwise the order flips. Limits come
			// from the neighbouring index.
			if (max > fullSpan.Max)
			{
				TryLeft(rightIdx, true);
				TryRight(leftIdx);
			}
			else
			{
				TryRight(leftIdx, true);
				TryLeft(rightIdx);
			}
		}
		else if (isLeftRequired)
		{
			TryRight(leftIdx);
		}
		else if (isRightRequired)
		{
			TryLeft(rightIdx);
		}


		// The range runs from fullSpan.Min to a gap below the next aid's X (or below
		// fullSpan.Max), minus the keep-out. The aid is disabled. It takes the other op's X if in
		// range, keeps its own if in range, or moves to the middle of the longest piece; with no
		// piece left it stays.
		void TryRight(int idx, bool fullrange = false)
		{
			if (!HasBendAid(idx))
				return;
			var rspans = new List<DRange> { new(fullSpan.Min, (fullrange ? fullSpan.Max : mOp.BAPos[idx + 1].X) - mBAGapToNext) };
			DRange.Subtract(rspans, new(min, max));
			var pos = mOp.BAPos[idx];
			pos.Enabled = false;
			if (considerOtherBendForPark)
			{
				// The first op refers to the next op and the others to the previous one. X is not
				// copied for an aid that follows the previous op's X unless this is the first op.
				var oth = mOp.SeqNo == 0 ? mOp.NextOp : mOp.PrevOp;
				if (rspans.Any(a => a.Contains(oth.BAPos[idx].X)))
				{
					if (mOp.SeqNo == 0 || !pos.IsXFollowingPrev)
						pos.X = oth.BAPos[idx].X;
					return;
				}
			}

			if (rspans.Any(a => a.Contains(pos.X)) || rspans.Count == 0)
				return;
			pos.X = (float)rspans
				.MaxBy(a => a.Length).Mid.Round(0);
		}

		// Mirrors TryRight: the range starts a gap above the previous aid's X (or above
		// fullSpan.Min) and ends at fullSpan.Max.
		void TryLeft(int idx, bool fullrange = false)
		{
			if (!HasBendAid(idx))
				return;
			var rspans = new List<DRange> { new((fullrange ? fullSpan.Min : mOp.BAPos[idx - 1].X) + mBAGapToNext, fullSpan.Max) };
			DRange.Subtract(rspans, new(min, max));
			var pos = mOp.BAPos[idx];
			pos.Enabled = false;
			if (considerOtherBendForPark)
			{
				var oth = mOp.SeqNo == 0 ? mOp.NextOp : mOp.PrevOp;
				if (rspans.Any(a => a.Contains(oth.BAPos[idx].X)))
				{
					if (mOp.SeqNo == 0 || !pos.IsXFollowingPrev)
						pos.X = oth.BAPos[idx].X;
					return;
				}
			}
			if (rspans.Any(a => a.Contains(pos.X)) || rspans.Count == 0)
				return;
			pos.X = (float)rspans
				.MaxBy(a => a.Length).Mid.Round(0);
		}
	}

	/// <summary>
	/// Aids 0, 1 and 2 run from low X to high X. The case is the smaller of NOptimal and the
	/// possible count, and every park takes the other op's positions into account.
	/// </summary>
	void Place3BA()
	{
		var stroke = FullSpan;
		var (zPos, spans) = GetSpanData(stroke);
		var barendCount = Math.Min(NOptimal, GetBACntPossible(spans));
		var fullSpan = new DRange(spans.Select(a => a.Range));

		// The range above aid idx, starting 10 beyond its half width with a hard low end, so that
		// others park on that side.
		Span GetLeftLimitSpan(int idx) => new(mOp.BAPos[idx].X + mBAWidth / 2 + 10, stroke.Max, true, false);
		Span GetRightLimitSpan(int idx) => new(stroke.Min, mOp.BAPos[idx].X - mBAWidth / 2 - 10, false, true);

		void ParkOnLeft(int idx) => ParkBA(idx, -1, DRange.Empty, stroke, true);
		void ParkOnRight(int idx) => ParkBA(-1, idx, DRange.Empty, stroke, true);
		void ParkOnLeftThenRight(int leftIdx, int rightIdx)
		{
			ParkOnLeft(leftIdx);
			ParkOnRight(rightIdx);
		}

		void ParkBoth(int leftIdx, int rightIdx, Span strokeSpan) => ParkBA(leftIdx, rightIdx, DRange.Empty, strokeSpan, true);

		switch (barendCount)
		{
			case -1:
				// 1 and 2 park over the whole stroke, 0 parks low, then 1 and 2 park again above
				// where 0 settled.
				ParkBoth(1, 2, stroke);
				ParkOnLeft(0);
				ParkBoth(1, 2, GetLeftLimitSpan(0));
				break;
			case 1:
				// With both side indices 0, aid 0 is the one placed; 1 and 2 then park above it.
				PlaceSingleBA(zPos, spans, 0, 0, stroke);
				ParkBoth(1, 2, GetLeftLimitSpan(0));
				break;
			case 2:

				// The pair is chosen by the hull's middle: below 0 it uses 0 and 1, otherwise 1
				// and 2, and the spare aid parks on the far side.
				if (fullSpan.Mid < 0)
				{
					PlaceTwoBA(zPos, spans, 0, 1);
					ParkOnRight(2);
				}
				else
				{
					PlaceTwoBA(zPos, spans, 1, 2);
					ParkOnLeft(0);
				}
				break;
			case 3:
				// The middle aid is placed first. Its footprint is cut from the spans with both
				// ends hard, so it acts as an obstacle for the outer aids. The remaining count,
				// capped at 2, picks parking, aid 2 alone, or aids 0 and 2.
				PlaceSingleBA(zPos, spans, 1, 1, stroke);
				var bapos = mOp.BAPos[1];
				var strokeSpan = new Span(bapos.X - mBAWidth / 2, bapos.X + mBAWidth / 2, true, true);
				var spanList = spans.ToList();
				Span.Subtract(spanList, strokeSpan);
				spans = spanList.ToArray();
				var barendCount3 = Math.Min(2, GetBACntPossible(spans));
				if (barendCount3 <= 0)
				{
					ParkOnLeftThenRight(0, 2);
				}
				else if (barendCount3 == 1)
				{
					PlaceSingleBA(zPos, spans, 2, 2, stroke);
					ParkOnLeft(0);
				}
				else if (barendCount3 == 2)
				{
					PlaceTwoBA(zPos, spans, 0, 2);
				}
				break;
		}
	}

	public void DoPlace()
	{
		// All aids are reset to X NaN and Z 0 before a path is chosen.
		mOp.BAPos.ForEach(a =>
		{
			a.X = float.NaN;
			a.Z = 0;
		});
		// Three active aids use Place3BA; with BACount 3 and fewer active, the first and last
		// active indices form the pair.
		if (mMC.BendAids.Count(a => a.Kind != BendAidDef.EKind.NIL) == 3)
		{
			Place3BA();
			return;
		}
		var leftBAIdx = 0;
		var rightBAIdx = 1;
		if (mMC.BACount == 3)
		{
			leftBAIdx = mMC.BendAids.IndexOf(a => a.Kind != BendAidDef.EKind.NIL);
			rightBAIdx = mMC.BendAids.LastIndexOf(a => a.Kind != BendAidDef.EKind.NIL);
		}

		// The stroke is split at X = 0. Aids 0 and 1 use the low half, hard at 0; aids 2 and 3 use
		// the high half, hard from 0. Each pair's count is limited to its active aids.
		if (mMC.IsTandem)
		{
			var spanx = new Span(mMC.BAXStroke.Min, 0, false, true);
			var (zPos, spans) = GetSpanData(spanx);
			var cnt = mMC.BendAids.Take(2).Count(a => a.Kind != BendAidDef.EKind.NIL);
			PlaceBAImp(Math.Min(NOptimal, cnt), zPos, spans, 0, 1, spanx);
			spanx = new Span(0, mMC.BAXStroke.Max, true, false);
			(zPos, spans) = GetSpanData(spanx);
			cnt = mMC.BendAids.Skip(2).Take(2).Count(a => a.Kind != BendAidDef.EKind.NIL);
			PlaceBAImp(Math.Min(NOptimal, cnt), zPos, spans, 2, 3, spanx);
		}
		else
		{
			// Empty tells GetSpanData to clip to the full machine stroke.
			var (zPos, spans) = GetSpanData(Span.Empty);
			PlaceBAImp(NOptimal, zPos, spans, leftBAIdx, rightBAIdx, FullSpan);
		}
	}

	/// <summary>
	/// Uses the caller's spans only if at least the computed count fits, so -1 always fails;
	/// GetSpanData supplies only Z, and indices 0 and 1 are used.
	/// </summary>
	public bool TryPlaceBA(Span[] spans)
	{
		var th = ComputeBACount();
		var count = GetBACntPossible(spans);
		if (count < th)
			return false;
		var (zPos, _) = GetSpanData(Span.Empty);
		PlaceBAImp(NOptimal, zPos, spans, 0, 1, FullSpan);
		return true;
	}

	/// <summary>
	/// Only aids that are given and not enabled are parked; an empty stroke stands for the full
	/// stroke.
	/// </summary>
	public void ParkBAIfRequired(int leftIdx, int rightIdx, DRange opSpan, Span stroke)
	{
		var left = leftIdx == -1 || mOp.BAPos[leftIdx].Enabled ? -1 : leftIdx;
		var right = rightIdx == -1 || mOp.BAPos[rightIdx].Enabled ? -1 : rightIdx;
		if (left == -1 && right == -1)
			return;
		ParkBA(left, right, opSpan, stroke.IsEmpty ? FullSpan : stroke, true);
	}

	/// <summary>
	/// Up to 2 aids per half on tandem machines, otherwise up to BACount.
	/// </summary>
	int BACountToPlace => mMC.IsTandem ? 2 : mMC.BACount;
	Span FullSpan => new(mMC.BAXStroke, false, false);


}
