/*
 * Pairs up matching boundary edges of trimmed surfaces in a Model3, so that each line or arc trim
 * curve records in PairId the EdgeId of the curve it coincides with on a neighbouring face.
 * Process first gives every trim curve an EdgeId and maps ids to curves. It then collects the line
 * and arc trims of plane and cylinder surfaces, along with their overall bound. Finally it sweeps
 * along the longest axis of that bound, testing each new edge only against edges whose ranges
 * overlap it. The id map is shared state: the sweep uses it to look up a curve's current partner
 * when deciding whether to replace it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    internal class ConnectivityComputer
    {
        /// <summary>
        /// Next EdgeId for curves that GatherEdges finds unnumbered; 0 means it has not yet been
        /// seeded from the model's highest EdgeId.
        /// </summary>
        private uint mNextId;
        private readonly Model3 mModel;
        /// <summary>
        /// Maps EdgeId to its curve so PairId values can be turned back into curves, both to judge
        /// a current partner and to clear it when a new partner wins.
        /// </summary>
        private readonly Dictionary<uint, Curve3> mIdToCurve = new Dictionary<uint, Curve3>();

        public ConnectivityComputer(Model3 model)
        {
            mModel = model;
        }

        public void Process()
        {
            // BuildIdToCurveMap must run first, because GatherEdges only adds to the map the
            // curves it numbers itself.
            BuildIdToCurveMap();
            var edges = GatherEdges(out var total);
            DoPlaneSweep(edges, total);
            mModel.IsConnectivitySuspect = false;
        }

        private void BuildIdToCurveMap()
        {
            // Zero means the counter is not yet seeded; on the first unnumbered curve it becomes
            // one past the largest EdgeId in the model, so new ids never collide with existing
            // ones.
            uint nextEdgeId = 0;
            var surfaces = from entity in mModel.Entities where entity is E3Surface select entity;
            foreach (E3Surface surf3 in surfaces)
            {
                var s = surf3.Surface;
                // Polygon surfaces are swapped for their plane form, and it is the replacement's
                // trims that get numbered.
                if (s is Polygon3 poly3)
                {
                    var plane = poly3.ToPlane();
                    surf3.ReplaceSurface(plane);
                    s = plane;
                }
                if (s.Trims is null)
                {
                    continue;
                }
                var curves = from contour in s.Trims from curve in contour.Curves select curve;
                foreach (var curve in curves)
                {
                    if (curve.EdgeId == 0)
                    {
                        if (nextEdgeId == 0)
                        {
                            nextEdgeId = mModel.EnumCurves().Max(a => a.EdgeId) + 1;
                        }
                        curve.EdgeId = nextEdgeId++;
                    }
                    // Curves that already had an id are mapped too; if two curves share an id, the
                    // later one wins.
                    mIdToCurve[curve.EdgeId] = curve;
                }
            }
        }

        private void DoPlaneSweep(List<EData> edges, Bound3 total)
        {
            // The sweep runs along the axis with the biggest extent; ties keep X, and Y or Z only
            // wins when strictly larger than both others.
            var axis = 'X';
            var dx = total.XMax - total.XMin;
            var dy = total.YMax - total.YMin;
            var dz = total.ZMax - total.ZMin;
            if (dy > dx && dy > dz)
            {
                axis = 'Y';
            }
            if (dz > dx && dz > dy)
            {
                axis = 'Z';
            }
            var events = new List<Event>(edges.Count * 2);
            // Index 0 holds the null placeholder from GatherEdges, so the loop stops at 1; that
            // keeps every N nonzero and lets its sign tell a start from an end.
            for (var i = edges.Count - 1; i > 0; i--)
            {
                var e = edges[i];
                double min;
                double max;
                switch (axis)
                {
                    case 'X':
                        min = e.A.X;
                        max = e.B.X;
                        break;
                    case 'Y':
                        min = e.A.Y;
                        max = e.B.Y;
                        break;
                    default:
                        min = e.A.Z;
                        max = e.B.Z;
                        break;
                }
                if (min > max)
                {
                    (max, min) = (min, max);
                }
                // Padding each range by 0.01 keeps edges that only touch active together: an edge
                // ending at 5 closes at 5.01, while one starting at 5 opens at 4.99.
                events.Add(new Event() { N = i, T = min - 0.01 });
                events.Add(new Event() { N = -i, T = max + 0.01 });
            }
            events.Sort((a, b) => a.T.CompareTo(b.T));
            var active = new List<EData>();
            foreach (var evt in events)
            {
                var n = evt.N;
                if (n > 0)
                {
                    var e2 = edges[n];
                    foreach (var e1 in active)
                    {
                        if (!e2.Check(e1))
                        {
                            continue;
                        }
                        // b1 says e2 accepts e1 as partner and b2 says e1 accepts e2; a link is
                        // made only when both agree.
                        var b1 = false;
                        var b2 = false;
                        var pairId = e2.PairId;
                        // An unpaired edge, or one already paired with this candidate, accepts at
                        // once; otherwise IsBetter compares its current partner with the
                        // candidate.
                        if (pairId == 0 || pairId == e1.EdgeId)
                        {
                            b1 = true;
                        }
                        else
                        {
                            mIdToCurve.TryGetValue(e2.EdgeId, out var a);
                            mIdToCurve.TryGetValue(pairId, out var c);
                            mIdToCurve.TryGetValue(e1.EdgeId, out var b);
                            if (IsBetter(a, c, b))
                            {
                                b1 = true;
                            }
                        }
                        pairId = e1.PairId;
                        if (pairId == 0 || pairId == e2.EdgeId)
                        {
                            b2 = true;
                        }
                        else
                        {
                            mIdToCurve.TryGetValue(e1.EdgeId, out var d1);
                            mIdToCurve.TryGetValue(pairId, out var d2);
                            mIdToCurve.TryGetValue(e2.EdgeId, out var d3);
                            if (IsBetter(d1, d2, d3))
                            {
                                b2 = true;
                            }
                        }
                        if (b1 && b2)
                        {
                            // Before linking, each side's former partner has its PairId cleared,
                            // so no curve keeps pointing at an edge that has moved on. If the two
                            // were already paired with each other, this clears and then restores
                            // the same link.
                            if (e1.Curve.PairId > 0 && mIdToCurve.TryGetValue(e1.Curve.PairId, out var c1))
                            {
                                c1.PairId = 0;
                            }
                            if (e2.Curve.PairId > 0 && mIdToCurve.TryGetValue(e2.Curve.PairId, out var c2))
                            {
                                c2.PairId = 0;
                            }
                            e1.Curve.PairId = e2.Curve.EdgeId;
                            e2.Curve.PairId = e1.Curve.EdgeId;
                        }

                    }
                    active.Add(e2);
                }
                else
                {
                    // List.Remove finds the EData by reference, matching the instance added to
                    // active at its start event.
                    active.Remove(edges[-n]);
                }
            }
        }

        private List<EData> GatherEdges(out Bound3 bound)
        {
            var entities = mModel.Entities;
            // Slot 0 is a null placeholder so that real edges start at index 1; DoPlaneSweep
            // relies on this for signed event indices.
            var edges = new List<EData>() { null };
            var total = Bound3.Empty;
            for (var i = entities.Count - 1; i >= 0; i--)
            {
                var entity = entities[i] as E3Surface;
                if (entity == null)
                {
                    continue;
                }

                var surf = entity.Surface;
                // Only planes and cylinders contribute, and a cylinder with no trims gets an outer
                // trim built first.
                if (surf is not Plane)
                {
                    var cyl = surf as Cylinder;
                    if (cyl == null)
                    {
                        continue;
                    }
                    if (cyl.Trims == null)
                    {
                        cyl.AddOuterTrim();
                    }
                }
                if (surf.NoXYZTrims)
                {
                    surf.LoftTrimmingCurves();
                }
                var trims = surf.Trims;
                if (trims == null)
                {
                    continue;
                }
                for (var j = trims.Count - 1; j >= 0; j--)
                {
                    var contour = trims[j];
                    var curves = contour.Curves;
                    for (var k = curves.Count - 1; k >= 0; k--)
                    {
                        // Only lines and arcs are collected. Curves still without an id here get
                        // fresh ids and are added to the map, for example those from trims that
                        // BuildIdToCurveMap skipped because they were null.
                        if (curves[k] is Curve3 curve && (curve is Line3 || curve is Arc3))
                        {
                            if (curve.EdgeId == 0)
                            {
                                if (mNextId == 0)
                                {
                                    mNextId = mModel.EnumCurves().Max(a => a.EdgeId) + 1;
                                }
                                curve.EdgeId = mNextId++;
                                mIdToCurve[curve.EdgeId] = curve;
                            }
                            var start = curve.Start;
                            var end = curve.End;
                            // The bound grows from endpoints only; it is used just to choose the
                            // sweep axis.
                            total.Union(start);
                            total.Union(end);
                            edges.Add(new EData(curve));
                        }
                    }
                }
            }
            bound = total;
            return edges;
        }

        /// <summary>
        /// Snapshot of a curve's endpoints and kind, plus the geometric test that decides whether
        /// two edges coincide.
        /// </summary>
        class EData
        {
            public readonly Curve3 Curve;
            private readonly bool Arc;
            public Point3 A;
            public Point3 B;

            public EData(Curve3 curve)
            {
                Arc = curve.IsArc;
                Curve = curve;
                A = curve.Start;
                B = curve.End;
            }

            /// <summary>
            /// Returns whether other can be a partner for this edge. Distances are compared
            /// squared, so the tolerance of 0.0001 means 0.01 in length.
            /// </summary>
            public bool Check(EData other)
            {
                const double tolerance = 0.0001;
                if (Arc != other.Arc)
                {
                    return false;
                }
                // Arcs must both be unpaired and run in opposite directions, with other's start on
                // this end and other's end on this start. They must also share radius within 0.01
                // and centre within 0.01, and have axes parallel in either sense, since the cosine
                // is taken as an absolute value.
                if (Arc)
                {
                    if (this.PairId > 0 || other.PairId > 0)
                    {
                        return false;
                    }
                    if (other.A.DistToSq(B) > tolerance)
                    {
                        return false;
                    }
                    if (other.B.DistToSq(A) > tolerance)
                    {
                        return false;
                    }
                    var curve = (Arc3)Curve;
                    var curve2 = (Arc3)other.Curve;
                    if (!curve.Radius.EQ(curve2.Radius, 0.01))
                    {
                        return false;
                    }
                    if (curve.Center.DistToSq(curve2.Center) > tolerance)
                    {
                        return false;
                    }
                    var axis1 = Vector3.ZAxis * curve.Xfm;
                    var axis2 = Vector3.ZAxis * curve2.Xfm;
                    var cos = Math.Abs(axis1.CosineToAlreadyNormalized(axis2));
                    return cos > 0.999998;
                }
                // For lines, both of other's endpoints must lie within 0.01 of this edge's line;
                // the test uses only other's points, so e2.Check(e1) and e1.Check(e2) can differ.
                if (other.A.DistToLineSq(A, B) > tolerance)
                {
                    return false;
                }
                if (other.B.DistToLineSq(A, B) > tolerance)
                {
                    return false;
                }
                // If the clamped projection parameters of other's endpoints are equal, the two
                // segments share at most a point along this edge, so they are rejected.
                var t1 = DoubleExtensions.Clamp(other.A.LieOn(A, B));
                var t2 = DoubleExtensions.Clamp(other.B.LieOn(A, B));
                return !t1.EQ(t2);
            }

            public uint EdgeId => Curve.EdgeId;

            public uint PairId => this.Curve.PairId;
        }

        /// <summary>
        /// N is the edge index, positive for the start of its range and negative for its end; T is
        /// the padded coordinate on the sweep axis.
        /// </summary>
        private struct Event
        {
            public int N;
            public double T;
        }

        /// <summary>
        /// Decides whether cNew would be a better partner for c than cOld. A missing or wrong-kind
        /// current partner always loses to a new curve of c's kind, and a null c never yields true.
        /// </summary>
        private static bool IsBetter(Curve3 c, Curve3 cOld, Curve3 cNew)
        {
            if (c is Line3 line)
            {
                var old = cOld as Line3;
                var @new = cNew as Line3;
                if (old is null && @new != null)
                {
                    return true;
                }
                if (old != null && @new != null)
                {
                    var len1 = line.OverlapLength(old);
                    var len2 = line.OverlapLength(@new);
                    // The new line must overlap by more than 0.1 extra: overlaps of 3.0 for old
                    // and 3.05 for new keep the old partner, while 3.0 and 3.2 switch.
                    if (len2 > len1 + 0.1)
                    {
                        return true;
                    }
                }
            }
            if (c is Arc3 arc)
            {
                var old = cOld as Arc3;
                var @new = cNew as Arc3;
                if (old is null && @new != null)
                {
                    return true;
                }
                if (old != null && @new != null)
                {
                    var d1 = Math.Abs(old.Radius - arc.Radius);
                    var d2 = Math.Abs(@new.Radius - arc.Radius);
                    // The new arc's radius must be closer by more than 1: with c at radius 10, old
                    // at 12.5 (gap 2.5) and new at 11 (gap 1), 1 < 1.5, so the new arc wins.
                    if (d2 < d1 - 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
