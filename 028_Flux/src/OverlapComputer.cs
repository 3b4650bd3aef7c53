/*
 * Finds stretches where polylines run along one another. It does this by sweeping their monotone
 * pieces and testing each entering piece against the active ones for a shared line or circle.
 * Matches are stored per polyline as ranges in segment-index units: the integer part picks the
 * segment and the fraction gives a position along it. When only one of two polylines is closed, a
 * fresh match is recorded on the open one. CheckOverlaps runs the scan on a per-thread instance,
 * then sorts and merges each polyline's ranges before yielding them.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
    public class OverlapComputer : Scanner<OverlapComputer.OEdge>
    {
        /// <summary>
        /// Reused by every call on the same thread; Run clears its state at the start of each call.
        /// </summary>
        [ThreadStatic] private static OverlapComputer? It;

        /// <summary>
        /// Ranges are (start, end) in segment units, so (3.5, 4) is the second half of segment 3.
        /// </summary>
        private Dictionary<Pline, List<(double aNSegs, double bNSegs)>> OverlapsInfo = new();

        /// <summary>
        /// Ties a monotone piece back to its polyline and to the index of the polyline segment it
        /// was cut from.
        /// </summary>
        public class OEdge : Edge
        {
            public readonly Pline Poly;
            public readonly int NSeg;

            public OEdge(Segment sd, Pline p, int nSeg) : base(sd)
            {
                Poly = p;
                NSeg = nSeg;
            }
        }

        private OverlapComputer() : base(false, 0.001d)
        {
        }

        private void Run(IEnumerable<Pline> plines)
        {
            Reset();
            OverlapsInfo.Clear();
            plines.ForEach(AddP);
            RunScan();
        }

        private void AddP(Pline p)
        {
            // Starts at -1 so the first new segment gets 0. Continuation pieces keep the current
            // index, so all pieces of one segment share it. Degenerate pieces are skipped only
            // after counting, so indices still match p[n], which the overlap test reads back.
            var nSeg = -1;
            foreach (var seg in p.GetRotatedMonotoneSegs(0))
            {
                if (!seg.IsContinuation) nSeg++;
                if (seg.A.EQ(seg.B))
                {
                    continue;
                }

                Add(new OEdge(seg, p, nSeg));
            }
        }

        public static IEnumerable<(Pline, List<(double, double)>)> CheckOverlaps(IEnumerable<Pline> plines)
        {
            It ??= new();
            // Because this method is an iterator, the scan runs only when enumeration begins.
            It.Run(plines);

            foreach (var kvp in It.OverlapsInfo)
            {
                var overlaps = kvp.Value;
                overlaps.Sort((a, b) => a.aNSegs < b.aNSegs ? -1 : a.aNSegs > b.aNSegs ? 1 : 0);
                // Join overlaps that touch or overlap each other
                for (var i = overlaps.Count - 1; i >= 1; i--)
                {
                    var curr = overlaps[i];
                    var prev = overlaps[i - 1];
                    // Ranges are walked backward so a merged range can absorb further
                    // predecessors. Sorted (1,2),(1.5,3),(4,5): (4,5) stays, then (1.5,3) folds
                    // into (1,2) giving (1,3).
                    if (prev.bNSegs > curr.aNSegs - 1e-6)
                    {
                        // Takes the max, so a range fully inside its predecessor keeps that
                        // predecessor's end.
                        prev.bNSegs = Math.Max(prev.bNSegs, curr.bNSegs);
                        overlaps[i - 1] = prev;
                        overlaps.RemoveAt(i);
                    }
                }

                yield return (kvp.Key, overlaps);
            }
        }

        private void CheckOverlaps(OEdge e, OEdge e2)
        {
            {
                // Rejects pairs not on the same circle or line within YFuzz before any positions
                // are computed.
                if (e.IsCurved)
                {
                    if (e.Center.DistTo(e2.Center) > YFuzz)
                    {
                        return;
                    }

                    if (System.Math.Abs(e.Radius - e2.Radius) > YFuzz)
                    {
                        return;
                    }
                }
                else
                {
                    // Both endpoints of e2 must lie near the infinite line through e, not just
                    // near e itself.
                    if (e2.A.DistToLineSq(e.A, e.B) > YFuzz * YFuzz)
                    {
                        return;
                    }

                    if (e2.B.DistToLineSq(e.A, e.B) > YFuzz * YFuzz)
                    {
                        return;
                    }
                }

                // Uses the whole segment, not the monotone piece, so every lie below is a fraction
                // of the full segment.
                Segment s = e.Poly[e.NSeg];

                // Records a partial overlap on edge's polyline. lie and lie2 are the other
                // segment's endpoints measured along edge's segment.
                void ChechAndAdd2(OEdge edge, double lie, double lie2, double otherLieA)
                {
                    if (s.IsCurved)
                    {
                        // Order of representation for circular arcs is based on maintaining the direction, and we need to handle that.
                        var startLie = lie.Between(1e-6, 1 - 1e-6) ? lie :lie2;
                        // For arcs, if edge's own start lies inside the other segment, the overlap
                        // runs from the segment start to startLie. Otherwise it runs from startLie
                        // to the segment end.
                        bool keep = otherLieA.Between(1e-6, 1 - 1e-6);
                        AddToExisting(edge.Poly, keep ? edge.NSeg : edge.NSeg + startLie, keep ? edge.NSeg + startLie: edge.NSeg + 1);
                    }
                    else
                    {
                        // Clamps to the segment: lies 0.5 and 1.5 on segment 3 give (3.5, 4).
                        AddToExisting(edge.Poly, edge.NSeg + Math.Max(0, lie), edge.NSeg + Math.Min(1, lie2));
                    }
                }

                void CheckAndAdd(in OEdge fullOverlap, in OEdge other, double aLie, double bLie)
                {
                    // True unless fullOverlap is closed while other is open. In that case the
                    // range is recorded on the open polyline instead, at the covered fraction of
                    // its segment.
                    var hasClosed = !fullOverlap.Poly.IsClosed || fullOverlap.Poly.IsClosed && other.Poly.IsClosed;
                    var key = hasClosed ? fullOverlap.Poly : other.Poly;
                    if (!OverlapsInfo.ContainsKey(key))
                    {
                        OverlapsInfo.Add(key, new List<(double, double)>());
                    }

                    AddToExisting(key, hasClosed ? fullOverlap.NSeg : other.NSeg + aLie, hasClosed ? fullOverlap.NSeg+1 : other.NSeg + bLie);
                }

                void AddToExisting(Pline key, double start, double end)
                {
                    // Only exact duplicate tuples are filtered; near-equal ranges are left for the
                    // merge in CheckOverlaps.
                    if (!OverlapsInfo[key].Contains((start, end)))
                    {
                        OverlapsInfo[key].Add((start, end));
                    }
                }

                Segment s2 = e2.Poly[e2.NSeg];
                // Identical endpoints in either direction mean the whole segment is shared.
                if (s.A.EQ(s2.A) && s.B.EQ(s2.B) || s.A.EQ(s2.B) && s.B.EQ(s2.A))
                {
                    if (OverlapsInfo.ContainsKey(e.Poly))
                    {
                        // Adds to the polyline already holding results, unless the other one
                        // already records this same full segment.
                        if (!OverlapsInfo.ContainsKey(e2.Poly) || !OverlapsInfo[e2.Poly].Contains((e2.NSeg,
                                e2.NSeg + 1)))
                        {
                            AddToExisting(e.Poly, e.NSeg, e.NSeg + 1);
                        }
                    }
                    else if (OverlapsInfo.ContainsKey(e2.Poly))
                    {
                        if (!OverlapsInfo.ContainsKey(e.Poly) || !OverlapsInfo[e.Poly].Contains((e.NSeg,
                                e.NSeg + 1)))
                        {
                            AddToExisting(e2.Poly, e2.NSeg, e2.NSeg + 1);
                        }
                    }
                    else
                    {
                        // With no prior results, the whole segment goes on e2's polyline when e's
                        // is closed, otherwise on e's.
                        var nseg = e.Poly.IsClosed ? e2.NSeg : e.NSeg;
                        OverlapsInfo.Add(e.Poly.IsClosed ? e2.Poly : e.Poly, new List<(double, double)> {(nseg, nseg + 1) });
                    }

                    return;
                }

                // Each lie is an endpoint of one segment measured along the other. Values in [0,1]
                // fall within that segment.
                var lieA = s.GetLie(s2.A);
                var lieB = s.GetLie(s2.B);
                var lieA2 = s2.GetLie(s.A);
                var lieB2 = s2.GetLie(s.B);

                var aInsideBLie = lieA;
                var bInsideBLie = lieB;

                // Tests the shorter segment's endpoints against the longer one. If neither falls
                // strictly inside, the pieces at most touch.
                if (s2.Length > s.Length)
                {
                    aInsideBLie = lieA2;
                    bInsideBLie = lieB2;
                }

                if (!aInsideBLie.Between(1e-06, 1 - 1e-06) && !bInsideBLie.Between(1e-06, 1 - 1e-06))
                {
                    return;
                }

                //Lies can be in the wrong order, switch them back for straight segments. Curved segments keep their direction.
                if (!s.IsCurved)
                {
                    if (lieB < lieA)
                    {
                        (lieA, lieB) = (lieB, lieA);
                    }
                }

                if (!s2.IsCurved)
                {
                    if (lieB2 < lieA2)
                    {
                        (lieA2, lieB2) = (lieB2, lieA2);
                    }
                }

                // Both ends of s2 lie on s, so s2 is fully covered.
                if (DoubleExtensions.Between(lieA,0,1) && DoubleExtensions.Between(lieB, 0, 1))
                {
                    CheckAndAdd(e2, e, lieA, lieB);
                    return;
                }

                if (DoubleExtensions.Between(lieA2,0,1) && DoubleExtensions.Between(lieB2,0,1))
                {
                    CheckAndAdd(e, e2, lieA2, lieB2);
                    return;
                }

                //Full overlap does not contain either start or end, see if either already has that segment in it's overlaps. If it does, add the segment
                if (OverlapsInfo.ContainsKey(e.Poly))
                {
                    // Partial overlap: prefer a polyline that already has results.
                    ChechAndAdd2(e, lieA, lieB, lieA2);
                    return;
                }
                
                if (OverlapsInfo.ContainsKey(e2.Poly))
                {
                    ChechAndAdd2(e2, lieA2, lieB2, lieA);
                    return;
                }

                //Case where neither object has the overlap - add the overlap to the open pline when the other is closed.
                var secondPoly = e;
                var aLie = lieA;
                var bLie = lieB;
                var aLie2 = lieA2;
                // Swaps to e2's lies so the range goes on the open polyline when e's is closed.
                if (e.Poly.IsClosed && !e2.Poly.IsClosed)
                {
                    (aLie, bLie, aLie2) = (lieA2, lieB2, lieA);
                    secondPoly = e2;
                }
                
                // The list must exist first because AddToExisting reads OverlapsInfo[key]
                // directly.
                OverlapsInfo.Add(secondPoly.Poly, new List<(double, double)>());
                ChechAndAdd2(secondPoly, aLie, bLie, aLie2);
            }
        }

        protected override void OnEntering(OEdge edge)
        {
            //All entering edges are tested against the active edges
            foreach (var e2 in Active)
            {
                // A line and an arc cannot overlap along a stretch, so mixed pairs are skipped.
                if (e2.IsCurved != edge.IsCurved)
                {
                    continue;
                }
                // Arc pieces split from the same segment of the same polyline share a circle but
                // are not an overlap.
                if (e2.IsCurved && ReferenceEquals(e2.Poly, edge.Poly) && e2.NSeg == edge.NSeg)
                {
                    continue;
                }

                CheckOverlaps(edge, e2);
            }
        }
    }
}
