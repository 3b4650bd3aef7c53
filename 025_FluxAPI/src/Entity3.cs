/*
 * Public wrappers over the inner 3-D entity hierarchy. The root wrapper holds the inner entity in
 * Q, and each level down adds a typed field pointing to the same object: Q2, then Q3 for the thick
 * subtypes. Members forward to that object and turn results into new wrapper values. Entity3.Wrap
 * and E3Thick.Wrap dispatch on the runtime inner type, so entities come back as the most specific
 * wrapper, and an inner type with no branch throws. Getters build fresh wrappers on each read, so
 * wrapper identity is not kept across reads, but Equals compares the inner objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.API
{
	public class Entity3
	{
		internal readonly Flux.Entity3 Q;
		protected internal Entity3(Flux.Entity3 q) { Q = q; }
		/// <summary>
		/// An inner E3Thick goes on to E3Thick.Wrap, which chooses E3Flex or E3Plane. A thick
		/// entity of any other subtype therefore throws there rather than here.
		/// </summary>
		internal static Entity3 Wrap(Flux.Entity3 q) {
			if (q != null) {
				if (q is Flux.E3Mesh q1) {
					return E3Mesh.Wrap(q1);
				}
				if (q is Flux.E3Curve q2) {
					return E3Curve.Wrap(q2);
				}
				if (q is Flux.E3Thick q3) {
					return E3Thick.Wrap(q3);
				}
				throw new Exception("Unmapped type " + q.GetType().FullName);
			}
			return null;
		}

		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		public override bool Equals(object obj) { return obj is Entity3 a && a.Q.Equals(Q); }

		public Bound3             Bound    { get { return new Bound3(Q.Bound);   } }
		/// <summary>
		/// The setter reads value.Q, so it needs a non-null Color32.
		/// </summary>
		public Color32            Color    { get { return new Color32(Q.Color);  } set { Q.Color = value.Q;  } }
		public bool               IsFlipped{ get { return Q.IsFlipped;           } }
		public int                UID      { get { return Q.UID;                 } }

		/// <summary>
		/// Transforms the inner entity in place, and a null matrix is forwarded as null.
		/// </summary>
		public void       Xform(Matrix3 xfm) { Q.Xform(xfm?.Q); }
	}


	///////////////////////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////////

	public class E3Thick : Entity3
	{
		internal readonly Flux.E3Thick Q2;
		protected internal E3Thick(Flux.E3Thick q) : base(q) { Q2 = q; }
		/// <summary>
		/// Any thick subtype other than E3Flex or E3Plane throws, so E3Thick itself is never built
		/// directly by Wrap.
		/// </summary>
		internal static E3Thick Wrap(Flux.E3Thick q) {
			if (q != null) {
				if (q is Flux.E3Flex q1) {
					return E3Flex.Wrap(q1);
				}
				if (q is Flux.E3Plane q2) {
					return E3Plane.Wrap(q2);
				}
				throw new Exception("Unmapped type " + q.GetType().FullName);
			}
			return null;
		}

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is E3Thick a && a.Q.Equals(Q); }

		/// <summary>
		/// Leeward goes through E3Thick.Wrap, so it is null when the inner entity has none.
		/// Windward is lazy and builds new wrappers on every enumeration.
		/// </summary>
		public E3Thick              Leeward    { get { return Wrap(Q2.Leeward); } }
		public IEnumerable<E3Thick> Windward   { get { return Q2.Windward.Select(Wrap); } }
	}

	///////////////////////////////////////////////////////////////////////////////

	public class E3Flex : E3Thick
	{
		/// <summary>
		/// Third typed reference to the same inner object, alongside Q and Q2.
		/// </summary>
		internal readonly Flux.E3Flex Q3;
		protected internal E3Flex(Flux.E3Flex q) : base(q) { Q3 = q; }
		internal static E3Flex Wrap(Flux.E3Flex q) { return q != null ? new E3Flex(q) : null; }

		public override string ToString() { return Q3.ToString(); }
		public override int GetHashCode() { return Q3.GetHashCode(); }
		public override bool Equals(object obj) { return obj is E3Flex a && a.Q.Equals(Q); }

		public string      Moniker     { get { return Q3.Moniker;     } }
		public bool        IsMountain  { get { return Q3.IsMountain;  } set { Q3.IsMountain  = value; } }
		public bool        IsPostBent  { get { return Q3.IsPostBent;  } set { Q3.IsPostBent  = value; } }
		public bool        IsPreBent   { get { return Q3.IsPreBent;   } set { Q3.IsPreBent   = value; } }
		public double      KFactor     { get { return Q3.KFactor;     } set { Q3.KFactor     = value; } }
		public double      Radius      { get { return Q3.Radius;      } set { Q3.Radius      = value; } }
		/// <summary>
		/// The getter wraps the inner socket in a new CoordSystem on every read. The setter reads
		/// value.Q, so it needs a non-null value.
		/// </summary>
		public CoordSystem Socket      { get { return new CoordSystem(Q3.Socket); } set { Q3.Socket = value.Q; } }
		public FlexSpine   Spine       { get { return FlexSpine.Wrap(Q3.Spine); } }
		/// <summary>
		/// Both directions are deferred Select sequences. The setter stores a sequence that reads
		/// the caller's collection again each time the inner entity enumerates it, so later changes
		/// to that collection show through.
		/// </summary>
		public IEnumerable<Pline> Trims { get { return Q3.Trims.Select(Pline.Wrap); } set { Q3.Trims = value.Select(a => a.Q); } }

		/// <summary>
		/// The inner call fills two points through out parameters, and they are returned as a named
		/// tuple.
		/// </summary>
		public (Point3 P1, Point3 P2) Axis { get { Flux.Point3 p1, p2; Q3.GetAxis(out p1, out p2); return (new Point3(p1), new Point3(p2)); } }
		/// <summary>
		/// Maps a 2-D point to a 3-D position and normal: Item1 of the inner result becomes Coord
		/// and Item2 becomes Norm.
		/// </summary>
		public (Point3 Coord, Vector3 Norm) Project(Point2 pt) { var a = Q3.Project(pt.Q); return (new Point3(a.Item1), new Vector3(a.Item2)); }

		/// <summary>
		/// Read through Q2, the E3Thick-typed reference, because the thickness lives at that level.
		/// </summary>
		public double  Thickness  { get { return Q2.Thickness; } }
	}

	///////////////////////////////////////////////////////////////////////////////

	public class E3Plane : E3Thick
	{
		internal readonly Flux.E3Plane Q3;
		protected internal E3Plane(Flux.E3Plane q) : base(q) { Q3 = q; }
		internal static E3Plane Wrap(Flux.E3Plane q) { return q != null ? new E3Plane (q) : null; }

		public override string ToString() { return Q3.ToString(); }
		public override int GetHashCode() { return Q3.GetHashCode(); }
		public override bool Equals(object obj) { return obj is E3Plane a && a.Q.Equals(Q); }

		/// <summary>
		/// A new array is built from the inner contours on every read.
		/// </summary>
		public Pline[]        Contours   { get { return Q3.Contours.Select(Pline.Wrap).ToArray(); } }
		public  Vector3  ThickVector { get { return new Vector3(Q3.ThickVector); } }
		public  Matrix3  Xfm         { get { return Matrix3.Wrap(Q3.Xfm); } }


	}

	///////////////////////////////////////////////////////////////////////////////

	public class E3Curve : Entity3
	{
		internal readonly Flux.E3Curve Q2;
		protected internal E3Curve(Flux.E3Curve q) : base(q) { Q2 = q; }
		internal static E3Curve Wrap(Flux.E3Curve q) { return q != null ? new E3Curve(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is E3Curve a && a.Q.Equals(Q); }

		public Curve3 Curve { get { return Curve3.Wrap(Q2.Curve); } }

		/// <summary>
		/// c.Q is read, so c must not be null. Q2 is filled by casting the base's Q, since the base
		/// constructor creates the inner entity.
		/// </summary>
		public E3Curve(Curve3 c) : base(new Flux.E3Curve(c.Q)) { Q2 = (Flux.E3Curve)Q; }
	}






	///////////////////////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////////

	public class E3Mesh : Entity3
	{
		internal readonly Flux.E3Mesh Q2;
		protected internal E3Mesh(Flux.E3Mesh q) : base(q) { Q2 = q; }
		internal static E3Mesh Wrap(Flux.E3Mesh q) { return q != null ? new E3Mesh(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is E3Mesh a && a.Q.Equals(Q); }

		/// <summary>
		/// A null mesh is forwarded to the inner constructor as null.
		/// </summary>
		public E3Mesh(Mesh3 mesh) : this(new Flux.E3Mesh(mesh?.Q)) { }
	}

}
