using System;
using System.Collections.Generic;
using System.Linq;
using Flux;

namespace Flux
{
/// <summary>
/// Monotone sweep triangulator. Vertices are visited in sweep order, each is classified by the
/// vertical direction of its two edges, and triangles are clipped off as soon as their third corner
/// has been seen.
/// </summary>
public class FastTriangulator
{
  public bool OutputStencil = false;

  /// <summary>
  /// Bit 30 stays clear of real point indices and of the sign bit, so a reader must mask it off
  /// before using an entry as an index.
  /// </summary>
  public const int STENCIL = 1 << 30;  // Tag OR'ed into triangle vertex index indicating start of triangle.
  Arr<Vertex> mV;
  List<int> mQueue = new List<int>();
  List<int> mOutput = new List<int>();
  List<Point2> mPts;
  int mActive = -1;
  int mLevel;

  enum EKind
  {
    End = 0,
    Start = 1,
    Left = 2,
    Right = 3,
    Merge = 4,
    Split = 5,
  }
  struct Vertex
  {
    public Point2 Pt;
    public int PtIdx; // index of pt in pts list
    public EKind Kind;
    public int Prev;      // index of previous vertex
    public int Next;      // index of next vertex
    public bool Stencil;  // vertex is that start of a triangle
    public bool Seen;
    public bool IsActive;
    public int PActive;   // index of previous active vertex
    public int NActive;   // index of next active vertex

    public Vertex Clone()
    {
      return new Vertex() { 
        Pt = Pt, 
        PtIdx = PtIdx,
        Kind = Kind,
        Prev = Prev, 
        Next = Next, 
        Stencil = Stencil,
        Seen = Seen,
        IsActive = false,
        PActive = -1,
        NActive = -1
      };
    }
  }

  public FastTriangulator(List<Pline> plines)
  {
    foreach (var poly in plines)
    {
      poly.IsOuter = true;
      poly.Cleanup();
      if (poly.Winding == EWinding.CW) poly.Reverse();
    }

    // O(n^2) containment test. Any loop whose first point lies inside, or on, another loop's
    // bounds and outline is marked as a hole.
    for (int i=0; i < plines.Count; i++)
    {
      for (int j=0; j < plines.Count; j++)
      {
        if (i == j) continue;
        if (plines[i].Bound.Contains(plines[j].Bound)
          && plines[i].Contains(plines[j].P1) >= 0)
        {
          plines[j].IsOuter = false;
        }
      }
    }

    var pts = new List<Point2>();
    var splits = new List<int>() { 0 };
    foreach (var poly in plines)
    {
      // Each loop is appended flat. Holes are reversed in place so they run opposite to the outer
      // loops after all were made counter-clockwise.
      pts.AddRange(poly.Segs.Select(a => a.A));
      if (!poly.IsOuter)
      {
        pts.Reverse(splits.Final(), pts.Count - splits.Final());
      }
      splits.Add(pts.Count);
    }
    // splits holds loop boundaries, e.g. loops of 4 and 3 points give {0,4,7}.
    Init(pts, splits);
  }
  /// <summary>This function assumes that the polygon is already de-overlapped,
  /// and is either convex or is a loop with/without holes.
  /// In the case of a loop, the outer loop must be submitted CCW 
  /// and the internal holes CW. The 'splits' list is used to separate each loop,
  /// including the outer loop. The first loop needs to start with subscript 0.</summary>
  public FastTriangulator(List<Point2> pts, List<int> splits)
  {
    Init(pts, splits);
  }
  /// <summary>
  /// Any vertex still on the active chain after Triangulate means the sweep did not close every
  /// region.
  /// </summary>
  public bool Problems {get{ return mV.Any(a => a.IsActive); }}
  /// <summary>Execute the triangulation.
  /// Returns a List of entries, each of which is the vertex of a triangle.
  /// If OutputStencil is set, then the vertices that start a triangle
  /// have the STENCIL bit set in the entry.</summary>
  public List<int> Triangulate()
  {
    // Sorting only vertex indices lets the sweep visit vertices in order without moving them.
    // Split handling appends vertices afterwards, and those are never queued.
    mQueue = IntExtensions.Generate(mV.Count).ToList();
    mQueue.Sort(CompareVertIDs);
    for (int i=0; i < mQueue.Count; i++)
    {
      Handle(mQueue[i]);
    }
    return mOutput;
  }
  public List<Point2> Pts { get { return mPts; } }
  /// <summary>
  /// Pushes onto the front of a doubly linked active chain. It is idempotent, so repeated adds are
  /// harmless.
  /// </summary>
  private void AddActive(int vertex)
  {
    ref var v = ref mV[vertex];
    if (v.IsActive) return;
    if ((v.NActive = mActive) != -1)
      mV[mActive].PActive = vertex;
    mActive = vertex;
    v.IsActive = true;
  }
  /// <summary>
  /// We know that one of the edges of a split point will be below the split point,
  /// meaning that they are on different sides of the edge.
  /// But which of the edges is the one to connect?
  /// Scan through all the active edges, and determine, for each edge, 
  /// what is the higher end of that edge.
  /// If the higher of the 2 vertices of an edge is not seen, then the other is
  /// seen, and that vertex becomes the highest.
  /// If the higher of the 2 is the one we are looking at, then its neighbor
  /// becomes the highest.
  /// If both are seen, then the higher of the 2 are the highest.
  /// Of all the highest points, the one closest to the split point is the
  /// one we connect to.
  /// </summary>
  private int GetHighestSeenPoint(int nEdge)
  {
    // The edge runs from nEdge to its Next. The result is whichever end has been seen, preferring
    // the higher one when both have.
    ref Vertex v = ref mV[nEdge];
    var nHigher = v.Next;
    ref Vertex higher = ref mV[nHigher];
    if (!v.Seen) return nHigher;            // The 'prev' point is seen, but here v is the edge to return
    else if (!higher.Seen) return nEdge;    // the 'next' point is seen, but not yet this v
    if (More(v.Pt, higher.Pt) == 1) return nHigher;
    else return nEdge;
  }
  /// <summary>
  /// Seen must be set before dispatch, because the handlers test Seen on neighbours, and this
  /// vertex may be one of them.
  /// </summary>
  private void Handle(int vertex)
  {
    mV[vertex].Seen = true;
    switch (mV[vertex].Kind)
    {
      case EKind.Start: HandleStart(vertex);break;
      case EKind.Right: HandleRight(vertex);break;
      case EKind.Left: HandleLeft(vertex);break;
      case EKind.End: HandleEnd(vertex);break;
      case EKind.Merge: HandleMerge(vertex);break;
      case EKind.Split: HandleSplit(vertex);break;
      default: return;
    }
  }

  /// <summary>
  /// Guards against runaway recursion in HandleLeft and HandleRight. Past 1000 nested levels the
  /// polygon is treated as unsolvable.
  /// </summary>
  private void In()
  {
    mLevel++;
    if (mLevel > 1000) throw new Exception("Triangulator Failure");
  }
  private void Out() { mLevel--; }

  /// <summary>
  /// An end vertex closes its region. Clip what remains, then drop both edges meeting here from the
  /// active chain.
  /// </summary>
  private void HandleEnd(int vertex)
  {
    HandleLeft(vertex);
    RemoveActive(vertex);
    RemoveActive(mV[vertex].Prev);
  }
  private void HandleLeft(int vertex)
  {
    In();
    ref var v = ref mV[vertex];
    // Starting at 'vertex' we have candidate vertices for a triangle in next and nextnext.
    int next = v.Next;
    ref var n = ref mV[next];
    int nextNext = n.Next;
    ref var nn = ref mV[nextNext];

    if (v.Kind == EKind.Left)
      AddActive(v.Prev);
    // The corner nextNext must already be swept. Output also rejects the triangle when it is
    // clockwise or degenerate.
    if (nn.Seen && Output(vertex, next, nextNext))
    {
      // Assign the new triangle
      RemoveActive(next);
      // vertex, next and nextnext are 3 vertices of a triangle
      // can remove the 'next' vertex entirely: connect
      // vertex to what was nextnext.
      v.Next = nextNext;
      v.Stencil = false;  // This vertex gets used in the newly created triangle.
      nn.Prev = vertex;
      // Keep clipping from the same vertex along the shortened chain until no valid triangle
      // remains.
      HandleLeft(vertex);
    }
    Out();
  }
  private void HandleMerge(int vertex)
  {
    HandleLeft(vertex);
    HandleRight(vertex);
  }
  private void HandleRight(int vertex)
  {
    In();
    ref var v = ref mV[vertex];
    int prev = v.Prev;
    ref var p = ref mV[prev];
    int prevPrev = p.Prev;
    ref var pp = ref mV[prevPrev];

    if (v.Kind == EKind.Right)
      AddActive(vertex);
    // Mirror of HandleLeft, walking backwards via Prev.
    if (pp.Seen && Output(vertex, prevPrev, prev))   // here prev is the most recent triangle vertex
    {
      RemoveActive(prev);
      pp.Next = vertex;
      pp.Stencil = false;
      v.Prev = prevPrev;
      HandleRight(vertex);    // tail recursion here.
    }
    Out();
  }
  private void HandleStart(int vertex)
  {
    AddActive(vertex);		//(add v to active chain)
    AddActive(mV[vertex].Prev);	//(add vprev to active chain)
  }
  private void HandleSplit(int vertex)
  {
    // A split vertex always lies inside a region opened earlier, so an empty active chain means
    // the input broke the sweep rules.
    if (mActive == -1) Except.CodingError(25);  // No active edges at handle split
    int nEdge = mActive; // The winner of the seen criteria: otherwise wins.
    int nN = mV[nEdge].NActive;
    Point2 pt = mV[vertex].Pt;
    // First, determine the winner seen criteria
    double bestD = 0;
    if (nN != -1)
    {
      Point2 pt1 = mV[mV[nEdge].Next].Pt;
      bestD = pt.DistToLineSeg(mV[nEdge].Pt, pt1);
    }
    while (nN != -1)
    {
      Point2 pt1 = mV[mV[nN].Next].Pt;
      double dist = pt.DistToLineSeg(mV[nN].Pt, pt1);
      if (dist < bestD)
      {
        bestD = dist;
        nEdge = nN;
      }
      nN = mV[nN].NActive;
    }
    ref Vertex v = ref mV[vertex];
    nEdge = GetHighestSeenPoint(nEdge);
    ref var es = ref mV[nEdge];
    // Clones are taken before the links below change, so they keep the old neighbours. They become
    // the duplicate vertices for the second side of the new diagonal.
    var seenEdge = es.Clone();
    var unseenEdge = v.Clone();

    es.Next = vertex;		//(have the winning edge point to the split vertex)
    v.Prev = nEdge;
    es.Stencil = false;
    // Set up new split points for both sides of edge.
    int i = mV.Count;
    int j = i + 1;
    unseenEdge.Next = i;
    seenEdge.Prev = j;
    unseenEdge.Stencil = false;
    mV.Add(seenEdge);
    mV.Add(unseenEdge);
    // Points the outer neighbours at the copies, splitting one ring into two.
    mV[seenEdge.Next].Prev = i;
    mV[unseenEdge.Prev].Next = j;
    HandleRight(vertex);    // The following loops right up to the split pt.
    HandleLeft(j);
  }

  /// <summary>
  /// 1 when p0 sweeps before p1: a smaller Y wins, then a smaller X breaks ties. Equal points give
  /// 0.
  /// </summary>
  private static int More(Point2 p0, Point2 p1)
  {
    return p0.Y != p1.Y ? p0.Y < p1.Y ? 1 : 0 : p0.X < p1.X ? 1 : 0; 
  }
  private void RemoveActive(int vertex)
  {
    ref var v = ref mV[vertex];
    if (!v.IsActive) return;
    if (v.NActive != -1) mV[v.NActive].PActive = v.PActive;
    if (v.PActive != -1) mV[v.PActive].NActive = v.NActive;
    if (mActive == vertex) mActive = v.NActive;
    v.IsActive = false;
  }

  private void Init(List<Point2> pts, List<int> splits)
  {
    mPts = pts;
    // Each split pt gets either 1 or 2 extra points as few as maybe 33% as many split points as pts.
    mV = new Arr<Vertex>((int)(pts.Count * 1.33));
    for (int j=0; j < splits.Count - 1; j++)
    {
      var n = splits[j];
      var count = splits[j+1] - n;
      for (int i=0; i < count; i++)
      {
        int idx = n + i;
        var vertex = new Vertex()
        {
        PtIdx = idx,
        Pt = pts[idx],
        Prev = n + (i + count - 1) % count,
        Next = n + (i + 1) % count,
        Stencil = true,
        PActive = -1, 
        NActive = -1
        };
        // this ray segment is A,B.
        Point2 A = pts[n + (i + count - 1) % count];
        Point2 B = pts[idx];
        Point2 C = pts[n + (i + 1) % count];
        // Two-digit code from the two edge directions: 0, 1, 10 or 11. For example, A above B and
        // C above B gives 11.
        int more = More(A,B) * 10 + More(B,C);
        switch(more)
        {
          case 0:	// edge on both sides, n and next are below
            {
              vertex.Kind = EKind.Left;
            }
            break;
          case 11:// edge on both side, n and next are above
            {
              vertex.Kind = EKind.Right;
            }
            break;
          case 1: 
            {
              double na = B.AngleTo(C);
              double pa = B.AngleTo(A);
              // Angles are shifted into [0, 2pi) so the turn between the two edges compares
              // without wrapping.
              if (na < 0) na += Geo.TwoPI;
              if (pa < 0) pa += Geo.TwoPI;
              vertex.Kind = pa > na ? EKind.Start : EKind.Split;
            }break;
          case 10: 
            {
              double na = B.AngleTo(A);
              double pa = B.AngleTo(C);
              // Same comparison as above, but shifted into (-2pi, 0) for the opposite sweep
              // direction.
              if (na >= 0) na -= Geo.TwoPI;
              if (pa >= 0) pa -= Geo.TwoPI;
              vertex.Kind = pa > na ? EKind.Merge : EKind.End;
            }break;
        }

        mV.Add(vertex);
      }
    }
  }
  /// <summary>This is the triangulation output, in the tri list...
  /// For the triangle to be valid, the third element is on the counter clockwise
  /// side of the segment from elements 1 to 2.</summary>
  unsafe private bool Output(params int[] a)
  {
    // Rejects triangles with a repeated corner, which collapsed chains can produce.
    for (int i=0;i<3;i++)
      if (a[i] == a[(i+1)%3]) return false;
    int side = mV[a[2]].Pt.Side(mV[a[0]].Pt,  mV[a[1]].Pt);
    if (side < 0) return false;
    for (int i=0;i<3;i++)
    {
      int pt_D = a[i];
      int pt_L = a[(i+1)%3];
      // Only the edge that runs from a vertex to its own Next can carry the start tag, and only
      // while that vertex has not been reused.
      bool stencil = OutputStencil && mV[pt_D].Stencil && mV[pt_D].Next == pt_L;
      mOutput.Add(mV[pt_D].PtIdx | (stencil ? STENCIL : 0));
    }
    return true;
  }
  private int CompareVertIDs(int a, int b)
  {
    int q = More(mV[a].Pt, mV[b].Pt);
    // Never returns 0, so equal points do not compare as equal. The sort still works because it
    // only needs an order.
    if (q == 0) return 1;
    return -1;
  }
}

}
