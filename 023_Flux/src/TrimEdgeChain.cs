/*
 * Grows open chains of trim edges and closes them, using SurfacesInfo to find one edge that can
 * follow a chain's last edge and precede another chain's first edge. Joining builds a new chain
 * instead of changing either input, and AttemptSelfJoin marks its result as closed.
 */
using TFace = System.Int32;
using Flux.Hula;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
  class TrimEdgeChain  {
    readonly SurfacesInfo mInfo;
    readonly List<Curve3> mEdges;
    List<Curve3> mNextEdges;
    List<Curve3> mPrevEdges;
    
    public TrimEdgeChain(IEnumerable<Curve3> edges, SurfacesInfo sinfo) 
      : this(edges, false, sinfo) { }

    private TrimEdgeChain(IEnumerable<Curve3> edges, bool isClosed, SurfacesInfo sinfo){
      mEdges = edges.ToList();
      mInfo = sinfo;
      IsClosed = isClosed;
    }

    public bool IsClosed { get;}
    public int Length => mEdges.Count;
    public IEnumerable<Curve3> Edges => mEdges;
    /// <summary>
    /// Cached on first use; mEdges is not altered after construction, so the cache stays valid.
    /// </summary>
    private IEnumerable<Curve3> NextEdges => mNextEdges 
      ??= mInfo.EnumNextEdges(mEdges.Last()).ToList();
    private IEnumerable<Curve3> PrevEdges => mPrevEdges 
      ??= mInfo.EnumPrevEdges(mEdges.First()).ToList();
    
    public TrimEdgeChain AttemptSelfJoin() {
      var jointEdge = GetConnectingEdge(this, this);
      if(jointEdge != null){
        var edges = mEdges.ToList();
        edges.Add(jointEdge);
        return new TrimEdgeChain(edges, true, mInfo);
      }
      return null;
    }

    public TrimEdgeChain AttemptJoin(TrimEdgeChain o) {
      var jointEdge = GetConnectingEdge(this, o);
      if (jointEdge != null) {
        var edges = mEdges.ToList();
        edges.Add(jointEdge);
        edges.AddRange(o.Edges);
        return new TrimEdgeChain(edges, mInfo);
      }
      return null;
    }

    /// <summary>
    /// Connects only when exactly one candidate edge fits both ends. None or several candidates
    /// give null, so ambiguous joins are refused.
    /// </summary>
    Curve3 GetConnectingEdge(TrimEdgeChain first, TrimEdgeChain next) {
      var res = first.NextEdges.Intersect(next.PrevEdges).ToList();
      if (res.Count == 1) {
        return res[0];
      }
      return null;
    }
  }
}
