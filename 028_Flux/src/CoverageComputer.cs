using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux;

/// <summary>A polyline scanner to compute coverage</summary>
class CoverageComputer : Scanner<CoverageComputer.CEdge> {

	/// <summary>An edge that knows which polyline it comes from and which legacy segment index in that polyline it came from </summary>
	public class CEdge : Edge {
		public readonly Pline Poly;                 // Its polyline
		public readonly int NSeg;                   // Its polyline index
		public readonly bool IsGeom;                // True if it comes from g, else from t
		public CEdge(Segment sd, Pline p, int nSeg, bool geom) : base(sd) {
			Poly = p; NSeg = nSeg; IsGeom = geom;
		}
	}

	// Because of Flux' model of bending away from the geom side, I always test geom against tools
	readonly double mCos, mSin;
	Coverage mCoverage;
	[ThreadStatic] static CoverageComputer It;
	/// <summary>
	/// The rotation is the reverse of BiasAngle. Mark uses it to turn rotated edge points back into
	/// the space of the original segments.
	/// </summary>
	CoverageComputer() : base(false, 0.001) { mCos = Math.Cos(-BiasAngle); mSin = Math.Sin(-BiasAngle); }

	void Check(Coverage cover, Pline g, IEnumerable<Pline> tools) {
		Reset();
		mCoverage = cover;
		Add(g, true);
		tools.ForEach(t => Add(t, false));
		RunScan();
	}
	public static void Accumulate(Coverage cover, Pline geom, IEnumerable<Pline> tool) {
		// One instance is kept per thread, so calls on different threads do not share scan state.
		It ??= new CoverageComputer();
		It.Check(cover, geom, tool);
	}

	void Mark(CEdge g, CEdge t) {
		// Are these segments plausibly overlapping
		if (g.IsCurved) {
			// Arcs count as overlapping only with the same center, radius within YFuzz, and the
			// same direction.
			if (g.Center.DistTo(t.Center) > YFuzz) return;
			if (Math.Abs(g.Radius - t.Radius) > YFuzz) return;
			if (g.IsCCW != t.IsCCW) return;
		} else {
			// This comprehensively detects segment overlap (except for overlap in the other y direction)
			if (t.A.DistToLine(g.A, g.B) > YFuzz)
				return;
			if (t.B.DistToLine(g.A, g.B) > YFuzz)
				return;
		}
		// We mark extents on geometry polylines while scanning in a rotated ISL space
		Segment seg = g.Poly[g.NSeg];
		// GetLie gives a parameter along the segment, clamped so the fragment stays inside it.
		// Adding NSeg turns it into a position on the whole polyline; for example, segment 3 at
		// 0.25 gives 3.25.
		double s1 = seg.GetLie(t.A.Rotate(mSin, mCos)).Clamp();
		double s2 = seg.GetLie(t.B.Rotate(mSin, mCos)).Clamp();
		if (s1 > s2) BA.Swap(ref s1, ref s2);
		mCoverage.AddFrag(g.NSeg + s1, g.NSeg + s2);
	}

	protected override void OnEntering(CEdge edge) {
		foreach (CEdge e in Active) {
			// Only a geometry edge against a tool edge of the same kind (line or arc) is tested.
			if (e.IsGeom != edge.IsGeom && e.IsCurved == edge.IsCurved) { // Polylines differ
				if (e.IsGeom) Mark(e, edge);        // Because we rotate ISL we don't need to
				else Mark(edge, e);                 // fuss about which segment enters
			}
		}
	}

	/// <summary>Add a polyline</summary>
	void Add(Pline p, bool iGeom) {
		// Monotone splitting can cut one segment into pieces. Continuation pieces keep the same
		// nSeg so they map back to their source segment.
		int nSeg = -1;              // nSeg corresponds to legacy ISL segments
		foreach (Segment seg in p.GetRotatedMonotoneSegs(BiasAngle)) {
			if (!seg.IsContinuation) nSeg++;
			// Zero-length pieces are skipped; they would cover nothing.
			if (!seg.A.EQ(seg.B))
				Add(new CEdge(seg, p, nSeg, iGeom));
		}
	}
}
