/*
 * Wrappers for three 2-D entity kinds over inner Flux objects. Each derives from Entity2 and keeps
 * a typed Q2 that refers to the base's inner object. The bendline wrapper exposes its bend
 * parameters as read-write pass-throughs, so a write changes the shared inner entity at once and
 * is seen by every wrapper around it. The spline and dimension wrappers add only equality, hashing
 * and text here.
 */
using System;
using System.Linq;

namespace Flux.API
{
	public class E2Spline : Entity2
	{
		internal readonly Flux.E2Spline Q2;
		protected internal E2Spline(Flux.E2Spline q) : base(q) { Q2 = q; }
		internal static E2Spline Wrap(Flux.E2Spline q) { return q != null ? new E2Spline(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		/// <summary>
		/// Matches only another E2Spline, and compares the inner objects held in the base Q.
		/// </summary>
		public override bool Equals(object obj) { return obj is E2Spline a && a.Q.Equals(Q); }
	}



    ///////////////////////////////////////////////////////////////////////////////////

    public class E2Bendline : Entity2
	{
		internal readonly Flux.E2Bendline Q2;
		protected internal E2Bendline(Flux.E2Bendline q) : base(q) { Q2 = q; }
		internal static E2Bendline Wrap(Flux.E2Bendline q) { return q != null ? new E2Bendline(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is E2Bendline a && a.Q.Equals(Q); }

		/// <summary>
		/// Writes go straight to the inner bendline with no validation here, so any range rules are
		/// left to the inner type.
		/// </summary>
		public short   BumpCount      { get { return Q2.BumpCount;      } set { Q2.BumpCount = value; } }
		public double  Angle          { get { return Q2.Angle;          } set { Q2.Angle = value; } }
		public double  InteriorAngle  { get { return Q2.InteriorAngle;  } set { Q2.InteriorAngle = value; } }
		public double  KFactor        { get { return Q2.KFactor;        } set { Q2.KFactor = value; } }
		/// <summary>
		/// Builds a new array on every read, so writing into it does not move the bendline's
		/// points.
		/// </summary>
		public Point2[]   Pts

		{
			get
			{
				return Q2.Pts.
					Select(a => new Point2(a)).
					ToArray();
			}
		}
		public double  Radius         { get { return Q2.Radius;         } set { Q2.Radius = value; } }
		public short   SeqNo          { get { return Q2.SeqNo;          } set { Q2.SeqNo = value; } }
	}

	///////////////////////////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////////////

	public class E2Dimension : Entity2
	{
		internal readonly Flux.E2Dimension Q2;
		protected internal E2Dimension(Flux.E2Dimension q) : base(q) { Q2 = q; }
		internal static E2Dimension Wrap(Flux.E2Dimension q) { return q != null ? new E2Dimension(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is E2Dimension a && a.Q.Equals(Q); }
	}


}
