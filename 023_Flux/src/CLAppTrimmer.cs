/*
 * Limits the approach lengths of common-line laser cuts: every cut path becomes scan edges, and
 * each common-line cut with a non-NaN approach angle also gets a lead segment of length MAXAPPLEN
 * at its start and/or end. These lead segments are rotated by BiasAngle before RunScan. As each
 * edge enters, OnEntering tests it against the active edges. When a lead crosses a path edge of
 * another cut, the crossing point is mapped back to unrotated coordinates and becomes that lead's
 * length limit.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
    internal class CLAppTrimmer : Scanner<CLAppTrimmer.PEdge>
    {
        #region Constructors

        public CLAppTrimmer() : base(false, 0d)
        {
            IntersectionChecks = false;

            // These values rotate by -BiasAngle, undoing the rotation applied to the lead
            // segments. This lets intersection points be compared with unrotated cut points.
            mCos = Math.Cos(-BiasAngle);
            mSin = Math.Sin(-BiasAngle);
        }

        #endregion

        #region Methods

        public void SetAppTrims(IEnumerable<CLLaserCut> cuts)
        {
            // Clears earlier scan data so the trimmer can be reused. mCurrent is reset to null for
            // the same reason.
            Reset();
            mCurrent = null;

            double sin = Math.Sin(BiasAngle);
            double cos = Math.Cos(BiasAngle);

            foreach (var cut in cuts)
            {
                // MakeEdge reads mCurrent, so it must be set before Add(cut.Path) for the path
                // edges to be tagged with this cut.
                mCurrent = cut;
                Add(cut.Path);
                if (cut.Type == CLLaserCut.EType.CommonLine)
                {
                    if (!cut.AppAngleA.IsNaN())
                    {
                        Add(new PEdge(cut, true, sin, cos));
                    }

                    if (!cut.AppAngleB.IsNaN())
                    {
                        Add(new PEdge(cut, false, sin, cos));
                    }
                }

            }

            RunScan();
        }

        protected override PEdge MakeEdge(Segment sd)
            => new(mCurrent, sd);

        protected override void OnEntering(PEdge edge)
        {
            Point2 pt = Point2.Zero;
            foreach (var e in Active)
            {
                // Pairs are skipped if they belong to the same cut, are both leads or both path
                // edges, or share a start or end point.
                if (!ReferenceEquals(e.Cut, edge.Cut)
                    && e.IsLeadPath != edge.IsLeadPath && !e.A.EQ(edge.A) && !e.B.EQ(edge.B)
                    && e.GetIntersection(edge, ref pt))
                {
                    if (e.IsLeadPath)
                    {
                        e.SetTrim(pt.Rotate(mSin, mCos));
                    }
                    else
                    {
                        edge.SetTrim(pt.Rotate(mSin, mCos));
                    }
                }
            }
        }

        #endregion

        #region Inner Types

        public class PEdge : Edge
        {
            #region Constructors

            public PEdge(CLLaserCut cut, Segment sd) : base(sd)
            {
                Cut = cut;
            }

            /// <summary>
            /// Builds the lead from P1 along AppAngleA when isLeadAtStart is true, otherwise from
            /// P2 along AppAngleB. It is then rotated into the scan frame.
            /// </summary>
            public PEdge(CLLaserCut cut, bool isLeadAtStart, double sin, double cos)
                : base(isLeadAtStart ? new Segment(cut.Path.P1, cut.Path.P1.RadialMove(MAXAPPLEN, (double)cut.AppAngleA)).Rotated(sin, cos) :
                                       new Segment(cut.Path.P2, cut.Path.P2.RadialMove(MAXAPPLEN, (double)cut.AppAngleB)).Rotated(sin, cos))
            {
                Cut = cut;
                IsLeadPath = true;
                IsLeadAtStart = isLeadAtStart;
            }

            #endregion

            #region Methods

            /// <summary>
            /// A point 12 from P1 on a 30-long start lead limits that approach to 12. Calling this
            /// on a non-lead edge is reported through Except.Unexpected.
            /// </summary>
            public void SetTrim(Point2 pt)
            {
                if (!IsLeadPath)
                {
                    Except.Unexpected();
                }

                if (IsLeadAtStart)
                {
                    Cut.SetApproachLengthLimit(pt.DistTo(Cut.Path.P1), true);
                }
                else
                {
                    Cut.SetApproachLengthLimit(pt.DistTo(Cut.Path.P2), false);
                }
            }

            #endregion

            #region Fields

            public readonly bool IsLeadAtStart;

            public readonly CLLaserCut Cut;
            public readonly bool IsLeadPath;

            #endregion
        }

        #endregion

        #region Fields

        private readonly double mCos;
        private readonly double mSin;

        #endregion

        private CLLaserCut mCurrent;
        /// <summary>
        /// Starting length of every lead segment before trimming.
        /// </summary>
        public const double MAXAPPLEN = 30;
    }
}
