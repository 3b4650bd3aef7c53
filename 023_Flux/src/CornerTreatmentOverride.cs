/*
 * Stores a user-editable override of one node's corner treatment, seeded from a CornerData and the
 * CAM settings. Its setters change state only when the value differs. On a change they call the
 * owning PlineCut's CornersDirty, passing true for treatment or radius changes and false for dwell
 * time changes. Notifications need Owner to be set, and the copy constructor does not copy it.
 */
using System;
using System.Linq;
using static System.Math;
using System.Collections.Immutable;
using Microsoft.Win32;

namespace Flux
{
	/// <summary>
	/// This one allows the user to modify the treatment at and near a corner.
	/// </summary>
	public class CornerTreatmentOverride
	{
		public readonly int Node;
		public PlineCut mOwner;

		private ECornerTreatment mTreatment;
		private float mRadius;
		private float mDwellTime;

		public CornerTreatmentOverride(CornerData cd, LaserCAMSettings settings)
		{
			Node = cd.Node;
			mTreatment = cd.Treatment;
			(DwellTime, Radius) = cd.Treatment switch
			{
				ECornerTreatment.Rounding or ECornerTreatment.Looping => (settings.CornerDwellTime, cd.Param),
				ECornerTreatment.Dwell or ECornerTreatment.Cool => (cd.Param, settings.CornerRoundingRadius.Max),
				_ => (0.5f, 0.5f)
			};
		}

		internal CornerTreatmentOverride(CornerTreatmentOverride from)
		{
			Node = from.Node;
			mTreatment = from.mTreatment;
			mRadius = from.mRadius;
			mDwellTime = from.mDwellTime;
		}

		private CornerTreatmentOverride() { }

		public PlineCut Owner
		{
			get => mOwner;
			internal set => mOwner = value;
		}

		public ECornerTreatment Treatment
		{
			get => mTreatment;
			set
			{
				if (this.mTreatment != value)
				{
					this.mTreatment = value;
					// With a bevel, looping uses the material thickness as its radius. Otherwise
					// the radius resets to the maximum rounding radius from settings rebuilt from
					// the owner's sheaf dictionary. That Radius set may already call CornersDirty
					// before the call below.
					if (this.mTreatment == ECornerTreatment.Looping && this.Owner != null
						&& this.Owner.HasBevel)
					{
						this.Radius = (float)this.Owner.Config.Thickness;
					}
					else if (this.Owner != null)
					{
						var hodder = new SheafHolder("", this.Owner.CC.SHDict, this.Owner.Config.LaserPage);
						var temp = new LaserCAMSettings(hodder);
						this.Radius = temp.CornerRoundingRadius.Max;
					}

					Owner?.CornersDirty(true);
				}
			}
		}

		public float Radius
		{
			get => mRadius;
			set
			{
				if (!this.mRadius.EQ(value))
				{
					this.mRadius = value;
					if (this.mTreatment == ECornerTreatment.Rounding || this.mTreatment == ECornerTreatment.Looping)
					{
						Owner?.CornersDirty(true);
					}
				}
			}
		}

		public float DwellTime
		{
			get => mDwellTime;
			set
			{
				if (!this.mDwellTime.EQ(value))
				{
					this.mDwellTime = value;
					if (this.mTreatment == ECornerTreatment.Dwell || this.mTreatment == ECornerTreatment.Cool)
					{
						Owner?.CornersDirty(false);
					}
				}
			}
		}

		#region Methods --------------------------------------------------------

		/// <summary>
		/// Compares only the parameter the treatment uses, so two Dwell overrides with equal dwell
		/// times but different radii count as identical.
		/// </summary>
		public bool IsIdentical(CornerTreatmentOverride other)
		{
			if (Node != other.Node)
				return false;

			if (mTreatment != other.mTreatment)
				return false;

			switch (mTreatment)
			{
				case ECornerTreatment.Dwell:
				case ECornerTreatment.Cool:
					if (!mDwellTime.EQ(other.mDwellTime))
						return false;
					break;

				case ECornerTreatment.Rounding:
				case ECornerTreatment.Looping:
					if (!mRadius.EQ(other.mRadius))
						return false;
					break;
				default:
					break;
			}
			return true;
		}

		#endregion Methods -----------------------------------------------------

	}
}
