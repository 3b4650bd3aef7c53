/*
 * Wraps a Flux.BCRegrip stage, taking text, hashing and equality from the wrapped object and
 * exposing its bend op as an API BendOp.
 */
namespace Flux.API
{
	public class BCRegrip : BSimStage
	{
		public enum EKind
		{
			RegripStn,
			Clamping,
			PostBend
		}

		private readonly Flux.BCRegrip Q;

		private BCRegrip(Flux.BCRegrip q)
			: base(q)
		{
			Q = q;
		}

		internal static BCRegrip Wrap(Flux.BCRegrip q)
		{
			return new BCRegrip(q);
		}

		public override string ToString()
		{
			return Q.ToString();
		}

		public override int GetHashCode()
		{
			return Q.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return obj is BCRegrip bCRegrip && bCRegrip.Q.Equals(Q);
		}

		/// <summary>
		/// Builds a new wrapper on each read.
		/// </summary>
		public BendOp Op => BendOp.Wrap(Q.Op);
	}
}
