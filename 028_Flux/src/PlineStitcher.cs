using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// Handles finding a set of start/end pairs that are within Gap.
    /// For each pair, a new Pline is created that is the concatenation of the original two lines.
    /// Note: Because they are new Plines, it is usual that Pline.Cleanup be applied afterwards
    /// </summary>
    public class PlineStitcher : IComparer<PlineStitcher.Node>
    {
        // Each Pline has nodes at both ends 2 in total.
        // If both nodes are locked, then that line is no longer required.
        // If a new Pline is created (a stitched join) it will be Clone created.
        // After the clone created, the old Pline is discarded and that Idx is returned
        // So that the original can be removed from the caller.
        public class Node
        {
            public int N;
            public Point2 Pt;
        }

        // The records used for each input Pline
        class PData
        {
            public Pline Pline;
            /// <summary>
            /// Cloned only on first change, so caller Plines are never modified and unchanged ones
            /// are not copied.
            /// </summary>
            public bool Cloned;     // Whether cloned already so we don't create new Pline until we have to.
            public Arr<Node> Nodes;
            /// <summary>
            /// Locked Plines are treated as consumed or duplicate and skipped in later joins.
            /// </summary>
            public bool Locked;     // Skip this Edge.

            public void Clone()
            {
                if (!Cloned)
                {
                    Cloned = true;
                    Pline = Pline.Clone();
                }
            }
        }
        
        List<PData> mData = new List<PData>();
        List<Node> mNode = new List<Node>();
        private double mfGap;
        private double mfMinJoiningSegLength;

        public static void Stitch(List<Pline> plines, double fThreshold, double minJoiningSegLength,
            out List<Pline> addPlines, out List<int> rmvIdx)
        {
            var my = new PlineStitcher(plines, fThreshold, minJoiningSegLength);
            if (my.Stitch())
            {
                addPlines = new List<Pline>();
                rmvIdx = new List<int>();
                for (int i = 0; i < my.mData.Count; ++i)
                {
                    var dat = my.mData[i];
                    // Every consumed, duplicate or changed input is removed; changed ones come
                    // back as clones in addPlines.
                    if (dat.Pline == null || dat.Locked || dat.Cloned) rmvIdx.Add(i);
                    if (dat.Cloned && dat.Pline != null) addPlines.Add(dat.Pline);
                }
                return;
            }
            // Both outputs are null when nothing was joined.
            addPlines = null;
            rmvIdx = null;
        }

        private PlineStitcher(List<Pline> plines, double fThreshold, double fMinJoiningSegLength)
        {
            mfGap = fThreshold;
            mfMinJoiningSegLength = fMinJoiningSegLength;
            // populate data collections
            for (int i = 0; i < plines.Count; ++i)
            {
                var p = plines[i];
                var dat = new PData { Pline = p, Nodes = new Arr<Node>() };
                dat.Nodes.Add(new Node { N = i, Pt = p.P1 });
                dat.Nodes.Add(new Node { N = i, Pt = p.P2 });
                // Both end nodes go in one list sorted by position, so ends within the gap tend to
                // sit next to each other.
                mNode.AddM(dat.Nodes[0], dat.Nodes[1]);
                mData.Add(dat);
            }
            mNode.Sort(this);
        }

        // Two Plines are duplicates if they have the same perimeter, and one ends match.
        bool AreDuplicates(Pline a, Pline b)
        {
            if (a == b) return false;
            // Only single-segment Plines can be duplicates.
            if (a.Count != 1 || b.Count != 1) return false;
            // Ends match in either direction, so a reversed copy also counts.
            if (a.P1.EQ(b.P1, mfGap) && a.P2.EQ(b.P2, mfGap) || a.P2.EQ(b.P1, mfGap) && a.P1.EQ(b.P2, mfGap))
                if (a.Perimeter.EQ(b.Perimeter, mfGap))
                    if (a.Bound.EQ(b.Bound))
                        return true;
            return false;
        }

        public int Compare(Node a, Node b)
        {
            // Values within mfGap compare equal, so this is not a strict ordering; runs of nearby
            // ends are only approximate.
            double d = a.Pt.X - b.Pt.X;
            if (d < -mfGap)
                return -1;
            if (d > mfGap)
            {
                return 1;
            }

            // X in range
            d = a.Pt.Y - b.Pt.Y;
            if (d < -mfGap)
                return -1;
            if (d > mfGap)
            {
                return 1;
            }
            return 0;
        }

        bool Stitch()
        {
            // Sorted by X or Y, find sets that are close enough...
            int start = 0;
            bool Stitched = false;
            for (int i = 0; i < mNode.Count; ++i)
            {
                // A run ends where the next node compares unequal; each run is stitched as one
                // group.
                if (i == mNode.Count - 1 || Compare(mNode[i], mNode[i + 1]) != 0)
                {
                    Stitched |= StitchNodes(start, i);
                    start = i + 1;
                }
            }
            return Stitched;
        }

        /// <summary>
        /// Run through each of the PData in the range(start, end) and stitch them if possible
        /// </summary>
        bool StitchNodes(int start, int end)
        {
            bool bDone = false;
            // Duplicate checks need at least two nodes in a run.
            if ((end - start) >= 1)
            {
                // We have a set, check if they really are "nails" not just edge circles
                for (int i = start; i < end; ++i)
                {
                    PData dat = mData[mNode[i].N];
                    if (dat.Locked) continue;
                    for (int j = i + 1; j <= end; j++)
                    {
                        PData datj = mData[mNode[j].N];
                        if (datj.Locked) continue;
                        if (AreDuplicates(dat.Pline, datj.Pline))
                        {
                            // The later copy is dropped, the earlier kept.
                            datj.Locked = true;
                            bDone = true;
                        }
                    }
                }
            }
            // Now stitch up edge circles and un-locked nodes
            for (int i = start; i < end; ++i)
            {
                var n = mNode[i];
                var dat = mData[n.N];
                if (dat.Locked) continue;
                // Both ends within the gap: the Pline closes itself and is locked either way.
                if (dat.Pline.P1.EQ(dat.Pline.P2, mfGap))
                {
                    // S shape where start and end meet
                    dat.Clone();
                    dat.Locked = true;
                    // Only open multi-segment Plines or a single arc are closed; anything else is
                    // locked unchanged.
                    if (!(dat.Pline.IsOpen && dat.Pline.Count > 1) && (dat.Pline.Count != 1 || !dat.Pline[0].IsCurved)) continue;
                    dat.Pline.Close();
                    bDone = true;
                    continue;
                }
                for (int j=i+1; j <= end; ++j)
                {
                    var nj = mNode[j];
                    var datj = mData[nj.N];
                    if (datj.Locked) continue;
                    if (!dat.Pline.CanAppend(datj.Pline, mfGap)) continue;
                    dat.Clone();
                    dat.Pline.TryAppend(datj.Pline, mfGap, mfMinJoiningSegLength);
                    // discard
                    datj.Locked = true;
                    // The joined Pline is gone; its nodes move to the receiver so later joins in
                    // this run reach the joined result.
                    datj.Pline = null;
                    // Move from j to n
                    foreach (var node in datj.Nodes)
                    {
                        node.N = n.N;
                        dat.Nodes.Add(node);
                    }
                    datj.Nodes.Clear();
                    bDone = true;
                }
            }
            return bDone;
        }
    }
}
