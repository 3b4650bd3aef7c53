/*
 * Wrappers for the inner flex spine hierarchy, used by E3Flex.Spine. FlexSpine.Wrap maps an inner
 * AirBendSpine to its wrapper and returns null for null. It throws for any other spine type, so
 * FlexSpine itself is never built by Wrap. AirBendSpine inherits Angle and adds only equality,
 * hashing and text.
 */
using System;

namespace Flux.API
{
	public class FlexSpine
	{
		internal readonly Flux.FlexSpine Q;
		protected internal FlexSpine(Flux.FlexSpine q) { Q = q; }
		/// <summary>
		/// Each new inner spine subtype needs a branch here, or E3Flex.Spine throws when it meets
		/// one.
		/// </summary>
		internal static FlexSpine Wrap(Flux.FlexSpine q) {
			if (q != null) {
				if (q is Flux.AirBendSpine q1) {
					return AirBendSpine.Wrap(q1);
				}
				throw new Exception("Unmapped type " + q.GetType().FullName);
			}
			return null;
		}

		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		public override bool Equals(object obj) { return obj is FlexSpine a && a.Q.Equals(Q); }

		public double Angle { get { return Q.Angle; } }
	}



	///////////////////////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////////

	public class AirBendSpine : FlexSpine
	{
		internal readonly Flux.AirBendSpine Q2;
		protected internal AirBendSpine(Flux.AirBendSpine q) : base(q) { Q2 = q; }
		internal static AirBendSpine Wrap(Flux.AirBendSpine q) { return q != null ? new AirBendSpine(q) : null; }

		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		public override bool Equals(object obj) { return obj is AirBendSpine a && a.Q.Equals(Q); }
	}
}
