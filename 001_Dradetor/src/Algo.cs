namespace Dradetor {
  public static class Algo {
    /// <summary>
    /// Convert a graph node route(s) to a set of causal sequences. ie; if
    /// given a linear route of E0, E1 this would return Lump with [0,1,2]
    /// which describes that a transition from E0.V1 thru E0.V2 and then
    /// from E1.V1 to E1.V2. If multiple routes were recieved, they would
    /// be returned in Lumps.
    /// </summary>
    /// <param name="paths">An array of list edges. Use thing like FindRoute</param>
    public static List<int[]> TraceVertices(this Graph g, List<int[]> paths) {
      var aOut = new List<int[]>();
      var aL = new List<int>();
      foreach(var aE in paths) {
        aL.Clear();
        for(int i=0; i < aE.Length; i++) {
          var id = aE[i];
          var e = g.Es[id];
          if(i==0)
            aL.Add(e.V1);
          aL.Add(e.V2);
        }
        if(aL.Count > 0) 
          aOut.Add(aL.ToArray());
      }
      return aOut;
    }
    /// <summary>
    /// Return a set of edges representing series(ie; a path) from one an vertex to
    /// another.
    /// </summary>
    public static List<int[]> FindRoutes(this Graph g, int vS, int vE) {
      var routes = new List<int[]>();
      // Validate the Vs
      var v = g[vS];
      var v2 = g[vE];
      if (v == null || v2 == null)
        return routes;
      foreach (var x in g.Vs.Values)
        x.IsVisted = false;
      v.IsVisted = true;
      // Setup and find paths
      var stack = new List<Graph.E>();
      int time = 1;
      // Starts only from edges leaving vS, that is, where vS is V1, even in an undirected graph.
      foreach (var id in v.Edges) {
        var e = g.Es[id];
        if(e.V1 == v.ID) {
          stack.Clear();
          time = 1;
          stack.Add(e);
          if (e.V2 == v2.ID) {
            routes.Add(new[] { e.ID });
            e.IsVisited = true;
          }
          else if (FindRoutes(g, g[e.V2], v2, ref time, stack, routes))
            e.IsVisited = true;
        }
      }
      return routes;
    }
    private static bool FindRoutes(Graph g, Graph.V v, Graph.V vSearch, ref int time, List<Graph.E> stack, List<int[]> routes) {
      // The flags are not reset here; the public FindRoutes clears them before each search.
      if (v.IsVisted) // Don't allow graph to have loops
        return false;
      v.IsVisted = true;
      bool bVisited = false;
      foreach(var id in v.Edges) {
        var e = g.Es[id];
        var v2 = g[g.IsDirected ? e.V2 : e.V1 == v.ID ? e.V2 : e.V1];
        bool bVisited2 = false;
        if(!v2.IsVisted) {
          stack.Add(e);
          // The search stops at the target and does not extend a route past it.
          if(v2.ID == vSearch.ID) {
            // Our search has found the target! 
            bVisited2 = true;
            routes.Add(stack.Select(x => x.ID).ToArray());
          }
          else
            bVisited2 = FindRoutes(g, v2, vSearch, ref time, stack, routes);
          bVisited |= bVisited2;
          /// Remove the edge we were on for backtracking in the recursion
          stack.RemoveAt(stack.Count - 1); 
        }
        if (bVisited2) // If the node followed Edge resulted in a found goal then 
          e.IsVisited = true; // the edge is added to the found path by setting this
      }
      // Only dead-end vertices stay marked, so vertices on a successful route can be reached again
      // along other routes.
      v.IsVisted = !bVisited;
      // Data records the order in which vertices finish, counting up from 1.
      v.Data = time++;
      // Return true if this vertex (or any of its kids) lead to the goal
      return bVisited;
    }
    /// <summary>
    /// Numbers vertices 1, 2, 3 and so on in breadth-first order in Data, covering every connected
    /// component.
    /// </summary>
    public static void BFS(this Graph g) {
      var iT = 1; // Time value
      var vList = g.Vs.Values.ToList();
      // Reset for algo
      foreach (var v in vList) {
        v.IsVisted = false;
        v.Data = -1;
      }
      var q = new Queue<Graph.V>();
      for (var i = 0; i < vList.Count; i++) {
        if (!vList[i].IsVisted) {
          q.Enqueue(vList[i]);
          while (q.Count > 0) {
            var v = q.Dequeue();
            // A vertex can be queued more than once before it is visited, so the check happens on
            // dequeue.
            if (!v.IsVisted) {
              v.Data = iT++;
              v.IsVisted = true;
              foreach (var eI in v.Edges) {
                var e = g.Es[eI];
                // Reaches the other end in both directions, whether or not the graph is directed.
                var v2 = g.Vs[e.V1 == v.ID ? e.V2 : e.V1];
                if (!v2.IsVisted) {
                  q.Enqueue(v2);
                }
              }
            }
          }
          Console.WriteLine();
        }
      }
    }

    /// <summary>
    /// Shortest distances from n are written into Data, with int.MaxValue meaning unreached.
    /// Vertices are re-queued when their distance improves, which works like a Bellman-Ford
    /// relaxation.
    /// </summary>
    private static void DijkstraSimple(Graph g, int n) {
      // https://www.youtube.com/watch?v=pVfj6mxhdMw&list=PL9FdKI2lP-SK4HjfmFfc-dQJn6NERMBZC&index=18

      // 1. Assign to every node a tenative code value: zero for our initial node
      //   and infinity for all others
      foreach(var v in g.Vs.Values) {
        v.IsVisted = false;
        if (v.ID == n)
          v.Data = 0;
        else
          v.Data = int.MaxValue;
      }
      var q = new Queue<int>();
      q.Enqueue(n);
      // 2. Set the initial to current. Mark all others as unvisited. Create a set
      //   A of all unvisted nodes.
      while(q.Count > 0) {
        var v1 = g.Vs[q.Dequeue()];
        if(!v1.IsVisted) {
          v1.IsVisted = true;
          // 3. For the current, compute it's tenative distance through all its
          //    unvisted neighbors(ie; edges) - this is by adding what we have plus
          //    the travel cost(ie; edge weight) to each unvisted neighbor. If lesser,
          //    record that tenative distance.
          foreach (var eI in v1.Edges) {
            var e = g.Es[eI];
            var tenative = v1.Data + e.W;
            // For an edge a-b, a+b-a gives b, which finds the other end without a branch.
            var v2 = g.Vs[e.V1 + e.V2 - v1.ID];
            if (tenative < v2.Data) {
              v2.Data = tenative;
              // Clearing the flag makes the improved vertex get relaxed again.
              v2.IsVisted = false;
            }
            // 4. When all neighbors of the current node have been considered, mark
            //   the current node as visted and remove it from A
            // 5. If the destination node marked as visted, or if the is an infinity
            //   tenative distance in A (ie; no connection...stop - we are done.
            //   Otherwise, assign the node from A with the lowest tenative distance
            //   to be now the current node and go to 2.
            if (!v2.IsVisted)
              q.Enqueue(v2.ID);
          }
        }
      }
    }
  }
}
