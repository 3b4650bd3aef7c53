/*
 * Public wrappers over the internal Flux curve types: each wrapper keeps the inner curve in Q, and
 * each subclass also keeps a typed copy in Q2. Members forward to that inner object and convert
 * inner points, vectors and domains into new wrapper objects on every call. Curve3.Wrap dispatches
 * on the inner curve's runtime type, so results such as Flipped come back as the most specific
 * wrapper. Equality and hashing defer to the inner curve, so separate wrappers around equal inner
 * curves compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Flux.API;

namespace Flux.API
{
	public class Curve3
	{
		internal readonly Flux.Curve3 Q;
		protected internal Curve3(Flux.Curve3 q) { Q = q; }
		/// <summary>
		/// Returns null for null input. An inner curve type with no branch here throws, so every
		/// new inner curve subclass needs its own branch.
		/// </summary>
		internal static Curve3 Wrap(Flux.Curve3 q) {
			if (q != null) {
				if (q is Flux.Arc3 q1) {
					return Arc3.Wrap(q1);
				}
				if (q is Flux.Line3 q2) {
					return Line3.Wrap(q2);
				}
				if (q is Flux.Polyline3 q3) {
					return Polyline3.Wrap(q3);
				}
				throw new Exception("Unmapped type " + q.GetType().FullName);
			}
			return null;
		}

		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		/// <summary>
		/// Any Curve3 subclass is accepted, because only the wrapped inner curves are compared.
		/// </summary>
		public override bool Equals(object obj) { return obj is Curve3 a && a.Q.Equals(Q); }

		/// <summary>
		/// The setter reads value.Q, so the assigned TDomain must not be null.
		/// </summary>
		public TDomain Domain  { get { return new TDomain(Q.Domain); } set { Q.Domain = value.Q; } }
		public Point3  End     { get { return new Point3(Q.End);     } }
		public Point3  Start   { get { return new Point3(Q.Start);   } }

		/// <summary>
		/// The inner call works on a copied list of inner points. pts is then cleared and refilled
		/// from that list, so the caller sees the result in the same List instance, and the entries
		/// it held before come back as new Point3 objects.
		/// </summary>
		public void    Discretize(List <Point3> pts, double fTolerance, bool iAddLast)
		{
			var list = pts.Select(a => a.Q).ToList();
			Q.Discretize(list, fTolerance, iAddLast);
			pts.Clear();
			pts.AddRange(list.Select(a => new Point3(a)));
		}
		public Vector3 EvalTangent(double t	     ) { return new Vector3(Q.EvalTangent(t)); }
		public Point3  Evaluate   (double t	     ) { return new Point3 (Q.Evaluate(t)); }
		public Curve3  Flipped	  (		         ) { return Wrap(Q.Flipped()); }
		
		/// <summary>
		/// Recomputed on every read: the curve is discretized at a fixed tolerance of 1.0 and
		/// DistTo is summed over the point pairs that SelectPair yields. The accuracy of the length
		/// therefore rests on that tolerance.
		/// </summary>
		public double  Length { get { return Q.Discretize(1.0).SelectPair((a,b) => a.DistTo(b)).Sum(); } }
	}
	///////////////////////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////////

	public class Line3 : Curve3
	{
		/// <summary>
		/// Refers to the same object as the base Q, typed as the inner line so no casts are needed.
		/// </summary>
		internal readonly Flux.Line3 Q2;
		protected internal Line3(Flux.Line3 q) : base(q) { Q2 = q; }
		internal static Line3 Wrap(Flux.Line3 q) { return q != null ? new Line3(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		/// <summary>
		/// Unlike the base Equals, this one only matches another Line3.
		/// </summary>
		public override bool Equals(object obj) { return obj is Line3 a && a.Q.Equals(Q); }

		public Line3(Point3 start, Point3 end) : this(new Flux.Line3(start.Q, end.Q)){}
	}

	///////////////////////////////////////////////////////////////////////////////

	public class Arc3 : Curve3
	{
		internal readonly Flux.Arc3 Q2;
		protected internal Arc3(Flux.Arc3 q) : base(q) { Q2 = q; }
		internal static Arc3 Wrap(Flux.Arc3 q) { return q != null ? new Arc3(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is Arc3 a && a.Q.Equals(Q); }

		/// <summary>
		/// The inner arc is built from four points, passed in the order start, mid, threeQ, end.
		/// </summary>
		public Arc3(Point3 start, Point3 mid, Point3 threeQ, Point3 end) : this(new Flux.Arc3(start.Q, mid.Q, threeQ.Q, end.Q)) { }


		public Point3 Center { get { return new Point3(Q2.Center); } }
		public double Radius { get { return Q2.Radius; } }
		public Matrix3 Xfm { get { return Matrix3.Wrap(Q2.Xfm); } }

		/// <summary>
		/// The inner discretization runs at once, but the Point3 wrappers are built lazily on each
		/// enumeration of the result.
		/// </summary>
		public IEnumerable<Point3> Discretize(double error	     ) { return Q.Discretize(error).Select(a => new Point3 (a)); }
	}

	///////////////////////////////////////////////////////////////////////////////

	public class Polyline3 : Curve3
	{
		internal readonly Flux.Polyline3 Q2;
		protected internal Polyline3(Flux.Polyline3 q) : base(q) { Q2 = q; }
		internal static Polyline3 Wrap(Flux.Polyline3 q) { return q != null ? new Polyline3(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is Polyline3 a && a.Q.Equals(Q); }

		/// <summary>
		/// The base constructor must create the inner polyline before this body runs, so Q2 is
		/// filled by casting Q back.
		/// </summary>
		public Polyline3(IEnumerable<Point3> pts) : base(new Flux.Polyline3(pts.Select(a => a.Q))){ Q2 = (Flux.Polyline3)Q; }

		/// <summary>
		/// Builds a new list on every read, so changes to it never reach the inner polyline.
		/// </summary>
		public IReadOnlyList<Point3> Pts { get { return Q2.Pts.Select(a => new Point3(a)).ToList();	  } }
	}
}
