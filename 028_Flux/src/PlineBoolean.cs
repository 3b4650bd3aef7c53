using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Flux
{
    /// <summary>
    /// A class for handling Pline Geometric Union, Intersect and Subtract.
    /// </summary>
    ///
    public class PlineBoolean : Scanner<PlineBoolean.CEdge>
    {
        #region Static

        /// <summary>
        /// One scanner per thread, so concurrent DoOperation calls never share edge lists, levels
        /// or the stitcher; results are lazy and must be read on the calling thread before it runs
        /// another operation.
        /// </summary>
        private static ThreadLocal<PlineBoolean> It = new ThreadLocal<PlineBoolean>(() => new PlineBoolean());

        public static IEnumerable<Pline> DoOperation(EOp op, IEnumerable<Pline> set) => It.Value.DoBoolean(op, set);

        #endregion Static

        #region Construction/Destruction

        private PlineBoolean() : base(true, 0)
        {
            // Rotation by minus BiasAngle is applied when output segments are rebuilt, so stitched
            // results come back in the input frame.
            mSin = (-BiasAngle).Sin();
            mCos = (-BiasAngle).Cos();
        }

        #endregion Construction/Destruction

        /// <summary>
        /// An edge of the scan that tracks its level and the last output Y.
        /// </summary>
        public class CEdge : Edge
        {
            /// <summary>
            /// Track the input Y.
            /// </summary>
            internal double YUsed;

            /// <summary>
            /// The level's value is determined by the number
            /// of unmatched edge starts vs ends in this edge's Pline.
            /// </summary>
            internal int Level;

            /// <summary>
            /// Each edge has a direction delta.
            /// 1 for edges that face right, or -1 when they face left.
            /// </summary>
            internal readonly int Delta;

            internal CEdge(Segment sd, bool iBiasExpand, bool iDeltaReversed) : base(sd)
            {
                YUsed = A.Y;
                // Delta is +1 when reversal and the reversed-delta flag differ; Subtract sets that
                // flag for every outline after the first, so those outlines count negatively and
                // cut holes.
                Delta = IsReversed ^ iDeltaReversed ? 1 : -1;
                BiasRight = IsReversed ^ iBiasExpand;
            }

            /// <summary>
            /// Ignore Levels that don't change visibilty
            /// </summary>
            internal void SetLevel(PlineBoolean owner, int level, double y)
            {
                // Same level means no visibility change and nothing to emit; returning early also
                // keeps YUsed where it is.
                if (level == Level) return;
                var vis = owner.IsVisible(this);
                // An edge that was hidden starts its visible run at y, so output later covers only
                // the visible part.
                if (!vis) YUsed = y;
                Level = level;
                // Visible to hidden emits the run that just ended at y.
                if (vis && !owner.IsVisible(this)) owner.Output(this, y);
            }
        }

        public enum EOp
        {
            Union,
            Intersect,
            Subtract,
            LoopClean,
            Intersection = Intersect,
            Difference = Subtract
        }

        private bool IsVisible(CEdge e)
        {
            // An edge is on the silhouette when it crosses between level mnSilhouetteLevel-1 and
            // mnSilhouetteLevel: a rising edge from below, or a falling edge from that level.
            if (e.Level == mnSilhouetteLevel - 1 && e.Delta == 1) return true;
            if (e.Level == mnSilhouetteLevel && e.Delta == -1) return true;
            return false;
        }
        private void Output(CEdge edge, double Y)
        {
            // Would like to use edge.B.Y instead of Y for subgonal lines,
            // But subgonal detection is too costly to get it right.
            if (!edge.YUsed.EQ(Y))
            {
                // Reversed edges are emitted from y back to YUsed so output keeps the input
                // winding.
                if (edge.IsReversed)
                    mStitch.Add(edge.GetSegment(mSin, mCos, Y, edge.YUsed));
                else
                    mStitch.Add(edge.GetSegment(mSin, mCos, edge.YUsed, Y));
                // A run not covering the whole edge means part of an input edge was dropped, so
                // the result differs from the input even without crossings.
                if (!edge.YUsed.EQ(edge.A.Y) || !Y.EQ(edge.B.Y)) miHiddenEdges = true;
                edge.YUsed = Y;
            }
        }
        protected override CEdge MakeEdge(Segment sd) => new CEdge(sd, miBiasLarger, miDeltaReversed);
        protected override void OnEntered(CEdge edge)
        {
            // Level left of an edge is the level of its left neighbour plus that neighbour's
            // delta; the leftmost edge starts at 0.
            var level = 0;
            if (edge.PrevAE != null) level = edge.PrevAE.Level + edge.PrevAE.Delta;
            edge.SetLevel(this, level, edge.A.Y);
            // Every edge to the right may shift level after an entry, so all are updated at the
            // entry Y.
            for (var e = edge.NextAE; e != null; e = e.NextAE) e.SetLevel(this, e.PrevAE.Level + e.PrevAE.Delta, edge.A.Y);
        }
        protected override void OnLeaving(CEdge edge)
        {
            // Emit the final visible run before the edge leaves the active list.
            if (IsVisible(edge))
                Output(edge, edge.B.Y);
            // Edges to the right of a leaving edge lose its delta, so levels are recomputed from
            // its left neighbour onward.
            if (edge.NextAE != null)
            {
                var level = 0;
                if (edge.PrevAE != null) level = edge.PrevAE.Level + edge.PrevAE.Delta;
                edge.NextAE.SetLevel(this, level, edge.B.Y);
                for (var e = edge.NextAE.NextAE; e != null; e = e.NextAE) e.SetLevel(this, e.PrevAE.Level + e.PrevAE.Delta, edge.B.Y);
            }
        }
        protected override void OnIntersected(CEdge edge1, CEdge edge2, double Y)
        {
            // Any crossing makes the result differ from the input, which DoBoolean uses to choose
            // what to return.
            miIntersected = true;
            if (IsVisible(edge1)) Output(edge1, Y);
            if (IsVisible(edge2)) Output(edge2, Y);
            var level = 0;
            if (edge1.PrevAE != null) level = edge1.PrevAE.Level + edge1.PrevAE.Delta;
            edge1.SetLevel(this, level, Y);
            // After swapping, edge2 lies right of edge1, so its level follows from edge1's new
            // level.
            edge2.SetLevel(this, edge1.Level + edge1.Delta, Y);
        }

        private IEnumerable<Pline> DoBoolean(EOp op, IEnumerable<Pline> inPlines)
        {
            Reset();
            mStitch.Reset();
            var plines = inPlines.ToList();
            miIntersected = miHiddenEdges = miDeltaReversed = miBiasLarger = false;
            var nFirst = 0;
            mnSilhouetteLevel = 1;
            foreach (var p in plines)
            {
                switch (op)
                {
                    case EOp.Union:
                        miBiasLarger = true;
                        break;
                    case EOp.Intersect:
                        miBiasLarger = false;
                        break;
                    case EOp.Subtract:
                        // In Subtract the first outline is added with nFirst 0, so only the later
                        // outlines get the flipped bias and delta.
                        miBiasLarger = nFirst > 0;
                        miDeltaReversed = nFirst > 0;
                        break;
                    case EOp.LoopClean:
                        miBiasLarger = true;
                        break;
                }
                Add(p);
                ++nFirst;
            }
            // Silhouette contributes to close triangular gaps 
            if (op == EOp.Intersect) mnSilhouetteLevel = nFirst;
            RunScan();
            // As a courtesy for Cleanup, we return the original Plines if nothing changed.
            if (op == EOp.LoopClean && !miIntersected)
            {
                foreach (var p in plines)
                    yield return p;
            }
            else
            {
                // Stitched pieces are cleaned and closed; outlines that clean down to nothing are
                // dropped.
                foreach (var p in mStitch.Output)
                {
                    p.Cleanup(true, 0);
                    if (p.Count > 0)
                        yield return p.Close();  // Closed by definition
                }
            }
        }
        private double mCos, mSin;
        private bool miIntersected, miBiasLarger, miDeltaReversed, miHiddenEdges;
        private int mnSilhouetteLevel = 1;
        private SegStitcher mStitch = new SegStitcher();
    }
}
