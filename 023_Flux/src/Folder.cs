/*
 * Builds a folded 3D model from a flat 2D drawing by cutting the part into flat tiles and bend
 * tiles and then joining them. ProcessImp runs a fixed pipeline over shared state. It extends each
 * bendline to the contours, splits and joins bendlines, and computes the two bend limit lines
 * beside each bendline in mBends. It then cuts slots (excursions) into contours, slices the
 * contours (mContours) and limit lines into twigs (mNest), and chains those twigs into closed
 * tiles (mTiles). Last, it walks the tiles from a base tile to emit planes and flexes into mModel.
 * Each step reads what earlier steps left in these fields, so the order in ProcessImp matters, and
 * Process retries once on a cloned drawing when tiling fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// A Folder turns a Drawing into a Model. 
/// </summary>
public class Folder
{
	/// <summary>
	/// Set to true by DetectDoubleSheetBends whenever it moves a radius or K-factor beyond its
	/// tolerance; this class only ever sets it, never clears it.
	/// </summary>
	public bool BendRadKFChanged;
	/// <summary>
	/// Optional meshes that BindFormingMeshesToPlanes hangs on planes; Process hands them on to the
	/// retry folders.
	/// </summary>
	public Mesh3[] Formings;
	/// <summary>
	/// In AddExcursion, selects whether the snapped contour point or the raw excursion point is
	/// used to find where the slot is cut.
	/// </summary>
	public bool UseNewExcursions;

	/// <summary>
	/// With postExcursions set, MangleBendlinesAndContours writes excursion points, intersection
	/// markers and rebuilt contours back into the drawing.
	/// </summary>
	public Folder(Drawing2 dwg, double thickness, bool postExcursions = false)
	{
		mDwg = dwg;
		mThickness = thickness;
		// The non-short-circuit | evaluates both sides, so the debug flag is read on every
		// construction.
		mPostExcursions = postExcursions | Debug.GetBool(EDbg.Folder);
	}

	public EResult Process(out Model3 model, Dictionary<E2Bendline, E2Bendline> blidMap = null)
	{
		// Cleared first so the map holds only bendline replacements made by this run, including
		// any retry below.
		blidMap?.Clear();

		var result = ProcessImp(out model, blidMap);

		// Only a first-level folder can retry: the inner folders have mPostExcursions set, so
		// their own Process never recurses again.
		if (result == EResult.InvalidTopology && !mPostExcursions)
		{
			// a little recursion can't hurt
			var dwg = mDwg.SafeClone();
			// Copied across so the retry starts its base-tile search from the same marker.
			dwg.BaseTileMarker = mDwg.BaseTileMarker;
			// but we don't want to have to add excursions twice...
			var folder = new Folder(dwg, mThickness, postExcursions: true) { Formings = Formings };
			// A second new folder reuses the same clone, so it sees whatever the first attempt
			// already wrote into that drawing.
			var result2 = folder.Process(out var m, blidMap);
			if (result2 != EResult.OK)
				result2 = new Folder(dwg, mThickness, postExcursions: true) { Formings = Formings }.Process(out m, blidMap);

			// if it works, we're done, because the recursive call will handle everything
			if (result2 == EResult.OK)
			{
				// On success the clone's model and result replace the failed ones; otherwise
				// InvalidTopology is returned with the model ProcessImp left.
				result = result2;
				model = m;
			}
		}

		return result;
	}

	/// <summary>
	/// Draws every bend limit line as a polyline on a new layer and overwrites each bendline's
	/// points with its contour touch points; it does nothing unless ProcessImp has already filled
	/// mBends.
	/// </summary>
	public void AddBendLimitsToDrawing()
	{
		if (mBends == null) return;

		var lay = new Layer2("BendLimit", BA.Clr(128, 128, 0));
		mDwg.Layers.Add(lay);

		foreach (var bd in mBends)
		{
			var be = bd.Bendline;

			// Here left runs 0..1 (Left, then Right), unlike the -1/+1 loops elsewhere.
			for (int left = 0; left < 2; left++)
			{
				var list = left == 0 ? bd.Left : bd.Right;

				// Limit points are stored as start/end pairs, so each step of 2 draws one line.
				for (int nPt = 0; nPt < list.Count; nPt += 2)
					mDwg.Entities.Add(new E2Pline(Pline.MakeLine(list[nPt].Pt, list[nPt+1].Pt)) {Layer = lay});
			}

			be.Pts = bd.Pts.Select(a => a.Pt).ToArray();
		}
	}

	/// <summary>
	/// For every bendline flagged Error, looks for a straight edge of an inner closed polyline
	/// whose two ends both lie at half the flat width from the bendline, and then nudges that
	/// bendline's radius by 0.01.
	/// </summary>
	public void CleanupFaultyDrawing()
	{
		var plines = mDwg.E2Plines
						 .Select(a => a.Pline)
						 .Where(a => !a.IsOuter && a.IsClosed)
						 .ToList();

		foreach (var be in mDwg.Bendlines.Where(a => a.Flags.HasFlag(E2Flags.Error)))
		{
			var p  = be.Pts;
			// Squared because DistToLineSq is compared against it; e.g. FlatWidth 4 gives r2 = 4,
			// which matches an edge lying 2 away from the bendline.
			var r2 = be.FlatWidth * be.FlatWidth / 4;
			var p1 = p[0];
			var p2 = p.Last();

			foreach (var seg in plines.SelectMany(a => a.Segs))
			{
				if (!seg.IsCurved)
				{
					if (seg.A.DistToLineSq(p1, p2).EQ(r2, 0.0001)
					 && seg.B.DistToLineSq(p1, p2).EQ(r2, 0.0001))
					{
						// Lowered when above 0.02, otherwise raised, so the radius never drops to
						// zero or below from this step.
						if (be.Radius > 0.02)
							be.Radius -= 0.01;
						else
							be.Radius += 0.01;

						// Stops after the first matching edge, so each faulty bendline is nudged
						// at most once per call.
						break;
					}
				}
			}
		}
	}

	// auxiliary classes

	/// <summary>
	/// An element in our volume-filling tiling algorithm
	/// </summary>
	class Twig
	{
		/// <summary>
		/// A slice of a contour (Code 'C') or one bend limit line (Codes L, R, l, r).
		/// </summary>
		public Pline      Poly;
		/// <summary>
		/// Null for contour slices; for limit lines, the bendline they bound.
		/// </summary>
		public E2Bendline Bendline;
		/// <summary>
		/// Set once a tile takes this twig; CanAdd then refuses it, so each twig ends up in at most
		/// one tile.
		/// </summary>
		public bool       Used;
		/// <summary>
		/// 'C' is a contour slice, 'L'/'R' a left/right limit line in stored order, and 'l'/'r' the
		/// same line reversed; an upper-case first twig makes a bend tile, a lower-case one a flat
		/// tile.
		/// </summary>
		public char       Code;

		/// <summary>
		/// True when g lies on the same bendline and runs the opposite way (its ends swapped), i.e.
		/// it is the twig the neighbouring tile shares along this limit line.
		/// </summary>
		public bool CoTwig(Twig g)
		{
			if (Bendline != g.Bendline) return false;
			if (!g.Poly.P1.EQ(Poly.P2)) return false;
			if (!g.Poly.P2.EQ(Poly.P1)) return false;

			return true;
		}

		public override string ToString() => $"Twig '{Code}' {Poly.P1} to {Poly.P2}";
	}

	// auxiliary helper classes

	class Contour
	{
		/// <summary>
		/// The source entity, kept so post-excursion mode can swap it for the rebuilt contour in
		/// the drawing.
		/// </summary>
		public readonly E2Pline      E2Poly;
		/// <summary>
		/// A cleaned clone of the source polyline; MangleBendlinesAndContours replaces it when
		/// excursions are cut.
		/// </summary>
		public          Pline        Poly;
		/// <summary>
		/// Excursion holds limit points that do not sit on this contour (NSeg -1), gathered by
		/// PrepareForExcursions; ExcursionSnap holds their closest points on Poly.
		/// </summary>
		public          List<Point2> Excursion, ExcursionSnap;
		/// <summary>
		/// Positions of limit-line touches as segment index plus fraction; it stays null for a
		/// contour that no limit line touches, which is then either a whole outer twig or a hole
		/// candidate.
		/// </summary>
		public          List<double> TouchLie;
		/// <summary>
		/// Set once a tile has claimed this contour as a hole.
		/// </summary>
		public          bool         Used;

		public Contour(E2Pline poly)
		{
			// Poly is cleaned on a clone, so the drawing's own polyline is never altered here.
			Poly = (E2Poly = poly).Pline.Clone();
			Poly.Cleanup();

			// Hole and Punch layers mark the contour as forming; Mark layers mark it as marking;
			// any other use sets neither flag.
			switch (poly.Layer.Use)
			{
				case Layer2.EUse.Hole:
				case Layer2.EUse.Punch:
					Poly.IsConForming = true;
					break;

				case Layer2.EUse.Mark:
					Poly.IsConMarking = true;
					break;
			}
		}
	}

	/// <summary>
	/// A bendline plus its touch points, all stored as start/end pairs: Pts on the bendline itself
	/// where it meets contours, and Left/Right on the limit lines offset by half the flat width to
	/// either side.
	/// </summary>
	class BData
	{
		public readonly E2Bendline      Bendline;
		public readonly double               Slope;  // measured in the direction from P0 to P1
		public readonly List<TouchPt>   Pts   = new();
		public readonly List<TouchPt>   Left  = new();
		public readonly List<TouchPt>   Right = new();

		public BData(E2Bendline bendline)
		{
			Bendline = bendline;
			// Direction from the first to the last drawing point; it is used as the ray direction
			// for every snap along this bendline.
			Slope = bendline.Pts[0].AngleTo(bendline.Pts.Final());
		}
	}

	/// <summary>
	/// A closed region chained from twigs that alternate between limit lines and contour slices; a
	/// non-null Bendline makes it a bend zone, otherwise it is a flat region.
	/// </summary>
	class Tile
	{
		/// <summary>
		/// Becomes true when the chain's ends meet, or at once when the first twig is an already
		/// closed contour.
		/// </summary>
		public bool                Closed;
		public Pline               Poly;
		public E2Bendline          Bendline;
		/// <summary>
		/// Toggled after each added twig; when true the next twig must be a contour slice, when
		/// false it must be a limit line.
		/// </summary>
		private bool               miNeedContour;
		/// <summary>
		/// The closed outline wound clockwise; it has been reversed so every tile polygon ends up
		/// counter-clockwise.
		/// </summary>
		public bool                IsHoleTile;
		/// <summary>
		/// In SetupConnectivityAndHoles marks hole tiles already merged; in MakePlanesAndFlexes
		/// marks tiles already visited.
		/// </summary>
		public bool                Used;
		/// <summary>
		/// Bendlines whose reversed (l/r) limit line lies on this flat tile's outline; bend tiles
		/// leave it null.
		/// </summary>
		public HashSet<E2Bendline> ConnectedBends;

		// lists

		public readonly List<Pline>  Holes = new();
		public readonly List<Twig> Twigs = new();

		/// <summary>
		/// Appends a twig if CanAdd allows it and it starts where the chain ends (within
		/// threshold), then tries to close the chain; a threshold of 0 means 1e-6.
		/// </summary>
		public bool Add(Twig t, double threshold = 0)
		{
			if (!CanAdd(t)) return false;

			if (threshold == 0) threshold = 0.000001;

			// An empty tile takes the twig as its starting outline.
			if (Poly == null)
			{
				Poly = t.Poly.Clone();
				// An L/R twig makes this a bend tile for that bendline; an l/r twig makes it a
				// flat tile with that bendline already connected.
				if (char.IsUpper(t.Code))
					Bendline = t.Bendline;
				else
					ConnectedBends = new HashSet<E2Bendline> {t.Bendline};

				t.Used = miNeedContour = true;

				// A closed contour twig is a complete tile on its own, e.g. an outer contour that
				// no bendline touches.
				if (Poly.IsClosed)
				{
					Closed = true;
					ConnectedBends = new HashSet<E2Bendline>(); // we've overfilled it
				}

				Twigs.Add(t);
				return true;
			}

			// The new twig has to continue from the current end of the outline; otherwise it is
			// refused and stays unused.
			if (!t.Poly.P1.EQ(Poly.P2, threshold))
				return false;

			Poly.Append(t.Poly, 0.000001);  // may have some U-turns removed
			t.Used = true;
			Twigs.Add(t);

			// Only flat tiles collect bendlines, and contour twigs carry no bendline, so only l/r
			// twigs add here.
			if (Bendline == null && t.Bendline != null)
				ConnectedBends.Add(t.Bendline);

			miNeedContour = !miNeedContour;
			TryClose(threshold);
			return true;
		}

		/// <summary>
		/// Closes the tile when its outline's ends meet within threshold: it marks the polyline
		/// closed, cleans it, removes slits, and reverses clockwise outlines while flagging them as
		/// hole tiles.
		/// </summary>
		public bool TryClose(double threshold)
		{
			if (Poly.P1.EQ(Poly.P2, threshold))
			{
				Closed         = true;
				Poly.IsClosed  = true;
				Poly.Cleanup(true);
				Poly.RemoveSlits(0.000001);
				if (Poly.Winding == EWinding.CW)
				{
					IsHoleTile = true;
					Poly.Reverse();
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Rules for which twig may come next.
		/// </summary>
		private bool CanAdd(Twig t)
		{
			if (t.Used) return false;                         // can never reuse it
			if (Poly == null && t.Code == 'C'
			                 && t.Poly.IsClosed) return true; // can connect to empty Tile
			if (Poly == null && t.Code != 'C') return true;   // can start a new Tile
			// e.g. right after a limit line miNeedContour is true, so an 'R' twig is refused and a
			// 'C' twig accepted.
			if (miNeedContour != (t.Code == 'C')) return false;  // oscillating contours & lines
			// A bend tile accepts only upper-case lines and a flat tile only lower-case ones, so
			// each limit line is walked forward by the bend tile and backward by the flat tile
			// beside it.
			if (Bendline != null &&  "lr".Contains(t.Code)) return false;  // single line per bendline per tile
			if (Bendline == null && "LR".Contains(t.Code)) return false;

			return true;
		}

		/// <summary>
		/// Contour twigs have no bendline and so never get a co-twig, even when two slices happen
		/// to have swapped ends.
		/// </summary>
		internal Twig GetCoTwig(Twig twig0) => twig0.Bendline == null ? null
		                                                              : Twigs.FirstOrDefault(a => a.CoTwig(twig0));
	}

	// aux struct

	private struct TouchPt
	{
		/// <summary>
		/// The touch position on a contour, or an unsnapped position off it.
		/// </summary>
		public Point2 Pt;
		/// <summary>
		/// Index into mContours; inside SnapToAnyPline it is first the index into the list that was
		/// passed in.
		/// </summary>
		public int    NPline;
		/// <summary>
		/// Segment of the contour holding Pt; -1 means the point is off the contour or was moved,
		/// and needs a fresh segment or an excursion.
		/// </summary>
		public int    NSeg;

		public TouchPt(Point2 pt, int npline, int seg)
		{
			Pt     = pt;
			NPline = npline;
			NSeg  = seg;
		}

		public override string ToString() => $"{NPline}:{NSeg} ({Pt.X.Round(3)}, {Pt.Y.Round(3)})";
	}

	// fields

	private readonly Drawing2                                                         mDwg;
	/// <summary>
	/// Tiles in the order ConnectTwigsIntoTiles closed them.
	/// </summary>
	private readonly List<Tile>                                                       mTiles   = new();
	/// <summary>
	/// Every twig: the contour slices first, then two per limit line (forward and reversed).
	/// </summary>
	private readonly List<Twig>                                                       mNest    = new();
	private readonly double                                                           mThickness;
	private          Model3                                                           mModel;
	/// <summary>
	/// What the catch in ProcessImp returns when it is not OK.
	/// </summary>
	private          EResult                                                          mError;
	private          List<BData>                                                      mBends;
	private          Contour[]                                                        mContours;
	/// <summary>
	/// Flexes that were entered across their 'L' line; read when attaching the flat on the far side
	/// to choose flex end 0 or 1.
	/// </summary>
	private readonly HashSet<E3Flex>                                                  mLeewardIsLeftBank = new();
	/// <summary>
	/// Shared small gap: the radius of form-center circles, the half-width of excursion slots, the
	/// clearance at crossing limit lines, and several tolerances.
	/// </summary>
	private const    double                                                           mSlotWidth         = 0.1;
	private readonly bool                                                             mPostExcursions;

	/// <summary>
	/// Transforms a drawing into a model. Returns EResult.OK if successful, 
	/// otherwise the error.
	/// </summary>
	private EResult ProcessImp(out Model3 model, Dictionary<E2Bendline, E2Bendline> blidMap = null)
	{
		// The model stays null on every failure path; only a full pass through the pipeline
		// returns mModel.
		model = null;
		try
		{
			if (mDwg == null) return EResult.NeedDrawing;
			// Prepared before the outer-contour check below.
			mDwg.PrepareForCAM();

			// -1: too many outer Polys (have to return one to user anyway...)
			if (!mDwg.HasOneOuterPline)
				return EResult.NeedOneOuterContour;

			// 0: make the contours
			var contours = mDwg.E2Plines
							  .Where(a => a.Pline.IsClosed && a.Layer.UseForFolding)
							  .Select(a => new Contour(a))
							  .ToList();


			// 0.05: make tiny punch contours out of Punch Aperture points
			foreach (var pt in mDwg.Entities.OfType<E2Point>().Where(a => a.Layer.Use == Layer2.EUse.FormCenter))
			{
				// Each FormCenter point becomes a circle of radius mSlotWidth, so form centers
				// take part in folding like small contours.
				var pl = new E2Pline(Pline.MakeCircle(pt.Pt, mSlotWidth)) { Layer = pt.Layer };

				contours.Add(new Contour(pl));
			}

			// From here on the array order is fixed, since every TouchPt.NPline indexes into it.
			mContours = contours.ToArray();

			// 0.1: make the bendlines
			mBends = mDwg.Bendlines
					   .Where(a => !a.Angle.IsZero() || a.Kind == E2Bendline.EKind.FlatBend)
					   .Select(a => new BData(a))
					   .ToList();

			// Only bails out when there are also no form infos, so a drawing with forms but no
			// bends continues.
			if ((mBends.Count == 0 || mContours.Length == 0)
			 && (mDwg.FormInfos == null || mDwg.FormInfos.Count == 0))
			{
				return EResult.NoBendlines;
			}

			EResult e;

			if ((e = ExtendBendlinesToContours()).IsBad())
				return e;

			// Side 0 trims the bendline's own Pts; this must happen before the split and join
			// steps, which rely on those pairs.
			if ((e = TrimBendlinesCrossingHoles(0)).IsBad()) return e;
			SplitUnnecessarilyGroupedBendlines(blidMap);
			JoinCollinearBendlines(blidMap);

			// Changes radii and K-factors before ComputeBendlimitLines reads the flat widths.
			DetectDoubleSheetBends();

			if ((e = ComputeBendlimitLines()).IsBad()) return e;
			TrimBendLimitLines();
			PrepareForExcursions();

			// Cuts the excursions into the contours and settles the limit lines' segments; it
			// fails with InvalidBendline if a limit line spans two contours.
			if ((e = MangleBendlinesAndContours()).IsBad()) return e;

			GatherTouchingPoints();
			SliceContoursIntoTwigs();

			// Changes radius and flat width on the drawing's bendlines after the twig geometry is
			// fixed; the new values reach only the spines built in MakePlanesAndFlexes.
			SqueezeOverlappingBends();

			// 4: connect the Twigs into Tiles
			if ((e = ConnectTwigsIntoTiles()).IsBad()) return e;

			// Must run before MakePlanesAndFlexes, which treats the Used flags as visited marks
			// and expects hole tiles merged.
			SetupConnectivityAndHoles();

			MakePlanesAndFlexes();
			BindFormingMeshesToPlanes();
			BindFormInfosToPlanes();

			TransformEntsIntoPosition();

			model = mModel;
			return EResult.OK;
		}
		catch (Exception)
		{
			// Keeps any specific error already recorded; otherwise it reports InternalError.
			if (mError == EResult.OK)
				mError = EResult.InternalError;

			return mError;
		}
	}

	private void SetupConnectivityAndHoles()
	{
		// Ordered smallest first, so the tightest enclosing tile claims a hole before a larger one
		// around it.
		var  candidates = mTiles.Where(a => !a.IsHoleTile).OrderBy(a => a.Poly.Area).ToArray();
		// Only flat hole tiles; hole-shaped bend tiles stay separate.
		var  holes      = mTiles.Where(a => a.Bendline == null && a.IsHoleTile).ToArray();

		foreach (Tile tile in candidates)
		{
			foreach (Contour contour in mContours)
				if (contour.TouchLie == null && !contour.Used)
				{
					// A result of 0 (treated as not decided) is retried with the contour's
					// midpoint; only 1 counts as inside.
					int k = tile.Poly.Contains(contour.Poly.P1);

					if (k == 0) k = tile.Poly.Contains(contour.Poly.GetPointAt(0.5));

					if (k == 1)
					{
						tile.Holes.Add(contour.Poly);
						contour.Used = true;
					}
				}

			foreach (Tile hole in holes)
			{
				if (!hole.Used && tile.Poly.Contains(hole.Poly.P1) == 1)
				{
					// The enclosing tile takes over the hole's twigs and connected bends, so
					// bendlines touching the hole are reached from that tile later.
					tile.Twigs.AddRange(hole.Twigs);
					(tile.ConnectedBends ?? (tile.ConnectedBends = new HashSet<E2Bendline>()))
						.AddRange(hole.ConnectedBends);

					tile.Holes.Add(hole.Poly);
					hole.Used = true;
				}
			}
		}

		// remove the holes themselves
		mTiles.RemoveIf(a => a.IsHoleTile && a.Used);
		// Reset because MakePlanesAndFlexes reuses Used as its visited flag.
		mTiles.ForEach(a => a.Used = false);
	}

	private void SliceContoursIntoTwigs()
	{
		foreach (var cdata in mContours)
		{
			if (cdata.TouchLie == null)
			{
				// An untouched outer contour becomes one closed twig; untouched inner contours
				// become tile holes later.
				if (cdata.Poly.IsOuter)
					mNest.Add(new Twig { Poly = cdata.Poly.Clone(), Code = 'C' });

				continue;
			}

			// Sorted so that consecutive lies bound one slice each.
			cdata.TouchLie.Sort();

			// Pairs run circularly (the last with the first), so n touches give n slices.
			cdata.TouchLie.ForEachPairCircular((a, b) =>
				{
					Pline slice;

					// Two touches at the same lie give a two-point slice, so the line/contour
					// alternation still holds at that point.
					if (a.EQ(b))
					{
						var pt = cdata.Poly.GetPointAt(a);
						slice = new Pline().Add(pt).Add(pt);
					}
					else
					{
						slice = cdata.Poly.Slice(a, b);
						slice.Cleanup();
						// Inner contour slices are reversed to run opposite to outer ones, so they
						// chain onto the limit lines in the same turning direction.
						if (!cdata.Poly.IsOuter) slice.Reverse();
					}

					mNest.Add(new Twig { Poly = slice, Code = 'C' });
				});
		}

		foreach (var bdata in mBends)
			for (int left = -1; left <= 1; left += 2)
			{
				var tlist = left == -1 ? bdata.Left : bdata.Right;
				var code  = left == -1 ? 'L' : 'R';

				// Each limit pair gives an upper-case twig for the bend tile and a reversed
				// lower-case twig for the flat tile beside it.
				for (int nPt = 0; nPt < tlist.Count; nPt += 2)
				{
					var poly = Pline.MakeLine(tlist[nPt].Pt, tlist[nPt + 1].Pt);
					mNest.Add(new Twig {Poly = poly, Code = code, Bendline = bdata.Bendline});

					// reversed
					poly = poly.Clone().Reverse();
					mNest.Add(new Twig {Poly = poly, Code = char.ToLower(code), Bendline = bdata.Bendline});
				}
			}
	}

	/// <summary>
	/// Casts a ray from pt along slope (out to 100 units) and returns the nearest hit on any
	/// polyline that is closer than maxdist, or null if none.
	/// </summary>
	private static TouchPt? SnapToAnyPline(Point2 pt, double slope, IList<Pline> plines, double maxdist = 1e99)
	{
		double  minDist = maxdist;
		var     pk      = pt.RadialMove(100, slope);
		TouchPt? match   = null;

		for (int nPoly = 0; nPoly < plines.Count; nPoly++)
		{
			var poly = plines[nPoly];
			var xsects = poly.GetIntersections(pt, pk, true);

			if (xsects.Count == 0)
				continue;

			// With a single polyline, a start point outside the outer contour or inside a hole
			// (Contains -1 for outer, 1 for inner) lifts the maxdist limit, so a far hit is
			// accepted.
			if (plines.Count == 1)
			{
				if (poly.Contains(pt) == (poly.IsOuter ? -1 : 1))
				{
					if (!match.HasValue)
						minDist = 1e99;
				}
			}

			// Closest intersection on this polyline along with its segment index.
			var (z, seg) = xsects.MinBy(a => a.Item1.DistTo(pt));
			var  dist    = z.DistTo(pt);

			if (dist < minDist)
			{
				minDist = dist;
				match = new TouchPt { Pt = z, NPline = nPoly, NSeg = seg };

				// A hit within 1e-3 ends the search early, even if later polylines might be
				// nearer.
				if (dist < 1e-3) break;
			}
		}

		return match;
	}

	/// <summary>
	/// Builds the Left and Right limit lines: each bendline touch point is offset sideways by half
	/// the flat width and snapped along the bendline onto the same contour.
	/// </summary>
	private EResult ComputeBendlimitLines()
	{
		foreach (var bd in mBends)
		{
			var b1 = bd.Bendline;

			// 7: for each bendline, find its "touch endpoints" on the contours
			var half = b1.FlatWidth / 2;

			for (int left = -1; left <= 1; left += 2)
			{
				// left == -1 moves toward slope minus 90 degrees and fills Right; +1 fills Left.
				var tlist = left == -1 ? bd.Right : bd.Left;

				for (int i = 0; i < bd.Pts.Count; ++i)
				{
					var t = bd.Pts[i];
					var c = mContours[t.NPline];
					// e.g. bendline (0,0)-(10,0), FlatWidth 2, left -1: the touch at (0,0) moves
					// to (0,-1).
					var pt  = t.Pt.RadialMove(half * left, bd.Slope + Constants.PiOver2);
					var slo = bd.Slope;

					// Even points (the start of each pair) search backward along the bendline, odd
					// points forward.
					if ((i & 1) == 0)
						slo += Constants.Pi;

					// i^1 is the pair partner (0 and 1, 2 and 3).
					var tOpposite = bd.Pts[i^1];
					// Caps the search at the flat width or 90% of the pair's length; e.g. width 2
					// and length 10 give 2.
					var maxDist   = Math.Min(b1.FlatWidth, t.Pt.DistTo(tOpposite.Pt) * 0.9);
					var tp        = SnapToAnyPline(pt, slo, new[] { c.Poly }, maxDist);

					if (!tp.HasValue)
					{
						// When no snap is found, the raw offset point is kept (NSeg -1) at the
						// bendline's ends or across a wide hole; otherwise the point is dropped.
						if (i == 0 || i == bd.Pts.Count - 1 || WideHole(c.Poly, bd, i))
							tp = new TouchPt(pt, t.NPline, -1);
					}
					else
					{
						var tv = tp.Value;
						// Restores the real contour index, since SnapToAnyPline numbered the
						// one-element list.
						tv.NPline = t.NPline;
						tp = tv;
					}

					if (tp.HasValue)
						tlist.Add(tp.Value);
				}

				// When both limit points collapse onto one spot, the whole offset line is
				// intersected with the first contour instead.
				if (tlist.Count == 2 && tlist[0].Pt.EQ(tlist[1].Pt)) // presumably facetted hole
				{
					var t0 = bd.Pts[0];
					var t1 = bd.Pts.Final();
					var pl = mContours[t0.NPline].Poly;
					var p0 = t0.Pt.RadialMove(half * left, bd.Slope + Constants.PiOver2);
					var p1 = t1.Pt.RadialMove(half * left, bd.Slope + Constants.PiOver2);
					var xy = pl.GetIntersections(p0, p1, true);

					if (xy.Count == 2)
					{
						double do0 = t0.Pt.DistTo(xy[0].Item1) + t1.Pt.DistTo(xy[1].Item1);
						double do1 = t1.Pt.DistTo(xy[0].Item1) + t0.Pt.DistTo(xy[1].Item1);

						// Orders the two hits so xy[0] pairs with t0, by picking the pairing with
						// the smaller total distance.
						if (do1 < do0)
							xy.Reverse();

						tlist.Clear();
						tlist.Add(new TouchPt(xy[0].Item1, t0.NPline, xy[0].Item2));
						tlist.Add(new TouchPt(xy[1].Item1, t0.NPline, xy[1].Item2));
					}
				}
			}

			// An odd triple keeps only its two ends.
			if (bd.Left.Count == 3)
				bd.Left.RemoveAt(1);
			if (bd.Right.Count == 3)
				bd.Right.RemoveAt(1);
		}

		// Splits the new Left and Right lines wherever they cross a contour, the same way the
		// bendline Pts were split.
		TrimBendlinesCrossingHoles(-1);
		TrimBendlinesCrossingHoles(1);

		return EResult.OK;

		//===============================================

		static bool WideHole(Pline hole, BData bd, int j)
		{
			// Returns false when every node of the hole lies within half the flat width of the
			// bendline; the hole then sits inside the bend zone.
			double dist = bd.Bendline.FlatWidth / 2;

			var pa = bd.Pts[0].Pt;
			var pb = bd.Pts.Final().Pt;

			if (hole.Nodes.All(bo => bo.DistToLine(pa, pb) < dist))
				return false;

			// let's test not that node, but the *other* one
			int i = j.IsOdd() ? j + 1 : j - 1;

			var (pc, pd) = (bd.Pts[j].Pt, bd.Pts[i].Pt);
			foreach (var (xy, _) in hole.GetIntersections(pc, pd))
			{
				// A crossing more than mSlotWidth from both ends counts as a wide hole.
				if (xy.DistTo(pc) > mSlotWidth
				 && xy.DistTo(pd) > mSlotWidth)
				{
					return true;
				}
			}

			var slope = pc.AngleTo(pd);  // not the slope we have seen so far!
			var mid   = pc.Midpoint(pd);
			var pt1 = mid.RadialMove(dist, slope + Constants.PiOver2);
			var pt2 = mid.RadialMove(dist, slope - Constants.PiOver2);

			// Otherwise the hole counts as wide when points half a flat width to both sides of the
			// gap's midpoint both lie inside it.
			if (hole.Contains(pt1) == 1 && hole.Contains(pt2) == 1)
				return true;

			return false;
		}
	}

	private EResult ExtendBendlinesToContours()
	{
		// Error flags are cleared first, so only problems found in this run remain.
		mBends.ForEach(a => a.Bendline.Flags &= ~E2Flags.Error);

		var plines = mContours.Select(a => a.Poly).ToArray();

		foreach (var bd in mBends)
		{
			var b = bd.Bendline;

			if ((b.Flags & E2Flags.IllFormed) != 0)
			{
				b.Flags |= E2Flags.Error;
				return EResult.InvalidBendline;
			}

			foreach (var pt in b.Pts)
			{
				// Each drawing point is snapped along the bendline onto the nearest contour in the
				// ray's direction; Pts ends up with one touch per drawing point.
				var tp = SnapToAnyPline(pt, bd.Slope, plines);

				if (!tp.HasValue)
				{
					b.Flags |= E2Flags.Error;
					return EResult.InvalidBendline;
				}

				bd.Pts.Add(tp.Value);
			}

			// Two adjacent touches at the same spot flag an error, which is returned once the
			// pairs are checked.
			bd.Pts.ForEachPair((u, v) =>
				{
					if (u.Pt.EQ(v.Pt))
						b.Flags |= E2Flags.Error;
				});

			if ((b.Flags & E2Flags.Error) != 0)
			{
				return EResult.InvalidBendline;
			}
		}

		return EResult.OK;
	}

	/// <summary>Records where the bend limit lines touch their contours.</summary>
	private void GatherTouchingPoints()
	{
		foreach (var bd in mBends)
			for (int left = -1; left <= 1; left += 2)
			{
				var tlist = left == -1 ? bd.Left : bd.Right;

				for (int nPt = 0; nPt < tlist.Count; nPt++)
				{
					var       t = tlist[nPt];
					var       c = mContours[t.NPline];
					// t is a copy, so the segment found here is written back to the list only when
					// the point is re-snapped.
					var       p = c.Poly.GetClosestPoint(t.Pt, out t.NSeg);

					if (p.DistTo(t.Pt) > 1e-6)
					{
						var tp = SnapToAnyPline(t.Pt, bd.Slope, new[] { c.Poly });  // not all the contours, thank you!
						if (tp.HasValue)
							t = tlist[nPt] = tp.Value;
					}

					var lies = c.TouchLie ?? (c.TouchLie = new List<double>());
					double lie = c.Poly[t.NSeg].GetLie(t.Pt).Clamp();
					// e.g. segment 3 at 40% of its length gives 3.4; these values set the slice
					// boundaries later.
					lies.Add((double) (t.NSeg + lie));
				}
			}
	}

	/// <summary>If several Bends have the same Vector and same End Points, consider them major and
	/// minor Bendlines and create group Bends out of them.</summary>
	private void JoinCollinearBendlines(Dictionary<E2Bendline, E2Bendline> blidMap)
	{
		var groups = new List<BData>();
		var newbd  = new List<BData>();
		var sequence = mDwg.AreBendsSequenced;

		for (int nBd = 0; nBd < mBends.Count; nBd++)
		{
			var b0 = mBends[nBd];
			// Bendlines that start and end on the same contour are left alone.
			if (b0 == null || b0.Pts[0].NPline == b0.Pts.Final().NPline) continue;

			groups.Clear();
			groups.Add(b0);

			var  p0 = b0.Pts[0].Pt;
			var  p1 = b0.Pts.Final().Pt;

			for (int nBd1 = nBd + 1; nBd1 < mBends.Count; nBd1++)
			{
				var b1 = mBends[nBd1];
				if (b1 == null || b1.Pts[0].NPline == b1.Pts.Final().NPline) continue;

				if (!b0.Bendline.CanGroupWith(b1.Bendline)) continue;

				groups.Add(b1);
			}

			if (groups.Count == 1) continue;

			// All touch points of the group are sorted along b0's line.
			var list = groups.SelectMany(a => a.Pts).OrderBy(a => a.Pt.LieOn(p0, p1)).ToList();

			if (list.Select(a => a.NPline).AllSame())
				continue;

			bool joinable = true;
			int n  = list[0].NPline;
			
			// Scans the gaps between pairs: a gap may switch contours only when it leaves the
			// contour currently tracked by n, otherwise the group is not joined.
			for (int i = 1; i < list.Count-1; i += 2)
			{
				int n0 = list[i].NPline;
				int n1 = list[i+1].NPline;

				if (n0 != n1)
				{
					if (n0 == n)
						n = n1;
					else
						joinable = false;
				}
			}

			if (!joinable) continue;

			E2Bendline newBd = null;
			n = list[0].NPline;
			var ptList = new List<TouchPt>();

			for (int i = 0; i < list.Count; i++)
			{
				var p = list[i];
				ptList.Add(p);

				// && binds first; a new bendline is cut when the run returns to its starting
				// contour or the list ends, e.g. contours A,B,B,A give one four-point bendline.
				if (ptList.Count > 1 && list[i].NPline == n || i == list.Count - 1)
				{
					newBd = b0.Bendline.WithPts(ptList.Select(a => a.Pt));
					mDwg.Entities.Add(newBd);
					var nbd = new BData(newBd);
					nbd.Pts.AddRange(ptList);
					newbd.Add(nbd);
					ptList.Clear();
					if (i < list.Count - 1)
						n = list[i + 1].NPline;
				}
			}

			for (int i = 0; i < mBends.Count; i++)
				if (groups.Contains(mBends[i])) mBends[i] = null;

			foreach (var b in groups)
				mDwg.Entities.Remove(b.Bendline);

			if (blidMap != null)
				foreach (var b in groups)
					blidMap[b.Bendline] = newBd;
		}

		mBends.RemoveIf(a => a == null);
		mBends.AddRange(newbd);
		// The flag is read before any entity is added or removed and written back afterwards.
		mDwg.AreBendsSequenced = sequence;
	}

	// aux stuffz

	private void MakePlanesAndFlexes()
	{
		var model = new Model3 { AreBendsSequenced = mDwg.AreBendsSequenced };
		var thick = model.CurrentLayer.Thickness = mThickness;

		var stackTiles = new Stack<Tile>();
		var stackRand  = new Stack<Tuple<Entity3, Twig>>();
		var firsttile  = mTiles.Where(a => a.Bendline == null).MaxBy(a => a.Poly.Area);

		if (mDwg.BaseTileMarker.IsNil)
			mDwg.BaseTileMarker = firsttile.Poly.Bound.Midpoint;
		else
		{
			// The largest flat tile whose discretized outline contains the marker wins; if there
			// is none, the largest tile is kept.
			var tile = mTiles.Where(a => a.Bendline == null).OrderByDescending(a => a.Poly.Area).FirstOrDefault(a => a.Poly.DiscretizeP(1).Contains(mDwg.BaseTileMarker) == 1);
			if (tile != null)
				firsttile = tile;
		}

		// The marker is always rewritten to the chosen tile's bound center, so a retry or later
		// run starts from the same tile.
		mDwg.BaseTileMarker = firsttile.Poly.Bound.Midpoint;
		firsttile.Used      = true;
		stackTiles.Push(firsttile);
		stackRand.Push(null);

		while (stackTiles.Count > 0)
		{
			var tile = stackTiles.Pop();
			var rand = stackRand.Pop();
			var polys = new List<Pline> {tile.Poly};  // both Contour and Bendline need this
			polys.AddRange(tile.Holes);

			if (tile.Bendline == null)
			{
				// make a contour-based E3 plane
				var e3 = new E3Plane(polys, Matrix3.Identity) { DontCheckOverlaps = true};
				model.Entities.Add(e3);

				if (tile == firsttile)
					model.Baseplane = e3;

				if (rand != null)
				{
					var rbend = (E3Flex) rand.Item1;
					var siBend = mLeewardIsLeftBank.Contains(rbend);
					var siRand = rand.Item2.Code == 'l';
					// End 0 when the flex's entry side and this plane's join side agree, e.g. the
					// flex was entered across L and this plane joins across an 'l' line.
					var start  = siBend == siRand ? 0 : 1;

					((E3Flex) rand.Item1).Attach(e3, start);
				}

				// add its next-door Bendlines and all their Twigs if they're a member of the Tile/Plane
				foreach (var bendline in tile.ConnectedBends)
				{
					// All bend tiles of this bendline; a flex is built from all of them together,
					// so the first one being Used means it is done.
					var twigs = mTiles.Where(a => a.Bendline == bendline).ToArray();
					if (twigs.Length == 0 || twigs[0].Used) continue;

					// The longest twig of this tile on that bendline locates the shared limit
					// line.
					var twig0 = tile.Twigs.Where(a => a.Bendline == bendline).MaxBy(a => a.Poly.Perimeter);
					Twig twig1 = null;

					foreach (var tile1 in twigs)
					{
						twig1 = tile1.GetCoTwig(twig0);
						if (twig1 != null) break;
					}

					if (twig1 == null)
						throw new InvalidOperationException();

					// All tiles of the bendline are marked, but only the first is pushed; the else
					// branch below gathers the rest again.
					twigs.ForEach(a => a.Used = true);
					stackTiles.Push(twigs[0]);
					stackRand.Push(Tuple.Create<Entity3, Twig>(e3, twig1));
				}
			}
			else
			{
				// b/c for bendline tiles the lines can end in the middle of nowhere and be curved, 
				// they need special-case handling
				var bline  = tile.Bendline;
				var twigs  = mTiles.Where(a => a.Bendline == bline).ToArray();

				// True when the flex was entered across its 'L' line; this sets the ZBend angle
				// sign and records the bank in mLeewardIsLeftBank.
				var siRand = rand.Item2.Code == 'L'; // randTwig is "L" or "R" code
				FlexSpine spine;

				switch (bline.Kind)
				{
					case E2Bendline.EKind.ZBend:
						spine = new ZBendSpine(thick, bline.Angle * (siRand ? 1 : -1), bline.Radius, bline.FlatWidth, bline.LateralShift);
						break;

					case E2Bendline.EKind.FlatBend:
						spine = new FlatBendSpine(bline, thick);
						break;

					default:
						spine = new AirBendSpine(bline, thick);
						break;
				}

				// The first segment of the entry line sets the flex's local frame: its midpoint
				// becomes the origin and its direction the x axis.
				var randPoly = rand.Item2.Poly[0];
				var center = randPoly.Midpoint;
				var slope = randPoly.GetSlopeAt(0.5);

				// move and rotate the subpolys before putting them into a flex. 
				// "subpoly" means representing the flat. B/c AirBend spines are curved, 
				// the flex will move those properly, so instead here, we only modify 
				// the subpolys so that the BendLine segment is going along the X axis.
				var subpolys = new List<Pline>();

				foreach (var twig in twigs)
				{
					subpolys.Add(twig.Poly.Clone());
					subpolys.AddRange(twig.Holes.Select(a => a.Clone()));
				}

				foreach (var p in subpolys)
					p.Move(-center.X, -center.Y).Rotate(-slope);

				// Clamps the flat outline into the strip from y 0 to the spine's flat width.
				SquashBounds(subpolys, spine.FlatWidth);

				var flex = new E3Flex(spine, subpolys, bline.UID, bline.SeqNo)
				{
					IsMountain    = spine.IsDownBend,
					IsPreBent     = bline.IsPreBent,
					IsPostBent    = bline.IsPostBent,
					IsCoining     = bline.IsCoining,
					Moniker       = bline.Moniker,
				};

				if (siRand)
					mLeewardIsLeftBank.Add(flex);

				// A non-Z half-turn bend with a prebend splits its motion at prebend/angle, e.g. a
				// 90-degree prebend on 180 degrees splits at 0.5.
				if (bline.Kind != E2Bendline.EKind.ZBend && Math.Abs(bline.Angle).EQ(Math.PI) && !bline.PrebendAngle.IsZero())
				{
					flex.PhaseSplits = new[] { Math.Abs(bline.PrebendAngle/bline.Angle) };
				}

				model.Entities.Add(flex);
				((E3Plane) rand.Item1).Attach(flex, new CoordSystem(org: Geo.P3(center.X, center.Y, thick / 2),
				                                                     xdir: (Vector3) Vector2.UnitVec(slope),
				                                                     ydir: (Vector3) Vector2.UnitVec(slope + Constants.PiOver2)));

				// Pushes every unvisited flat tile that shares a limit line with any of this
				// bendline's tiles, using the flex as its entry.
				foreach (var twig in mTiles)
					if (!twig.Used && twig.Bendline == null && twig.ConnectedBends.Contains(bline))
					{
						Twig twig1 = null;

						foreach (var twig0 in twigs)
						{
							foreach (var tile1 in twig0.Twigs)
							{
								twig1 = twig.GetCoTwig(tile1);
								if (twig1 != null) break;
							}
							if (twig1 != null) break;
						}

						if (twig1 != null)
						{
							twig.Used = true;
							stackTiles.Push(twig);
							stackRand.Push(Tuple.Create<Entity3, Twig>(flex, twig1));
						}
					}
			}
		}

		mModel = model;
	}

	/// <summary>
	/// Puts each forming mesh on the smallest plane whose first contour contains the centroid of
	/// the mesh's first triangle.
	/// </summary>
	private void BindFormingMeshesToPlanes()
	{
		if (Formings == null) return;

		// Sorted by bound area ascending, so the first plane that matches is the smallest one.
		var planes = mModel.Entities.OfType<E3Plane>().OrderBy(a => a.TrueShape[0].Bound.Area).ToList();

		foreach (var mesh in Formings)
		{
			var (q0, q1, q2) = mesh.GetTriangles().First();
			double x = (q0.X + q1.X + q2.X) / 3f;
			double y = (q0.Y + q1.Y + q2.Y) / 3f;
			var center = Geo.P2(x, y);

			foreach (var plane in planes)
			{
				var contour = plane.GetContour(0);
				if (contour.Contains(center) != 1) continue;

				// With BoostForms on, a Forming is built from the mesh and the Bumps assignment
				// below is skipped.
				if (Experimental.BoostForms)
				{
					var surfaces = Polygon3.MakeSurfacesFromMesh(mesh);
					var points   = new List<Point3>();
					surfaces.Select(a => a.Pts).ForEach(pts => pts.ForEach(p => points.Add(p)));

					var top = new List<Point2>();
					foreach (var pt in points)
						if (pt.Z == plane.Thickness)
							top.Add(new Point2(pt.X, pt.Y));

					var done  = new List<Point2>();
					var lines = new List<Pline>();

					// Top-face points are gathered into polylines, skipping points already placed.
					foreach (var p2 in top)
					{
						if (done.Contains(p2)) continue;

						var match = top.FirstOrDefault(p => p.X == p2.X && p.Y == p2.Y);
						if (match != default(Point2))
						{
							var line = lines.FirstOrDefault(l => l.Contains(match) == 0);
							if (line != null)
								line.Add(match);
							else
								lines.Add(new Pline(new List<Point2> { p2, match }));

							done.Add(match);
							done.Add(p2);
						}
					}

					plane.Formings.Add(new Forming(plane, surfaces, lines, null, CoordSystem.World * plane.Xfm, plane.Thickness));
					break;
				}

				// Without BoostForms, the plane gets a clone of the mesh as its only bump.
				plane.Bumps = new[] { mesh.Clone() };
				break;
			}
		}
	}

	/// <summary>
	/// Attaches each form info that has a mesh to every plane whose first contour contains its
	/// position (the loop does not stop at the first), via a BendForming and a FormSpine flex.
	/// </summary>
	private void BindFormInfosToPlanes()
	{
		if (mDwg.FormInfos == null || mDwg.FormInfos.Count == 0) return;

		var planes = mModel.Entities.OfType<E3Plane>().OrderBy(a => a.TrueShape[0].Bound.Area).ToList();

		foreach (var formInfo in mDwg.FormInfos)
		{
			if (formInfo.Mesh == null) continue;

			foreach (var plane in planes)
			{
				if (plane.Contours[0].Contains(formInfo.Position.ToPoint2()) != 1) continue;

				// Back-face forms sit one thickness up and are turned half a turn about X.
				var pos = formInfo.Position + (formInfo.OnBackFace ? Point3.Zero.WithZ(mThickness) : Point3.Zero);
				var xfm = Matrix3.Rotation(EAxis.X, formInfo.OnBackFace ? Math.PI : 0) * Matrix3.Translation((Vector3) pos) * plane.Xfm;

				// A hole around the position is moved so it is relative to the form and marked as
				// forming.
				var hole = plane.Contours.Skip(1).FirstOrDefault(a => a.Contains(formInfo.Position.ToPoint2()) == 1);
				if (hole != null)
				{
					hole = hole.Xformed(Matrix2.Translation(-formInfo.Position.X, -formInfo.Position.Y));
					hole.IsConForming = true;
				}

				var forming = new BendForming(plane, formInfo.Mesh, hole, mThickness, xfm, formInfo.PunchName, formInfo.DieName);
				if (plane.BendFormings == null)
					plane.BendFormings = new List<BendForming>();
				plane.BendFormings.Add(forming);

				var spine = new FormSpine(forming, mThickness, formInfo.OnBackFace);
				// -1 is passed for both the flex UID argument and the sequence number argument.
				var flex  = new E3Flex(spine, [spine.GetSpine(0)], -1, -1);
				mModel.Entities.Add(flex);
				forming.FlexUID = flex.UID;

				var bound = plane.Contours[0].Bound;
				// Plane bound wider than tall adds 90 degrees; e.g. Angle 30 becomes 120 degrees
				// before conversion to radians.
				double rot = bound.Width > bound.Height ? 90 : 0;
				plane.Attach(flex, (CoordSystem.World * Matrix3.Rotation(EAxis.Z, (formInfo.Angle + rot).D2R())).WithOrg(pos));
			}
		}
	}

	// ReSharper disable once CyclomaticComplexity
	private EResult MangleBendlinesAndContours()
	{
		// 8: for each bendline segment, find the edges in each overlapping contour
		//    split the contours into a new one for each resulting polypiece
		foreach (var bd in mBends)
		{
			// The drawing's bendlines now reach the contour touch points found earlier.
			bd.Bendline.Pts = bd.Pts.Select(a => a.Pt).ToArray();
		}

		foreach (Contour contour in mContours)
		{
			if (contour.Excursion != null)
			{
				var pline = contour.Poly;
				// Snap points are taken on the contour before any slot is cut; each AddExcursion
				// call below then works on the previous result.
				contour.ExcursionSnap = contour.Excursion.Select(a => pline.GetClosestPoint(a, out _))
				                                      .ToList();

				for (int i = 0; i < contour.ExcursionSnap.Count; i++)
				{
					if (mPostExcursions)
						mDwg.Entities.Add(new E2Point(contour.Excursion[i]));

					pline = AddExcursion(pline, contour.Excursion[i], contour.ExcursionSnap[i]);
				}

				// In post-excursion mode the rebuilt contour replaces the original entity in the
				// drawing.
				pline.Cleanup(true);

				contour.Poly = pline;
				if (mPostExcursions)
				{
					mDwg.Entities.Remove(contour.E2Poly);
					mDwg.Entities.Add(new E2Pline(pline) { Layer = contour.E2Poly.Layer });
				}
			}
		}

		foreach (var bd in mBends)
		{
			for (int left = -1; left <= 1; left += 2)
			{
				bool error = false;
				var tlist = left == -1 ? bd.Left : bd.Right;

				for (int nPt = 0; nPt < tlist.Count; nPt += 2)
				{
					var tPt1 = tlist[nPt];
					var tPt2 = tlist[nPt + 1];
					// Checks only the contours at the line's two ends for crossings.
					var xsTs = mContours[tPt1.NPline].Poly.GetIntersections(tPt1.Pt, tPt2.Pt);

					if (tPt2.NPline != tPt1.NPline)
						xsTs.AddRange(mContours[tPt2.NPline].Poly
						                                   .GetIntersections(tPt1.Pt, tPt2.Pt));

					foreach (var (xy, i) in xsTs)
					{
						var lx = xy.LieOn(tPt1.Pt, tPt2.Pt);
						// Only crossings strictly inside the line count; each pulls the nearer end
						// in, e.g. a crossing at 0.3 moves the start point.
						if (lx <= 0 || lx >= 1) continue;
						if (xy.EQ(tPt1.Pt) || xy.EQ(tPt2.Pt)) continue;

						if (lx < 0.5)
						{
							tPt1.Pt = xy;
							tPt1.NSeg = -1;
							tlist[nPt] = tPt1;
						}
						else
						{
							tPt2.Pt = xy;
							tPt2.NSeg = -1;
							tlist[nPt + 1] = tPt2;
						}
						if (mPostExcursions)
							mDwg.Entities.Add(new E2Point(xy) { Color = Color32.Blue });
					}
				}

				// 10: for touchpoints with an invalid nseg, replace it with one from its contour based on Pt
				for (int nPt = 0; nPt < tlist.Count; nPt++)
				{
					var t = tlist[nPt];

					// Points that were moved, or that sit on a contour with cut slots, get their
					// segment looked up again.
					if (t.NSeg == -1 || mContours[t.NPline].Excursion != null)
					{
						int nSeg = mContours[t.NPline].Poly.GetClosestSeg(t.Pt);
						t.NSeg = nSeg;
						tlist[nPt] = t;
					}
				}

				// both endpoints of the line must be on the same contour
				if (bd.Pts[0].NPline != bd.Pts.Final().NPline)
					error = true;

				// Each gap between consecutive pairs must stay on one contour.
				for (int i = 1; i < tlist.Count - 1; i += 2)
					if (tlist[i].NPline != tlist[i + 1].NPline)
						error = true;

				// bail on the first error. if there's only one, the bendline breaks the design into two.
				if (error)
				{
					bd.Bendline.Flags |= E2Flags.Error;
					return EResult.InvalidBendline;
				}
			}

			// 12: make sure the line intactly covers its "hole" (rolling up blades, etc.)
			if (bd.Left[0].NPline != bd.Right[0].NPline)
			{
				bd.Bendline.Flags |= E2Flags.Error;
				return EResult.InvalidBendline;
			}

			// reverse the left line so it's in increasing order along with the other
			bd.Left.Reverse();
		}
		return EResult.OK;
	}

	private Pline AddExcursion(Pline input, Point2 pt, Point2 snapped)
	{
		// this thing is weird, because only the Pt is needed to be in-lay for excurting,
		// because that also helps unfold the part (fixes the broken, folding from over-there instead right there lines
		// code also needs the snapped point.

		const double slotWidth = mSlotWidth;

		// Builds a closed contour that detours out to pt from near its closest point.
		int count = input.Count;
		var closest = input.GetClosestPoint(UseNewExcursions ? snapped : pt, out var segNum);

		// determine closest point, and nearest/ next node
		var  seg1 = input[segNum];
		var  next = segNum;
		if (seg1.B.DistTo(pt) < seg1.A.DistTo(pt))
			next = (next + 1) % count;
		Point2 node1 = input.GetNode(next);
		
		// A node within 0.2 of pt, with its two neighbours also within 0.2 of each other, takes a
		// special path.
		if (node1.DistTo(pt) < 0.2)
		{
			// it's Really Close, probably because it's someone's touch point.
			// we don't want to split the line right by the node, so we resplit
			int next1 = (next + 1) % count;
			int prev1 = (next + count - 1) % count;
			var node2 = input.GetNode(prev1);
			var node3 = input.GetNode(next1);

			if (node2.DistTo(node3) < 0.2)
			{
				// crlly: slice by the excurp between two points, join those with the incoming point.
				// another special case: the last node of an tessellated arc! oh, boy!
				var slice = input.Slice(next1, prev1);

				var xpt = default(Point2);
				// The two added points are swapped when keeping their order would cross the
				// neighbouring segments.
				if (Geo.LineSegXLineSeg(node2, node1, pt, node3, out xpt))
					BA.Swap(ref node1, ref pt);

				slice.Add(node1);
				slice.Add(pt);
				slice.IsClosed = true;
				slice.IsOuter = input.IsOuter;
				return slice;
			}
		}

		var tuple1 = Tuple.Create(segNum, seg1.GetLie(closest));
		// The contour is cut at positions shifted by -slotWidth and +slotWidth along it from the
		// closest point.
		var (prevSeg, prevSegLie) = input.AdjustLie(tuple1, -slotWidth);
		var (nextSeg, nextSegLie) = input.AdjustLie(tuple1, +slotWidth);

		// Keeps the long way round from the later cut to the earlier one, then closes through pt,
		// which leaves a spike out to pt.
		var slice2 = input.Slice(nextSeg + nextSegLie, prevSeg + prevSegLie);
		slice2.Add(pt);
		slice2.IsClosed = true;
		slice2.IsOuter = input.IsOuter;

		return slice2;
	}

	// 6: split any overlapping bendlines
	private EResult TrimBendlinesCrossingHoles(int nSide)
	{
		foreach (var bd in mBends)
		{
			var lst = nSide == -1 ? bd.Left
							  : nSide == 1  ? bd.Right
											: bd.Pts;

			// Walks pairs from the end, so inserting new pairs never shifts a pair still to be
			// done.
			for (int tn = lst.Count - 2; tn >= 0; tn -= 2)
			{
				var pa = lst[tn].Pt;
				var pb = lst[tn + 1].Pt;
				var list = new List<TouchPt>();

				for (int j = 0; j < mContours.Length; j++)
				{
					var poly = mContours[j].Poly;
					var xsects = poly.GetIntersections(pa, pb);

					// A single crossing on one contour is ignored; so are several crossings at the
					// same point.
					if (xsects.Count > 1)
					{
						// catch if we're just intersecting the same point multiple times
						bool dumb = xsects.Count > 1 && xsects.AllSame((a, b) => a.Item1.EQ(b.Item1));

						if (dumb)
							continue;
						
						foreach (var (xy, i) in xsects)
						{
							// intersections at the endpoints themselves are useless
							if (xy.DistToSq(pa) < 1e-6 || xy.DistToSq(pb) < 1e-6)
								continue;

							list.Add(new TouchPt { Pt = xy, NPline = j, NSeg = i });
						}
					}
				}

				if (list.Count != 0)
				{
					list = list.OrderBy(a => a.Pt.LieOn(pa, pb)).ToList();

					// Near-duplicates within 1e-6 are collapsed.
					for (int i = list.Count - 2; i >= 0; i--)
						if (list[i].Pt.DistToSq(list[i + 1].Pt) < 1e-12)
							list.RemoveAt(i);

					list.Insert(0, lst[tn]);
					list.Add(lst[tn + 1]);

					// look at the 2nd and 2nd from last
					// if the line is inside the contour/hole, remove the 1st & last
					int j = list[0].NPline;
					
					// The first piece is dropped when its midpoint lies outside the outer contour,
					// or on or inside an inner one.
					if (list.Count >= 3 && j == list[1].NPline)
					{
						var pt1 = list[0];
						var pt2 = pt1.Pt.Midpoint(list[1].Pt);
						var poly = mContours[j].Poly;
						var inside = poly.Contains(pt2);

						if (poly.IsOuter && inside <= 0 ||
							!poly.IsOuter && inside >= 0)
							list.RemoveAt(0);
					}
					
					j = list.Count - 1;
					int k = list[j].NPline;

					if (list.Count >= 3 && k == list[j-1].NPline)
					{
						var pt1 = list[j];
						var pt2 = pt1.Pt.Midpoint(list[j-1].Pt);
						var poly = mContours[k].Poly;
						var inside = poly.Contains(pt2);

						if (poly.IsOuter && inside <= 0 ||
							!poly.IsOuter && inside >= 0)
							list.RemoveAt(j);
					}

					// An odd count cannot form pairs; e.g. pa,h1,h2,pb is fine and gives (pa,h1)
					// and (h2,pb).
					if ((list.Count & 1) == 1)
					{
						bd.Bendline.Flags |= E2Flags.Error;
						return EResult.InvalidBendline;
					}

					lst.RemoveAt(tn + 1);
					lst.RemoveAt(tn);

					// The new points replace the old pair at the same index, in order.
					for (int i = list.Count - 1; i >= 0; i--)
					{
						var t = list[i];
						lst.Insert(tn, t);
					}
				}
			}
		}
		return EResult.OK;
	}

	private void SplitUnnecessarilyGroupedBendlines(Dictionary<E2Bendline, E2Bendline> blidMap)
	{
		for (int nbd = mBends.Count - 1; nbd >= 0; nbd--)
		{
			var bd = mBends[nbd];

			// A bendline with several pairs, where some pair starts and ends on one contour, is
			// replaced by one bendline per pair.
			if (bd.Pts.Count > 2)
			{
				bool split = false;
				for (int i = 0; i < bd.Pts.Count; i += 2)
					if (bd.Pts[i].NPline == bd.Pts[i + 1].NPline)
						split = true;

				if (split)
				{
					var bl = bd.Bendline;
					mDwg.Entities.Remove(bl);
					mBends.RemoveAt(nbd);

					for (int i = 0; i < bd.Pts.Count; i += 2)
					{
						var t0 = bd.Pts[i];
						var t1 = bd.Pts[i + 1];
						var be = bl.WithPts([t0.Pt, t1.Pt]);
						mDwg.Entities.Add(be);
						var nbd1 = new BData(be);
						nbd1.Pts.AddM(t0, t1);

						// Each insert goes to index nbd, so the pairs end up in reverse order; the
						// backward loop resumes at nbd-1 and does not revisit them.
						mBends.Insert(nbd, nbd1);
						if (blidMap != null)
							blidMap[bl] = be;
					}
				}
			}
		}
	}

	private static void SquashBounds(List<Pline> trims, double ymax)
	{
		var box = new Bound2(trims);
		// Polylines already within the strip from 0 to ymax (with 0.001 slack) are left untouched.
		if (box.YMin > -0.001 && box.YMax < ymax+0.001) return;

		for (int i = 0; i < trims.Count; ++i)
		{
			// Discretized at 0.01 with y clamped, e.g. y -0.3 becomes 0.
			trims[i] = new Pline(trims[i].Discretize(0.01).Select(a => Geo.P2(a.X, a.Y.Clamp(0, ymax))))
				   .Cleanup(true)
				   .Close();
		}
	}

	/// <summary>
	/// Shrinks pairs of parallel drawing bendlines whose bend zones overlap: it sets new radii from
	/// scaled flat widths, and then scales the flat widths directly if they still overlap.
	/// </summary>
	private void SqueezeOverlappingBends()
	{
		var bends = mDwg.Bendlines.ToArray();

		for (int i = 1; i < bends.Length; i++)
		{
			E2Bendline b1 = bends[i];
			Point2  a0 = b1.Pts[0];
			Point2  a1 = b1.Pts.Final();

			for (int j = 0; j < i; j++)
			{
				E2Bendline b0 = bends[j];
				Point2  c0 = b0.Pts[0];
				Point2  c1 = b0.Pts.Final();

				double hm  = a0.DistToLine(c0, c1) - mSlotWidth;
				double hm1 = a1.DistToLine(c0, c1) - mSlotWidth;

				// Both ends of b1 are at the same distance from b0's line (within 0.01), and the
				// average flat width reaches the gap minus mSlotWidth.
				if (hm.EQ(hm1, 0.01)
				 && !((b1.FlatWidth + b0.FlatWidth) / 2 < hm))
				{
					bool overlapped = false;

					for (int k = 0; k < b1.Pts.Length && !overlapped; k += 2)
					{
						var d0 = b1.Pts[k];
						var d1 = b1.Pts[k + 1];

						for (int l = 0; l < b0.Pts.Length; l += 2)
						{
							double lie = b0.Pts[l].SnappedLieOn(d0, d1);
							double lie1 = b0.Pts[l+1].SnappedLieOn(d0, d1);

							// The segments overlap when one b0 end lies past d0 and one lies short
							// of d1.
							if (lie > 0 || lie1 > 0)
							{
								if (lie < 1 || lie1 < 1)
								{
									overlapped = true;
									break;
								}
							}
						}
					}

					if (overlapped)
					{
						// e.g. widths 3 and 3 with hm 2.5 give 1.2, so the target widths are 2.5
						// each.
						double deficiency = (b1.FlatWidth+ b0.FlatWidth) / (2 * hm);
						double fw0 = b1.FlatWidth / deficiency;
						double fw1 = b0.FlatWidth / deficiency;

						// Radius comes from the target flat width over the bend angle minus
						// K-factor times thickness, never below mSlotWidth.
						b1.Radius = Math.Max(fw0 / Math.Abs(b1.Angle)- b1.KFactor * b1.Thickness, mSlotWidth);
						b0.Radius = Math.Max(fw1 / Math.Abs(b0.Angle)- b0.KFactor * b0.Thickness, mSlotWidth);

						// Read again after the radius change; flat widths are scaled only if still
						// more than 0.1% too wide.
						deficiency = (b1.FlatWidth + b0.FlatWidth) / (2 * hm);
						if (deficiency > 1.001)
						{
							b1.FlatWidth /= deficiency;
							b0.FlatWidth /= deficiency;
						}

						b1.IsRadiusFixed = b0.IsRadiusFixed = true;
					}
				}
			}
		}
	}

	/// <summary>
	/// Moves each plane attached at lie 1 on a flex's windward side, along with its windward
	/// descendants, by the transform from the flex's tail 0 frame to its tail 1 frame.
	/// </summary>
	private void TransformEntsIntoPosition()
	{
		// set up the xforms that move flat planes and unattached defo flexes into their proper positions

		var flexes = mModel.Entities.OfType<E3Flex>().ToList();
		foreach (var flex in flexes)
		{
			var xfm = Matrix3.Between(flex.GetTailCS(0), flex.GetTailCS(1));

			foreach (E3Plane plane in flex.Windward.OfType<E3Plane>())
				if (plane.LeewardAttachLie.EQ(1))
				{
					plane.Xform(xfm);
					plane.WindwardDescendants.ForEach(a => a.Xform(xfm));
				}
		}
	}

	private void TrimBendLimitLines()
	{
		for (int nbd1 = 1; nbd1 < mBends.Count; nbd1++)
			for (int nbd0 = 0; nbd0 < nbd1; nbd0++)
			{
				var bd1 = mBends[nbd1];
				var bd0 = mBends[nbd0];

				// The four combinations of bd1 Left/Right with bd0 Left/Right.
				for (int lr = 0; lr < 4; lr++)
				{
					var tlist0 = lr < 2 ? bd1.Left : bd1.Right;
					var tlist1 = (lr & 1) == 0 ? bd0.Left : bd0.Right;

					for (int nPt0 = 0; nPt0 < tlist0.Count; nPt0 += 2)
					{
						var tPt0A = tlist0[nPt0];
						var tPt0B = tlist0[nPt0 + 1];
						var ang0 = tPt0A.Pt.AngleTo(tPt0B.Pt);

						for (int nPt1 = 0; nPt1 < tlist1.Count; nPt1 += 2)
						{
							var tPt1A = tlist1[nPt1];
							var tPt1B = tlist1[nPt1 + 1];
							var ang1  = tPt1A.Pt.AngleTo(tPt1B.Pt);
							var ptX   = default(Point2);

							// Both lines are lengthened by 0.05 at each end before the crossing
							// test, so lines that only meet at their ends still count.
							if (Geo.LineSegXLineSeg(tPt0A.Pt.RadialMove(-0.05, ang0),
													tPt0B.Pt.RadialMove(+0.05, ang0),
													tPt1A.Pt.RadialMove(-0.05, ang1),
													tPt1B.Pt.RadialMove(+0.05, ang1),
													out ptX))
							{
								// trim the other points to have some space!
								if (ptX.DistTo(tPt0A.Pt) < ptX.DistTo(tPt0B.Pt))
								{
									// The end nearer the crossing is pulled back to mSlotWidth
									// past it on its own line; NSeg -1 makes it an excursion
									// point.
									tPt0A.Pt = ptX.RadialMove(mSlotWidth, ang0);
									tPt0A.NSeg = -1;
									tlist0[nPt0] = tPt0A;
								}
								else
								{
									tPt0B.Pt = ptX.RadialMove(-mSlotWidth, ang0);
									tPt0B.NSeg = -1;
									tlist0[nPt0 + 1] = tPt0B;
								}

								if (ptX.DistTo(tPt1A.Pt) < ptX.DistTo(tPt1B.Pt))
								{
									tPt1A.Pt = ptX.RadialMove(mSlotWidth, ang1);
									tPt1A.NSeg = -1;
									tlist1[nPt1] = tPt1A;
								}
								else
								{
									tPt1B.Pt = ptX.RadialMove(-mSlotWidth, ang1);
									tPt1B.NSeg = -1;
									tlist1[nPt1 + 1] = tPt1B;
								}
							}
						}
					}
				}
			}
	}

	/// <summary>
	/// Greedily chains twigs into tiles until no twig can start a new one. A chain that neither
	/// extends nor closes within 0.001 returns InvalidTopology, which makes Process retry.
	/// </summary>
	private EResult
	ConnectTwigsIntoTiles()
	{
		while (true)
		{
			var tile = new Tile();

			foreach (var twig in mNest)
				if (tile.Add(twig)) break;

			if (tile.Poly == null) break;

			while (!tile.Closed)
			{
				// try an exact match first, then a looser one
				if (mNest.Any(a => tile.Add(a)) || mNest.Any(a => tile.Add(a, 0.001)))
					continue;

				if (tile.TryClose(0.001))
					break;

				return EResult.InvalidTopology;
			}

			mTiles.Add(tile);
		}

		return EResult.OK;
	}

	/// <summary>
	/// Collects per contour every limit point with NSeg -1, i.e. points left off a contour or
	/// pulled back at a crossing, as excursion points.
	/// </summary>
	private void PrepareForExcursions()
	{
		foreach (var bd in mBends)
			foreach (var tlist in new[] {bd.Left, bd.Right})
				foreach (var tPt in tlist)
				{
					if (tPt.NSeg == -1)
					{
						var c = mContours[tPt.NPline];
						(c.Excursion ?? (c.Excursion = new List<Point2>())).Add(tPt.Pt);
					}
				}
	}

	private void DetectDoubleSheetBends()
	{
		mBends.ForEach(a => a.Bendline.IsDoubleSheet = false);

		foreach (var bd in mBends)
		{
			var bl = bd.Bendline;

			// Only bendlines with a zero interior angle look for a double-sheet pair around them.
			if (bl.InteriorAngle.IsZero())
			{
				var p1 = bl.Pts[0];
				var p2 = bl.Pts.Last();
				var lst = new List<(E2Bendline bendline, double dist, bool lo)>();

				foreach (var bd2 in mBends)
				{
					if (bd2 == bd) continue;
					var b2 = bd2.Bendline;
					var q1 = b2.Pts[0];
					var q2 = b2.Pts.Last();

					// Signed distance; d1 equal to d2 means b2 is parallel to bl on one side.
					var d1 = q1.DistToLine(p1, p2) * q1.Side(p1, p2);
					var d2 = q2.DistToLine(p1, p2) * q2.Side(p1, p2);

					if (d1.EQ(d2, 0.001))
					{
						var lx1 = q1.SnappedLieOn(p1, p2);
						var lx2 = q2.SnappedLieOn(p1, p2);
						BA.Sort(ref lx1, ref lx2);

						// Skipped when b2's extent lies wholly beyond either end of bl.
						if (lx1 > 0.99 || lx2 < 0.01)
							continue;

						lst.Add((bd2.Bendline, d1.Abs(), q1.LeftOf(p1, p2)));
					}
				}

				if (lst.Count < 2) continue;

				lst.Sort((a, b) => a.dist.CompareTo(b.dist));

				// Rounds the count down to even, e.g. 5 gives pairs (0,1) and (2,3).
				for (int i = 0; i < (lst.Count & ~1); i += 2)
				{
					var t0 = lst[i];
					var t1 = lst[i + 1];

					// The pair must lie on opposite sides of bl at distances within mSlotWidth.
					if (t0.lo == t1.lo) continue;
					if (!t0.dist.EQ(t1.dist, mSlotWidth)) continue;

					// found one!
					var b0 = t0.bendline;
					var b1 = t1.bendline;
					if (!Math.Abs(b0.Angle).EQ(Math.Abs(b1.Angle), 0.001))
						continue;
					
					if (b0.Angle.Sign(1e-6) == b1.Angle.Sign(1e-6))
						continue;

					// test for one that is wholly covered, in which case we're just going to ignore it
					var p00   = b0.Pts[0];
					var p10   = b0.Pts.Last();
					var dr    = new DRange(b1.Pts[0].SnappedLieOn(p00, p10), b1.Pts.Last().SnappedLieOn(p00, p10));
					if (dr.Min >= 0.999 || dr.Max <= .001)
						continue;

					// ok. we've got two in opposite directions and the width of one of them is known, which is
					// the OUTER width, and the other one is the INNER width.

					var bside  = b0;
					var bsider = b1;
					// bside ends up as the bendline whose angle sign differs from bl, unless the
					// radius check below swaps it for the smaller one.
					if (bside.Angle.Sign(1e-6) == bl.Angle.Sign(1e-6))
						BA.Swap(ref bside, ref bsider);

					// are they out of order?
					if (bside.Radius > bsider.Radius + 1e-3)
						BA.Swap(ref bside, ref bsider);

					double r = bside.Radius;
					bsider.IsDoubleSheet = bside.IsDoubleSheet = true;

					// understand that we're centered and our width is constant on either side.
					if (!bside.Radius.EQ(r, mSlotWidth))
						BendRadKFChanged = true;

					bside.Radius = r;

					// e.g. bl.Radius 0.5 and thickness 1 with r 2 give the other bend a radius of
					// 3.5.
					r += mThickness + 2 * bl.Radius;
						
					if (!bsider.Radius.EQ(r, mSlotWidth))
						BendRadKFChanged = true;

					bsider.Radius = r;

					// e.g. -0.5 for the other bend, and 1.5 for bside after the step below.
					var kf = -bl.Radius / mThickness;

					if (!bsider.KFactor.EQ(kf, 0.01))
						BendRadKFChanged = true;
					bsider.KFactor = kf;

					// all of this because it's K-Factor, not offset that is independent and constant
					kf = 1 - kf;

					if (!bside.KFactor.EQ(kf, 0.01))
						BendRadKFChanged = true;
					bside.KFactor = kf;
				}
			}
		}
	}
}
