/*
 * Finds straight cuts that close off deep, narrow cavities in part outlines. Each outline becomes
 * a Contour of Nodes carrying their running perimeter, convex-hull flag and turn flag.
 * CreateContour adds candidate chords from a node across an inward pocket to a later node when the
 * path around the pocket is long and much longer than the chord. Every outline segment and chord
 * is fed to the inherited scanner, whose OnEntering marks chords crossing an outline as fouling.
 * Then, between consecutive hull nodes, the best non-fouling chords are picked recursively and
 * returned as segments.
 */
namespace Flux
{
    internal class TrimCavities(double minPartLengthTrim = 15, double cutOffRatio = 5) : Scanner<TrimCavities.EdgeImp>(false, 0.0)
    {
        /// <summary>
        /// Minimum ratio of outline path to chord length a candidate needs, within 1e-6.
        /// </summary>
        public double CutOffRatio = cutOffRatio;
        /// <summary>
        /// Minimum length of outline path a candidate chord must cut off, within 1e-6.
        /// </summary>
        public double MinPartLengthTrim = minPartLengthTrim;

        public class Contour
        {
            public int ContourId { get; init; }
            public readonly List<Node> Nodes = [];
            public double Perimeter = 0;

            /// <summary>
            /// Yields non-overlapping chords within the node range: first the best-ratio chord,
            /// then recursively the best chords in the gaps before and after it. Fouling chords and
            /// chords ending past the range are ignored.
            /// </summary>
            public IEnumerable<OEdge> GetBestOEdgesBetween(int startNodeNo, int endNodeNo)
            {
                // Unwraps a range that crosses node 0: with 10 nodes, 8..2 becomes 8..12 and
                // visits nodes 8, 9, 0, 1.
                if (endNodeNo < startNodeNo)
                {
                    endNodeNo += Nodes.Count;
                }

                OEdge? best = null;

                int count = Nodes.Count;
                for (int k = startNodeNo; k < endNodeNo; k++)
                {
                    Node c = Nodes[k % count];
                    OEdge? more = c.OEdges.Where(a => !a.Fouling && a.End.FNodeNo(startNodeNo) <= endNodeNo)
                        .MaxByOrDefault(a => a.Ratio);
                    if (more != null)
                    {
                        if (best == null || more.Ratio > best.Ratio)
                        {
                            best = more;
                        }
                    }
                }

                if (best != null)
                {
                    yield return best;

                    int f1 = best.Start.FNodeNo(startNodeNo);
                    int f2 = best.End.FNodeNo(startNodeNo);
                    // A one-step gap has no interior node, so recursion happens only when at least
                    // one node lies between.
                    if (f1 > startNodeNo + 1)
                    {
                        foreach (OEdge b in GetBestOEdgesBetween(startNodeNo, f1))
                        {
                            yield return b;
                        }
                    }
                    if (f2 < endNodeNo - 1)
                    {
                        foreach (OEdge b in GetBestOEdgesBetween(f2, endNodeNo))
                        {
                            yield return b;
                        }
                    }
                }
            }
        }

        public class Node
        {
            public bool OnConvexHull = false;
            public Contour Contour { get; init; }
            public readonly List<OEdge> OEdges = [];
            public int NodeNo { get; init; }
            /// <summary>
            /// Running perimeter from node 0 up to this node.
            /// </summary>
            public float P { get; init; }
            public Point2 Pt { get; init; }
            /// <summary>
            /// True when the turn angle at this node is below 1e-6.
            /// </summary>
            public bool RightTurn { get; init; }

            /// <summary>
            /// Unwrapped index relative to a pivot: with 10 nodes and pivot 8, node 3 maps to 13
            /// and node 9 stays 9.
            /// </summary>
            public int FNodeNo(int pivotNo)
            {
                return NodeNo >= pivotNo ? NodeNo : NodeNo + Contour.Nodes.Count;
            }
        }

        public class OEdge
        {
            public readonly Node End;
            public readonly Node Start;
            /// <summary>
            /// Set by the scan when the chord crosses the outline; fouling chords are never chosen.
            /// </summary>
            public bool Fouling;
            /// <summary>
            /// True for outline segments, false for candidate chords.
            /// </summary>
            public readonly bool PartEdge;

            public OEdge(Node start, Node end, bool partEdge)
            {
                Start = start;
                End = end;
                PartEdge = partEdge;
            }

            /// <summary>
            /// Outline length from Start to End, wrapping through the perimeter: perimeter 100,
            /// Start.P 90 and End.P 10 give 20.
            /// </summary>
            public double PartPathLength => End.NodeNo > Start.NodeNo
                    ? End.P - Start.P
                    : End.Contour.Perimeter + End.P - Start.P;

            /// <summary>
            /// Outline path over straight distance, e.g. a path of 60 around a chord 6 long gives
            /// 10.
            /// </summary>
            public double Ratio => PartPathLength / Start.Pt.DistTo(End.Pt);

            /// <summary>
            /// Endpoints are ordered by Y, lower first, before being handed to the scanner's Edge.
            /// </summary>
            public Segment Segment => Start.Pt.Y > End.Pt.Y
                    ? new Segment(End.Pt, Start.Pt)
                    : new Segment(Start.Pt, End.Pt);
        }

        public class EdgeImp(OEdge edg)
            : Edge(edg.Segment)
        {
            public readonly OEdge OE = edg;

            public bool HasIntersectionWithPartEdge(EdgeImp O)
            {
                // Crossings at this edge's own endpoints don't count, so a chord meeting the
                // outline only where it starts and ends is not fouling.
                return Geo.LineSegXLineSeg(OE.Start.Pt, OE.End.Pt, O.OE.Start.Pt, O.OE.End.Pt, out Point2 P) && !P.EQ(OE.Start.Pt) && !P.EQ(OE.End.Pt);
            }
        }

        public IEnumerable<Segment> GetCavityRemovingCuts(Layout lay)
        {
            if (lay.Config.LaserPage != null)
            {
                // With a laser page, outlines are offset by minus half the standard kerf width
                // before the search.
                return GetCavityRemovingCuts(lay.PartCutOutlines.Select(a => a.OffsetOne(-lay.Config.LaserPage.StdKerfWidth * 0.5)));
            }
            else
            {
                return GetCavityRemovingCuts(lay.PartCutOutlines);
            }
        }

        public IEnumerable<Segment> GetCavityRemovingCuts(IEnumerable<Pline> plines)
        {
            // This is an iterator, so reset, scan and search run only when the result is
            // enumerated, and again on each enumeration.
            Reset();

            List<Contour> contours = [];
            foreach (Pline pline in plines)
            {
                Contour contour = CreateContour(pline, contours.Count + 1);
                // Outline segments, including the closing one, and then the candidate chords all
                // go into one scan.
                contour.Nodes.ForEachPairCircular((a, b) => Add(new(new OEdge(a, b, true))));
                foreach (OEdge edge in contour.Nodes.SelectMany(a => a.OEdges))
                {
                    Add(new(edge));
                }
                contours.Add(contour);
            }
            // The scan must finish before the chord search because it sets Fouling.
            RunScan();

            foreach (Contour con in contours)
            {
                // Walks from the first hull node round to it again, searching each stretch between
                // consecutive hull nodes. E.g. with 8 nodes and hull nodes 0, 1 and 5, stretch 0–1
                // is skipped while 1–5 and 5–8 are searched.
                int ofs = con.Nodes.IndexOf(a => a.OnConvexHull);

                for (int n0 = ofs, n1 = ofs + con.Nodes.Count; n0 <= n1;)
                {
                    int from = n0, until;
                    for (n0++, until = n0; until <= n1; until++, n0++)
                    {
                        if (con.Nodes[until % con.Nodes.Count].OnConvexHull)
                        {
                            // Adjacent hull nodes enclose no pocket.
                            if (until - from <= 1)
                            {
                                break;
                            }
                            foreach (OEdge oe in con.GetBestOEdgesBetween(from, until))
                            {
                                yield return new(oe.Start.Pt, oe.End.Pt);
                            }
                            break;
                        }
                    }
                }
            }
        }

        private Contour CreateContour(Pline pline, int contourId)
        {
            // Convexity is taken before curves are discretized.
            bool isConvex = pline.IsConvex;
            if (pline.HasCurves)
            {
                pline = pline.DiscretizeP(0.1);
            }

            float perimeter = 0;
            int nodeNo = 0;
            Point2 prev = Point2.Zero;
            Contour contour = new() { ContourId = contourId };
            foreach (Point2 q in pline.Nodes)
            {
                // Rounding to 3 decimals lets the rounded hull points below match node points in
                // the hash set.
                Point2 pt = q.Round(3);
                if (contour.Nodes.Count > 0)
                {
                    perimeter += (float)prev.DistTo(pt);
                }
                contour.Nodes.Add(new() { Contour = contour, NodeNo = nodeNo, Pt = pt, P = perimeter, RightTurn = pline.GetTurnAngle(nodeNo++) < 1e-6 });
                prev = pt;
            }
            if (contour.Nodes.Count > 0)
            {
                // The closing segment back to node 0 completes the perimeter.
                perimeter += (float)prev.DistTo(contour.Nodes[0].Pt);
            }
            contour.Perimeter = perimeter;
            // A convex outline has every node on the hull and no candidate chords.
            if (isConvex)
            {
                contour.Nodes.ForEach(a => a.OnConvexHull = true);
                return contour;
            }
            HashSet<Point2> ser = Geo.GetConvexHull([.. contour.Nodes.Select(a => a.Pt)]).Select(a => a.Round(3)).ToHashSet();
            foreach (Node a in contour.Nodes)
            {
                if (ser.Contains(a.Pt))
                {
                    a.OnConvexHull = true;
                }
            }
            // nodes = indices of contour.Nodes, m < n
            //      n0 ... nm1           nm0 ... nn
            // ... .. [OCH] .. [OCH] .... [OCH] .. [OCH] .. [OCH] ..
            //   rt .. rt  rt .. rt
            //                       .. [OCH|RT] .. rt
            //                          rt .. rt me
            //                          rt .. rt
            //                       rt .. rt
            //               rt .. rt [OCH|RT] ..
            //            rt .. rt  sm
            //         rt .. [OCH]
            //     ..
            int startNo = -1;
            // The first pass looks for a hull node followed by a non-hull node. n-- revisits that
            // node and N is reset so the scan then covers one full turn from it; if there is no
            // such node, no chords are made.
            for (int n = 0, N = contour.Nodes.Count; n < N; n++)
            {
                Node me = contour.Nodes[n % contour.Nodes.Count];
                Node next = contour.Nodes[(n + 1) % contour.Nodes.Count];
                if (startNo == -1)
                {
                    if (me.OnConvexHull && !next.OnConvexHull)
                    {
                        startNo = n--;
                        N = startNo + contour.Nodes.Count;
                    }
                    continue;
                }
                // Chords never start at a right-turn node, nor at a hull node whose successor is
                // not a right turn.
                if (me.RightTurn)
                {
                    continue;
                }
                if (me.OnConvexHull && !next.RightTurn)
                {
                    continue;
                }
                bool foundRightTurnBetween = false;
                // Walks forward to the next hull node, inclusive. After at least one right turn,
                // each later non-right-turn node is a candidate end, kept only if it passes both
                // thresholds.
                for (int k = n + 1; k < N; k++)
                {
                    Node sm = contour.Nodes[k % contour.Nodes.Count];
                    if (sm.RightTurn)
                    {
                        foundRightTurnBetween = true;
                    }
                    else if (foundRightTurnBetween)
                    {
                        OEdge oedg = new(me, sm, false);
                        if (oedg.PartPathLength > MinPartLengthTrim - 1e-6 && oedg.Ratio > CutOffRatio - 1e-6)
                        {
                            me.OEdges.Add(oedg);
                        }
                    }
                    if (sm.OnConvexHull)
                    {
                        break;
                    }
                }
            }
            return contour;
        }

        protected override void OnEntering(EdgeImp edge)
        {
            // An entering chord checks active outline edges and stops at the first crossing. An
            // entering outline edge marks every active chord it crosses, so a crossing is caught
            // whichever enters first.
            foreach (EdgeImp e in Active)
            {
                if (!edge.OE.PartEdge)
                {
                    if (e.OE.PartEdge && edge.HasIntersectionWithPartEdge(e))
                    {
                        edge.OE.Fouling = true;
                        return;
                    }
                }
                else
                {
                    if (!e.OE.PartEdge)
                    {
                        if (!e.OE.Fouling && e.HasIntersectionWithPartEdge(edge))
                        {
                            e.OE.Fouling = true;
                        }
                    }
                }
            }
        }

    }
}
