/*
 * Answers topology questions about a set of trimmed surfaces whose trim curves carry an EdgeId and
 * a PairId linking each edge to its twin on a neighbouring surface. The constructor only copies
 * the surfaces, and four edge-id dictionaries are built lazily on first use and cached for the
 * instance's lifetime. Neighbour and connectivity queries go through the edge-to-surface map.
 * Vertex fans come from the next/previous maps, and the sharp-edge angle comes from normals
 * sampled on both sides of an edge. FormChains, FormClosedLoops and FormFullyPairedLoops turn a
 * set of boundary edges into chains, then closed loops, then paired loops, in that order.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace Flux;

public class SurfacesInfo
{
    /// <summary>
    /// Lazy caches keyed by EdgeId, each null until its property is first read; none is rebuilt, so
    /// later changes to the surfaces' trims are not seen.
    /// </summary>
    private      Dictionary<uint, Surface> _edgeSurfMap;
    private      Dictionary<uint, Curve3>  _edgeMap;
    private      Dictionary<uint, Curve3>  _nextEdgeMap;
    private      Dictionary<uint, Curve3>  _prevEdgeMap;
    private readonly Surface[]      mSurfaces;

    public SurfacesInfo(IEnumerable<Surface> surfaces)
    {
        mSurfaces = surfaces.ToArray();
    }

    /// <summary>
    /// Each yielded set is removed from the pending list only when the caller asks for the next
    /// set, so the enumeration must be consumed in order. Neighbours found by GetConnected include
    /// surfaces outside the soup only if some edge pairs to them.
    /// </summary>
    public static IEnumerable<IEnumerable<Surface>> GetConnectedSurfaceSets(IEnumerable<Surface> soup)
    {
        var info = new SurfacesInfo(soup);

        var remaining = new List<Surface>(soup);

        while (remaining.Any())
        {
            var connected = info.GetConnected(remaining.RemoveLast());

            yield return connected;

            connected.ForEach(a => remaining.Remove(a));
        }
    }

    /// <summary>
    /// Yields one curve per twin pair. When a paired curve is yielded its PairId is recorded, and
    /// the lazily evaluated Where then skips the twin when it comes up later. Unpaired curves
    /// (PairId 0) are always yielded. The assert fires if two curves claim the same twin.
    /// </summary>
    public static IEnumerable<Curve3> EnumEdgesOnce(IReadOnlyList<Surface> surfaces)
    {
        var handled = new HashSet<uint>();

        foreach (var c in surfaces.SelectMany(a => a.XYZTrims).SelectMany(t => t.Curves).Where(a => !handled.Contains(a.EdgeId)))
        {
            if (c.PairId != 0)
            {
                var add = handled.Add(c.PairId);
                Debug.Assert(add);
            }
            yield return c;
        }
    }

    public IReadOnlyList<Surface> Surfaces => mSurfaces;

    private Dictionary<uint, Surface> EdgeSurfaceMap
    {
        get {
            // Dictionary.Add throws if two curves share an EdgeId, so edge ids must be unique
            // across all surfaces.
            if (_edgeSurfMap == null)
            {
                _edgeSurfMap = new Dictionary<uint, Surface>();
                foreach (var s in mSurfaces)
                    foreach (var c in s.XYZTrims.SelectMany(a => a.Curves))
                        _edgeSurfMap.Add(c.EdgeId, s);
            }
            return _edgeSurfMap;
        }
    }

    /// <summary>
    /// ToDictionary throws if two distinct curves share an EdgeId; Distinct only removes the same
    /// curve seen twice.
    /// </summary>
    private Dictionary<uint, Curve3> EdgeMap => _edgeMap ??= mSurfaces.SelectMany(a => a.XYZTrims).SelectMany(a => a.Curves).Distinct().ToDictionary(a => a.EdgeId);

    private Dictionary<uint, Curve3> NextEdgeMap
    {
        get {
            if (_nextEdgeMap == null)
            {
                _nextEdgeMap = new Dictionary<uint, Curve3>();
                foreach (var t in Surfaces.SelectMany(a => a.XYZTrims))
                {
                    // Each curve's id maps to the curve the helper pairs after it within the same
                    // trim, giving the successor around that trim loop.
                    t.Curves.ForEachPairCircular((a, b) =>
                    {
                        _nextEdgeMap.Add(a.EdgeId, b);
                    });
                }
            }
            return _nextEdgeMap;
        }
    }

    private Dictionary<uint, Curve3> PrevEdgeMap
    {
        get {
            if (_prevEdgeMap == null)
            {
                _prevEdgeMap = new Dictionary<uint, Curve3>();
                foreach (var t in Surfaces.SelectMany(a => a.XYZTrims))
                {
                    t.Curves.ForEachPairCircular((a, b) =>
                    {
                        // Same pairing as NextEdgeMap, but keyed by the second curve, so each id
                        // maps to its predecessor.
                        _prevEdgeMap.Add(b.EdgeId, a);
                    });
                }
            }
            return _prevEdgeMap;
        }
    }

    /// <summary>
    /// Both bounds are widened by SharpFuzz, so angles slightly outside the 45 to 135 range still
    /// count as sharp.
    /// </summary>
    static readonly double Ang45  = TrimTech.Sharp45  - TrimTech.SharpFuzz;
    static readonly double Ang135 = TrimTech.Sharp135 + TrimTech.SharpFuzz;

    /// <summary>
    /// Static and shared by every instance; while false, only the midpoint sample decides the
    /// result.
    /// </summary>
    static bool deepCompute = false;

    /// <summary>
    /// Returns the angle between the two surface normals across edge c, or NaN when a normal is
    /// zero, the normal orientation opposes the edge tangent, or the angle falls outside [Ang45,
    /// Ang135]. c must be paired, otherwise the EdgeSurfaceMap lookup of PairId throws.
    /// </summary>
    public double ComputeSharpEdgeAngle(Curve3 c)
    {
        var s = EdgeSurfaceMap[c.EdgeId];
        var p = s.GetUV(c.Midpoint);
        var n = s.EvalNormal(p.X, p.Y);
        var t = c.EvalTangent(c.Domain.T0 + c.Domain.TSpan * 0.5);

        var pair = EdgeSurfaceMap[c.PairId];
        var pairNormalPos = pair.GetUV(EdgeMap[c.PairId].Midpoint);
        var pairNormal    = pair.EvalNormal(pairNormalPos.X, pairNormalPos.Y);

        if (n.IsZero || pairNormal.IsZero)
        {
            FX.Out(EOut.Chatter, $"Failed: Normal for angle computation ({s} {n.IsZero}, {pair} {pairNormal.IsZero})");
            return double.NaN;
        }

        var ang = n * pairNormal;
        // The product of the two normals is a vector compared with the edge tangent; opposing it
        // marks the crease as turning the other way, and no angle is reported.
        if (ang.Opposing(t))
            return double.NaN;

        var pairAngle = n.AngleTo(pairNormal);
        if (pairAngle >= Ang45 && pairAngle <= Ang135)
            return pairAngle;

        if (deepCompute)
        {
            for (var i = 0; i < 2; i++)
            {
                var cEdge = this.EdgeMap[c.PairId];
                double cParam, cPairParam;
                if (i == 0)
                {
                    // The twin is sampled at the mirrored fraction (10% against 90%), so both
                    // samples land near the same point when the twin edges run in opposite
                    // directions.
                    cParam     = c.Domain.T0     + c.Domain.TSpan     * 0.1;
                    cPairParam = cEdge.Domain.T0 + cEdge.Domain.TSpan * 0.9;
                }
                else if (i == 1) {
                    cParam     = c.Domain.T0     + c.Domain.TSpan     * 0.9;
                    cPairParam = cEdge.Domain.T0 + cEdge.Domain.TSpan * 0.1;
                }
                else
                    break;

                p = s.GetUV(c.Evaluate(cParam));
                n = s.EvalNormal(p.X, p.Y);
                pairNormalPos = pair.GetUV(cEdge.Evaluate(cPairParam));
                pairNormal    = pair.EvalNormal(pairNormalPos.X, pairNormalPos.Y);

                pairAngle = n.AngleTo(pairNormal);
                if (pairAngle >= Ang45 && pairAngle <= Ang135)
                    return pairAngle;
            }
        }
        return double.NaN;
    }

    /// <summary>
    /// True when every trim curve has a twin, i.e. no edge has PairId 0.
    /// </summary>
    public static bool IsShell(IReadOnlyList<Surface> surfaces) => surfaces.SelectMany(a => a.XYZTrims).SelectMany(a => a.Curves).None(a => a.PairId == 0);

    public Curve3 EdgeById(uint edgeId)
    {
        return EdgeMap[edgeId];
    }

    /// <summary>
    /// Walks the fan of edges leaving the end vertex of curEdge. It takes the successor on
    /// curEdge's own trim, then repeatedly crosses to that edge's twin and takes the twin's
    /// successor. It stops, without yielding it, on reaching the twin of curEdge. An unpaired edge
    /// in the fan makes the PairId lookup throw.
    /// </summary>
    public IEnumerable<Curve3> EnumNextEdges(Curve3 curEdge)
    {
        var next = NextEdgeMap[curEdge.EdgeId];
        yield return next;

        for (;;)
        {
            next = NextEdgeMap[next.PairId];
            if (next.PairId == curEdge.EdgeId)
                break;
            yield return next;
        }
    }

    /// <summary>
    /// Mirror of EnumNextEdges: walks predecessors through twins around the start vertex of
    /// curEdge, stopping at the edge whose twin is curEdge.
    /// </summary>
    public IEnumerable<Curve3> EnumPrevEdges(Curve3 curEdge)
    {
        var prev = PrevEdgeMap[curEdge.EdgeId];
        yield return prev;

        for (;;)
        {
            prev = PrevEdgeMap[prev.PairId];
            if (prev.PairId == curEdge.EdgeId)
                break;
            yield return prev;
        }
    }

    public IEnumerable<List<Curve3>> FormClosedLoops(IReadOnlyCollection<Curve3> boundaryEdges)
    {
        // go through boundary edges
        // identify connected regions
        // for each region try to form closed loops

        var chains      = FormChains(boundaryEdges).ToList();
        // Chains that FormChains already closed go straight to the result; open ones are merged
        // below.
        var closedLoops = chains.Where(a => a.Item2).Select(a => a.Item1).ToList();
        var preserveEdges = chains.Where(a => !a.Item2).ToList();

        // do a merge of chain edges pass, look for open chains
        if (preserveEdges.Any())
        {
            var exclusiveChains = preserveEdges.Where(a => !a.Item2).Select(a => new TrimEdgeChain(a.Item1, this)).ToList();

            for (var i = 0; i < exclusiveChains.Count; i++)
            {
                var eeChain = exclusiveChains[i];
                var selfAtt = eeChain.AttemptSelfJoin();
                if (selfAtt != null)
                {
                    closedLoops.Add(selfAtt.Edges.ToList());
                    // i-- keeps the index on the element that slid into the removed slot.
                    exclusiveChains.RemoveAt(i--);
                }
            }

            var emx = exclusiveChains.Count;

            for (var i = 0; i < exclusiveChains.Count; i++)
            {
                var eeChain = exclusiveChains[i];
                for (var j = i + 1; j < exclusiveChains.Count; j++)
                {
                    var other  = exclusiveChains[j];
                    var ltorAtt = eeChain.AttemptJoin(other);
                    if (ltorAtt != null)
                    {
                        // The indexer uses i before the decrement, so the joined chain replaces
                        // chain i. Then i-- and the outer i++ retry that merged chain against all
                        // later chains, since it may now join ones it could not before. Both join
                        // directions are tried because joining is ordered.
                        exclusiveChains[i--] = ltorAtt;
                        exclusiveChains.RemoveAt(j);
                        break;
                    }
                    var rtolAtt = other.AttemptJoin(eeChain);
                    if (rtolAtt != null)
                    {
                        exclusiveChains[i--] = rtolAtt;
                        exclusiveChains.RemoveAt(j);
                        break;
                    }
                }
            }

            if (exclusiveChains.Any())
            {
                // clear out "2-back to back links with none other" single hits
                // get all "1" lengths
                // see if we can 2-congruent => 0
                // clear out 2 adjacents

                var lacunaChains = exclusiveChains.Where(a => a.Length == 1).ToList();
                if (lacunaChains.Count > 1)
                {
                    for (var i = 0; i < lacunaChains.Count; i++)
                    {
                        var a = lacunaChains[i].Edges.First();
                        for (var j = i + 1; j < lacunaChains.Count; j++)
                        {
                            var b = lacunaChains[j].Edges.First();
                            if (a.PairId == b.EdgeId)
                            {
                                // Two single-edge chains that are twins of each other are dropped
                                // from the work list and never become a loop. j is removed from
                                // lacunaChains before i because j > i, and removing i first would
                                // shift j.
                                exclusiveChains.Remove(lacunaChains[i]);
                                exclusiveChains.Remove(lacunaChains[j]);
                                lacunaChains.RemoveAt(j);
                                lacunaChains.RemoveAt(i--);
                                break;
                            }
                        }
                    }
                }
            }

            // Merging and dropping may have produced chains that now close on themselves, so
            // self-joining is retried.
            for (var i = 0; i < exclusiveChains.Count; i++)
            {
                var eeChain = exclusiveChains[i];
                var selfAtt = eeChain.AttemptSelfJoin();
                if (selfAtt != null)
                {
                    closedLoops.Add(selfAtt.Edges.ToList());
                    exclusiveChains.RemoveAt(i--);
                }
            }

            if (exclusiveChains.Any())
            {
                FX.Out(EOut.Chatter, "Unprocessed edge chains");
            }
        }

        return closedLoops;
    }

    internal IEnumerable<PairedLoop> FormFullyPairedLoops(IReadOnlyCollection<Curve3> boundaryEdges)
    {
        // Loops are built from every closed loop, including those recovered by joining open
        // chains.
        var loops = FormClosedLoops(boundaryEdges).Select(a => new ClosedLoop(a)).ToList();

        #region Dev Check 

        Debug.Assert(boundaryEdges.Count == boundaryEdges.Distinct().Count());
        var loopEdges = loops.SelectMany(a => a.Curves).ToHashSet();
        Debug.Assert(loopEdges.Count == loopEdges.Distinct().Count());

        // Diagnostic only: counts boundary edges missing from the loops and loop edges not in the
        // input, and logs when either is nonzero. The result is not affected.
        var inserted = boundaryEdges.Count(a => !loopEdges.Contains(a));
        var removed  = loopEdges.Count(a => !boundaryEdges.Contains(a));
        if (inserted != 0 || removed != 0)
        {
            FX.Out(EOut.Chatter, $"Edges INSERTED: {removed}, REMOVED: {inserted}");
        }
        #endregion

        var fullyPaired    = new List<PairedLoop>();
        var individualized = new List<PairedLoop>();

        // Every unordered pair of loops is tried once. Complete pairings are kept directly, and
        // partial ones are set aside for grouping.
        for (var i = 0; i < loops.Count; i++)
        {
            for (var j = i + 1; j < loops.Count; j++)
            {
                var pair = PairedLoop.TryFormPairedLoop(loops[i], loops[j]);
                if (pair != null)
                {
                    if (pair.IsFullyPaired)
                        fullyPaired        .Add(pair);
                    else
                        individualized     .Add(pair);
                }
            }
        }

        if (individualized.Any())
        {
            var amountOfConnectedSets = 0;

            var consumedLoops = new List<ClosedLoop>();

            foreach (var mixLoopLinkSet in ClosedLoop.FindConnectedLoopSets(individualized))
            {
                var mixLoopLinks = mixLoopLinkSet.ToList();

                // A connected group of partial pairings is kept only if it resolves into two fully
                // paired loops; groups that do not resolve contribute nothing to the result.
                var resolve = ClosedLoop.ResolveConnectedLoopSet(mixLoopLinks, individualized, this);

                if (resolve != null)
                {
                    Debug.Assert(resolve.Value.pairA.IsFullyPaired && resolve.Value.pairB.IsFullyPaired, "Dev check: FormFullyPairedLoops");
                    amountOfConnectedSets++;
                    consumedLoops.AddRange(resolve.Value.enCov);

                    fullyPaired.AddM(resolve.Value.pairA, resolve.Value.pairB);
                }
            }

            var consumedLinks = individualized.Where(a => consumedLoops.Contains(a.A) || consumedLoops.Contains(a.B)).ToList();
            individualized = individualized.Where(a => !consumedLinks.Contains(a)).ToList();
        }

        return fullyPaired;
    }

    /// <summary>
    /// Yields the surface across each edge of s whose PairId is in the edge map. A neighbour
    /// sharing several edges with s is yielded once per shared edge.
    /// </summary>
    public IEnumerable<Surface> GetNeighbors(Surface s)
    {
        foreach (var se in s.XYZTrims.SelectMany(a => a.Curves))
            if (EdgeSurfaceMap.TryGetValue(se.PairId, out var ps))
                yield return ps;
    }


    /// <summary>
    /// Throws KeyNotFoundException for an id that no curve of these surfaces has.
    /// </summary>
    public Surface SurfaceByEdge(uint edgeId) => EdgeSurfaceMap[edgeId];

    /// <summary>
    /// Repeatedly seeds from the last pending edge and grows a chain. Each chain is yielded with a
    /// closed flag before its edges are marked consumed, and pending is then rebuilt from
    /// boundaryEdges minus everything consumed.
    /// </summary>
    private IEnumerable<(List<Curve3>, bool)> FormChains(IReadOnlyCollection<Curve3> boundaryEdges)
    {
        var consumedEdges = new HashSet<Curve3>();
        var pendingEdges  = boundaryEdges.ToList();

        while (pendingEdges.Any())
        {
            // 1. get any edge
            var seedEdge = pendingEdges.Last();

            // 2. build edge chain, 
            var edges = GrowEdgeChain(seedEdge, pendingEdges);

            // 3.a detect closed chain,
            var isClosed = edges.Count > 1 && edges.First().EdgeId == edges.Last().EdgeId;
            // GrowEdgeChain signals a closed loop by repeating the same edge at both ends, so the
            // duplicate is dropped.
            if (isClosed)
                edges.RemoveLast();

            // 3.b return result
            yield return (edges, isClosed);

            // 4. remove consumed edges and 'process' again
            consumedEdges.AddRange(edges);
            pendingEdges.Clear();
            pendingEdges.AddRange(boundaryEdges.Where(a => !consumedEdges.Contains(a)));
        }
    }

    /// <summary>
    /// Extends a chain through pending edges only, choosing at each vertex the first pending edge
    /// in fan order. The forward pass appends successors and the reverse pass prepends
    /// predecessors. A pass stops at a dead end or before stepping onto the seed's twin. Revisiting
    /// an edge closes a loop, trimming any tail that is not part of the cycle.
    /// </summary>
    private List<Curve3> GrowEdgeChain(Curve3 seedEdge, IReadOnlyList<Curve3> pendingEdges)
    {
        // 1. Forward pass
        var list = new List<Curve3> { seedEdge };
        var cur  = seedEdge;
        for (;;)
        {
            var step = EnumNextEdges(cur).FirstOrDefault(pendingEdges.Contains);

            if (step == null)
                break;

            if (list.Contains(step))
            {
                var i = list.IndexOf(step);
                if (i != 0)
                {
                    // Example: list [e1, e2, e3] and step e2 (i = 1). The list becomes [e2, e3]
                    // and e2 becomes the seed. Appending e2 then gives [e2, e3, e2], which is
                    // returned and read as the closed loop [e2, e3].
                    list = list.Skip(i).ToList();
                    seedEdge = step;
                }
            }

            if (step.PairId == seedEdge.EdgeId)
                break;

            list.Add(cur = step);

            if (step.EdgeId == seedEdge.EdgeId)
                return list;
        }

        // 2. Rev pass
        cur = seedEdge;
        Curve3 step2;
        do
        {
            step2 = EnumPrevEdges(cur).FirstOrDefault(pendingEdges.Contains);

            if (step2 == null)
                break;

            if (list.Contains(step2))
            {
                var i = list.IndexOf(step2);

                if (i != list.Count - 1)
                {
                    // Reverse counterpart: the part after step2 is cut, and step2 becomes the
                    // seed, so the loop ends once step2 is prepended, again leaving the same edge
                    // at both ends.
                    list = list.Take(i + 1).ToList();
                    seedEdge = step2;
                }
            }

            if (step2.PairId == seedEdge.EdgeId)
                break;

            list.Insert(0, cur = step2);
        } while (step2.EdgeId != seedEdge.EdgeId);

        return list;
    }

    private HashSet<Surface> GetConnected(Surface s)
    {
        var set = new HashSet<Surface> { s };
        var bfq = new Queue<Surface>(new[] { s });
        while (bfq.Count > 0)
        {
            var cur = bfq.Dequeue();
            // set.Add both filters and marks a surface visited, so each surface is queued at most
            // once even when reached through several edges.
            foreach (var nc in GetNeighbors(cur).Where(set.Add))
                bfq.Add(nc);
        }
        return set;
    }
}
