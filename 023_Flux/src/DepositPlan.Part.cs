namespace Flux;

// ReSharper disable once CheckNamespace
public partial class BDepositPlan
{
	/// <summary>
	/// Holds one part's drop, rest and canonical drop poses, all cached. A Nil or empty value means
	/// the cache must be recomputed on next read.
	/// </summary>
	public class Part
	{
		readonly BDepositPlan mPlan;
		CoordSystem mDropCS = CoordSystem.Nil, mCanonicalDropCS;
		int mBatch = 1;
		double mIntraPitch = double.NaN;
		double mHeight = 1;
		int mIndex = -1;
		Vector2 mStagger, mIntraStagger;
		CoordSystem mRestCS = CoordSystem.Nil;
		ECorner mStart;
		EFlags mFlags;
		Bound3 mUnitBound = Bound3.Empty;

		[Used]
		private Part() { } // Required by deserializer.

		internal Part(BDepositPlan plan, CoordSystem dropCS, int index = -1) // This constructor is used to forward-initialize the first part with DCS before it gets assigned back to the plan
		{
			mPlan = plan;
			CanonicalDropCS = dropCS;
			mHeight = plan.IsBasket ? (plan.IsCell7000 ? 700 : 580) : 1;
			mIndex = index;
		}

		internal Part( // Used when loading for real
			BDepositPlan plan, in CoordSystem dropCS, in CoordSystem restCS, double height,
			Vector2 stagger, bool useRegrip, bool separator = false)
		{
			mPlan = plan;
			mDropCS = dropCS;
			mRestCS = restCS;
			mHeight = height;
			mStagger = stagger;
			mCanonicalDropCS = AlignToOrigin(dropCS);
			if (useRegrip) mFlags |= EFlags.UseRegrip;
			if (separator) mFlags |= EFlags.Separator;
		}

		internal CoordSystem CanonicalDropCS
		{
			get
			{
				if (mCanonicalDropCS.IsNil)
				{
					mCanonicalDropCS = AlignToOrigin(mPlan.mCell.DepositExpert.
						ComputeDropCS(false, Deposit?.Regrip));

					// Some legacy jawfluxen were not parallel to the ground plane
					if (mPlan.Pattern == EBDeposit.Conveyor && mPlan.mCell.UsingJawGripper)
						DYaw = mPlan.Shelf.NHeading;
				}

				return mCanonicalDropCS;
			}
			set
			{
				// Technically uses subset of data from a CS but the rest is set in stone so this works
				var cs = value;
				// Only the orientation is compared. Setting a pose that differs only in origin
				// changes nothing.
				if (mCanonicalDropCS.VecX.EQ(cs.VecX)
						&& mCanonicalDropCS.VecY.EQ(cs.VecY)) return;
				mDropCS = mRestCS = CoordSystem.Nil;
				mUnitBound = Bound3.Empty;
				mPlan.mVTouch = mPlan.mPitch = Vector3.Zero; // Could be another gap
				mCanonicalDropCS = AlignToOrigin(cs);
				mPlan.ResetDropAndRest();
			}
		}

		public BCDeposit? Deposit => mPlan.mCell.Deposits.SafeGet(Index);

		public CoordSystem DropCS
		{
			get
			{
				if (mDropCS.IsNil) mDropCS = ComputeDropCS();
				return mDropCS;
			}
			set => mDropCS = value;
		}
		public double DPitch
		{
			get
			{
				var d = Deposit;
				if (d != null)
				{
					var v = d.PoseAtDrop.WristCS.VecZ;
					return Geo.NormalizeAngle(Math.Atan2(v.Z, v.Y) + Math.PI / 2).R2D();
				}
				return 0;
			}
			set
			{
				if (Deposit != null)
					CanonicalDropCS *= Matrix3.Rotation(EAxis.X, (value - DPitch).D2R());
			}
		}

		public int Batch
		{
			get => mBatch;
			set
			{
				if (!BA.Set(ref mBatch, value)) return;
				mIntraPitch = double.NaN;
				// This assignment repeats what BA.Set already did when it returned true.
				mBatch = value;
				mPlan.ResetDropAndRest();
			}
		} // Applies to solely alternating batch deposit pattern, will be 1 if not validated as AB deposit

		public double IntraPitch
		{
			get
			{
				if (double.IsNaN(mIntraPitch))
				{
					// Don't go through CanonicalDropCS, put both on top of same Z. Abstracts out different drop shelf heights
					var cs = mPlan.mCell.DepositExpert.DropOnTop(RestCS, RestCS + (Vector3)IntraStagger, false, 0);
					mIntraPitch = cs.Org.Z - RestCS.Org.Z;
				}
				return mIntraPitch;
			}
		}
		internal double TotalIntraPitch => IntraPitch * (mBatch - 1);
		public double DYaw
		{
			get
			{
				var d = Deposit;
				if (d != null) return d.PoseAtDrop.DAxis;
				return 0;
			}
			set
			{
				var d = Deposit;
				if (d != null)
				{
					var cs = CanonicalDropCS;
					var vDrop = d.PoseAtDrop.WristCS.VecZ;
					var a = (value - DYaw).D2R();
					// This rotates about the drop direction through the pose origin. The next part
					// is then turned by the same angle so the pair stays aligned, except for the
					// inclined pair.
					CanonicalDropCS = cs * Matrix3.Rotation(cs.Org, cs.Org + vDrop, a);

					// In case of inclined deposit with non-flat PoseAtDrop (due to 45deg JawGripper rotation), we need to stagger forward to compensate
					if (!mPlan.mCell.UsingJawGripper &&
							vDrop.Z.Abs() > 0.8666)
					{
						Stagger *= Matrix2.Rotation(Point2.Zero, -a);
						DPitch = 0;
						mPlan.mCell.DepositExpert.PitchForGentlerDrop();
					}
					if (mPlan.Parts.Count > Index + 1 && !mPlan.IsInclinedPair)
					{
						var p = mPlan.Parts[Index + 1];
						p.DYaw += a.R2D();
					}
				}
			}
		} // In degrees

		public bool FreezeRest
		{
			get => Get(EFlags.FreezeRest);
			set
			{
				if (!Set(EFlags.FreezeRest, value)) return;
				mPlan.ResetDropAndRest();
			}
		}

		public double Height
		{
			get => mHeight;
			set
			{
				if (!value.EQ(mHeight))
				{
					// This moves the cached drop pose directly instead of invalidating it.
					mDropCS += Geo.V3(0, 0, value - mHeight);
					mHeight = value;
					mPlan.Update();
				}
			}
		} // On how much height this part starts AFTER the origin. Adds directly to Z translation component of PartDropXfm

		internal int Index
		{
			get
			{
				// The index is cached at first read, so it does not follow later reordering of
				// Parts.
				if (mIndex == -1) mIndex = mPlan?.Parts.IndexOf(this) ?? 0;
				return mIndex;
			}
		}

		public CoordSystem RestCS
		{
			get
			{
				if (mRestCS.IsNil)
				{
					var bd = mPlan.mCell.DepositExpert;
					// Parts after the first rest on the part before them, so reading this can
					// compute earlier parts first.
					if (Index > 0)
					{
						var csr1 = mPlan.Parts[Index - 1].RestCS;
						var dropCS = CanonicalDropCS;
						if (mPlan.IsInclined)
						{
							dropCS = bd.DropToWall(dropCS, mPlan.StackShift);
							dropCS += Geo.V3(Stagger.X, 0, Stagger.Y);
							mRestCS = bd.DropOnTop(csr1, dropCS, false, 0);
						}
						else if (mPlan.IsWeave)
						{
							// The woven part is moved off-centre to its crossing position, dropped
							// there, and then moved back.
							var shift = (mPlan.FirstPart.UnitBound.Size.Y + mPlan.WeaveGap) * (mPlan.WeaveN - 1) / 2;
							csr1 += Geo.V3(0, shift, 0);
							dropCS += Geo.V3(shift, 0, 0);
							mRestCS = bd.DropOnTop(csr1, dropCS, false, 0) + Geo.V3(-shift, 0, 0);
						}
						else
						{
							dropCS += (Vector3)Stagger;
							var totalAB = 0.0;
							// In alternating batch, the drop is lowered by the previous part's
							// whole batch height.
							if (mPlan.IsAlternatingBatch) totalAB -= mPlan.Parts[Index-1].TotalIntraPitch;
							mRestCS = bd.DropOnTop(csr1, dropCS, mPlan.IsAlternating || mPlan.IsAlternatingBatch, totalAB);
						}
					}
					else if (mPlan.IsInclined)
						mRestCS = bd.DropToWall(CanonicalDropCS, mPlan.StackShift);
					else if (FreezeRest)
						mRestCS = bd.DropToPallet(CanonicalDropCS, mPlan.StackShift);
					else
						(mRestCS, _) = bd.DropToFloor(CanonicalDropCS);
				}

				return mRestCS;
			}
			set => mRestCS = value;
		}

		public bool Separator
		{
			get => Get(EFlags.Separator);
			set
			{
				if (!Set(EFlags.Separator, value)) return;
				mPlan.mPitch = Vector3.Zero;
				// A separator forces filling by layer.
				if (value) mPlan.ByPile = false; // Separator sheet needs to be aligned with pile, can't be parallel to first deposit layer
				mPlan.mCell.Tech.Stages.ForEach(a => a.Dirty(EBDirty.Steps));
				mPlan.StableChecked = false;
				if (Deposit != null)
				{
					if (value) Deposit.SeparatorInfo = new(Deposit);
					else Deposit.SeparatorInfo = null;
					mPlan.mCell.Deposits.ForEach(a =>
					{
						a.Dirty(EBCStatus.DepositUnstable);
						a.Dirty(EBDirty.SeparatorSheet);
					});
				}
				mPlan.mCell.DepositExpert.AddSeparatorShelf(value);
				mPlan.Update();
			}
		}

		public Vector2 Stagger
		{
			get => mStagger;
			set
			{
				if (mStagger.EQ(value)) return;
				mStagger = value;
				mPlan.ResetDropAndRest();
			}
		} // Updates DropCS from CanonicalDropCS

		public Vector2 IntraStagger
		{
			get => mIntraStagger;
			set
			{
				if (mIntraStagger.EQ(value)) return;
				mIntraStagger = value;
				mIntraPitch = double.NaN;
				mPlan.ResetDropAndRest();
			}
		} // Applies to solely alternating batch deposit pattern

		internal Vector2 TotalIntraStagger => mIntraStagger * (mBatch - 1);

		public ECorner StartCorner
		{
			get
			{
				var start = mStart;

				if (mPlan.IsInclined)
				{
					var isSouth = mPlan.Shelf.IsSouth;
					if (start is ECorner.NW or ECorner.SW) return isSouth ? ECorner.SW : ECorner.NW;
					else return isSouth ? ECorner.SE : ECorner.NE;
				}
				return start;
			}
			set
			{
				if (BA.Set(ref mStart, value)) mPlan.Update();
			}
		}
		public bool Trajectory
		{
			get => Get(EFlags.Trajectory);
			set => Set(EFlags.Trajectory, value);
		}

		public Bound3 UnitBound
		{
			get
			{
				if (mUnitBound.IsEmpty)
					mUnitBound = mPlan.Hull.GetBound(RestCS);
				return mUnitBound;
			}
			set => mUnitBound = value;
		}
		public bool UseRegrip
		{
			get => Get(EFlags.UseRegrip);
			set
			{
				if (!Set(EFlags.UseRegrip, value)) return;

				var d = Deposit;
				if (d != null)
				{
					d.PartFlipped = UseRegrip;
					if (!UseRegrip) d.RegripId = -1;
				}

				if (mPlan.Parts.Contains(this))
					mPlan.mCell.DepositExpert.RedoRegrips(this);

				// Part flipped for gentleness after regrip test, to know which side to drop on. Re-balance with shifts
				if (mPlan.IsSimple)
					Stagger = mPlan.mCell.DepositExpert.NudgeToSettle(RestCS, RestCS);
				else
					Stagger = Vector2.Zero;
			}
		}
		public bool YFirst
		{
			get => Get(EFlags.YFirst);
			set
			{
				if (Set(EFlags.YFirst, value)) mPlan.Update();
			} // Normally bottom-left to top-right direction for matrix coords
		}

		const double AutoPitchStep = 2.0, AutoPitchPrecision = 0.02, AutoPitchZero = 0.001;

		// Returns false if the optimal pitch implies no rotation
		public bool AutoPitch()
		{
			// Updates are paused so each trial CanonicalDropCS does not fire change events. They
			// resume only on the normal return.
			mPlan._pauseUpdates = true;
			var drop = CanonicalDropCS;
			var z = DropCS.Org.Z;
			var zBest = z;
			var fBest = 0.0;
			// This searches from coarse to fine, from ±20 down to 0.02 degrees, for the tilt about
			// X that gives the lowest drop Z. The final check leaves the best tilt applied.
			for (var fTest = -20.0; fTest <= 20.1; fTest += AutoPitchStep) Check(fTest);
			for (var fTest = fBest - 1.0; fTest <= fBest + 1.1; fTest += 0.2) Check(fTest);
			for (var fTest = fBest - 0.1; fTest <= fBest + 0.11; fTest += AutoPitchPrecision) Check(fTest);
			Check(fBest); // Mainly to apply cumulative dyaw that was slightly over precision

			void Check(double fTest)
			{
				CanonicalDropCS = drop * Matrix3.Rotation(
					drop.Org, drop.Org + Vector3.XAxis, fTest.D2R());
				if (DropCS.Org.Z >= zBest) return;
				zBest = DropCS.Org.Z;
				fBest = fTest;
			}

			mPlan._pauseUpdates = false;
			if (fBest.IsZero(AutoPitchZero)) return false; // Roughly in tolerance relative to actual drop axes precision (up to epsilon elements)
			Deposit?.Dirty(EBDirty.DepositReset);
			return true;
		}

		internal BCDeposit MakeDeposit()
		{
			var c = mPlan.Shelf;
			var shift = mPlan.GetShift0(StartCorner, Index);

			var d = new BCDeposit(mPlan.mCell, c, DropCS + shift, RestCS + shift)
			{
				PartFlipped = UseRegrip
			};
			if (d.PartFlipped)
			{
				var regrip = mPlan.mCell.Regrips.FirstOrDefault(a => a.PreDeposit);
				if (regrip != null)
					d.RegripId = regrip.UID;
			}
			return d;
		}

		internal void ResetDropAndRest(bool resetCanonicalToo)
		{
			mDropCS = mRestCS = CoordSystem.Nil;
			if (resetCanonicalToo) mCanonicalDropCS = CoordSystem.Nil;
			mUnitBound = Bound3.Empty;
			mIntraPitch = double.NaN;
		}

		// Private methods
		CoordSystem AlignToOrigin(in CoordSystem cs)
		{
			if (cs.IsNil) return cs;
			var b = mPlan.Hull.GetBound(cs);
			// The pose is shifted so the hull's XY centre and its lowest point sit at the origin.
			return cs + Geo.V3(-b.Midpoint.X, -b.Midpoint.Y, -b.ZMin);
		}

		[PostLoad] void PostLoad()
		{
			// Clean up bad drop from earlier test optimizations
			if (AuType.ObjVersion < 5 && mPlan.IsInclined) mDropCS = mRestCS = CoordSystem.Nil;
		}

		/// <summary>
		/// This makes the first part's stagger relative to the second part's.
		/// </summary>
		internal void AdjustStagger() => mPlan.mParts[0].mStagger -= mPlan.mParts[1].mStagger;

		// Private helpers

		bool Get(EFlags bit) => (mFlags & bit) != 0;

		/// <summary> Returns true if the contents of "flags" changes. </summary>
		bool Set(EFlags bit, bool value)
		{
			var was = mFlags;
			if (value) mFlags |= bit;
			else mFlags &= ~bit;
			return was != mFlags;
		}

		CoordSystem ComputeDropCS()
		{
			// When the second inclined part is pushed forward, it drops exactly at its rest pose.
			if (mPlan.IsInclinedPair && Index == 1 && Stagger.Y > 0.1) return RestCS;
			if (mPlan.IsInclined) return RestCS + Geo.V3(0, mHeight / 2, mHeight / 2);
			// If the orientations match, the drop is simply the rest pose raised by Height.
			if (RestCS.VecX.AlignedTo(CanonicalDropCS.VecX))
				if (RestCS.VecY.AlignedTo(CanonicalDropCS.VecY))
					return RestCS + Geo.V3(0, 0, Height);
			var csr1 = RestCS;
			if (mPlan.TwoParts && Index == 0) csr1 = mPlan.SecondPart.RestCS;
			if (Index == 1) csr1 = mPlan.FirstPart.RestCS;
			if (mPlan.IsManual && Index > 0) csr1 = mPlan.Parts[Index-1].RestCS;
			var dropCS = mPlan.mCell.DepositExpert.DropOnTop(csr1, CanonicalDropCS + (Vector3) Stagger, false, 0);
			if (mPlan.IsManual && Index == 0) dropCS += Geo.V3(0, 0, -mPlan.Hull.GetBound(dropCS).ZMin);
			else if (!mPlan.IsWeave || Index != 1) if (!mPlan.IsSimple || !mPlan.mCell.UsingJawGripper) dropCS += Geo.V3(0, 0, -mPlan.VTouch.Z);
			// The stagger is removed here because it was only applied to find the contact height.
			return dropCS + Geo.V3(-Stagger.X, -Stagger.Y, Height); // Don't confuse RestCS with DropCS
		}
	}
}
