/*
 * Rebuilds rectangular grids from points laid out on evenly spaced lines. Do wraps each point in a
 * Node, indexes the nodes by rounded position and by PlanePartition cell, then grows Threads:
 * straight runs of nodes one fixed step apart, seeded from each node's nearest free neighbour.
 * Threads with equal steps are then grouped into rows of evenly spaced, overlapping parallel
 * threads. Each row whose spacing and step fit mMaxDist is yielded as a Grid of node-index lists.
 * Taken flags keep each node in at most one thread and each thread in at most one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace Flux
{
    public class GRDRecognizer
    {
        private readonly double mMaxDist;

        public GRDRecognizer(double maxDist)
        {
            mMaxDist = maxDist;
        }

        /// <summary>
        /// Given a set of points that are clustered in threads, tries to reconstruct a
        /// rectangular grid out of those points. Grids will consist of several threads,
        /// which each will be consist of a collections of node indices.
        /// </summary>
        public IEnumerable<Grid> Do(IEnumerable<Point2> centers)
        {
            // Do is an iterator, so it does no work until enumerated. centers is enumerated
            // several times and must give the same points each time.
            var index = 0;
            var nodesByIndex = centers.Select(a => new Node(a, index++)).ToList();
            // Keys are positions rounded to 3 decimals so thread walks can hit nodes exactly; two
            // centers rounding to one key make ToDictionary throw.
            var nodesByPoints = nodesByIndex.ToDictionary(a => a.Pt.Round(3));
            // The second argument is the larger of 3*mMaxDist and the inflated bound's shorter
            // side over floor(log2(count)), e.g. side 10 with 64 nodes gives 10/6 ≈ 1.67.
            var plane = new PlanePartition(new Bound2(centers).InflatedL(0.1), Math.Max((float)(mMaxDist * 3), Math.Min(new Bound2(centers).InflatedL(0.1).Width, new Bound2(centers).InflatedL(0.1).Height) / Math.ILogB(nodesByIndex.Count)));
            nodesByIndex.ForEach(a => plane.AddItem(a.Index, b => b.Contains(a.Pt)));

            //For each node X, determine the closest other node that is not taken yet.
            //With the direction vector Dir from X to that node, collect the nodes at X + (Dir * i)
            //in both directions. Before the last pass, threads that only extend to one side are skipped.
            //This should find us all threads (along with their offset) which we hope correspond to lines in the grid.
            var threads = new List<Thread>();

            // Passes 0 and 1 accept only threads extending on both sides of A, so interior nodes
            // seed first; pass 2 also lets A be an end.
            for (var i = 0; i < 3; i++)
            {
                for (int j = 0, Count = nodesByIndex.Count; j < Count; j++)
                {
                    var A = nodesByIndex[j];

                    if (A.Taken) continue;

                    Node B = null; var bDist = double.MaxValue;
                    // Candidates come from cells whose bounds, widened by mMaxDist, contain A.
                    // Near-ties within 0.001 go to the smaller absolute Slope, except on pass 1,
                    // which prefers the larger.
                    plane.GetProximates(b => b.InflatedL(mMaxDist).Contains(A.Pt))
                        .ForEach(a =>
                        {
                            if (a == j) return;
                            var node = nodesByIndex[a];

                            if (node.Taken) return;
                            var dist = A.Pt.DistTo(node.Pt);

                            if (dist < bDist - 0.001 || B != null && dist < bDist + 0.001 && (BiasV1(node.Pt - A.Pt, B.Pt - A.Pt) ^ (i == 1)))
                            {
                                B = node;
                                bDist = dist;
                            }
                        });

                    if (B == null) continue;
                    var dir = B.Pt - A.Pt;
                    var nodes1 = new List<Node>();
                    var nodes0 = new List<Node>();

                    nodes1.Add(B);

                    // A missing or taken node ends the walk and leaves B null or taken, so B is
                    // reset to A before walking back.
                    while (nodesByPoints.TryGetValue((B.Pt + dir).Round(3), out B) && !B.Taken)
                        nodes1.Add(B);

                    B = A;

                    while (nodesByPoints.TryGetValue((B.Pt - dir).Round(3), out B) && !B.Taken)
                        nodes0.Add(B);

                    if (i != 2 && nodes0.Count == 0) continue;

                    var v = dir.Normalized();

                    // Makes dir's dominant component positive, e.g. (-2, 0.5) becomes (2, -0.5).
                    // Swapping keeps the lists as runs before and after A, and the reversal orders
                    // finalNodes along dir.
                    if ((Math.Abs(v.X) > Math.Abs(v.Y) ? v.X : v.Y) < 0)
                    {
                        (nodes0, nodes1) = (nodes1, nodes0);
                        dir *= -1;
                    }
                    nodes0.Reverse();

                    A.Taken = true;
                    nodes0.ForEach(a => a.Taken = true);
                    nodes1.ForEach(a => a.Taken = true);

                    var finalNodes = nodes0.Concat(new[] { A }).Concat(nodes1).ToList();

                    // Every thread holds at least A and B, which SignedDistTo needs. Index is the
                    // creation position and still identifies the thread after sorting.
                    threads.Add(new Thread(finalNodes, dir,finalNodes[0].Pt.DistTo(finalNodes[finalNodes.Count - 1].Pt),threads.Count));
                }
            }

            threads.Sort((a, b) => a.Length.CompareTo(b.Length));

            for (int i = 0, Count = threads.Count; i < Count; i++)
            {
                var path = threads[i];
                if (path.Taken) continue;

                var row = new List<Thread>();

                path.SortD = 0;
                row.Add(path);

                Thread overlapping = null;
                var oDist = double.MaxValue;

                // Same-offset threads join the row keyed by signed distance from path's line; the
                // nearest overlapping one sets oDist, the expected spacing.
                foreach (var adjacent in threads)
                {
                    if (adjacent.Taken || adjacent.Index == path.Index) continue;
                    if (!adjacent.Offset.EQ(path.Offset, 0.001)) continue;

                    adjacent.SortD = path.SignedDistTo(adjacent);

                    row.Add(adjacent);
                    if (adjacent.Overlaps(path) && Math.Abs(adjacent.SortD) < oDist - 0.001)
                    {
                        overlapping = adjacent;
                        oDist = Math.Abs(adjacent.SortD);
                    }
                }

                if (row.Count > 1)
                {
                    // Index breaks SortD ties, so BinarySearch finds path itself. Outward from
                    // path, a thread stays only if its gap to the last kept one equals oDist and
                    // they overlap; dropped threads stay free for later rows.
                    row.Sort();
                    var start = row.BinarySearch(path);

                    for (var j = start + 1; j < row.Count; j++)
                    {
                        var dist = Math.Abs(row[j].SortD - row[j - 1].SortD);

                        if (!dist.EQ(oDist, 0.001) || !row[j].Overlaps(row[j - 1]))
                        {
                            row.RemoveAt(j);
                            j--;
                        }
                    }

                    for (var j = start - 1; j >= 0; j--)
                    {
                        var dist = Math.Abs(row[j + 1].SortD - row[j].SortD);
                        if (!dist.EQ(oDist, 0.001) || !row[j].Overlaps(row[j + 1]))
                            row.RemoveAt(j);
                    }
                }

                // With no overlapping neighbour, oDist stays MaxValue and the row is path alone:
                // taken, but not yielded.
                row.ForEach(a => a.Taken = true);

                // Offsets match across the row, so row[0] checks the step of all threads.
                if (oDist < mMaxDist + 0.000001 && row[0].Offset.Length < mMaxDist + 0.000001)
                {
                    yield return new Grid(row.Select(a => a.NodeIndices.ToList()).ToList());
                }
            }
        }

        private bool BiasV1(Vector2 v1, Vector2 v2)
        {
            return Math.Abs(v1.Slope) < Math.Abs(v2.Slope);
        }

        private record Node(Point2 Pt, int Index) { public bool Taken { get; set; } }

        private record Thread(List<Node> Nodes, Vector2 Offset, double Length, int Index) : IComparable<Thread>
        {
            public IEnumerable<int> NodeIndices => Nodes.Select(a => a.Index);
            public double SortD { get; set; }
            public bool Taken { get; set; }

            public int CompareTo(Thread other)
            {
                var cmp = SortD.CompareTo(other.SortD);
                if (cmp != 0) return cmp;

                return this.Index - other.Index;
            }

            /// <summary>
            /// The sign gives the side of this thread's first-two-node line that other starts on,
            /// which orders the row.
            /// </summary>
            public double SignedDistTo(Thread other)
            {
                var a = other.Nodes[0].Pt.SignedDistToLine(Nodes[0].Pt, Nodes[1].Pt);

                return a;
            }

            /// <summary>
            /// Projects other's end nodes onto this thread's end-to-end segment and rejects only
            /// when GetLie puts its last node below -0.001 or its first above 1.001.
            /// </summary>
            public bool Overlaps(Thread other)
            {
                var seg = new Segment(Nodes[0].Pt, Nodes[Nodes.Count - 1].Pt);
                var a = seg.GetLie(other.Nodes[0].Pt.SnapToLine(seg.A, seg.B));
                var b = seg.GetLie(other.Nodes[other.Nodes.Count - 1].Pt.SnapToLine(seg.A, seg.B));

                if (b < -0.001 || a > 1.001) return false;
                return true;
            }
        }
        public record Grid(List<List<int>> Threads)
        {
            public bool IsPartial => Threads.Count > 1 && Threads.Skip(1).Any(a => a.Count != Threads[0].Count);
        }
    }
}
