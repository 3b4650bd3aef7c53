/*
 * Builds no-fit polygons (NFPs) between two polygonal outlines, so that parts either keep a part
 * gap or share one cut line. Each segment becomes an Edge with a thick band of half the part gap.
 * Straight segments longer than the minimum overlap also get thin bands of half the kerf.
 * ComputeNFP first fills a moving-by-stationary relation matrix for antiparallel thin edges and
 * the neighbours that crowd them. It then turns each edge pair into convex NFP pieces, cutting
 * bands out of thick parts where a relation says so, and finally unions all pieces. Edges are
 * built lazily, and GetNFP caches results per argument outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Flux {
/// <summary>
/// A dedicated class for common-line, non-adjacent, and mixed mode.
/// </summary>
public class CLOutline {
	/// <summary>
	/// A CLOutline with curved outline will be converted to a poly-sided outline
	/// where the polygon is used to compute the NFP.
	/// </summary>
	public CLOutline(Pline pline, double partGap, double kerfWidth, double minOverlap) {
		// Arcs are flattened into chords, with the step count from Geo.GetArcSteps at a tolerance
		// of one twentieth of the part gap, so the NFP code works on straight segments.
		if (pline.HasCurves) {
			mCurveEdges = new HashSet<int>();
			var partGapTolerate = partGap / 20;
			Pline = new Pline();
			foreach (var seg in pline.Segs) {
				var cseg = seg;
				Pline.Add(cseg.A);
				if (!cseg.IsCurved) continue;
				// Records the index of the segment that starts at the point just added, so
				// MakeEdges gives arc segments no thin band and they can never take part in a
				// common line.
				mCurveEdges.Add(Pline.Count - 1);
				var radius = cseg.Radius;
				var span = cseg.AngularSpan;
				var steps = Geo.GetArcSteps(radius, span, partGapTolerate, 128, true, 0);
				var angle = cseg.Center.AngleTo(cseg.A);
				var stepAngle = span / steps * (cseg.IsCCW ? 1 : -1);
				// Starts at 1 because the arc's start point was already added; each interior point
				// also marks the chord starting there as curved, and the arc's end is left to the
				// next segment's start or to Close.
				for (int i = 1; i < steps; ++i) {
					angle += stepAngle;
					Pline.Add(cseg.Center.RadialMove(radius, angle));
					mCurveEdges.Add(Pline.Count - 1);
				}
			}
			Pline.Close();
		}
		else {
			Pline = pline;
		}
		PartGap = partGap;
		KerfWidth = kerfWidth;
		MinOverlap = minOverlap;
	}

	/// <summary>
	/// Used by Rotated; copies the binding parameters only, so the edges, curve marks and NFP cache
	/// start empty.
	/// </summary>
	private CLOutline(Pline pline, CLOutline other) {
		Pline = pline;
		PartGap = other.PartGap;
		KerfWidth = other.KerfWidth;
		MinOverlap = other.MinOverlap;
	}
	
	private CLOutline() { }

	/// <summary>
	/// Treats this outline as moving (matrix rows) and other as stationary (columns); both must
	/// share part gap, kerf and minimum overlap because their bands are combined pairwise.
	/// </summary>
	public IList<Pline> ComputeNFP(CLOutline other) {
		if (!other.PartGap.EQ(PartGap) || !other.KerfWidth.EQ(KerfWidth) || !other.MinOverlap.EQ(MinOverlap)) {
			throw new CodingError(CodingErrors.NFP_Different_Binding_Conditions);
		}

		if (mEdges == null) mEdges = MakeEdges();
		if (other.mEdges == null) other.mEdges = other.MakeEdges();

		var M = mEdges.Length;	// moving
		var S = other.mEdges.Length; // stationary

		// Offset of the probe point from a common edge's end: half the gap less the kerf plus an
		// epsilon, e.g. gap 10 and kerf 2 give 3.000001.
		var distanceFactor = PartGap * 0.5 - KerfWidth + 1e-6;

		// Width of the band later cut out of neighbouring thick parts, a hair wider than the part
		// gap.
		var z = PartGap + 2e-6;
		var relationMatrix = new RelationNode[M, S];
		// check for commonline, adjacent-interlock
		foreach (var mEdge in mEdges) {
			var mPt = mEdge.Thin;
			if (mPt == null) continue;
			var mSeg = Pline[mEdge.Seg];
			var mSlope = mSeg.Slope;
			foreach (var sEdge in other.mEdges) {
				var sSeg = other.Pline[sEdge.Seg];
				var sSlope = sSeg.Slope;
				var sPt = sEdge.Thin;
				// Only edges that both have thin bands and run in exactly opposite directions
				// (slopes differ by π within EQ tolerance) can share a common line.
				if (sEdge.Thin == null || !(Math.Abs(mSlope - sSlope)).EQ(Math.PI)) continue;
				// found two edges that will be in common line
				var isCommonline = true;
				// for the stationary, find how far neighboors are adjacent (wihtin z)
				var twA2s = other.Pline.GetTurnAngle(sEdge.Seg);
				var twC2s = other.Pline.GetTurnAngle((sEdge.Seg + 1) % S);
				var compactsA = new List<int>(); var compactsC = new List<int>();
				var ptC = sSeg.B.RadialMove(distanceFactor, sSlope + Math.PI / 2);
				// couple −1 walks backward from the edge's start vertex, +1 forward from its end;
				// a side is skipped when its corner turns negatively, and the walk stops at the
				// first neighbour with no thick node on side 1 of the probe line.
				for (int couple = -1; couple < 2; couple += 2) {
					if ((couple == -1 ? twA2s : twC2s) < 0) continue;
					var compacts = couple == -1 ? compactsA : compactsC;
					for (int j = 1; j < S; ++j) {
						var compactIndex = (sEdge.Seg + j * couple + S) % S;
						if (!other.mEdges[compactIndex].Intersects(ptC, mSlope)) { break; }
						compacts.Add(compactIndex);
						if ((couple == -1 ? other.Pline.GetTurnAngle(compactIndex) : other.Pline.GetTurnAngle((compactIndex + 1) % S)) >= 0) continue;
						// any acute?
						if (j <= 1) { break; }	// one adjacent with acute means commonline -> mixed adjacentlink
						isCommonline = false;
						break;
					}
				}
				if (!isCommonline) continue;

				// for the moving, find how far neighboors are adjacent (wihtin z)
				var twA2m = Pline.GetTurnAngle(mEdge.Seg);
				var twC2m = Pline.GetTurnAngle((mEdge.Seg + 1) % M);
				var compactmA = new List<int>(); var compactmC = new List<int>();
				var ptM = mSeg.B.RadialMove(distanceFactor, mSlope + Math.PI / 2);
				// Same walk for the moving edge, probing from its own offset end point against the
				// stationary slope.
				for (int couple = -1; couple < 2; couple += 2) {
					if ((couple == -1 ? twA2m : twC2m) < 0) continue;
					var compacts = couple == -1 ? compactmA : compactmC;
					for (int j = 1; j < M; ++j) {
						var compactIndex = (mEdge.Seg + j * couple + M) % M;
						if (!mEdges[compactIndex].Intersects(ptM, sSlope)) { break; }
						compacts.Add(compactIndex);
						if ((couple == -1 ? Pline.GetTurnAngle(compactIndex) : Pline.GetTurnAngle((compactIndex + 1) % M)) >= 0) continue;
						// any acute?
						if (j <= 1) { break; }  // one adjacent with acute means commonline -> mixed adjacentlink
						isCommonline = false;
						break;
					}
				}
				if (!isCommonline) continue;
				// The pair itself gets Commonline; each stationary neighbour's cell with the
				// common moving edge gets a cut from the stationary thick part, and each moving
				// neighbour's cell with the common stationary edge gets a cut from the moving
				// thick part.
				AddRelation(relationMatrix, mEdge.Seg, sEdge.Seg, Point2.Zero, 0, ERelation.Commonline, true);
				foreach (var ac in compactsA.Concat(compactsC)) {
					AddRelation(relationMatrix, mEdge.Seg, ac, ptC, mSlope, ERelation.SubtractMoving, true);
				}
				foreach (var au in compactmA.Concat(compactmC)) {
					AddRelation(relationMatrix, au, sEdge.Seg, ptM, sSlope, ERelation.SubtractStationary, true);
				}
				// for mixed commonline-adjacent interlocking
				if (twA2m > 0 && twC2s > 0) {
					foreach (var im in compactmA) {
						foreach (var jm in compactsC) {
							AddRelation(relationMatrix, im, jm, ptC, mSlope, ERelation.SubtractMoving, false);
						}
					}
				}
				if (twC2m > 0 && twA2s > 0) {
					foreach (var im in compactmC) {
						foreach (var jm in compactsA) {
							AddRelation(relationMatrix, im, jm, ptM, sSlope, ERelation.SubtractStationary, false);
						}
					}
				}
				
			}
		}
		var nfps = new List<Pline>(mEdges.Length * other.mEdges.Length * 2);
		var thinUsedMs = new bool[M];
		var thinUsedSs = new bool[S];
		var longMs = new List<Pline>[M];	// for adjacent-break
		var longSs = new List<Pline>[S];	// for adjacent-break
		// Band half-length: the relevant outline's bounding diagonal plus two gaps.
		var dMaxBand = Pline.Bound.Diagonal + 2 * PartGap;
		var dMaxBands = other.Pline.Bound.Diagonal + 2 * PartGap;
		for (int mi = 0; mi < M; ++mi) {
			var me = mEdges[mi];
			for (int si = 0; si < S; ++si) {
				var se = other.mEdges[si];
				// no direct relation, thick * thick
				var relations = relationMatrix[mi, si];
				// Unrelated edge pairs keep the full part gap: thick against thick.
				if (relations == null || !relations.Items.Any()) {
					nfps.Add(NFPComputer.ConvexConvex(me.Thick, se.Thick));
					continue;
				}
				// Common-lined pairs use the kerf bands, plus the ThinA/ThinB end caps when a
				// minimum overlap is set; the marks keep these edges out of the acute pass below.
				if (relations.CommonLined) {
					nfps.Add(NFPComputer.ConvexConvex(me.Thin, se.Thin));
					if (MinOverlap > 1e-6) {
						nfps.Add(NFPComputer.ConvexConvex(me.ThinA, se.ThinA));
						nfps.Add(NFPComputer.ConvexConvex(me.ThinB, se.ThinB));
					}
					thinUsedMs[me.Seg] = true;
					thinUsedSs[se.Seg] = true;
					continue;
				}
				if (!relations.Items.Any()) continue;
				// now adjacent stuff

				// mine
				IList<Pline> mineParts = new List<Pline> { me.Thick };
				// given
				IList<Pline> givenParts = new List<Pline> { se.Thick };
				foreach (var ri in relations.Items) {
					if (ri.Relation == ERelation.SubtractMoving) {
						var pl = new Pline();
						var pt = ri.Pt;
						// Rectangle from Pt−d to Pt+d along the slope and z wide on the +π/2 side:
						// out d, across z, back 2d, then back across z.
						pl.Add(pt).Add(pt = pt.RadialMove(dMaxBands, ri.Slope)).
							Add(pt = pt.RadialMove(z, ri.Slope + Math.PI / 2)).
							Add(pt = pt.RadialMove(dMaxBands * 2, ri.Slope - Math.PI)).
							Add(pt.RadialMove(z, ri.Slope - Math.PI / 2)).Close();
						givenParts = Boolean.Subtract(givenParts, new[] { pl }, false);
						// Prime relations also record the uncut thick-thick NFP for this
						// stationary edge, for the acute pass.
						if (ri.PrimeAdj) {
							var l = longSs[se.Seg];
							if (l == null) longSs[se.Seg] = l = new List<Pline>();
							l.Add(NFPComputer.ConvexConvex(me.Thick, se.Thick));
						}
					}
					else if (ri.Relation == ERelation.SubtractStationary) {
						var pl = new Pline();
						var pt = ri.Pt;
						pl.Add(pt).Add(pt = pt.RadialMove(dMaxBand, ri.Slope)).
							Add(pt = pt.RadialMove(z, ri.Slope + Math.PI / 2)).
							Add(pt = pt.RadialMove(dMaxBand * 2, ri.Slope - Math.PI)).
							Add(pt.RadialMove(z, ri.Slope - Math.PI / 2)).Close();
						mineParts = Boolean.Subtract(mineParts, new[] { pl }, false);
						if (ri.PrimeAdj) {
							var l = longMs[me.Seg];
							if (l == null) longMs[me.Seg] = l = new List<Pline>();
							l.Add(NFPComputer.ConvexConvex(me.Thick, se.Thick));
						}
					}
				};
				// Subtraction can leave concave or split pieces, so both sides are convexified
				// before the pairwise convex NFPs.
				givenParts = givenParts.SelectMany(x => Convexifier.Convexify(x)).ToList();
				foreach (var mp in mineParts.SelectMany(x => Convexifier.Convexify(x))) {
					foreach (var sp in givenParts) {
						nfps.Add(NFPComputer.ConvexConvex(mp, sp));
					}
				}
			}
		}
		// mixed acute mode for lack of thin usage
		for (var mi = 0; mi < M; ++mi) {
			if (thinUsedMs[mi]) continue;
			var l = longMs[mi];
			if (l == null) continue;
			if (l.Count <= 1) continue;
			nfps.AddRange(Boolean.Intersection(l).Select(a => a.RemoveSlits(1e-3).CloseCCW()));
		}
		for (var hi = 0; hi < S; ++hi) {
			if (thinUsedSs[hi]) continue;
			var l = longSs[hi];
			if (l == null) continue;
			if (l.Count <= 1) continue;
			nfps.AddRange(Boolean.Intersection(l).Select(a => a.RemoveSlits(1e-3).CloseCCW()));
		}

		// trim
		nfps = nfps.OrderBy(np => np.Bound.XMin + np.Bound.YMin).ToList();
		for (int count; (count = nfps.Count) != (nfps = Boolean.Union(nfps).Select(a => a.RemoveSlits(1e-3).CloseCCW()).ToList()).Count;) ;
		foreach (var np in nfps) {
			np.Cleanup(true, 1e-3);
		}
		return nfps;
	}

	/// <summary>
	/// Keys are argument instances compared by reference, since CLOutline does not override
	/// equality; cached polygons are frozen before being returned.
	/// </summary>
	public IList<Pline> GetNFP(CLOutline moving) {
		if (_NFPs.TryGetValue(moving, out var nfp)) {
			return nfp;
		}
		_NFPs[moving] = nfp = ComputeNFP(moving);
		foreach (var p in nfp) p.Freeze();
		return nfp;
	}

	public CLOutline Rotated(double radians) {
		var pl = Pline.Clone().Rotate(radians);
		return new CLOutline(pl, this);
	}

	/// <summary>
	/// Creates the cell's node on first use; the node drops duplicates and anything added after a
	/// Commonline.
	/// </summary>
	private void AddRelation(RelationNode[,] relationMatrix, int aSegIndex, int bSegIndex, Point2 bandPt, double bandSlope, ERelation er, bool primeAdj) {
		var b = relationMatrix[aSegIndex, bSegIndex];
		if (b == null) relationMatrix[aSegIndex, bSegIndex] = b = new RelationNode();
		b.Add(er, bandPt, bandSlope, primeAdj);
	}

	/// <summary>
	/// Offsets are mitred: a corner moves along its bisector by offset / sin((π+turn)/2), so a
	/// straight joint (turn 0) gives the plain offset at ma−π/2, and a 90° turn gives offset × √2 ≈
	/// 1.414.
	/// </summary>
	private Edge[] MakeEdges() {
		var wKerfWidth = KerfWidth / 2;
		var wPartGap = PartGap / 2;
		var M = Pline.Count;
		var edges = new Edge[M];
		for (var i = 0; i < M; ++i) {
			var seg = Pline[i];
			var ma = seg.Slope;
			var tw = Pline.GetTurnAngle(i);
			var rettw = Math.Sin((Math.PI + tw) * 0.5);
			var tw1 = Pline.GetTurnAngle((i + 1) % M);
			var retw1 = Math.Sin((Math.PI + tw1) * 0.5);
			var length = seg.Length;
			var edge = edges[i] = new Edge(i);
			// for thick edges
			var pts = new Pline();
			pts.Add(seg.A).Add(seg.B);
			pts.Add(seg.B.RadialMove(wPartGap / retw1, ma - ((Math.PI - tw1) * 0.5)));
			pts.Add(seg.A.RadialMove(wPartGap / rettw, ma - ((Math.PI + tw) * 0.5)));
			pts.Close();
			// A sharp corner can make the quad non-convex, so its counterclockwise convex hull is
			// used; a convex quad is just reversed.
			if (!pts.IsConvex) {
				edge.Thick = new Pline(Geo.GetConvexHull(pts.Nodes.ToList())).CloseCCW().Freeze();
			}
			else {
				edge.Thick = pts.Reverse().Freeze();
			}
			// Only straight segments longer than the minimum overlap get thin bands; ComputeNFP
			// skips edges whose Thin is null, so others never share a line.
			if (length > MinOverlap + 1e-6) {
				if (mCurveEdges == null || !mCurveEdges.Contains(i)) {
					// for thin edges
					pts = new Pline();
					pts.Add(seg.A).Add(seg.B);
					pts.Add(seg.B.RadialMove(wKerfWidth / retw1, ma - ((Math.PI - tw1) * 0.5)));
					pts.Add(seg.A.RadialMove(wKerfWidth / rettw, ma - ((Math.PI + tw) * 0.5)));
					edge.Thin = pts.Close().Reverse().Freeze();
					// for thin edge A
					pts = new Pline().Add(seg.A);
					pts.Add(seg.A.RadialMove(wPartGap / rettw, ma - ((Math.PI + tw) * 0.5)));
					var pt = seg.GetPointAt(MinOverlap / (2 * length));
					pts.Add(pt.RadialMove(wPartGap, ma - Math.PI / 2)).Add(pt);
					edge.ThinA = pts.Close().Freeze();
					// for thin edge B
					pts = new Pline().Add(seg.B);
					pts.Add(seg.B.RadialMove(wPartGap / retw1, ma - ((Math.PI - tw1) * 0.5)));
					pt = seg.GetPointAt(1 - (MinOverlap / (2 * length)));
					pts.Add(pt.RadialMove(wPartGap, ma - Math.PI / 2)).Add(pt);
					edge.ThinB = pts.Close().Reverse().Freeze();
				}
			}
		}
		return edges;
	}
		
	private class Edge {
		public readonly short Seg;
		public Pline Thin, ThinA, ThinB, Thick;
		public Edge(int segIndex) {
			Seg = (short)segIndex;
		}
		/// <summary>
		/// True when any thick-band node lies on side 1 of the directed line through bandPt at
		/// bandSlope; this is how the walks tell whether a neighbour still reaches the probe line.
		/// </summary>
		public bool Intersects(Point2 bandPt, double bandSlope) {
			var pt1 = bandPt.RadialMove(1, bandSlope);
			return Thick.Nodes.Any(a => a.Side(bandPt, pt1) == 1);
		}
	}

	enum ERelation : byte { Thick, Commonline, SubtractStationary, SubtractMoving }

	struct RelationItem {
		public ERelation Relation;
		public Point2 Pt;
		public double Slope;
		public bool PrimeAdj;
		/// <summary>
		/// Tolerant comparison that RelationNode uses to drop duplicate relations.
		/// </summary>
		public bool Equals(RelationItem ri) {
			return ri.Relation == Relation && ri.Pt.EQ(Pt) && ri.Slope.EQ(Slope) && ri.PrimeAdj == PrimeAdj;
		}
	}

	class RelationNode {
		public List<RelationItem> Items = new List<RelationItem>();
		public bool CommonLined { get; private set; }
		/// <summary>
		/// Once a Commonline is recorded the cell is final and later band relations are ignored.
		/// </summary>
		public void Add(ERelation er, Point2 bandPt, double bandSlope, bool primeAdj = false) {
			if (CommonLined) {
				return;
			}
			var ri = new RelationItem { Relation = er, Pt = bandPt, Slope = bandSlope, PrimeAdj = primeAdj };
			if (!Items.Any(a => a.Equals(ri))) {
				Items.Add(ri);
			}
			if (er == ERelation.Commonline) {
				CommonLined = true;
			}
		}
	}

	public readonly double KerfWidth;
	public readonly double MinOverlap;
	public readonly double PartGap;
	public readonly Pline Pline;
	/// <summary>
	/// GetNFP results keyed by argument outline.
	/// </summary>
	private readonly Dictionary<CLOutline, IList<Pline>> _NFPs = new Dictionary<CLOutline, IList<Pline>>();
	/// <summary>
	/// Built on the first ComputeNFP call involving this outline.
	/// </summary>
	private Edge[] mEdges;
	/// <summary>
	/// Indices of chords made by arc flattening; null when the source outline had no curves.
	/// </summary>
	private HashSet<int> mCurveEdges;
}
}
