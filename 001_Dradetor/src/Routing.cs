using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Runtime.CompilerServices;

namespace Dradetor {
    /// <summary> Represents routes between stations to get from Inbox to Outbox </summary>
    public class Routing {

        /// <summary> All available routes, with many options each </summary>
        private List<int[]> _All = new List<int[]>();

        #region Propeties
        /// <summary> Number of options available for the route. </summary>
        public int Count { get { return _All.Count; } }

        /// <summary> All routes available. </summary>
        public IList<int[]> All { get { return _All; } }

        /// <summary> 
        /// The available routes between stations, as a series of positions. 
        /// All of the stations for the routes are in the Nodes list.
        /// </summary>
        public List<Route> Routes = new List<Route>();

        /// <summary> The nodes that are the stations. </summary>
        public List<Node> Nodes = new List<Node>();
        #endregion

        /// <summary> 
        /// Builds the stations for the inbox, the outbox and every allowed machine, lines them up on a grid
        /// and adds the routes that connect them to the highways between inbox and outbox.
        /// </summary>
        public static Routing Create() {
            var outbox = new Station() { ID = "Outbox", Name = "Finished|Parts", Image = "Box.png" };
            var inbox = new Station() { ID = "Inbox", Name = "Raw|Material", Image = "Box.png" };

            var R = new Routing();
            R.Nodes.Add(new Node() { ID = 0, Stn = inbox, Pos = new NPoint2(0, 0) });
            R.Nodes.Add(new Node() { ID = 1, Stn = outbox, Pos = new NPoint2(10, 0) });

            int newid = 2;
            var cols = new Dictionary<int, int>() { [1] = 2, [2] = 2, [3] = 2, [4] = 2, [5] = 2, [8] = 5, [16] = 8 }; //Normal spots

            var macs = Machine.All.Where(x => Lic.IsAllowed(x)).StdOrderBy().ToList();
            // When every allowed machine bends, bend moves to column 5 and all other techs keep
            // their own value as column.
            if (macs.All(x => (x.Tech == ETech.Bend))) { //Only bend machines
                cols = new Dictionary<int, int>() { [16] = 5 };
            }

            var names = new Dictionary<int, string>() { [1] = "laser", [2] = "punch", [3] = "laser", [4] = "laser", [5] = "laser", [8] = "fold", [16] = "bend" };
            var added = new Dictionary<int, int>();

            // Columns not shared with the default column 2 start their row count at 1, so their
            // first machine sits at Y 1 rather than on the highway row Y 0.
            cols.Where(x => x.Value != 2).ForEach(x => added[x.Value] = 1);
            foreach (var mac in macs) {
                int key = (int)mac.Tech;
                names.TryGetValue(key, out string name);

                // TryGetValue overwrites key even on a miss, so it is restored to the tech value;
                // on a hit key becomes the grid column, e.g. Fold (8) lands in column 5 and Bend
                // (16) in column 8.
                if (cols.TryGetValue(key, out key) == false) key = (int)mac.Tech; //supersede with default overrides

                var stn = new Station() { ID = mac.ID.ToString(), Name = mac.Name.ToString(), Image = $"{name}.png" };
                if (mac.Icon != null) stn.Image = $"{mac.Icon}.png";

                added.TryGetValue(key, out int used);

                // Machines sharing a column stack downward in Y, one row per machine, in the
                // StdOrderBy order.
                NPoint2 pt = new NPoint2(key, used); //Bring it in, line it up, so they look good together...
                used++;
                added[key] = used;

                R.Nodes.Add(new Node() { ID = newid++, Stn = stn, Pos = pt, Connected = mac.IsEnabled });
            }

            //List of all of the landing spots... They're 2 apart in X and should be about 10
            int[] highways = new[] { 0, 3, 6, 10 };
            for (int i = 0; i < highways.Length; i++) {
                int xx = highways[i];

                //The nodes that will be selected as eligible for this route... 2 in X avail downward, -2 in X(with 1 box between) upward
                var valid = new[] { xx + 2, xx - 2 };
                for (int nn = 0; nn < R.Nodes.Count; nn++) {
                    var rt = new Route() { ID = R.Routes.Count };
                    var node = R.Nodes[nn];
                    if (node.Connected == false) continue;

                    // A node two columns right of the highway is reached outbound; at Y 0 the
                    // route is straight (Form 1), otherwise it jogs through column xx+1, e.g.
                    // highway 3 to node (5,2) runs (3,0),(4,0),(4,2),(5,2).
                    if (node.Pos.X == valid[0]) { //It's the pair farthest north... we can reach it!
                        rt.Form = (node.Pos.Y == 0 ? 1 : 2); //Shape of the route!
                        rt.A.Add(new NPoint2(xx, 0));
                        if (rt.Form > 1) { rt.A.Add(new NPoint2(xx + 1, 0)); rt.A.Add(new NPoint2(xx + 1, node.Pos.Y)); }
                        rt.A.Add(new NPoint2(node.Pos.X, node.Pos.Y));
                    } else if (node.Pos.X == valid[1] || node.Pos.X == valid[1] + 1) { //Other pair... we can reach it too
                        rt.Form = (node.Pos.Y == 0 ? 1 : 3); //Shape of the route!
                        rt.A.Add(new NPoint2(node.Pos.X, node.Pos.Y));
                        if (rt.Form > 1) { rt.A.Add(new NPoint2(node.Pos.X + 1, node.Pos.Y)); rt.A.Add(new NPoint2(node.Pos.X + 1, 0)); }
                        rt.A.Add(new NPoint2(xx, 0));
                    }
                    // A route with a single point matched no node and is dropped; the Route object
                    // is discarded and its ID is reused.
                    if (rt.A.Count > 1) R.Routes.Add(rt); //Add the route!
                }

                // With any cutting machine, the inbox highway gets no direct highway-to-highway
                // links, so parts must pass a station before leaving column 0.
                if (i <= 0 && macs.Any(x => x.Process == EProcess.Cutting)) continue; //Only do kit routing for non-cutters

                //Between all of the highways, we need to add a connecting route to give it more options    
                for (int j = i + 1; j < highways.Length; j++) {
                    var rt = new Route() { Form = 1, ID = R.Routes.Count };
                    rt.A.Add(new NPoint2(xx, 0));
                    rt.A.Add(new NPoint2(highways[j], 0));
                    R.Routes.Add(rt); //Add the route!
                }
            }

            return R;
        }


        /// <summary>
        /// Recalculates routes over the basic choice landscape, removing options that don't work for the given job(s).
        /// Accounts for fold and bend routing, for example.
        /// </summary>
        /// <param name="macs"> The list of machines that must be on the page to work </param>
        public static Routing GetFeasible(IEnumerable<Machine> macs, Part P) {
            var R = Create();
            var nodes = R.Nodes;
            nodes.ForEach(x => x.Connected = false);
            var dict = nodes.ToDictionary(x => x.Stn.ID, x => x);

            // IDs are renumbered to list positions because graph vertices are indexed by ID and
            // the trace later looks up nodes[x].
            for (int i = 0; i < nodes.Count; i++) { nodes[i].ID = i; }

            Node inbox = dict["Inbox"], outbox = dict["Outbox"];
            inbox.Connected = true; outbox.Connected = true;

            // Only stations of the given machines become reachable; machines unknown to the layout
            // are skipped silently.
            macs.ForEach(mac => { if (dict.TryGetValue(mac.ID.ToString(), out Node n)) n.Connected = true; });
            R.Routes.ForEach(x => x.Enabled = false);
            var rts = R.Routes.ToList();

            var ptFold = new NPoint2(5, 0);
            var ptBend = new NPoint2(6, 1);
            // The link from (5,0) to the bend spot (6,1) is removed from the candidates; if
            // absent, Remove does nothing.
            var toFold = R.Routes.FirstOrDefault(x => x.A.First().Equals(ptFold) && x.A.Last().Equals(ptBend));
            rts.Remove(toFold); if (toFold != null) toFold.Enabled = false; //Cannot route to the fold unless we are folding

            // Any machine with tech value 16 or above removes every candidate route with flag bit
            // 1.
            if (macs.Any(x => (int)x.Tech >= 16) == true) {
                rts.Where(x => (x.Flags & 1) == 1).ForEach(x => x.Enabled = false);
                rts = rts.Where(x => (x.Flags & 1) == 0).ToList(); //Strip formable routes... top parks are Bend bottom for both
            }

            var G = new Graph(true);
            for (int i = 0; i < rts.Count; i++) {
                var rt = rts[i];
                NPoint2 ptS = rt.A.First(), ptE = rt.A.Last();

                // Route endpoints without a station become connected junction nodes appended to
                // the list, so their ID equals their index.
                var s = nodes.FirstOrDefault(node => node.Pos.Equals(ptS)); if (s == null) nodes.Add(s = new Node() { Connected = true, Pos = ptS, ID = nodes.Count, Flags = 3 });
                var e = nodes.FirstOrDefault(node => node.Pos.Equals(ptE)); if (e == null) nodes.Add(e = new Node() { Connected = true, Pos = ptE, ID = nodes.Count, Flags = 2 });

                // Edges whose ends include a station not in the machine list are left out, which
                // cuts every path through that station.
                if (s.Connected && e.Connected) {
                    // The edge tag holds the route ID so paths can be turned back into routes.
                    var E = G.AddEdge(s.ID, e.ID, 1); if (E != null) E.Tag = rt.ID;
                }
            }

            //Now our graph is built, let's find all the routes
            var all = Algo.FindRoutes(G, inbox.ID, outbox.ID);

            //Strip out routes that can't possibly work
            HashSet<string> bendstns = new HashSet<string>();
            if (P != null && PartUtils.CanBendTool(P)) { //Restrict available bend machines to stations in the makeup
                bendstns = new HashSet<string>(Machine.Available.OfType<BendMachine>().Select(x => x.ID.ToString()));
            }

            var valid = Algo.TraceVertices(G, all).Select((ids, i) => {
                // The first and last vertex are inbox and outbox; junction nodes have no station
                // and are filtered out, so names holds machine stations only.
                var names = ids.Skip(1).Take(ids.Length - 2).Select(x => nodes[x].Stn).NonNull();
                // When the part can be bend-tooled, any path that visits no available bend machine
                // is discarded.
                if (bendstns.Count > 0 && !names.Any(x => bendstns.Contains(x.ID))) return null;
                return Tuple.Create(string.Join(",", names), all[i], i);
            }).NonNull().OrderBy(t => t.Item1).ThenByDescending(t => t.Item2.Length).ToArray();

            //This is O(3), really... just wanted to clean up trivial stuff and length
            R._All.Clear();
            // Paths with the same station sequence collapse to one key; the order by name then
            // longest first decides which one ToDict keeps.
            var dict_2 = valid.ToDict(tup => tup.Item1, tup => tup);

            //Create select list and set the default... Go through all of the options... make sure they exist
            if (dict_2.Count > 0) {
                // Survivors are put back into the order FindRoutes returned them.
                all = dict_2.Values.OrderBy(x => x.Item3).Select(x => x.Item2).ToList(); //Restore order
                var bytag = all.Select(es => es.Select(eid => (int)(G.Es[eid].Tag)).ToArray()); //Tags to routes

                // Entry 0 is the union of route IDs used by all feasible paths; the paths follow
                // from index 1, so Count is one more than the number of paths.
                R._All.Add(bytag.SelectMany(rids => rids).Distinct().ToArray()); //Default
                R._All.AddRange(bytag); //Feasible routes
            }

            return R;
        }

        /// <summary> A station in our model of a screen. ID is a string because it might map directly to a machine ID or it might not. </summary>
        public class Station {
            public string ID; public string Name; public string Image;
            public override string ToString() { return ID; }
        }

        /// <summary> A location on a screen, ID is the index of the location in the Nodes[] list. </summary>
        public class Node {
            public Station Stn; public NPoint2 Pos; bool mConnected; int _Flags; internal int ID = -1;
            #region Properties 
            public bool Connected { get { return mConnected; } set { mConnected = value; } }
            internal int Flags { get { return _Flags; } set { _Flags = value; } }
            #endregion
            public override string ToString() { return $"{Stn} ({Pos})"; }
        }

        ///<summary> <para> A series of locations on our model of our screen, ID is the index of the route in the Routes[] list. </para> 
        /// <para> Form is how many jogs/turns the route should have... 1 is a straight shot. </para> </summary>
        public class Route {
            public List<NPoint2> A = new List<NPoint2>(); public int Form; bool _Enabled = true; int _Flags; internal int ID = -1;
            #region Properties
            public bool Enabled { get => _Enabled; set => _Enabled = value; }
            internal int Flags { get { return _Flags; } set { _Flags = value; } }
            #endregion
        }
    }
}
