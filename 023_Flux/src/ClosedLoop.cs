/*
 * Groups edge curves into closed loops and links loops whose curves refer to each other, where a
 * curve's PairId equal to another loop's curve EdgeId connects the two loops. FormLoops stitches
 * edge runs into loops using the next and previous edge relations from SurfacesInfo. PairedLoop
 * records one such link and whether the two loops match edge for edge. FindConnectedLoopSets
 * splits the linked loops into connected groups. ResolveConnectedLoopSet reduces a group made of
 * two end loops joined through middle loops to two pairs: it dissolves the edges the middle loops
 * share, re-forms them with FormLoops and pairs each end with one of the results.
 */
using TFace = System.Int32;
using TEdge = System.UInt32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Flux {
  class ClosedLoop { 

    public ClosedLoop(IReadOnlyList<Curve3> loop){
      Curves = loop;
    }
    public IReadOnlyList<Curve3> Curves { get; }

    public PairedLoop Pair(ClosedLoop o){
      return PairedLoop.TryFormPairedLoop(this, o);
    }

    /// <summary>
    /// Direction matters: the result is true when some curve of a has a PairId equal to an EdgeId
    /// in b, so CanPair(a, b) and CanPair(b, a) can differ.
    /// </summary>
    public static bool CanPair(ClosedLoop a, ClosedLoop b){
      return a.Curves.Select(c => c.PairId).Any(_ => b.Curves.Any(__ => __.EdgeId == _));
    }

    /// <summary>
    /// Flood fill over the links: a seed loop is walked outward through EnumNeighbors, and every
    /// loop reached is dropped from the remaining list, so each loop lands in exactly one yielded
    /// set.
    /// </summary>
    public static IEnumerable<IEnumerable<ClosedLoop>>FindConnectedLoopSets(IEnumerable<PairedLoop> partPairedLoops){
      var loops = partPairedLoops.SelectMany(a => new[] {a.A, a.B}).Distinct().ToList();
      while (loops.Any()){
        var s_last = loops.RemoveLast();
        var connectedLoopSet = new HashSet<ClosedLoop> {s_last};
        List<ClosedLoop> pending = new List<ClosedLoop>() {s_last};
        while (pending.Any()) {
          var curr = pending.RemoveLast();
          foreach (var n in curr.EnumNeighbors(partPairedLoops)) {
            if (connectedLoopSet.Add(n)) {
              pending.Add(n);
              loops.Remove(n);
            }
          }
        }
        yield return connectedLoopSet;
      }
    }
    /// <summary>
    /// Every link is scanned, so a loop linked twice to the same neighbour yields it twice; the
    /// HashSet in FindConnectedLoopSets absorbs the repeat.
    /// </summary>
    public IEnumerable<ClosedLoop> EnumNeighbors(IEnumerable<PairedLoop> partPairedLoops){
      foreach (var a in partPairedLoops) {
        if (a.A == this) yield return a.B;
        else if (a.B == this) yield return a.A;
      }
    }
    /// <summary>
    /// Joins edge lists greedily: when list j's first edge can follow list i's last edge, or list
    /// j's last edge can precede list i's first edge, the two are concatenated in slot i and j is
    /// removed. Example: [e1,e2] and [e3], with e3 among the next edges of e2, become [e1,e2,e3].
    /// </summary>
    public static IEnumerable<ClosedLoop> FormLoops(IEnumerable<IList<Curve3>> _edgeLists, SurfacesInfo sinfo){
      var edgeLists = _edgeLists.ToList();
      for (int i = 0; i < edgeLists.Count; i++) {
        var first = edgeLists[i];
        for (int j = i+1; j < edgeLists.Count; j++) {
          var second = edgeLists[j];
          if (sinfo.EnumNextEdges(first.Last()).Contains(second.First())){
            var newsy = first.Concat(second).ToList();
            edgeLists.RemoveAt(j);
            // The assignment lands at i before the decrement, so the outer i++ revisits the same
            // slot and the grown list is tried again against every later list.
            edgeLists[i--] = newsy;
            break;
          } else if (sinfo.EnumPrevEdges(first.First()).Contains(second.Last())) {
            var newsys = second.Concat(first).ToList();
            edgeLists.RemoveAt(j);
            edgeLists[i--] = newsys;
            break;
          }
        }
      }
      foreach (var a in edgeLists) {
        // Each surviving list is expected to close on itself, with its last edge leading back to
        // its first.
        Debug.Assert(sinfo.EnumNextEdges(a.Last()).Contains(a.First()), "Dev check: FormLoops");
        yield return new ClosedLoop((IReadOnlyList<Curve3>)a);
      }
    }

    /**
     * Resolves it down to two PairedLoops (which are guarenteed to have equal number of full edges).
     */
    public static (PairedLoop pairA, PairedLoop pairB, IReadOnlyList<ClosedLoop> enCov)? ResolveConnectedLoopSet(IList<ClosedLoop> connectedLoopSet, IReadOnlyList<PairedLoop> loopLinks, SurfacesInfo sinfo){
      (PairedLoop, PairedLoop, IReadOnlyList<ClosedLoop>)? result,resultRare;
      result = null;
      resultRare = null;
      double resultX = double.MaxValue;
      // Prefers, among resolutions where every link between dissolved loops shares exactly one
      // edge, the one whose longest shared edge is shortest. Otherwise it falls back to the first
      // resolution, or to null when there is none.
      foreach (var res in EnumConnectedLoopSetResolutions(connectedLoopSet, loopLinks, sinfo)) {
        // These are the links whose two loops are both among the dissolved middle loops.
        var commonLinks = loopLinks.Where(a => res.Item3.Contains(a.A) && res.Item3.Contains(a.B)).ToList();
        resultRare ??= res;
        if (commonLinks.All(a => a.ComputeOverlappingEdgeCount() == 1)) {
          // ComputeOverlappingLength measures a single shared edge, so x is the largest such
          // length among these links.
          var x = commonLinks.Max(a => a.ComputeOverlappingLength());
          if (x < resultX) {
            resultX = x;
            result = res;
          }
        }
      }

      return result ?? resultRare;
    }

    /**
     * (PairedLoopA, PairedLoopB, [Loop to removeEdgesFrom])
     */
    static IEnumerable<(PairedLoop, PairedLoop, IReadOnlyList<ClosedLoop>)> 
      EnumConnectedLoopSetResolutions(IList<ClosedLoop>connectedLoopSet, IReadOnlyList<PairedLoop>loopLinks, SurfacesInfo sinfo){
      // Each loop of the set is tried as one end. It qualifies when FindFarEndLoop finds a single
      // opposite end and the set holds only the two ends plus the first end's neighbours.
      List<ClosedLoop> pending = connectedLoopSet.ToList();
      while (pending.Any()) {
        var farEndOnly = pending.RemoveLast();
        var imRes = FindFarEndLoop(farEndOnly, loopLinks);
        // Example: A linked to N1, N2 and N3, each of which is linked to Z, makes a five-loop set
        // that passes, since 5 == 3 + 2.
        if (imRes is {Item1: var item1, Item2: var item2} 
         && connectedLoopSet.Count == item2.Count + 2) {
          
          Debug.Assert(connectedLoopSet.Contains(item1) 
                    && item2.All(a => connectedLoopSet.Contains(a)), 
                       "Dev check: EnumConnectedLoopSetResolutions 1");
          
          // Dropping the opposite end stops the same resolution from being produced again,
          // starting from the other side.
          pending.Remove(item1);
          // The middle loops must collapse into exactly two loops. Each end is then paired with
          // whichever merged loop it can pair with, trying both.
          var im = MergeLoops(item2, sinfo);
          if(im is {Item1: var item3, Item2: var item4}){
            var pl1 = PairedLoop.TryFormPairedLoop(farEndOnly, item3) 
                   ?? PairedLoop.TryFormPairedLoop(farEndOnly, item4);
            Debug.Assert(pl1.IsFullyPaired, "Dev check: EnumConnectedLoopSetResolutions 2");
            var pl2 = PairedLoop.TryFormPairedLoop(item1, item3) 
                   ?? PairedLoop.TryFormPairedLoop(item1, item4);
            Debug.Assert(pl2.IsFullyPaired, "Dev check: EnumConnectedLoopSetResolutions 3");
            yield return (pl1, pl2, imRes.Value.Item2);
          }
        }
      }
    }

    static (ClosedLoop,ClosedLoop)? MergeLoops(IReadOnlyList<ClosedLoop> loops, SurfacesInfo sinfo){
      // Cuts out every curve whose EdgeId is the PairId of some curve in the group, which removes
      // edges shared inside the group, and restitches the remaining runs. Any count other than two
      // resulting loops yields null.
      var pairIds = loops.SelectMany(a => a.Curves.Select(_ => _.PairId)).ToHashSet();
      var curves = loops.SelectMany(a => a.DissolveEdges(pairIds));

      var nRes = FormLoops(curves, sinfo).ToList();
      if (nRes.Count == 2) return (nRes[0], nRes[1]);
      return null;
    }

    /// <summary>
    /// The outside loops linked to the neighbour set are expected to include the loop itself. A
    /// count of two therefore means a single other loop on the far side, which is returned together
    /// with the neighbour list.
    /// </summary>
    static (ClosedLoop, IReadOnlyList<ClosedLoop>) ? FindFarEndLoop(ClosedLoop loop, IEnumerable<PairedLoop> loopLinks){
      var nbs = loop.EnumNeighbors(loopLinks).ToList();
      var nbss = FindCommonPairingLoops(nbs, loopLinks).ToList();
      Debug.Assert(nbss.Contains(loop), "Dev check: FindFarEndLoop");
      if(nbss.Count == 2) return (nbss.Where(_ => _ != loop).First(), nbs);
      return null;

      IEnumerable<ClosedLoop> FindCommonPairingLoops(IEnumerable<ClosedLoop> neighborLoops, IEnumerable<PairedLoop> loopLinks) {
        var loopList = neighborLoops.ToList();
        var relLinks = loopLinks.Where(a => {
          var inA = loopList.Contains(a.A);
          var inB = loopList.Contains(a.B);
          // XOR keeps only links that cross the boundary of the neighbour set; links between two
          // neighbours, or with no neighbour at all, are skipped.
          return inA ^ inB;
        });
        return relLinks.SelectMany(a => new[] {a.A, a.B}).Where(a => !loopList.Contains(a)).Distinct();
      }
    }

    /// <summary>
    /// Splits the loop into runs of kept curves, breaking at each curve whose EdgeId is in the set.
    /// Runs do not wrap around, so a run that ends the list and one that starts it come out
    /// separately for FormLoops to rejoin. Each run is copied with ToArray because chain is cleared
    /// and reused.
    /// </summary>
    private IEnumerable<IList<Curve3>> DissolveEdges(HashSet<TEdge> edgeIds){
      var chain = new List<Curve3>();
      foreach (var a in Curves) {
        if(edgeIds.Contains(a.EdgeId)){
          if(chain.Any()) yield return chain.ToArray();
          chain.Clear();
        } else chain.Add(a);
      }
      
      if(chain.Any()) yield return chain.ToArray();
    }
  }

  /// <summary>
  /// A link between two loops that share at least one edge; IsFullyPaired is fixed at construction.
  /// </summary>
  class PairedLoop {
    
    /// <summary>
    /// Full pairing needs equal curve counts and opposite directions. B is reversed and rolled so
    /// the curve matching A's first PairId lines up with A[0], and then each A curve's PairId must
    /// equal the aligned B curve's EdgeId.
    /// </summary>
    private PairedLoop(ClosedLoop loop, ClosedLoop loop2){
      A = loop;
      B = loop2;
      if (A.Curves.Count == B.Curves.Count) {
        var firstPairId= A.Curves[0].PairId;
        int start = -1; 
        for (int i = 0; i < B.Curves.Count; i++) {
          if (B.Curves[i].EdgeId == firstPairId){
            start = i;
            break;
          }
        }
        if (start == -1) {
          IsFullyPaired = false;
          return;
        }
        // Converts the match index to its index in the reversed list; with 4 curves and a match at
        // 1, the reversed index is 2.
        start = B.Curves.Count - start - 1;
        var Bs = B.Curves.Reverse().ToList().Rolled(start);
        //Must be equal length.
        int i1 = 0;
        var i2 = A.Curves.GetEnumerator();
        var i3 = Bs.GetEnumerator();
        for (; i1 < A.Curves.Count; i1++) {
          i2.MoveNext(); i3.MoveNext();

          if (i2.Current.PairId != i3.Current.EdgeId) {
            break;
          }
        }
        Debug.Assert(i1 >= 1);
        // True only when the walk reached every position without a mismatch.
        IsFullyPaired = i1 == A.Curves.Count;
        return;
      }
      IsFullyPaired = false;
    }

    /// <summary>
    /// Returns null when no curve of a names an edge of b, so callers chain ?? to try another loop.
    /// </summary>
    public static PairedLoop TryFormPairedLoop(ClosedLoop a, ClosedLoop b) {
      bool canPair = ClosedLoop.CanPair(a, b);
      if(!canPair) return null;

      return new PairedLoop(a, b);
    }

    /// <summary>
    /// Counts only curves of a whose partner edge lies in b; the reverse direction is not counted.
    /// </summary>
    static IEnumerable<Curve3> GetPairedEdges(ClosedLoop a, ClosedLoop b) {
      var pairIds = b.Curves.Select(c => c.EdgeId).ToHashSet();
      return a.Curves.Where(d => pairIds.Contains(d.PairId));
    }

    public bool IsFullyPaired { get; }
    public ClosedLoop A { get; }
    public ClosedLoop B { get; }

    /// <summary>
    /// Pairs the new loop with A if they share an edge, otherwise with B.
    /// </summary>
    public PairedLoop FormPartialPair(ClosedLoop loop){
      Debug.Assert(!IsFullyPaired, "Incorrect usage");
      var pl = TryFormPairedLoop(A, loop) ??
               TryFormPairedLoop(B, loop);
      Debug.Assert(!pl.IsFullyPaired);
      return pl;
    }

    public int ComputeOverlappingEdgeCount() => GetPairedEdges(A, B).Count();
    /// <summary>
    /// Uses only the first shared edge's approximate length, and throws when there is none because
    /// First needs an element.
    /// </summary>
    public double ComputeOverlappingLength() => GetPairedEdges(A, B).Select(a => TrimUtil.ApproxGCurveLength(a)).First();
  }
}
