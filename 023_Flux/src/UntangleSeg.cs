/*
 * Cuts 2D segments at their mutual crossings and merges segments lying on one line, returning the
 * resulting pieces. Untangle feeds each segment to the Scanner base as a UEdge, whose scan calls
 * OnEntering and OnLeaving. Entering tests the new edge against every active edge, recording
 * crossing positions on both or grouping the pair into a Collinear set. Leaving emits pieces for
 * edges in no group. Groups can gain members until the scan ends, so ProcessCollinears runs after
 * RunScan.
 */
namespace Flux
{
    public class UntangleSeg : Scanner<UntangleSeg.UEdge>
    {
        #region Initialization

        private UntangleSeg()
            : base(false, 0.001)
        {
            IntersectionChecks = false;
        }

        /// <summary>
        /// Pieces from edges outside any collinear group come first, in the order the scan leaves
        /// them, followed by each group's merged pieces.
        /// </summary>
        public static IEnumerable<(Point2 a, Point2 b)> Untangle(IEnumerable<(Point2 a, Point2 b)> segs)
        {
            var x = new UntangleSeg();
            segs.ForEach(s => x.Add(new UEdge(s.a, s.b)));
            x.RunScan();
            x.ProcessCollinears();
            return x.mUntangledSegs;
        }

        #endregion

        #region Debugging

        /// <summary>
        /// Builds ten segments (five listed twice), adds their mirror images across y=x by swapping
        /// coordinates, and untangles all twenty. The result is not used further.
        /// </summary>
        public static void DbgTest()
        {
            var segs = new List<(Point2 a, Point2 b)>()
            {
                (Geo.P2(0, 0), Geo.P2(0, 20)),
                (Geo.P2(0, 30), Geo.P2(0, 10)),
                (Geo.P2(0, 5), Geo.P2(5, 5)),
                (Geo.P2(-5, 15), Geo.P2(0, 15)),
                (Geo.P2(0, 25), Geo.P2(5, 25)),
                (Geo.P2(0, 0), Geo.P2(0, 20)),
                (Geo.P2(0, 30), Geo.P2(0, 10)),
                (Geo.P2(0, 5), Geo.P2(5, 5)),
                (Geo.P2(-5, 15), Geo.P2(0, 15)),
                (Geo.P2(0, 25), Geo.P2(5, 25)),
            };
            segs = segs.Concat(segs.Select(a => (Geo.P2(a.a.Y, a.a.X), Geo.P2(a.b.Y, a.b.X)))).ToList();
            segs = Untangle(segs).ToList();
        }
        #endregion

        #region Implementation

        private const double mOrthoTolerance = 0.008726646259971648;

        /// <summary>
        /// Holds the edges that have entered but not yet left; only these are tested against a
        /// newly entering edge.
        /// </summary>
        private readonly HashSet<UEdge> mActiveSegs = new HashSet<UEdge>();
        private readonly List<(Point2 a, Point2 b)> mUntangledSegs = new List<(Point2 a, Point2 b)>();
        private readonly List<Collinear> mCollinears = new List<Collinear>();

        protected override void OnEntering(UEdge edge)
        {
            // Edges under 1e-6 long are neither tested nor made active. If one is left later,
            // Split yields nothing for it because its start and end are within 1e-6.
            if (edge.Length < 1e-6)
                return;

            foreach (var activeEdge in GetActiveEdges())
            {
                var oedge = activeEdge;
                if (Geo.LineXLine(oedge.A, oedge.B, edge.A, edge.B, out var pt))
                {
                    var oLie = pt.LieOn(oedge.A, oedge.B);
                    var eLie = pt.LieOn(edge.A, edge.B);
                    // Lie values are positions along each segment, 0 at A and 1 at B. The 1e-6
                    // slack accepts crossings at endpoints, but splits are recorded only strictly
                    // inside. So a T-junction where pt is edge's endpoint (eLie 0) splits only
                    // oedge.
                    if (oLie > -1e-6 && oLie < 1 + 1e-6 && eLie > -1e-6 && eLie < 1 + 1e-6)
                    {
                        if (oLie > 0 && oLie < 1)
                            oedge.AddSplit(oLie);
                        if (eLie > 0 && eLie < 1)
                            edge.AddSplit(eLie);
                    }
                    // Any reported line crossing, even one outside both segments, skips the
                    // collinear test below.
                    continue;
                }

                var swapped = false;
                // After this swap, edge is the shorter one, so the test checks the shorter edge's
                // endpoints against the longer edge's line.
                if (oedge.Length < edge.Length)
                {
                    BA.Swap(ref oedge, ref edge);
                    swapped = true;
                }

                if (edge.A.Side(oedge.A, oedge.B) == 0 && edge.B.Side(oedge.A, oedge.B) == 0)
                {
                    AddCollinearPair(edge, oedge);
                }

                // Swapping back is needed because the line after the loop must make the entering
                // edge active, not the active edge it was compared with.
                if (swapped)
                    BA.Swap(ref oedge, ref edge);
            }

            mActiveSegs.Add(edge);
        }

        protected override void OnLeaving(UEdge edge)
        {
            // Edges in a collinear group emit nothing here, since their pieces come from
            // ProcessCollinears, but they still leave the active set.
            if (!mCollinears.Any(a => a.HasEdge(edge)))
                mUntangledSegs.AddRange(edge.EmitUntangledSegs().Select(a => (a.p0, a.p1)));
            mActiveSegs.Remove(edge);
        }

        private void AddCollinearPair(UEdge refEdge, UEdge oedge)
        {
            // The pair joins the first group holding either edge; otherwise it starts a new group.
            var c = mCollinears.FirstOrDefault(a => a.HasEdge(refEdge) || a.HasEdge(oedge));
            if (c == null)
                mCollinears.Add(new(refEdge, oedge));
            else
            {
                c.AddCollinear(refEdge);
                c.AddCollinear(oedge);
            }
        }

        private IEnumerable<UEdge> GetActiveEdges() => mActiveSegs;

        private void ProcessCollinears()
        {
            mUntangledSegs.AddRange(mCollinears.SelectMany(a => a.EmitUntangledSegs()).Select(a => (a.p0, a.p1)));
        }

        /// <summary>
        /// Splits are sorted lie values from start to end, and pieces shorter than 1e-6 are
        /// skipped. For example, start (0,0), end (10,0) and splits {0.5, 0.5, 1} yield (0,0)-(5,0)
        /// and (5,0)-(10,0).
        /// </summary>
        private static IEnumerable<(Point2 p0, Point2 p1)> Split(Point2 start, Point2 end, IEnumerable<double> splits)
        {
            var seg = new Segment(start, end);
            var start_ = start;
            if (splits != null)
            {
                foreach (var x in splits)
                {
                    var pt = seg.GetPointAt(x);
                    if (start_.DistTo(pt) < 1e-6)
                        start_ = pt;
                    else
                    {
                        yield return (start_, pt);
                        start_ = pt;
                    }
                }
            }
            if (start_.DistTo(end) > 1e-6)
                yield return (start_, end);
        }
        #region Special type decls

        public new class UEdge : Edge
        {
            private List<double> mSplits;

            public UEdge(Point2 a, Point2 b)
                : base(new Segment(a, b))
            {
            }

            public double Length => A.DistTo(B);

            public void AddSplit(double splitLie) => (mSplits ??= new()).Add(splitLie);

            public IEnumerable<double> GetSplitLies() => mSplits ?? Enumerable.Empty<double>();

            /// <summary>
            /// Splits are sorted in place and cleared once enumeration finishes, so a second
            /// enumeration yields the edge uncut.
            /// </summary>
            public IEnumerable<(Point2 p0, Point2 p1)> EmitUntangledSegs()
            {
                mSplits?.Sort();
                foreach (var x in Split(A, B, mSplits))
                    yield return x;
                mSplits = null;
            }
        }

        /// <summary>
        /// Wraps one group member. Its Range holds its A and B as lie values along the group's
        /// reference edge, and mIsReversed records that A lies further along than B.
        /// </summary>
        private class CollinearEdge
        {
            private readonly UEdge mEdge;
            private bool mIsReversed;

            public DRange Range { get; private set; } = DRange.Empty;

            public CollinearEdge(UEdge e)
            {
                mEdge = e;
            }

            public void ComputeRange(UEdge refEdge)
            {
                var min = mEdge.A.LieOn(refEdge.A, refEdge.B);
                var max = mEdge.B.LieOn(refEdge.A, refEdge.B);
                mIsReversed = min > max;
                Range = new DRange(min, max);
            }

            public IEnumerable<double> GetSplitLiesOn(Point2 start, Point2 end)
            {
                var min = mEdge.A.LieOn(start, end);
                var max = mEdge.B.LieOn(start, end);
                // Both branches map a split a to the A lie plus a times (B lie minus A lie). With
                // A at 0.8 and B at 0.2, a split at 0.25 lands at 0.65.
                return mIsReversed ? GetRebasedSplitLies(max, min) : GetRebasedSplitLies(min, max);
            }

            public IEnumerable<double> GetRebasedSplitLies(double min, double max)
            {
                var adj = max - min;
                return mIsReversed ? mEdge.GetSplitLies().Select(a => min + (1 - a) * adj) : mEdge.GetSplitLies().Select(a => min + (a * adj));
            }
        }

        private class Collinear
        {
            private readonly HashSet<UEdge> mCEdges = new();

            public Collinear(UEdge refEdge, UEdge oedge)
            {
                mCEdges.Add(refEdge);
                mCEdges.Add(oedge);
            }

            public bool HasEdge(UEdge refEdge) => mCEdges.Contains(refEdge);

            public IEnumerable<(Point2 p0, Point2 p1)> EmitUntangledSegs()
            {
                var edges = mCEdges.ToList();

                // The longest member becomes the reference edge, and every member's range is
                // measured along it.
                var refEdge = default(UEdge);
                var maxLen = double.MinValue;
                foreach (var x in edges)
                {
                    var l = x.Length;
                    if (l > maxLen)
                    {
                        refEdge = x;
                        maxLen = l;
                    }
                }

                var cedges = edges.Select(a => new CollinearEdge(a)).ToList();
                cedges.ForEach(a => a.ComputeRange(refEdge));
                // Sorting by range start lets one pass merge overlapping ranges into runs. A range
                // that does not overlap flushes the current run and starts a new one.
                cedges.Sort((a, b) => a.Range.Min.CompareTo(b.Range.Min));

                var allRange = DRange.Empty;
                var pendingCedges = new List<CollinearEdge>();
                for (int i = 0; i < cedges.Count;)
                {
                    var ce = cedges[i];

                    if (allRange.IsEmpty)
                    {
                        // Not tracking a range, so just add this edge for now
                        allRange = ce.Range;
                        pendingCedges.Add(ce);
                    }
                    else if (allRange.Overlaps(ce.Range))
                    {
                        // Track current range and merge with next range
                        allRange = allRange.Unioned(ce.Range);
                        pendingCedges.Add(ce);
                    }
                    else
                    {
                        // Not overlapped, so split etc here
                        foreach (var x in EmitUntangledSegs(refEdge, pendingCedges))
                            yield return x;
                        pendingCedges.Clear();
                        pendingCedges.Add(ce);
                        allRange = ce.Range;
                    }
                    ++i;
                }

                // The last run is never flushed inside the loop, so it is emitted here.
                if (pendingCedges.Any())
                    foreach (var x in EmitUntangledSegs(refEdge, pendingCedges))
                        yield return x;
            }

            private static IEnumerable<(Point2 p0, Point2 p1)> EmitUntangledSegs(UEdge refEdge, IEnumerable<CollinearEdge> cedges)
            {
                // A run spans from its first range start to its largest range end, and members'
                // own endpoints add no cuts. Along a reference (0,0)-(10,0), a split-free member
                // (2,0)-(4,0) leaves one piece, (0,0)-(10,0).
                var start = cedges.First().Range.Min;
                var end = cedges.Max(a => a.Range.Max);
                var start_ = Point2.Along(refEdge.A, refEdge.B, start);
                var end_ = Point2.Along(refEdge.A, refEdge.B, end);
                var splits = cedges.SelectMany(a => a.GetSplitLiesOn(start_, end_)).ToList();
                splits.Sort();
                foreach (var x in Split(start_, end_, splits))
                    yield return x;
            }

            public void AddCollinear(UEdge collinearEdge)
            {
                mCEdges.Add(collinearEdge);
            }
        }

        #endregion

        #endregion
    }
}
