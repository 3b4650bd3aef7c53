/*
 * Finds clear straight moves between two points, or a detour around obstacles, over a set of
 * inflated convex outlines. Each added feature becomes a convex hull grown by an allowance (a
 * larger one for tipping entities), placed by its entity's transform, and indexed by its bound in
 * a PlanePartition. Route queries fetch only features whose cells touch the segment and test it
 * against hull edges. FindPath walks the shorter side of each hull crossed, then prunes detour
 * points whose shortcuts are clear.
 */
using static Flux.MathNames;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Flux {
	//........................................................
	public class PathFinder {
		/// <summary>
		/// Pairs a placed, inflated hull with its entity; the hull is what every route test checks.
		/// </summary>
		public readonly struct Feature {
			public readonly CutEntity	Entity;
			public readonly Pline		Pline;

			public Feature(Pline pline, CutEntity ent) {
				Pline	= pline;
				Entity	= ent;
			}
			/// <summary>
			/// Height a route must clear to pass over this feature, reported as safeHeight by
			/// IsClear and FindPath.
			/// </summary>
			public double MountainHeight => Entity.TippingHeight;
		}

		private readonly double				mAllowance;
		private readonly double				mAllowanceTipping;
		private List<Feature>				mFeatures	= [];
		/// <summary>
		/// Offset hulls keyed by the untransformed source pline, one cache per allowance, so
		/// entities sharing a pline reuse the inflation.
		/// </summary>
		private Dictionary<Pline, Pline>	mConvexHulls			= [];
		private Dictionary<Pline, Pline>	mConvexHullsTipping		= [];
		private PlanePartition				mBPP;
		/// <summary>
		/// Octagons of radius allowance and allowanceTipping centred on the origin; growing a
		/// convex hull by one approximates an offset by that distance.
		/// </summary>
		private Pline	mPen, mPenT;

		//........................................................
		public PathFinder(double allowance, double allowanceTipping, Bound2 workArea) {
			mAllowance			= allowance;
			mAllowanceTipping	= allowanceTipping;

			// The smallest cell is the larger work-area side divided by just under 64, e.g. a 3000
			// x 1500 area gives cells of about 46.9.
			mBPP	= new PlanePartition(workArea, (float)(Math.Max(workArea.Width, workArea.Height) / 63.99));
			double step = Math.PI / 4;
			mPen	= new Pline(Enumerable.Range(0, 8).Select(a => Point2.Zero.RadialMove(allowance, a * step))).Close();
			mPenT	= new Pline(Enumerable.Range(0, 8).Select(a => Point2.Zero.RadialMove(allowanceTipping, a * step))).Close();
		}

		//........................................................
		public Pline AddFeature(Pline pline, CutEntity ent) {
			// The cached hull is cloned before Xform so the cache keeps its untransformed shape;
			// the id given to the partition is mFeatures.Count, and a hull the partition rejects
			// is not listed and null is returned.
			Pline hull	= GetOffsetConvexHull(pline, ent.FreedomState == CutEntity.EFreedomStates.Tipping).Clone().Xform(ent.Xfm).Freeze();

			if (mBPP.AddItem(mFeatures.Count, b => b.Intersects(hull.Bound))) {
				mFeatures.Add(new Feature(hull, ent));
				return hull;
			}
			return null;
		}

		//........................................................
		public Pline AddFeature(IEnumerable<Pline> plines, CutEntity ent) {
			// One hull around all the given plines; unlike the single-pline overload this result
			// is not cached.
			Pline hull = OffsetHull(plines.GetConvexHull(0.01), ent.FreedomState == CutEntity.EFreedomStates.Tipping).Xform(ent.Xfm).Freeze();

			if (mBPP.AddItem(mFeatures.Count, b => b.Intersects(hull.Bound))) {
				mFeatures.Add(new Feature(hull, ent));
				return hull;
			}
			return null;
		}

		//........................................................
		public IEnumerable<Feature> GetFeaturesOnRoute(Point2 p0, Point2 p1) {
			// A cell qualifies if it holds either endpoint or the segment crosses it.
			foreach (int c in mBPP.GetProximates(b => b.Contains(p0) || b.Contains(p1) || b.CrossingLineSeg(p0, p1)))
				yield return mFeatures[c];
		}

		//........................................................
		public bool IsClearX(Point2 p0, Point2 p1) {
			// Crossings within 1e-6 of either endpoint are ignored, so a chord whose ends lie on a
			// hull, as in FindPath pruning, is not blocked by its own ends.
			foreach (var f in GetFeaturesOnRoute(p0, p1)) {
				var fpts	= f.Pline.RawPts;
				int cc		= f.Pline.Count;
				for (int ii = 0; ii < cc; ii++) {
					if (Geo.LineSegXLineSeg(p0, p1, fpts[ii], fpts[(ii + 1) % cc], out Point2 pt) && 
					    pt.DistToSq(p0) >= Sq(1e-6) && pt.DistToSq(p1) >= Sq(1e-6))
						return false;
				}
			}
			return true;
		}

		//........................................................
		public bool IsClear(Point2 p0, Point2 p1, out float safeHeight) {
			// Checks every feature on the route rather than stopping at the first block, so
			// safeHeight is the tallest blocking feature.
			bool clear	= true;
			safeHeight	= 0;
			foreach (var f in GetFeaturesOnRoute(p0, p1)) {
				if (!IsClear(p0, p1, f.Pline)) {
					clear		= false;
					safeHeight	= Math.Max(safeHeight, (float)f.MountainHeight);
				}
			}
			return clear;
		}

		//........................................................
		public bool IsClear(Point2 p0, Point2 p1, Pline featurePline) {
			// A non-negative Contains result for either endpoint blocks the route even when no
			// edge is crossed.
			if (featurePline.Contains(p0, 0) >= 0 || featurePline.Contains(p1, 0) >= 0) 
				return false;
			var fpts	= featurePline.RawPts;
			int cc		= fpts.Length;
			for (int ii = 0; ii < cc; ii++) {
				if (Geo.LineSegXLineSeg(p0, p1, fpts[ii], fpts[(ii + 1) % cc], out Point2 pt))
					return false;
			}
			return true;
		}

		//........................................................
		struct IntersectPt {
			public Point2	Pt;
			/// <summary>
			/// Fraction along p0-p1, used to order crossings along the route.
			/// </summary>
			public double	RouteLie;
			/// <summary>
			/// Edge index plus fraction along that edge, a position on the hull used for slicing
			/// between entry and exit.
			/// </summary>
			public double	FeatureLie;
			public Pline	Feature;
		}
		struct DetourPt {
			public Point2	Pt;
			/// <summary>
			/// Which way round the hull the detour went; pruning only drops a point whose turn
			/// matches this side.
			/// </summary>
			public bool		FeatureOnLeft;
		}

		//........................................................
		public IList<Point2> FindPath(Point2 p0, Point2 p1, out bool isClear, out float safeHeight) {
			// .................
			List<IntersectPt>	isxPts = null;

			safeHeight	= 0;

			foreach (var f in GetFeaturesOnRoute(p0, p1)) {
				// An endpoint inside or on any hull leaves no path: isClear false and null.
				if (f.Pline.Contains(p0, 0) >= 0 || f.Pline.Contains(p1, 0) >= 0) {
					isClear = false;
					return null;
				}

				var fpts		= f.Pline.RawPts;
				int cc			= f.Pline.Count;

				for (int ii = 0; ii < cc; ii++) {
					var fp0	= fpts[ii];
					var fp1	= fpts[(ii + 1) % cc];
					// A crossing at an edge's end vertex (lie 1) is skipped, so a route through a
					// vertex counts once, via the next edge's start.
					if (Geo.LineSegXLineSeg(p0, p1, fp0, fp1, out var pt) && !pt.LieOn(fp0, fp1).EQ(1)) {
						var isx = new IntersectPt {
							Pt			= pt,
							RouteLie	= pt.LieOn(p0, p1),
							FeatureLie	= pt.LieOn(fp0, fp1) + ii,
							Feature		= f.Pline,
						};

						isxPts ??= [];
						isxPts.Add(isx);
						safeHeight = Math.Max(safeHeight, (float)f.MountainHeight);
					}
				}
			}

			if (isxPts == null) {
				isClear = true;
				return null;
			}

			isClear = false;

			// An odd count cannot be split into entry/exit pairs, so no detour is offered.
			if ((isxPts.Count & 0x01) != 0) {			// 1A-1B-2A-2B-3A-3B-...-n, can be in or out for each, hence what is the point of in-out
				return null;
			}

			// sort,
			// ensure pairs are on the same feature,
			// select shortest route
			isxPts.Sort((a, b) => a.RouteLie.CompareTo(b.RouteLie));

			var outPts	= new List<DetourPt> {
				new DetourPt {
					Pt			= p0,
				}
			};

			// After sorting, crossings 0-1, 2-3 and so on are treated as entry and exit of one
			// hull, e.g. lies 0.3 and 0.6 on one square; a pair on two different hulls ends the
			// search.
			for (int ii = 0; ii < isxPts.Count; ii += 2) {
				var in0	= isxPts[ii];
				var in1	= isxPts[ii + 1];
				if (in0.Feature != in1.Feature)
					return null;

				// slice0 follows the hull's vertex order from entry to exit, slice1 from exit back
				// to entry; the shorter is used, slice1 reversed so the detour still runs entry to
				// exit, and both are discretized at 0.1 so pruning can cut corners point by point.
				var slice0	= in0.Feature.Slice(in0.FeatureLie, in1.FeatureLie, false, true, false);
				var slice1	= in0.Feature.Slice(in1.FeatureLie, in0.FeatureLie, false, true, false);
				if (slice1.Perimeter < slice0.Perimeter) {
					slice1.Reverse();
					outPts.AddRange(slice1.Discretize(0.1).Select(a => new DetourPt { Pt = a, FeatureOnLeft = false }));
				} else {
					outPts.AddRange(slice0.Discretize(0.1).Select(a => new DetourPt { Pt = a, FeatureOnLeft = true }));
				}
			}

			outPts.Add(new DetourPt {
				Pt = p1,
			});

			// prune

			for (int ii = outPts.Count - 2; ii >= 1; ii--) {
				var p0x		= outPts[ii - 1].Pt;
				var p1x		= outPts[ii].Pt;
				var p2x		= outPts[ii + 1].Pt;
				// Walking backward, a point is dropped when it turns toward its detour side and
				// the chord between its neighbours crosses no hull.
				if (p1x.LeftOf(p0x, p2x) == outPts[ii].FeatureOnLeft && IsClearX(outPts[ii - 1].Pt, outPts[ii + 1].Pt)) {
					outPts.RemoveAt(ii);
					// Bumping ii makes the loop's decrement revisit the point that followed the
					// removed one, whose predecessor has changed.
					ii	= Math.Min(ii + 1, outPts.Count - 1);
				}
			}

			// p0 and p1 are removed so only intermediate waypoints are returned, or null if none
			// remain.
			outPts.RemoveLast();
			outPts.RemoveAt(0);

			return outPts.Count == 0 ? null : outPts.Select(a => a.Pt).ToList();
		}

		//.....................................................
		Pline GetOffsetConvexHull(Pline pline, bool tipping) {
			var hulls	= tipping ? mConvexHullsTipping : mConvexHulls;

			if (!hulls.TryGetValue(pline, out Pline offsetCH)) {
				// IMPORTANT this IF is so that when inflating the gouache pen, algorithm doesnt mind being inside its own shape
				if (pline.IsCircle) {
					// A circle is offset exactly by adding the allowance to its radius, then
					// discretized at max(0.1, allowance/10), e.g. allowance 2 gives tolerance 0.2.
					hulls[pline] = offsetCH = Pline.MakeCircle(pline[0].Center, pline[0].Radius + (tipping ? mAllowanceTipping : mAllowance)).DiscretizeP(Math.Max(0.1, (tipping ? mAllowanceTipping : mAllowance) / 10)).Freeze();
				} else {
					// Other shapes take a convex hull at the same tolerance and grow it with the
					// pen.
					hulls[pline] = offsetCH	= OffsetHull(pline.GetConvexHull(Math.Max(0.1, (tipping ? mAllowanceTipping : mAllowance) / 10)), tipping).Freeze();
				}
			}
			return offsetCH;
		}

		//.....................................................
		Pline OffsetHull(Pline convexPolygon, bool tipping) {
			// With zero allowance the hull is returned ungrown.
			if ((tipping ? mAllowanceTipping : mAllowance).IsZero()) return convexPolygon;
			return NFPComputer.ConvexConvex(convexPolygon, tipping ? mPenT : mPen);
		}
	}
}
