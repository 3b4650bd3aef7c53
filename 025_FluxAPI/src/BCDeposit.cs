/*
 * Thin API wrapper over a Flux.BCDeposit stage, with its text, hashing and equality all taken from
 * the wrapped object.
 */
namespace Flux.API
{
	public class BCDeposit : BSimStage
	{
		private readonly Flux.BCDeposit Q;
		private BCDeposit(Flux.BCDeposit q)
			: base(q)
		{
			Q = q;
		}
		internal static BCDeposit Wrap(Flux.BCDeposit q)
		{
			return new BCDeposit(q);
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
			// Equal only to another BCDeposit wrapping an equal object.
			return obj is BCDeposit bCDeposit && bCDeposit.Q.Equals(Q);
		}
	}
}
