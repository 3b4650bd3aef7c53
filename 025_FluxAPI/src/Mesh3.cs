/*
 * Wraps an inner mesh and exposes one factory that extrudes polylines into a new mesh.
 */
using System;
using System.Linq;
using Flux.API;

namespace Flux.API
{
	public class Mesh3
	{
		internal readonly Flux.Mesh3 Q;
		protected internal Mesh3(Flux.Mesh3 q) { Q = q; }
		internal static Mesh3 Wrap(Flux.Mesh3 q) { return q != null ? new Mesh3(q) : null; }

		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		public override bool Equals(object obj) { return obj is Mesh3 a && a.Q.Equals(Q); }
		
		/// <summary>
		/// plines itself must not be null. Null entries and a null xform are forwarded as null, and
		/// tessError is passed through unchanged, defaulting to 0.0.
		/// </summary>
		public static Mesh3 MakeExtrusion(Pline[] plines, double height, bool bottomCap, bool topCap, Matrix3 xform, double tessError = 0.0)
		{
			return Wrap(Flux.Mesh3.MakeExtrusion(plines.Select(a => a?.Q).ToArray(),
				height, bottomCap, topCap, xform?.Q, tessError));
		}


	}
}
