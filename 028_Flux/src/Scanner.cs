using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Flux;


/// <summary>
/// A swiss-army-knife polyline scanner.
/// 
/// The algorithm basically sorts polyline segments by when they enter and exit the sweep-line
/// and maintains a sorted active-edge-list on the sweep-line.  It therefore requires only
/// the polylines to be fed into it - it can find self-intersections, inter-polyline intersections
/// contained polylines, etc.
/// </summary>
/// <remarks>This scanners sweep-line scan changes Y, not X direction.  For simplicity, we transpose
/// vertical monotone segments back into X monotone segments for this to work.</remarks>
public abstract class Scanner<T> where T : Scanner<T>.Edge {

	/// <summary>Processing event type</summary>
	protected enum EKind { Enter, Intersect, Leave, Verify };
	/// <summary>
	/// Flags are combined per edge; Reverse records that the endpoints were swapped so A is the
	/// lower end, and CCW is flipped to match.
	/// </summary>
	[System.Flags] private enum EdgeFlags { Curve = 1, CCW = 2, Reverse = 4, BiasRight = 8 }

	/// <summary>A processing event pulled from the event priority queue</summary>
	protected class Event<U> : System.IComparable<Event<U>> {
		public readonly double Y;
		public readonly T Edge;
		public readonly T Edge2;
		public readonly EKind Kind;
		public Event(T edge, double y, EKind kind) { Edge = edge; Y = y; Kind = kind; Edge2 = default; }
		public Event(T edge1, T edge2, double y, EKind kind) { Edge = edge1; Edge2 = edge2; Y = y; Kind = kind; }
		public override string ToString() {
			if (Kind == EKind.Intersect) return $"At {Y}, {Edge} intersects {Edge2}";
			return $"At {Y}, {Kind} {Edge}";
		}
		/// <summary>
		/// Equal Y values order by kind, so at one Y every Enter runs before any Intersect, Leave
		/// or Verify.
		/// </summary>
		public int CompareTo(Event<U> other) {
			if (Y < other.Y) return -1; if (Y > other.Y) return 1;
			return Kind - other.Kind;
		}
	}

	/// <summary>Base class for polyline segment use in this scanner.</summary>
	public class Edge {
		/// <summary>
		/// One cache serves both shapes: for an arc mR2 holds the squared radius and mSign picks
		/// the half of the circle; for a line mR2 holds dx/dy.
		/// </summary>
		double mSign, mR2;        // For computing x given y
		bool miR2Computed;
		public T Next;        // Set by caller as needed
					// This segment:
		public Point2 A;            // Lower end
		public Point2 Center;       // Arc center or invalid if not arc
		public Point2 B;            // Upper end
		public readonly double XMin, XMax;  // X range
		EdgeFlags Flags;            // Flags
		public LinkedListNode<T> Node; // Our node on the AEL list (null if not active)

		/// <summary>
		/// Swapping the ends of a curved segment reverses its direction of travel, which is why ccw
		/// is negated along with the swap.
		/// </summary>
		protected Edge(Segment sd) {
			A = sd.A; B = sd.B; Center = sd.Center;
			if (sd.IsCurved) Flags |= EdgeFlags.Curve;
			bool ccw = sd.IsCCW;
			if (A.Y > B.Y) {        // Normalize so y ascends
				A = sd.B; B = sd.A; ccw = !ccw; Flags |= EdgeFlags.Reverse;
			}
			if (ccw && sd.IsCurved) Flags |= EdgeFlags.CCW;
			XMin = Math.Min(A.X, B.X); XMax = Math.Max(A.X, B.X);
		}

		/// <summary>Order this active edge against the new edge at the sweep line.</summary>
		public bool GreaterThan(Edge newEdge, double y) {
			// The new edge is placed before the first active edge that compares greater, so the
			// AEL stays sorted by X at the entry Y.
			double xNew = newEdge.GetX(y);
			if (XMin > xNew) return true;   // Easy yes
			if (XMax < xNew) return false;  // Easy no
			double xCur = GetX(y);
			if (xCur.EQ(xNew)) {        // They meet at y...
				// When both edges meet at y, they are compared again halfway between y and the
				// lower of their two upper ends. For y=0 with tops 4 and 10, that point is y=2.
				double ym = (y + Math.Min(B.Y, newEdge.B.Y)) / 2; // Middle of overlap region...
				xNew = newEdge.GetX(ym); xCur = GetX(ym);
				if (xCur.EQ(xNew)) {    // Tie, they're the same
					// An edge that ends at this y sorts to the left of the new edge, so the new edge is
					// still ordered against the edges after it that go on past y.
					if (B.Y.EQ(y)) return false; // I end here, go left
					// Infinitesimal bias to the side that is changing most rapidly
					if ((Flags & EdgeFlags.BiasRight) != 0) xCur += 0.001; else xCur -= 0.001;
					if ((newEdge.Flags & EdgeFlags.BiasRight) != 0) xNew += 0.001; else xNew -= 0.001;
					return xCur > xNew;
				}
			}
			return xCur > xNew;
		}

		/// <summary>Create a segment S between two Y values</summary>
		public Segment GetSegment(double sin, double cos, double y1, double y2) {
			Point2 a = new Point2(GetX(y1), y1).Rotate(sin, cos);
			Point2 b = new Point2(GetX(y2), y2).Rotate(sin, cos);
			if (!IsCurved) return new Segment(a, b);
			// An arc sliced from higher to lower Y has its direction flipped so the new segment
			// runs from a to b.
			return new Segment(a, Center.Rotate(sin, cos), b, IsCCW ^ y1 > y2);
		}

		/// <summary>Detect if edge e intersects us</summary>
		public bool GetIntersection(Edge e, ref Point2 pt) {
			// The checks below assume that if only one edge is curved it is this one, so the call
			// is repeated with the two edges swapped.
			if (e.IsCurved && !IsCurved) return e.GetIntersection(this, ref pt);    // Simplify below code...
			// Neighbours on the same polyline share an endpoint, and that shared point is not
			// reported.
			if (Next == e || e.Next == this) return false; // Adjacent edges can't intersect
			if (A.Y > e.B.Y || e.A.Y > B.Y) {    // Can't intersect
				// This should not happen in our use of this class, detect it if it does...
				Debug.Fail("This should not happen!");
				return false;
			}
			// X ranges that do not overlap rule out a crossing cheaply, before any circle or line
			// solving.
			if (XMin > e.XMax || e.XMin > XMax) return false;

			if (IsCurved) {
				if (e.IsCurved) {
					if (Geo.CircleXCircle(Center, Radius, e.Center, e.Radius, out Point2[] ptx)) {
						foreach (Point2 v in ptx) {
							if (BoundContains(v) && e.BoundContains(v)) {
								pt = v;
								return true;
							}
						}
					}
				} else if (Geo.CircleXLine(Center, Radius, e.A, e.B, out Point2[] ptxx)) {
					foreach (Point2 v in ptxx) {
						if (BoundContains(v) && e.BoundContains(v)) {
							pt = v;
							return true;
						}
					}
				}
			} else {
				// Both lines, good old fashioned segment-x-segment
				if (Geo.LineXLine(A, B, e.A, e.B, out pt) && BoundContains(pt) && e.BoundContains(pt)) return true;
			}

			return false;
		}
		/// <summary>
		/// This is a box test on the edge's X range and Y span. For an arc it works because edges
		/// are monotone pieces.
		/// </summary>
		bool BoundContains(Point2 pt) => pt.X >= XMin && pt.X <= XMax && pt.Y >= A.Y && pt.Y <= B.Y;

		/// <summary>Given edge who's XMin is <= y < YMax, find X on edge</summary>
		public double GetX(double y) {
			if (IsCurved) {
				if (!miR2Computed) {
					mR2 = Radius * Radius;
					// A monotone arc lies wholly on one side of its center. The midpoint of its X
					// range tells which side, and so the sign of the root.
					if ((XMin + XMax) / 2 < Center.X) mSign = -1; else mSign = +1;
					miR2Computed = true;
				}
				double d = y - Center.Y; d = Math.Min(d * d, mR2);
				return Center.X + Math.Sqrt(mR2 - d) * mSign;
			} else {
				if (!miR2Computed) {
					// A horizontal line gives a zero divisor here; in double arithmetic the slope
					// becomes infinite or NaN instead of throwing.
					mR2 = (B.X - A.X) / (B.Y - A.Y);
					miR2Computed = true;
				}
				return A.X + mR2 * (y - A.Y);
			}
		}


		/// <summary>Explain segment in text for debugging</summary>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0} to {1}", A.ToS(), B.ToS());
			if (IsCurved) sb.AppendFormat(" cen {0} {1}", Center.ToS(), (Flags & EdgeFlags.CCW) != 0 ? "CCW" : "CW");
			if ((Flags & EdgeFlags.Reverse) != 0) sb.Append(" reverse");
			return sb.ToString();
		}

		/// <summary>Get the previous edge from me on the AEL, null if none</summary>
		public T PrevAE => Node.Previous is null ? default : Node.Previous.Value;
		/// <summary>Get the next edge from me on the AEL, null if none</summary>
		public T NextAE => Node.Next is null ? default : Node.Next.Value;
		/// <summary>Get the radius of an arc</summary>
		public double Radius => Center.DistTo(A);
		/// <summary>Test if I represent a counter-clockwise arc</summary>
		public bool IsCCW => (Flags & EdgeFlags.CCW) != 0;
		/// <summary>Test if I am curved</summary>
		public bool IsCurved => (Flags & EdgeFlags.Curve) != 0;
		/// <summary>Test if I reverse the polyline's natural sense</summary>
		public bool IsReversed => (Flags & EdgeFlags.Reverse) != 0;
		/// <summary>Set to bias to the right if needed inverting normal logic sides</summary>
		protected bool BiasRight { set { if (value) Flags |= EdgeFlags.BiasRight; else Flags &= ~EdgeFlags.BiasRight; } }
	}

	/// <summary>Active edge list and event queue</summary>
	protected readonly LinkedList<T> Active = new LinkedList<T>();
	/// <summary>
	/// Events come out in ascending Y order, with ties broken by EKind.
	/// </summary>
	protected readonly PriorityQueue<Event<T>> Events = new PriorityQueue<Event<T>>(0);

	/// <summary>
	/// RunScan checks this once per event, so setting it from a callback stops the scan at the next
	/// event.
	/// </summary>
	protected bool Quit = false;    // Clients can set this true to quit scanning early

	/// <summary>True to look for intersections between neighbouring active edges</summary>
	public bool IntersectionChecks = true;
	/// <summary>Angle to rotate input data for a slight scan bias</summary>
	protected double BiasAngle = 0.02;
	/// <summary>Value to help determine if two y values are "equal" without requiring EQ</summary>
	protected readonly double YFuzz;
	/// <summary>True if active edge list is X-ordered, else false if it is just a stack</summary>
	readonly bool miOrderedAEL;

	/// <summary>Initialize a scanner</summary>
	protected Scanner(bool iOrderedAEL, double yFuzz = 0) {
		// With an unordered AEL, edges are pushed to the front with no X order and no intersection
		// checks; derived classes then just walk Active.
		miOrderedAEL = iOrderedAEL;
		YFuzz = yFuzz;
	}

	/// <summary>Reset this scanner</summary>
	protected void Reset() { Events.Clear(); Active.Clear(); Quit = false; }
	/// <summary>Add a segment</summary>
	[System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
	protected void Add(T se) {
		if (!BiasAngle.EQ(0) && YFuzz.EQ(0) && se.A.Y > se.B.Y)
			Debug.Suspicious(38);      // This will happen if BiasAngle != 0 and YFuzz == 0
		// YFuzz widens each edge's life. It enters YFuzz early and leaves YFuzz late, so edges
		// that touch within YFuzz in Y are active together.
		Events.Add(new Event<T>(se, se.A.Y - YFuzz, EKind.Enter));
		Events.Add(new Event<T>(se, se.B.Y + YFuzz, EKind.Leave));
	}
	/// <summary>Add a polyline</summary>
	protected void Add(Pline p) {
		T start = default, prev = default;
		foreach (Segment seg in p.GetRotatedMonotoneSegs(BiasAngle)) {
			T edge = MakeEdge(seg);
			// Only the first edge is kept as start. The last edge's Next is then linked back to it
			// to close the ring.
			start ??= edge;
			if (prev != null) prev.Next = edge;
			prev = edge;
			Add(edge);
		}
		if (prev != null) prev.Next = start; // Close loop
	}

	/// <summary>Make a edge for polyline Z from segment sd</summary>
	protected virtual T MakeEdge(Segment sd) => throw new NotSupportedException();

	/// <summary>Called when segment edge is about to enter the AEL (After comparing)</summary>
	protected virtual void OnEntering(T edge) { }
	/// <summary>Called when segment edge has been inserted into the AEL</summary>
	protected virtual void OnEntered(T edge) { }
	/// <summary>Called when segment edge is about to leave the AEL</summary>
	protected virtual void OnLeaving(T edge) { }
	/// <summary>Called when segment1 intersects segment2 at Y</summary>
	protected virtual void OnIntersected(T edge1, T edge2, double Y) { }

	/// <summary>Run the scan</summary>
	protected void RunScan() {
		Point2 pt = default;
		// An intersection whose two edges are not yet adjacent is held here. Held events go back
		// into the queue after the next Leave or swap, when the AEL may have changed.
		List<Event<T>> parked = new List<Event<T>>();
		while (!Events.IsEmpty && !Quit) {
			Event<T> ev = Events.Next();
			T edge = ev.Edge;
			LinkedListNode<T> node;
			switch (ev.Kind) {
			case EKind.Enter:
				OnEntering(edge);

				node = null;
				if (miOrderedAEL) {
					for (LinkedListNode<T> n = Active.First; n != null; n = n.Next) {
						if (n.Value.GreaterThan(edge, edge.A.Y)) {
							node = Active.AddBefore(n, edge);
							break;
						}
					}
					node ??= Active.AddLast(edge);
					edge.Node = node;

					if (IntersectionChecks) {
						// Check intersections with edges just before and right after
						for (var e = ev.Edge.PrevAE; e != null; e = e.PrevAE)
							if (e.GetIntersection(edge, ref pt))
								AddIntersect(e, edge, pt.Y, ev.Y);
						for (var e = ev.Edge.NextAE; e != null; e = e.NextAE)
							if (edge.GetIntersection(e, ref pt))
								AddIntersect(edge, e, pt.Y, ev.Y);
					}
				} else {
					node = Active.AddFirst(edge);
					edge.Node = node;
				}
				OnEntered(edge);
				break;

			case EKind.Leave:
				OnLeaving(edge);
				// The hook runs before removal, so OnLeaving still sees the edge in Active.
				Active.Remove(edge.Node);
				if (parked.Count > 0) {
					Events.AddRange(parked);
					parked.Clear();
				}
				break;

			case EKind.Intersect:
				// A swap is only valid if Edge2 is the immediate right neighbour of Edge.
				if (edge.NextAE != ev.Edge2) {
					parked.Add(ev);
					break;
				}

				// Swap active edges
				Active.Remove(edge.Node);
				// The edge is moved to just after Edge2, so the pair trades places while its
				// LinkedListNode is reused and edge.Node stays valid.
				Active.AddAfter(ev.Edge2.Node, edge.Node);

				if (parked.Count > 0) {
					Events.AddRange(parked);
					parked.Clear();
				}
				// The edges are passed in their new left-to-right order.
				OnIntersected(ev.Edge2, edge, ev.Y);
				break;

			case EKind.Verify:
				double xLast = double.NegativeInfinity;
				T eLast = default;
				foreach (T e in Active) {
					double x = e.GetX(ev.Y);
					// A tolerance of 1e-6 allows for rounding in GetX before the order counts as
					// broken.
					if (x < xLast - 1e-6)
						Debug.Assert(x >= xLast - 1e-6, "AEL out of order", "At Y={0}, {1}.X = {2}, {3}.X = {4}", ev.Y, eLast, xLast, e, x);
					xLast = x; eLast = e;
				}
				break;
			}
		}
		// When the scan is quit early, parked events may remain, so the check only applies to a
		// full run.
		if (!Quit) Debug.Assert(parked.Count == 0, "Some parked events not handled");
	}

	private void AddIntersect(T edge1, T edge2, double y, double yCurrent) {
		// A crossing at either edge's upper end is not queued, because those edges leave there
		// anyway.
		if (y.EQ(edge1.B.Y) || y.EQ(edge2.B.Y)) return; // Don't consider these stopping points
		// When the crossing is at a start point and edge2 already sorts to the right there, no
		// swap is needed.
		if ((y.EQ(edge1.A.Y) || y.EQ(edge2.A.Y)) && edge2.GreaterThan(edge1, y))
			return; // A start alternate: Only do this one
		Debug.Assert(y >= yCurrent, "Scanner going backwards");
		Events.Add(new Event<T>(edge1, edge2, y, EKind.Intersect));
	}
}
