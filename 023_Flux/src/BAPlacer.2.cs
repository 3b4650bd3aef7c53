/*
 * Places and parks the bend aids of one bend op along the machine's X stroke. Flats builds flat
 * outlines for each Z level once; building them also sets mXShift and adds up mVolumeOfLifting,
 * which later steps read. ComputeSpans scans those outlines along two lines in the aid's Y band to
 * find free X spans, cuts out table zones and marks the ends next to them as hard. DoPlace resets
 * every aid, then takes the three-aid, tandem or plain path. Each path gets a count from
 * ComputeBACount and GetBACntPossible, places one or two aids and parks the unused ones outside
 * the op's bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;
public class BAPlacer
{
	/// <summary>
	/// An X interval whose ends may be hard limits, meaning ends an aid's footprint must not cross
	/// (see IsColliding); Translated, Intersected and Subtract carry the flags along with the ends.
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
		/// Reversed bounds are swapped, so every Span built here has Min &lt;= Max; a Span with Min
		/// &gt; Max comes only from the private constructor behind Empty.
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
		/// The char is never read; it only gives Empty its own signature. MaxValue and MinValue
		/// make IsEmpty true, and any intersection with Empty stays empty.
		/// </summary>
		private Span(char x)
		{
			Min = double.MaxValue;
			Max = double.MinValue;
			LowHardLimit = HighHardLimit = false;
		}

		/// <summary>
		/// An asterisk before or after the range marks a hard low or high end.
		/// </summary>
		public override string ToString() => $"{(LowHardLimit ? "*" : "")}{Min.ToS(2)}:{Max.ToS()}{(HighHardLimit ? "*" : "")}";

		/// <summary>
		/// Compares bounds with EQ and ignores the hard flags; PlaceTwoBA uses this to tell whether
		/// its first and last target spans are the same span.
		/// </summary>
		public bool Equals(Span other) => Min.EQ(other.Min) && Max.EQ(other.Max);

		public Span Translated(double shift) => new(Min + shift, Max + shift, LowHardLimit, HighHardLimit);

		/// <summary>
		/// Each hard flag is set if either input has it, so clipping to a stroke with a hard end
		/// marks that end on every clipped span, even one the stroke did not cut. Disjoint inputs
		/// give Empty.
		/// </summary>
		public Span Intersected(Span other)
		{
			var min = Math.Max(Min, other.Min);
			var max = Math.Min(Max, other.Max);
			return min <= max
				? new(min, max, LowHardLimit || other.LowHardLimit, HighHardLimit || other.HighHardLimit)
				: Empty;
		}

		/// <summary>
		/// Cuts sub out of every span in place. Walking backward means Insert at idx only shifts
		/// entries already visited. The 1E-6 slack treats touching ends as no overlap. Example:
		/// 0..100 minus 40..60 leaves 0..40 with sub's high flag at 40 and 60..100 with sub's low
		/// flag at 60.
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
						spans[idx] = new(sub.Max, span.Max, sub.LowHardLimit, span.HighHardLimit);
						spans.Insert(idx, new(span.Min, sub.Min, span.LowHardLimit, sub.HighHardLimit));
					}
				}
			}
			// Also drops any Empty entries the caller passed in, because the overlap test above
			// never matches them.
			spans.RemoveIf(a => a.IsEmpty);
		}

		public bool IsEmpty => Min > Max;
		public DRange Range => new(Min, Max);
		public double Length => Max - Min;
		public double Mid => (Min + Max) / 2;

		/// <summary>
		/// GetSpanData reads an Empty stroke as the full machine stroke, which is how DoPlace and
		/// TryPlaceBA ask for it.
		/// </summary>
		public static Span Empty = new('E');
	}

	(double level, Pline[] outlines)[] _outlines;
	(double level, Figure figure)[] _flatFigures;
	(double level, Span[] spans) _spanData;

	/// <summary>
	/// Machine units per pixel in ComputeFlatFigure; a 1000 by 400 bound renders at 250 by 100
	/// pixels.
	/// </summary>
	internal const int BAScale = 4;
	readonly BendOp mOp;
	readonly BendTech mTech;
	readonly BendMachine mMC;
	readonly BendAidDef mBADef;
	readonly double mBAWidth, mBAGapToNext, mBAYMin, mBAYMax, mBAYMid;
	/// <summary>
	/// Set from MappingPt.X in ComputeOutline, so it is valid only after Flats is built;
	/// SpanDataWithPartCenter reads Flats before ComputeSpans uses this value.
	/// </summary>
	double mXShift;
	/// <summary>
	/// Summed over all levels while outlines are built and read by ComputeBACount.
	/// </summary>
	double mVolumeOfLifting;
	readonly DRange mLeftRange, mRightRange;
	/// <summary>
	/// Gap between the table's XMax and the aid's XExtent.Max, truncated to int; ComputeSpans uses
	/// it to match span ends to table edges and to widen spans.
	/// </summary>
	readonly int mExtendTableGap;
	/// <summary>
	/// Entity indices already added to mVolumeOfLifting; the check relies on the value that
	/// HashSet.Add returns.
	/// </summary>
	readonly HashSet<int> mLiftCounted = new();

	/// <summary>
	/// Takes its geometry from the first bend aid whose kind is not None; First throws if there is
	/// none. Width is twice the larger side of XExtent: for XExtent -40..60 the width is 120 and
	/// the gap to the next aid is 130. The Y band is the table's Y range widened by 30 on each
	/// side.
	/// </summary>
	public BAPlacer(BendOp op)
	{
		mOp = op;
		mTech = mOp.Owner;
		mMC = mTech.BMachine;
		mBADef = mMC.BendAids.First(a => a.Kind != BendAidKind.None);
		mBAWidth = 2 * Math.Max(-mBADef.XExtent.Min, mBADef.XExtent.Max);
		mBAGapToNext = mBAWidth + 10;
		mBAYMin = mBADef.Table.YMin - 30;
		mBAYMax = mBADef.Table.YMax + 30;
		mBAYMid = (mBAYMin + mBAYMax) / 2;
		mLeftRange = mRightRange = mBADef.XExtent;
		mExtendTableGap = (int)(mBADef.XExtent.Max - mBADef.Table.XMax);
	}

	/// <summary>
	/// Built on first read; the side effects of building it (mXShift, mVolumeOfLifting) are needed
	/// by ComputeSpans and ComputeBACount.
	/// </summary>
	public (double level, Pline[] outlines)[] Flats => _outlines ?? (_outlines = ComputeOutlines());

	public (double level, Figure)[] FlatFigures => _flatFigures ?? (_flatFigures = Flats.Select(a => (a.level, ComputeFlatFigure(a.outlines))).ToArray());

	/// <summary>
	/// Returns spans in machine X: each span is shifted back by MappingPt.X, clipped to the stroke
	/// (Empty means FullSpan), and empties are dropped. If no level qualifies it returns NaN with
	/// no spans, so GetBACntPossible gives -1.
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
	/// Recomputed on every read, and each read also forces Flats.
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
			// Levels are tried in Flats order, and ComputeSpans runs lazily up to the first level
			// whose spans add up to more than a quarter of an aid width. If none qualifies,
			// FirstOrDefault gives (0, null), the cache stays unset and the search runs again on
			// the next read.
			if (_spanData.spans == null)
				_spanData = Flats.Select(a => (a.level, ComputeSpans(a.level, a.outlines)))
					.FirstOrDefault(a => a.Item2.Sum(b => b.Length) > mBAWidth / 4);
			return _spanData;
		}
	}

	/// <summary>
	/// Fills the closed outlines white on a black antialiased background, at one pixel per BAScale
	/// units, rounded to the nearest pixel.
	/// </summary>
	Figure ComputeFlatFigure(Pline[] outlines)
	{
		var mesh = new Mesh2(outlines, closedForm: true);
		var flat = new SimpleVM(() => { Lux.Color = Color32.White; Lux.FillMesh(mesh); });
		var bnd = new Bound2(outlines);
		var scene = new Scene(flat, bnd) { Antialias = true, BgrdColor = Color32.Black };
		var w = (int)(bnd.Width / BAScale + 0.5);
		var h = (int)(bnd.Height / BAScale + 0.5);
		return Lux.RenderToFigure(scene, Geo.P2N(w, h));
	}

	(double, Pline[])[] ComputeOutlines() => ComputeZLevels().Select(a => (a - mOp.DieHeight, ComputeOutline(a))).ToArray();

	/// <summary>
	/// Scans the outlines along two horizontal lines: one at the band's middle Y, one offset by
	/// half an aid width. Since c0 and c1 are one unit apart starting at X = 0, LieOn yields X
	/// directly. A span must be covered on both lines to survive. Table zones are then cut out and
	/// the ends are graded as hard or soft.
	/// </summary>
	Span[] ComputeSpans(double level, Pline[] outlines)
	{
		const double SpanHalf = 99_999;
		// Levels are stored minus DieHeight; adding it back gives the Z that entity bounds are
		// compared with.
		var zpos = level + mOp.DieHeight;
		var c0 = new Point2(0, mBAYMid);
		var c1 = new Point2(1, mBAYMid);
		// Starts from a practically unbounded range, so the first intersection keeps the first
		// line's spans.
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
				// An odd crossing count cannot be paired into inside and outside, so that outline
				// is skipped on this line.
				if (isns.Count.IsOdd())
					continue;
				currentSpan.AddRange(isns.Select(a => a.Item1.LieOn(aCen0, aCen1)).ToList());
			}

			currentSpan.Sort();
			var spans = new List<DRange>();
			// Sorted crossings pair into covered intervals: an outer contour crossing at 100 and
			// 900 with a hole crossing at 300 and 500 gives 100..300 and 500..900.
			for (var j = 0; j < currentSpan.Count; j += 2)
				spans.Add(new(currentSpan[j], currentSpan[j + 1]));
			// Applied per line and again after intersecting: Merge(50), then intervals of length
			// 80 or less are dropped.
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
		// Obstacles in the Y band come from two sources. Planes whose bottom is at this Z
		// contribute their formings as rectangles, but only formings reaching at least one
		// thickness below it. Planes lying lower than this Z contribute their outer contours.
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
		// Obstacle X ranges are inflated by Gap, merged and subtracted from the spans; their ends
		// become the positions checked for hard limits.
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
			// An end is hard when EQ, given mExtendTableGap as its second argument, matches it to
			// any obstacle end.
			var lowHardLimit = pos.Any(a => a.EQ(span.Min, mExtendTableGap));
			var highHardLimit = pos.Any(a => a.EQ(span.Max, mExtendTableGap));
			// With one hard end, the span moves 5 in from that end and grows by mExtendTableGap at
			// the free end. With no hard end it grows at both ends; with two it is unchanged.
			// Example, gap 20: 100..500 hard at 100 becomes 105..520.
			if (!(lowHardLimit && highHardLimit))
			{
				if (lowHardLimit)
				{
					span.Min += StrokeLimit;
					span.Max += mExtendTableGap;
				}
				else if (highHardLimit)
				{
					span.Min -= mExtendTableGap;
					span.Max -= StrokeLimit;
				}
				else
				{
					span.Min -= mExtendTableGap;
					span.Max += mExtendTableGap;
				}
			}
			// Drops spans that shrink to nothing; the flags kept are the ones found before the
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
		// Hole filter: drops contours whose bounding area is under 360 and circles with a radius
		// under 15.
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

		// Fixes the shift used for every outline here and, later, by ComputeSpans.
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
				// Measures Z at the bottom face: when the thickness vector points down, one
				// thickness is taken off the centre's Z.
				if (tv.Z < 0) zpos -= mTech.Thickness;
				// Keeps planes that lie flat (|tv.Z| > 0.99, within about 8 degrees of Z) with
				// their bottom between 0 and this level, allowing 0.1 either way.
				if (!zpos.Between(-0.1, zLevel + 0.1) || Math.Abs(tv.Z) <= 0.99)
					continue;
				var xfm0 = plane.Xfm * xfm * Matrix3.Translation(new(-mXShift, 0));
				var flatOutline = plane.Contours[0] * xfm0;
				// Counts plane volume below Y = 0 in m³, before the band check. Each plane is
				// counted once over all levels.
				if (flatOutline.Bound.YMin < 0 && mLiftCounted.Add(i)) 
					mVolumeOfLifting += plane.Thickness * flatOutline.Bound.Width * flatOutline.Bound.Height * 1E-9;
				// Outlines wholly outside the aid's Y band are left out.
				if (flatOutline.Bound.YMin > mBAYMax || flatOutline.Bound.YMax < mBAYMin)
					continue;
				outlines.Add(flatOutline);
				// Inner contours that pass Include follow the outer one unless noHoles is set;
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
				// A flex counts only if its FlexLie is zero, its socket lies flat and the socket
				// origin is within this level plus half a thickness.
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
		// Bottom-face Z of each plane whose thickness vector is AlignedTo Z, rounded to 2 decimals
		// so near-equal levels merge in the set; the array follows the set's order and is not
		// sorted.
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
	/// Gives 1 or BACountToPlace. Flats is read first because building it fills mVolumeOfLifting.
	/// The moment is weight × 9.81 × the overhang (-Bound.YMin in metres), then ÷ 2 ÷ 500. Example:
	/// 2 L at density 7.85 with YMin -800 gives 15.7 × 9.81 × 0.8 / 2 / 500 ≈ 0.12, so the stroke
	/// tests decide.
	/// </summary>
	int ComputeBACount()
	{
		_ = Flats;
		if (mMC.BendAids.Count(a => a.Kind != BendAidKind.None) == 1) return 1;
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
	/// A count of -1 parks both aids. One aid is placed when only one fits, one is asked for, or a
	/// side is -1; aids that stay disabled are then parked. Two are placed when that branch is
	/// skipped, or when more fit and the single aid is unstable, provided both sides have an aid.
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

	bool HasBendAid(int idx) => idx != -1 && mMC.BAKind[idx] != BendAidKind.None;

	/// <summary>
	/// Judges the aid against the hull of all spans. It is unstable outside the hull, outside
	/// 0.2..0.8 of it, or with more than 700 beyond its half width on either side. Example: hull
	/// 0..2000, X 1000, width 120: 940 &gt; 700.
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
	/// Enables both aids. The left aim is the low end of the first placeable span, the right aim
	/// the high end of the last one, each inset by half a width, at least mBAGapToNext apart.
	/// </summary>
	void PlaceTwoBA(double zLevel, Span[] inputSpans, int leftIdx, int rightIdx)
	{
		var left = mOp.BAPos[leftIdx];
		var right = mOp.BAPos[rightIdx];
		left.Enabled = right.Enabled = true;
		var spans = inputSpans.OrderBy(a => a.Min).ToArray();
		var targetLeftSpan = GetSpanFirstOrDefault(spans, CanPlaceBA);
		var targetRightSpan = GetSpanLastOrDefault(spans, CanPlaceBA);
		// When both aims fall in one span shorter than two widths, the other aid takes the
		// outermost span on its side, even if that span fails CanPlaceBA.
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

		// On collision the left footprint's right edge is aligned with the span's high end; the
		// right footprint's left edge is aligned with its span's low end, still a gap from the
		// left aid.
		if (IsColliding(spans, targetLeftPos, true))
			targetLeftPos = targetLeftSpan.Max - mLeftRange.Max;

		if (IsColliding(spans, targetRightPos, false))
			targetRightPos = Math.Max(targetLeftPos + mBAGapToNext, targetRightSpan.Min - mRightRange.Min);

		left.X = (float)targetLeftPos.Round(0);
		right.X = (float)targetRightPos.Round(0);
		// A NaN Z, meaning no level qualified, leaves Z as it was.
		if (!zLevel.IsNaN())
			left.Z = right.Z = (float)zLevel;
	}

	/// <summary>
	/// No hard end, exactly one hard end with length over half a width, or length over a full
	/// width; with width 120 a one-sided span needs more than 60.
	/// </summary>
	bool CanPlaceBA(Span span) => (!span.LowHardLimit && !span.HighHardLimit)
									   || (span.LowHardLimit ^ span.HighHardLimit) && span.Length > mBAWidth / 2
									   || span.Length > mBAWidth;

	/// <summary>
	/// Starts at the middle of the longest span. It moves to the hull's middle if the spans cover a
	/// width-wide window there by more than half a width and the aid does not collide. If it still
	/// collides, it sits flush with the low end of the first span, in length order, without a hard
	/// high end. If that collides too, it sits flush with the high end of the first span without a
	/// hard low end.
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
		// The left index is chosen when the right index is -1, when the position is below the
		// stroke middle and the left has an aid, or when the right has no aid; a left index of -1
		// forces the right.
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
	/// A default Span is 0..0, so a zero-length result stands for no match and falls back to the
	/// first span; an empty array throws.
	/// </summary>
	Span GetSpanFirstOrDefault(Span[] spans, Func<Span, bool> comp)
	{
		var result = spans.FirstOrDefault(comp);
		return result.Length.EQ(0)
			? spans.First()
			: result;
	}
	/// <summary>
	/// Same zero-length fallback, taking the last span.
	/// </summary>
	Span GetSpanLastOrDefault(Span[] spans, Func<Span, bool> comp)
	{
		var result = spans.LastOrDefault(comp);
		return result.Length.EQ(0)
			? spans.Last()
			: result;
	}

	/// <summary>
	/// Shifts the side's footprint to pos and reports a collision if it passes the hard end of any
	/// span it overlaps, with both values rounded to whole units; soft ends may be overrun.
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
		// -1 means no aid: no spans, or the op needs no gauges, swings the baseplane down, bumps,
		// or has an internal angle below twice (90 − MaxAngle) degrees, which is 90 degrees for a
		// MaxAngle of 45.
		if (spans == null || spans.Length == 0)
			return -1;
		var half = (90 - mBADef.MaxAngle) * 2;
		if (!mOp.NeedsGauges || mOp.DoesBaseplaneSwingDown || mOp.IntAngle < half.D2R() - 1E-6 || mOp.IsBumping)
			return -1;
		// Total span length divided by the width, truncated and clamped to 1..BACountToPlace.
		var count = ((int)(spans.Sum(a => a.Length) / mBAWidth)).Clamp(1, BACountToPlace);
		// At 1, a single unplaceable span gives -1, and several spans are counted over their hull
		// instead: 100..200 and 400..500 with width 120 give 200/120 = 1 by length but 400/120 = 3
		// by hull, before clamping.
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
	/// fullSpan keeps the footprint inside the stroke: stroke -1500..1500 with XExtent -40..60
	/// gives -1460..1440. The keep-out zone is the op bound widened by half a width, narrowed to
	/// opSpan on any side with more than a width of room.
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
		// If the keep-out is wider than the whole range, the aids go to its ends and Enabled is
		// left unchanged.
		if (fullSpan.Length < max - min)
		{
			if (isLeftRequired) mOp.BAPos[leftIdx].X = (float)fullSpan.Min.Round(0);
			if (isRightRequired) mOp.BAPos[rightIdx].X = (float)fullSpan.Max.Round(0);
			return;
		}

		if (isLeftRequired && isRightRequired)
		{
			// If the keep-out reaches past the high end, the right aid parks first over the full
			// range and the left aid then stays a gap below it; otherwise the order is reversed.
			// Each limit is read from the aid at the neighbouring index.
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


		// Range runs from fullSpan.Min to a gap below the next aid's X (or below fullSpan.Max),
		// minus the keep-out. The aid is disabled. It then takes the other op's X if that is in
		// range, keeps its own X if in range, or moves to the middle of the longest piece; with no
		// piece left it stays put.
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
				// The first op looks at the next op, later ops at the previous one; X is not
				// copied when this aid follows the previous op's X and this op is not the first.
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

		// Mirrors TryRight: the range starts a gap past the previous aid's X (or past
		// fullSpan.Min) and runs to fullSpan.Max.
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
	/// Lays out aids 0, 1 and 2 from low X to high X. The case is the smaller of NOptimal and the
	/// possible count, and every park here takes the other op's positions into account.
	/// </summary>
	void Place3BA()
	{
		var stroke = FullSpan;
		var (zPos, spans) = GetSpanData(stroke);
		var barendCount = Math.Min(NOptimal, GetBACntPossible(spans));
		var fullSpan = new DRange(spans.Select(a => a.Range));

		// The range above aid idx, starting 10 beyond its half width and hard at its low end, so
		// the other aids park on that side.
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
				// 1 and 2 park over the full stroke, 0 parks low, then 1 and 2 park again above
				// where 0 ended.
				ParkBoth(1, 2, stroke);
				ParkOnLeft(0);
				ParkBoth(1, 2, GetLeftLimitSpan(0));
				break;
			case 1:
				// Both side indices are 0, so aid 0 takes the placement and the others park above
				// it.
				PlaceSingleBA(zPos, spans, 0, 0, stroke);
				ParkBoth(1, 2, GetLeftLimitSpan(0));
				break;
			case 2:

				// The pair goes on the side of the hull's middle: below 0 uses 0 and 1, otherwise
				// 1 and 2, and the spare aid parks on the far side.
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
				// The middle aid goes first. Its footprint is then cut from the spans with both
				// ends hard, so the outer aids treat it as an obstacle. The remaining count,
				// capped at 2, decides between parking, aid 2 alone, or aids 0 and 2.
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
		// Every aid starts with X NaN and Z 0 before any path runs.
		mOp.BAPos.ForEach(a =>
		{
			a.X = float.NaN;
			a.Z = 0;
		});
		// Three active aids use Place3BA; with BACount 3 and fewer active, the first and last
		// active indices become the pair.
		if (mMC.BendAids.Count(a => a.Kind != BendAidKind.None) == 3)
		{
			Place3BA();
			return;
		}
		var leftBAIdx = 0;
		var rightBAIdx = 1;
		if (mMC.BACount == 3)
		{
			leftBAIdx = mMC.BendAids.IndexOf(a => a.Kind != BendAidKind.None);
			rightBAIdx = mMC.BendAids.LastIndexOf(a => a.Kind != BendAidKind.None);
		}

		// Splits the stroke at X = 0. Aids 0 and 1 work the low half, hard at 0; aids 2 and 3 work
		// the high half, hard from 0. Each pair's count is capped by how many of its aids are
		// active.
		if (mMC.IsTandem)
		{
			var spanx = new Span(mMC.BAXStroke.Min, 0, false, true);
			var (zPos, spans) = GetSpanData(spanx);
			var cnt = mMC.BendAids.Take(2).Count(a => a.Kind != BendAidKind.None);
			PlaceBAImp(Math.Min(NOptimal, cnt), zPos, spans, 0, 1, spanx);
			spanx = new Span(0, mMC.BAXStroke.Max, true, false);
			(zPos, spans) = GetSpanData(spanx);
			cnt = mMC.BendAids.Skip(2).Take(2).Count(a => a.Kind != BendAidKind.None);
			PlaceBAImp(Math.Min(NOptimal, cnt), zPos, spans, 2, 3, spanx);
		}
		else
		{
			// An Empty stroke makes GetSpanData clip to the full machine stroke.
			var (zPos, spans) = GetSpanData(Span.Empty);
			PlaceBAImp(NOptimal, zPos, spans, leftBAIdx, rightBAIdx, FullSpan);
		}
	}

	/// <summary>
	/// Places with the caller's spans only if at least the computed count fits, so a -1 count
	/// always fails; only Z comes from GetSpanData, and the indices are 0 and 1.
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
	/// Parks only the given aids that are not enabled; an empty stroke means the full stroke.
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
	/// Tandem machines place up to 2 aids per half; others up to BACount.
	/// </summary>
	int BACountToPlace => mMC.IsTandem ? 2 : mMC.BACount;
	Span FullSpan => new(mMC.BAXStroke, false, false);


}
