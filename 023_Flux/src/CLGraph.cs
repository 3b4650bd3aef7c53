/*
 * Builds a planar graph from part outer outlines. A sweep scan turns each outline endpoint, and
 * each point where an endpoint lies on another straight edge, into a CLNode. Each piece between
 * two nodes becomes a pair of opposite CLRoutes, one stored on each end node, linked as buddies.
 * When two parts contribute the same piece, the existing pair is flagged common-lined rather than
 * duplicated. GetNodes then retries with a larger bias angle if a dangling node appears, merges
 * nodes that only split one arc, sorts the nodes bottom-up and rotates them by the negated bias
 * angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Flux.MiscExtensions;
using static Flux.DoubleExtensions;
using static System.Math;

namespace Flux {
	/// <summary>
	/// Graph vertex whose routes form a singly linked list headed by mRoute and chained through
	/// CLRoute.Next.
	/// </summary>
	public class CLNode {
		public bool OnOuter;
		public Point2 Pt;
		CLRoute mRoute;

		public float OutAngle = float.NaN;

		public CLNode(Point2 pt) { Pt = pt; }

		CLNode() { }

		/// <summary>
		/// True when the node has three or more routes.
		/// </summary>
		public bool IsJunctionNode => Routes.Skip(2).Any();

		/// <summary>
		/// Also true for a node with no routes, since All over an empty sequence is true.
		/// </summary>
		public bool IsEntombed => Routes.All((a) => a.CommonLined);

		public IEnumerable<CLRoute> Routes {
			get {
				for (var route = mRoute; route != null; route = route.Next)
					yield return route;
			}
		}

		/// <summary>
		/// Lowest Y reached by the node or by any arc leaving it; straight routes add nothing,
		/// since their far end is a node of its own.
		/// </summary>
		public double YMin {
			get {
				double ymin = Pt.Y;
				foreach (var r in Routes) {
					if (r.IsCurved) ymin = Min(ymin, GetSegment(r).ExactBound.YMin);
				}
				return ymin;
			}
		}

		/// <summary>
		/// Prepends, so Routes lists the newest route first.
		/// </summary>
		internal void AddRoute(CLRoute route) {
			if (mRoute == null)
				mRoute = route;
			else {
				route.Next = mRoute;
				mRoute = route;
			}
		}

		public Segment GetSegment(CLRoute route) {
			if (route.IsCurved)
				return new Segment(Pt, route.Center, route.Target.Pt, route.IsCCW);
			else
				return new Segment(Pt, route.Target.Pt);
		}

		/// <summary>
		/// Unlinks only the first route to target and changes nothing if none matches; expects the
		/// node to have at least one route.
		/// </summary>
		internal void RemoveRouteTo(CLNode target) {
			if (mRoute.Target == target)
				mRoute = mRoute.Next;
			else {
				for (var route = mRoute; route.Next != null; route = route.Next) {
					if (route.Next.Target == target) {
						route.Next = route.Next.Next;
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Directed edge from the owning node to Target. Buddy is the opposite route stored on Target,
	/// and PartIndex tells which part's outline produced it.
	/// </summary>
	public class CLRoute {
		public Point2 Center;
		public CLRoute Buddy;
		public CLRoute Next;
		public readonly CLNode Target;
		public readonly ushort PartIndex;

		ERouteFlags mFlags;

		public CLRoute(CLNode target, Point2 center, bool isCCW, ushort partIdx) {
			Target = target;
			Center = center;
			mFlags |= ERouteFlags.Curved;
			if (isCCW) mFlags |= ERouteFlags.CCW;
			PartIndex = partIdx;
		}
		public CLRoute(CLNode target, ushort partIndex) => (Target, PartIndex) = (target, partIndex);

		CLRoute() { }

		public bool CommonLined {
			get => mFlags.HasFlag(ERouteFlags.CommonLined);
			set => SetFlag(ERouteFlags.CommonLined, value);
		}

		public bool IsCCW => mFlags.HasFlag(ERouteFlags.CCW);

		public bool IsCurved => mFlags.HasFlag(ERouteFlags.Curved);

		public bool IsPrecut {
			get => mFlags.HasFlag(ERouteFlags.Precut);
			set => SetFlag(ERouteFlags.Precut, value);
		}

		/// <summary>
		/// Marks the buddy too, so an edge counts as used in both directions; Buddy must be set.
		/// </summary>
		public bool Taken {
			get => mFlags.HasFlag(ERouteFlags.Taken);
			set {
				SetFlag(ERouteFlags.Taken, value);
				Buddy.SetFlag(ERouteFlags.Taken, value);
			}
		}

		/// <summary>
		/// Clears only this route's flags, unlike the Taken setter.
		/// </summary>
		public void ResetTaken() => mFlags &= ~(ERouteFlags.Taken | ERouteFlags.Precut);

		void SetFlag(ERouteFlags flag, bool v) {
			if (v) mFlags |= flag;
			else mFlags &= ~flag;
		}

		[Flags]
		enum ERouteFlags : short {
			Curved = 1 << 0,
			CCW = 1 << 1,
			CommonLined = 1 << 2,
			Taken = 1 << 3,
			Precut = 1 << 4,
		}
	}

	internal class CLGrapher : Scanner<CLGrapher.PEdge> {
		List<CLNode> mNodes;
		ushort mCurPartIndex;

		public CLGrapher() : base(false, 0.001) {
			IntersectionChecks = false;
		}

		public List<CLNode> GetNodes(List<(ushort partIndex, Pline plOuter)> partOuterPlines)
			=> GetNodes(partOuterPlines, 1);
		List<CLNode> GetNodes(List<(ushort partIndex, Pline plOuter)> partOuterPlines, int nTry) {
			Reset();
			mNodes = new List<CLNode>();

			foreach (var (candPartIdx, outerPl) in partOuterPlines) {
				mCurPartIndex = candPartIdx;
				Add(outerPl);
			}

			RunScan();

			// A node with fewer than two routes means the scan left an open chain, so the bias
			// angle is scaled and the whole scan rerun, for at most three attempts in all.
			if (mNodes.Any((a) => !a.Routes.Skip(1).Any()) && nTry < 3) {
				BiasAngle *= 8.8912;
				return GetNodes(partOuterPlines, nTry + 1);
			}

			// Find route between nodes that are fully arc lined.
			for (int i = mNodes.Count - 1; i >= 0; --i) {
				var arcNode = mNodes[i];
				if (arcNode.Routes.Any((a) => !a.IsCurved))
					continue;

				var routePieces = arcNode.Routes.Select((route) => {
					var sd = arcNode.GetSegment(route);
					return (route, sd);
				}).ToArray();

				// Two arcs about the same center meeting here are one arc split in two. The node
				// is dropped and its neighbours are joined by a single arc in the second piece's
				// direction, which continues the path through the removed node. Walking the list
				// downward keeps RemoveAt from shifting nodes not yet visited.
				if (routePieces.Length == 2 && routePieces[0].sd.Center.EQ(routePieces[1].sd.Center, 0.001)) {
					mNodes.RemoveAt(i);
					routePieces[0].route.Target.RemoveRouteTo(arcNode);
					routePieces[1].route.Target.RemoveRouteTo(arcNode);
					CreateArcLinkBetween(routePieces[0].route.Target,
						routePieces[1].route.Target,
						routePieces[0].sd.Center,
						routePieces[1].sd.IsCCW,
						routePieces[0].route.PartIndex);
				}
			}

			// Orders nodes by lowest reach (within 1e-6), then by Y, then by X; e.g. a node at y=5
			// whose arc dips to y=3 comes before a straight-edged node at y=4.
			mNodes.Sort((a, b) => {
				var ay = a.YMin;
				var by = b.YMin;
				if (ay < by - 1e-6) return -1;
				if (by < ay - 1e-6) return 1;

				if (a.Pt.Y < b.Pt.Y) return -1;
				else if (b.Pt.Y < a.Pt.Y) return 1;
				else if (a.Pt.X < b.Pt.X) return -1;
				else if (b.Pt.X < a.Pt.X) return 1;
				return 0;
			});

			// Rotates every node point and arc center by the negated bias angle.
			var s = Sin(-BiasAngle);
			var c = Cos(-BiasAngle);
			foreach (var n in mNodes) {
				n.Pt = n.Pt.Rotate(s, c);
				foreach (var r in n.Routes) {
					r.Center = r.Center.Rotate(s, c);
				}
			}

			return mNodes;
		}

		protected override PEdge MakeEdge(Segment sd) {
			return new PEdge(sd, mCurPartIndex);
		}

		/// <summary>
		/// An edge starting at an already-known point shares that node. Otherwise a new node is
		/// made, and any active edge ending at or passing through the point is linked to it there.
		/// </summary>
		protected override void OnEntering(PEdge edge) {
			foreach (var active in Active) {
				if (active.A.EQ(edge.A, 0.001)) {
					edge.CurHead = active.CurHead;
					return;
				}
			}
			mNodes.Add(edge.CurHead = new CLNode(edge.A));

			foreach (var active in Active) {
				if (active.B.EQ(edge.A, 0.001) || active.IsPtOnEdge(edge.A))
					CreateLinkBetween(active.CurHead, edge.CurHead, active);
			}
		}

		protected override void OnLeaving(PEdge edge) {
			// The head is already here when another edge linked this one to a node at B, which
			// keeps one node per end point.
			if (edge.CurHead.Pt.EQ(edge.B, 0.001)) return;

			var node = new CLNode(edge.B);
			mNodes.Add(node);
			CreateLinkBetween(edge.CurHead, node, edge);

			foreach (var active in Active) {
				if (active == edge || active.CurHead.Pt.EQ(edge.B))
					continue;
				if (active.B.EQ(edge.B, 0.001) || active.IsPtOnEdge(edge.B))
					CreateLinkBetween(active.CurHead, node, active);
			}
		}

		/// <summary>
		/// Makes a buddy pair of arc routes; the route from B back to A turns the opposite way.
		/// </summary>
		void CreateArcLinkBetween(CLNode A, CLNode B, Point2 center, bool ccwFromAToB, ushort partIndex) {
			CLRoute ra;
			CLRoute rb = new CLRoute(B, center, ccwFromAToB, partIndex) { Buddy = ra = new CLRoute(A, center, !ccwFromAToB, partIndex) };
			ra.Buddy = rb;
			A.AddRoute(rb);
			B.AddRoute(ra);
		}

		/// <summary>
		/// A second link between the same nodes means two parts share this piece, so both
		/// directions are marked common-lined; in either case the edge's head advances to B.
		/// </summary>
		void CreateLinkBetween(CLNode A, CLNode B, PEdge edge) {
			var ra = A.Routes.FirstOrDefault((x) => x.Target == B);
			if (ra == null) {
				CLRoute rb, ra2;
				if (edge.IsCurved) {
					rb = new CLRoute(B, edge.Center, edge.IsCCW, edge.PartIndex);
					ra2 = new CLRoute(A, edge.Center, !edge.IsCCW, edge.PartIndex);
				}
				else {
					rb = new CLRoute(B, edge.PartIndex);
					ra2 = new CLRoute(A, edge.PartIndex);
				}

				rb.Buddy = ra2;
				ra2.Buddy = rb;

				A.AddRoute(rb);
				B.AddRoute(ra2);
			}
			else {
				ra.CommonLined = true;
				ra.Buddy.CommonLined = true;
			}
			edge.CurHead = B;
		}

		public class PEdge : Edge {
			public CLNode CurHead;
			public readonly ushort PartIndex;

			public PEdge(Segment sd, ushort partIndex) : base(sd) {
				PartIndex = partIndex;
			}

			/// <summary>
			/// Curved edges never count; a straight edge needs the point within 0.001 of its line
			/// and at a parameter between 0 and 1 along A to B.
			/// </summary>
			public bool IsPtOnEdge(Point2 pt) {
				if (IsCurved)
					return false;
				if (pt.DistToLine(A, B).EQ(0, 0.001))
					return pt.LieOn(A, B).Between(0, 1);
				return false;
			}
		}
	}
}
