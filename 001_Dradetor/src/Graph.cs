/*
 * Graph held as a dictionary of vertices keyed by ID and a list of edges whose ID is their list
 * index, with each vertex keeping the set of edge IDs it touches. AddEdge creates missing vertices
 * on demand and refuses duplicates; a directed graph records an edge only on its source vertex, an
 * undirected graph on both ends. Reduce contracts an edge by merging its second vertex into the
 * first, marking edges deleted rather than removing them so IDs stay valid indexes. PQueue is a
 * separate binary min-heap of ints with an optional custom comparison.
 */
using System.Collections;

namespace Dradetor {

  public class Graph : IEnumerable<Graph.V> {
    public class V {
      public int ID = -1;
      public HashSet<int> Edges = new HashSet<int>();
      /// <summary>
      /// Scratch value the Algo routines overwrite, such as visit order in BFS or tentative
      /// distance in DijkstraSimple.
      /// </summary>
      public int Data = -1;
      public bool IsVisted;

      /// <summary>
      /// Copies ID and the edge set only; Data and IsVisted start at their defaults.
      /// </summary>
      public V Clone() {
        return new V() {
          ID = ID,
          Edges = new HashSet<int>(Edges)
        };
      }

      public override string ToString() {
        return $"{ID}";
      }
    }
    public class E {
      public int ID = -1;
      public int V1 = -1;
      public int V2 = -1;
      public int W = 1;
      public object Tag;

      public bool IsDeleted; // Toss me
      public bool IsVisited; // For finding all routes

      public E(int id, int v1, int v2, int w) {
        ID = id;
        V1 = v1;
        V2 = v2;
        W = w;
      }

      /// <summary>
      /// Keeps endpoints and weight but not Tag, IsDeleted or IsVisited.
      /// </summary>
      public E Clone() {
        return new E(ID, V1, V2, W);
      }

      public override string ToString() {
        return $"{ID}: {V1}-{V2}";
      }
    }

    private bool miDir;

    public Dictionary<int, V> Vs = new Dictionary<int, V>();
    public IList<E> Es = new List<E>();

    public Graph(bool iDir = true) {
      miDir = iDir;
    }
    /// <summary>
    /// Returns null instead of throwing for an unknown ID, which FindRoutes uses to validate its
    /// endpoints.
    /// </summary>
    public V this[int vid] {
      get {
        Vs.TryGetValue(vid, out V v);
        return v;
      }
    }
    public bool IsDirected => miDir;

    public E AddEdge(int n1, int n2, int w = 1) {
      if (!Vs.TryGetValue(n1, out V v1))
        Add(v1 = new V() { ID = n1 });
      if (!Vs.TryGetValue(n2, out V v2))
        Add(v2 = new V() { ID = n2 });
      if (miDir) {
        // Any existing outgoing edge of v1 that already targets n2 blocks the new edge, and null
        // is returned.
        if (!v1.Edges.Select(e => Es[e]).Any(e => e.V2 == n2)) {
          // IDs come from Es.Count and edges are never removed from the list, so Es[id] always
          // finds edge id.
          var e = new E(Es.Count, v1.ID, v2.ID, w);
          v1.Edges.Add(e.ID);
          Add(e);
          return e;
        }
      }
      else if (!v1.Edges.Overlaps(v2.Edges)) {
        // Shared edge IDs between the two vertices mean they are already joined, so only then is
        // null returned.
        var e = new E(Es.Count, v1.ID, v2.ID, w);
        v1.Edges.Add(e.ID);
        v2.Edges.Add(e.ID);
        Add(e);
        return e;
      }
      return null;
    }
    public Graph Clone() {
      // The copy has its own vertex and edge objects, so changes such as Reduce do not reach the
      // original.
      return new Graph(miDir) {
        Vs = Vs.ToDictionary(x => x.Key, x => x.Value.Clone()),
        Es = Es.Select(x => x.Clone()).ToList()
      };
    }
    public IEnumerator<V> GetEnumerator() {
      return Vs.Values.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator() {
      return Vs.Values.GetEnumerator();
    }
    public void Reduce(int eid) {
      var e = Es[eid];
      if (e.IsDeleted)
        return;
      var v1 = Vs[e.V1];
      var v2 = Vs[e.V2];
      // A self-loop is only marked deleted; no vertices are merged.
      if (v1.ID == v2.ID) {
        e.IsDeleted = true;
        return;
      }
      // Each live edge of v2 is rewired to v1; one that would become a self-loop is deleted and
      // dropped from v1 instead.
      foreach (var eid2 in v2.Edges) {
        var e2 = Es[eid2];
        if (!e2.IsDeleted) {
          if (e2.V1 == v2.ID) {
            e2.V1 = v1.ID;
          }
          else {
            e2.V2 = v1.ID;
          }
          if (e2.V1 != e2.V2)
            v1.Edges.Add(e2.ID);
          else {
            e2.IsDeleted = true;
            v1.Edges.Remove(e2.ID);
          }
        }
      }
      // In a directed graph v2 does not list its incoming edges, so all of Es is scanned to
      // redirect edges ending at v2.
      if (miDir) {
        foreach (var e2 in Es) {
          if (!e2.IsDeleted && e2.V2 == v2.ID) {
            e2.V2 = v1.ID;
            if (e2.V1 == e2.V2) {
              e2.IsDeleted = true;
              v1.Edges.Remove(e2.ID);
            }
          }
        }
      }
      e.IsDeleted = true;
      v1.Edges.Remove(e.ID);
      // v2 leaves Vs, but its edges stay in Es, either rewired to v1 or marked deleted.
      Vs.Remove(v2.ID);
    }

    private void Add(E e) {
      Es.Add(e);
    }
    private void Add(V v) {
      Vs[v.ID] = v;
    }
  }

  /// <summary>
  /// Binary min-heap in a list: the smallest item under mComp sits at index 0.
  /// </summary>
  public class PQueue {
    private List<int> mList;
    private Comparison<int> mComp;

    public PQueue(Comparison<int> comp = null) {
      mList = new List<int>();
      if (comp == null)
        mComp = (n1, n2) => { return n1.CompareTo(n2); };
      else
        mComp = comp;
    }
    public int Count => mList.Count;
    public void Enqueue(int num) {
      var iAt = mList.Count;
      mList.Add(num);
      BubbleUp(iAt);
    }
    private void BubbleUp(int at) {
      if (at >= mList.Count)
        return;
      while (at != 0) {
        // Parent of a 0-based slot is (at-1)/2: at=4 gives 4/2-1=1, at=3 gives 3/2=1.
        var p = at / 2; if ((at & 1) == 0) --p; // 0-based stuff
        if (mComp(mList[at], mList[p]) >= 0)
          break;
        var s = mList[at]; mList[at] = mList[p]; mList[p] = s;
        at = p;
      }
    }
    /// <summary>
    /// On an empty queue the mList[0] read throws.
    /// </summary>
    public int Dequeue() {
      var first = mList[0];
      var at = 0;
      var child = -1;
      // Moves the hole from the root down, always promoting the smaller child, until it reaches a
      // leaf.
      for (; ; ) {
        var x = 2 * at + 1;
        var y = x + 1;
        if (x >= mList.Count)
          break;
        child = y >= mList.Count ? x : mComp(mList[x], mList[y]) < 0 ? x : y;
        mList[at] = mList[child];
        at = child;
      }
      var eoq = mList.Count - 1;
      // The last item fills the leaf hole and is bubbled up to restore heap order.
      if (at > 0) {
        if (at != eoq)
          mList[at] = mList[eoq];
        if (at < eoq - 1)
          BubbleUp(at);
      }
      mList.RemoveAt(eoq);
      return first;
    }
    public int Peek() => mList[0];
  }
}
