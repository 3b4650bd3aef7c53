/*
 * Wraps a Flux.BCPickup stage, taking text, hashing and equality from it and exposing its cell and
 * two transforms as API wrappers.
 */
namespace Flux.API
{
	public class BCPickup : BSimStage
	{
		private Flux.BCPickup Q;
		private BCPickup(Flux.BCPickup q)
			: base(q)
		{
			Q = q;
		}
		internal static BCPickup Wrap(Flux.BCPickup q)
		{
			return new BCPickup(q);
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
			return obj is BCPickup bCPickup && bCPickup.Q.Equals(Q);
		}

		/// <summary>
		/// Cell is read through the BCStage base view of Q.
		/// </summary>
		public BCellTech Cell => BCellTech.Wrap(((BCStage)Q).Cell);
		public Matrix3 GripperHoldXfm
		{
			get => Matrix3.Wrap(Q.GripperHoldXfm);
			// Assigning null clears the transform on Q.
			set => Q.GripperHoldXfm = value?.Q;
		}

		public Matrix3 PartRestXfm
		{
			get => Matrix3.Wrap(Q.PartRestXfm);
			set => Q.PartRestXfm = value?.Q;
		}
	}
}
