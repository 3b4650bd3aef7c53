/*
 * Models the robot's pickup of a blank from a shelf, pallet or dispenser: where the part rests,
 * how the gripper holds it, and the pose sequence that picks it up and images it. Every edit to
 * shelf, transforms, grip config or flags ends in Dirty, which resets cached steps, dirties the
 * first operation and invalidates status bits. The Err/Warn getters then recompute a bit lazily
 * only when Valid reports it stale. BuildSteps picks one of four step builders by gripper type,
 * and AppendCode turns those steps into program text. PostLoad wires shelf, backlight and gripper
 * events after construction or load, and drops validity bits saved by older builds.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text;

namespace Flux
{
	/// <summary>
	/// Change notification is kept in mPCHandler through PWatch, PUnwatch and PFire at the end of
	/// the class.
	/// </summary>
	public class BCPickup : BCStage, IBSimStage, DorlaNiaStage, INotifyPropChanged, IGripSource, IImageRecogSrc
	{
		// DorlaNiaStage defaults (moved here from the interface)
		public string LeftIcon => "";
		public string RightIcon => "";

		#region Constructor

		/// <summary>
		/// Read by the base class through InvalidateMap. It gives the invalidation bits for each
		/// kind of changed input: a Waypoint, GripXfm or PartFlip change clears only RPath, while
		/// GripCfg clears crash, load, leak and shape bits. GripPlane has no entry here.
		/// </summary>
		static readonly Dictionary<EBInput, EBInvalid> sMap = new()
		{
			[EBInput.Waypoint] = EBInvalid.RPath,
			[EBInput.GripCfg] = EBInvalid.CCrash | EBInvalid.GripLoad | EBInvalid.GripLeak | EBInvalid.GripShape,
			[EBInput.GripShape] = EBInvalid.GripLeak | EBInvalid.GripCrash | EBInvalid.Steps | EBInvalid.GripShape,
			[EBInput.GripXfm] = EBInvalid.RPath,
			[EBInput.PartFlip] = EBInvalid.RPath
		};

		/// <summary>
		/// Only the given shelf ends up with ForPickup set among the cell's components. mShelf must
		/// be assigned before PostLoad runs, because PostLoad subscribes to it; the null dictionary
		/// skips the imaging conversion.
		/// </summary>
		public BCPickup(BCellTech owner, BCComponent shelf) : base(owner)
		{
			mShelf = shelf;

			owner.Components.ForEach(a => a.ForPickup = a == mShelf);

			mPartRestXfm = mPartXferXfm = mGripperHoldXfm = Matrix3.Identity;

			PostLoad(null);
		}

		BCPickup()
		{
		}

		#endregion

		#region Interface IBase

		public string Name { get { return 5000.XL(); } }

		protected override Dictionary<EBInput, EBInvalid> InvalidateMap { get { return sMap; } }

		#endregion

		#region Interface INavItem

		public string NavTag { get => "P"; }
		/// <summary>
		/// Makes this stage the hub's current selection.
		/// </summary>
		public void OnClick() { BHub.Selection = this; }

		#endregion

		#region Interface ISelection

		public object Section { get { return null; } }
		public object Tooltip { get { return Hub.MakeTooltip.Invoke(this); } }

		#endregion

		#region Methods

		/// <summary>
		/// When the cell's recorded build numbers are below the listed thresholds, the gates below
		/// clear validity bits. Status values stored by those builds then stop counting as
		/// computed, and the lazy getters rebuild them.
		/// </summary>
		[PostLoad]
		void PostLoad(Dictionary<string, object> dict)
		{
			// Moving or reshaping the shelf must rebuild the pickup steps, so both its transform
			// event and its property events are watched.
			mShelf.XfmChanged += Dirty;
			mShelf.PWatch(OnShelfPropChanged);

			// A backlight exists only while UseLightTable is on, so it may be null here.
			if(mBackLight != null)
				mBackLight.XfmChanged += Dirty;

			mCell.GripperConfigChanged += () => Dirty(EBDirty.GripperConfig);

			// Convert imaging array from points to a list of image records.

			if(dict != null && dict.TryGetValue("Imaging", out var oo) && oo is Point2[] ooo)
				mImages = ooo.Select(a => new ImageData() { Focus = a }).ToArray();

			if(mCell.FXBuildRev < 37404)
			{
				mCValid &= ~EBCStatus.GripperWeak;
			}
			if(mCell.FXBuildRev < 40402)
			{
				mCValid &= ~EBCStatus.GripperFormCrash;
			}
			// Re-links a loaded cup grip config to the cell's gripper; the result is null when the
			// gripper is not a BCupGrip.
			if(mGripConfig is BCupGripConfig cfg)
				cfg.Gripper = mCell.Gripper as BCupGrip;
			if(mCell.FXBuildNo < 445)
				mCValid &= ~EBCStatus.CupLeaking;
			if(mCell.FXBuildNo < 446)
				mValid &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.RamCrash | EBStatus.BedCrash | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash | EBStatus.FloorCrash | EBStatus.BGMissing | EBStatus.BGCrash | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGPunchCrash | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.BGCrashTransition | EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.BGACBCrash | EBStatus.ACBCrash | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash;

			if(mCell.FXBuildNo < 449)
			{
				mCValid &= ~EBCStatus.GripperDispenser;
			}
			if(mCell.FXBuildNo < 499)
			{
				mCValid &= ~EBCStatus.AtlasBendSz303;
			}
			// Older builds may hold cup groups that leak under the saved cup state. For those
			// builds they are switched off once, when the config and gripper are both cup types.
			if(mCell.FXBuildNo < 556 && mGripConfig is BCupGripConfig gc && mCell.Gripper is BCupGrip s)
				s.TurnGroupsWithLeakyCupsOff(gc.CupState);
		}

		/// <summary>
		/// Reacts only to geometry changes of a dispenser shelf; every other shelf item or property
		/// is ignored.
		/// </summary>
		void OnShelfPropChanged(object sender, EProp prop)
		{
			// Force a recompute if the carousel homing position changes since 
			// that is used to solve marker positions.

			if(mShelf.Item is BDispenser && prop == EProp.Geometry)
			{
				// Only shelf arguments after the first are compared. Changing Args from {10,5,3}
				// to {20,5,3} does not dirty the dispenser bits and only redraws. The first call,
				// with no snapshot yet, always dirties and stores one.
				if(!(mDispenserArgs != null && mShelf.Args.Skip(1).EQ(mDispenserArgs.Skip(1))))
				{
					Dirty(EBCStatus.RobotDispenser | EBCStatus.GripperDispenser);
					mDispenserArgs = mShelf.Args.ToArray();
				}
				mCell.Redraw();
			}
		}

		/// <summary>
		/// Snapshot of the shelf arguments taken at the last dispenser-bit invalidation; null until
		/// the first geometry change.
		/// </summary>
		double[] mDispenserArgs;

		/// <summary>
		/// Combines this stage's own status bits with the base bits. For the cell's active pickup,
		/// it also replaces the cell-crash bits with a fresh static crash test.
		/// </summary>
		public override EBCStatus CRawState
		{
			get
			{
				var state = EBCStatus.OK;

				// Writes a bit's final on or off value from the local state back into the cached
				// status through Set.
				void Update(EBCStatus bit)
				{
					Set(bit, (state & bit) != 0);
				}

				if(ErrGripperWeak)
					state |= EBCStatus.GripperWeak;

				if(ErrCupLeaking)
					state |= EBCStatus.CupLeaking;

				if(ErrSensorMissed)
					state |= EBCStatus.SensorMissed;

				if(WarnHoleUnderJaw)
					state |= EBCStatus.HoleUnderJaw;

				if(WarnCupNearHole)
					state |= EBCStatus.CupNearHole;

				if(ErrRobotOverload)
					state |= EBCStatus.RobotOverload;

				// Base bits are ORed in after the stage's own bits, so the base can add bits but
				// cannot clear the ones already set.
				state |= base.CRawState;

				// The static crash test runs only when this is the cell's pickup and the CellCell
				// bit is stale. After it runs, the four cell bits are cached from its result.
				if(this == Cell.Pickup && !Valid(EBCStatus.CellCell))
				{
					var t = Tech.Crasher.TestStatic();

					// Transfer the relevant bits back to us.

					state &= ~(EBCStatus.CellRail | EBCStatus.CellFrame | EBCStatus.CellRail | EBCStatus.CellTable | EBCStatus.CellCell);

					state |= t;
					Update(EBCStatus.CellCell);
					Update(EBCStatus.CellFrame);
					Update(EBCStatus.CellRail);
					Update(EBCStatus.CellTable);
				}
				// GripperSelf is always decided by this stage's getter, overriding whatever the
				// base contributed.
				if(ErrGripperSelfCrash)
					state |= EBCStatus.GripperSelf;
				else
					state &= ~EBCStatus.GripperSelf;

				if(WarnJawGripOverload)
					state |= EBCStatus.JawGripOverload;

				return state;
			}
		}

		/// <summary>
		/// Weak when the part weight exceeds the gripper's payload for the current settings and
		/// config; for example, weight 12 against payload 10 sets the bit.
		/// </summary>
		public bool ErrGripperWeak
		{
			get
			{
				if(!Valid(EBCStatus.GripperWeak))
				{
					Set(EBCStatus.GripperWeak, mCell.PartWeight > mCell.Gripper.GetPayload(mCell.Settings, GripConfig));
				}
				return Get(EBCStatus.GripperWeak);
			}
		}

		/// <summary>
		/// For any gripper other than a jaw gripper this returns false without touching the cached
		/// bit.
		/// </summary>
		public bool WarnJawGripOverload
		{
			get
			{
				if(!mCell.UsingJawGripper)
					return false;

				if(!Valid(EBCStatus.JawGripOverload))
				{
					Set(EBCStatus.JawGripOverload, mCell.IsJawGripPart(mCell.Computer.FlatSize) == EJawGripUsage.Manual);
				}
				return Get(EBCStatus.JawGripOverload);
			}
		}

		/// <summary>
		/// Only BGripperS grippers can self-collide. After a recompute, a Model change is fired on
		/// the gripper component so its watchers see the new result.
		/// </summary>
		public bool ErrGripperSelfCrash
		{
			get
			{
				if(mCell.Gripper is not BGripperS eg)
					return false;

				if(!Valid(EBCStatus.GripperSelf))
				{
					Set(EBCStatus.GripperSelf, eg.SelfColliding(mCell.GripperBC.Args, GripConfig));
					mCell.GripperBC.PFire(EProp.Model);
				}
				return Get(EBCStatus.GripperSelf);
			}
		}

		/// <summary>
		/// Overload when part weight plus gripper weight exceeds the robot payload, for example 20
		/// + 15 &gt; 30. With no gripper, the cached bit is returned unchanged.
		/// </summary>
		public bool ErrRobotOverload
		{
			get
			{
				if(!Valid(EBCStatus.RobotOverload) && mCell.Gripper is not null)
				{
					Set(EBCStatus.RobotOverload, mCell.PartWeight + mCell.Gripper.Weight > mCell.Payload);
				}
				return Get(EBCStatus.RobotOverload);
			}
		}

		Matrix3 mGripperHoldXfm = Matrix3.Identity;

		/// <summary>
		/// The setter reacts only when FX.Set reports a change. AssignGripperHoldXfm stores the
		/// value without running GripXfmChanged.
		/// </summary>
		public Matrix3 GripperHoldXfm
		{
			get => mGripperHoldXfm;

			set
			{
				if(FX.Set(ref mGripperHoldXfm, value))
					GripXfmChanged(EBInput.GripXfm);
			}
		}

		E3Plane _gripperPlane;
		int mGripperPlaneID;

		/// <summary>
		/// The plane is resolved lazily from the stored UID and falls back to the model baseplane
		/// when the lookup fails or finds no plane. The UID lets it be found again whenever the
		/// cached reference is null.
		/// </summary>
		public E3Plane GripperPlane
		{
			get
			{
				return _gripperPlane ??
					(_gripperPlane = mCell.Tech.Model.GetByUID(mGripperPlaneID) as E3Plane ?? mCell.Tech.Model.Baseplane);
			}
			set
			{
				// A null value means the baseplane. The comparison goes through the getter so that
				// an uncached plane is resolved first.
				value ??= mCell.Tech.Model.Baseplane;
				if(value == GripperPlane)
					return;

				mGripperPlaneID = (_gripperPlane = value).UID;
				GripXfmChanged(EBInput.GripXfm | EBInput.GripPlane);
			}
		}

		/// <summary>
		/// Spreads a grip transform or plane change to later stages and then rebuilds this stage.
		/// </summary>
		void GripXfmChanged(EBInput input)
		{
			// Leaky cups are turned off only for a pure GripXfm change; the plane setter passes
			// GripXfm|GripPlane and skips this.
			if(input == EBInput.GripXfm)
			{
				if(mCell.Gripper is BCupGrip cg)
					cg.TurnLeakyCupsOff(mCell.Tech.Ops[0], this);
			}
			// Stages after this one are dirtied up to and including the first BCRegrip, because
			// later stages do not depend on the pickup hold.
			foreach(var step in mCell.Tech.Stages.After(this))
			{
				step.IDirty(input);

				if(step is BCRegrip)
					break;
			}
			IDirty(EBInput.GripXfm);
			mCell.CodeDirty();
			Dirty();
		}

		/// <summary>
		/// Set as a side effect of each step builder; it stays null until steps have been built,
		/// and AppendCode reads its axes.
		/// </summary>
		BRobotPose mHomePose;

		public BRobotPose HomePose { get { return mHomePose; } }

		public BCComponent BackLight { get { return mBackLight; } }

		/// <summary>
		/// Which side up the dispenser delivers the part, or null if not set.
		/// </summary>
		public bool? DispenseFlip
		{
			get
			{
				if(Get(EFlags.DispenseUp))
					return false;
				if(Get(EFlags.DispenseDown))
					return true;
				return null;
			}
			// Both flags are cleared first, so at most one is set. Null leaves both clear, false
			// sets DispenseUp and true sets DispenseDown.
			set
			{
				Set(EFlags.DispenseUp | EFlags.DispenseDown, false);
				if(value == false)
					Set(EFlags.DispenseUp, true);
				if(value == true)
					Set(EFlags.DispenseDown, true);
			}
		}

		Vector2 mDispenserShift;

		public Vector2 DispenserShift
		{
			get => mDispenserShift;
			set
			{
				// A nil value only resets the stored shift to zero and leaves the part transforms
				// unmoved.
				if(value.IsNil)
				{
					mDispenserShift = new Vector2(0, 0);
					return;
				}
				// Only the change from the previous shift is applied. Going from (0,0) to (5,0)
				// appends a 5-unit translation, taken into shelf-local axes by the inverse shelf
				// transform.
				var delta = (Vector3)(value - mDispenserShift);
				if(!delta.IsZero)
				{
					mDispenserShift = value;
					var shift = Matrix3.Translation(delta * Shelf.Xfm.GetInverse());
					// Both products are computed before either is assigned, because the
					// PartRestXfm setter overwrites the transfer transform. Assigning PartXferXfm
					// afterwards restores its own shifted value.
					var rest = PartRestXfm * shift;
					var xfer = PartXferXfm * shift;
					PartRestXfm = rest;
					PartXferXfm = xfer;
				}
			}
		}

		BGripConfig mGripConfig;

		public BGripConfig GripConfig
		{
			// When none has been set, or after Dirty(EBDirty.Gripper) clears it, a config is
			// created from the current gripper.
			get => mGripConfig ??= BGripConfig.Make(mCell.Gripper);
			set
			{
				if(ReferenceEquals(mGripConfig, value))
					return;

				mGripConfig = value;
				mCell.GripperBC.GripperConfigChanged();

				// Regrip stages lose their own config unless the gripper has cup groups and the
				// regrip's cup type matches the new config. Any break here leaves the whole loop
				// over stages, not just the current one.
				foreach(var stage in mCell.Tech.Stages)
				{
					if(stage is BCRegrip regrip)
					{
						if(mCell.Gripper is not BCupGrip cg)
							break;

						if(cg.HasCupGroups && mGripConfig != null)
						{
							if(mGripConfig is not BCupGripConfig cfg)
								break;
							if(regrip.GripConfig is not BCupGripConfig rcfg || cfg.CupType.EQ(rcfg.CupType))
								break;
						}
						regrip.GripConfig = null;
					}
					stage.IDirty(EBInput.GripCfg);
				}
				mCell.GripperPts.Clear();
			}
		}

		/// <summary>
		/// One camera target per pickup image; the step builders turn Focus into a camera position.
		/// </summary>
		public class ImageData
		{
			/// <summary>
			/// Offset along the part's flat X and Y axes, used by Goal in the step builders.
			/// </summary>
			public Point2 Focus;

			/// <summary>
			/// Coordinates of the part feature. Valid only for the first goal.
			/// </summary>
			public Point2 HRPoint;

			/// <summary>
			/// Have we done the "lock" step where we store away the HR point.
			/// </summary>
			public bool HRLocked;
		}

		public ImageData[] Images
		{
			get => mImages;
			set
			{
				// The array is stored as given, so later edits to its elements are not noticed
				// until Dirty runs again.
				mImages = value;
				mCell.CodeDirty();
				Dirty();
			}
		}

		#region Interface IImageRecogSrc

		/// <summary>
		/// The imaging frame sits above the part: 2 thicknesses up on the light table and 5 on the
		/// shelf. With a thickness of 2, that is 4 or 10.
		/// </summary>
		Matrix3 IImageRecogSrc.ImagingPartXfm
		{
			get
			{
				var dz = this.Tech.Thickness * (UseLightTable ? 2 : 5);
				var b = UseLightTable ? PartLightXfm * BackLight.Xfm : PartRestXfm * Shelf.Xfm;
				return b * Matrix3.Translation(0, 0, dz);
			}
		}

		double IImageRecogSrc.Thickness => mCell.Tech.Thickness;

		Bound2 IImageRecogSrc.ImagingSize => mCell.XYImage;

		#endregion

		/// <summary>
		/// Pickup images visible in pickup PC program..
		/// </summary>
		ImageData[] mImages = new ImageData[0];

		bool mSelected;

		/// <summary>
		/// Selecting the pickup selects or deselects every entity of the model with it.
		/// </summary>
		public bool IsSelected
		{
			get => mSelected;
			set
			{
				if(value == mSelected)
					return;
				mSelected = value;
				PFire(EProp.IsSelected);

				mCell.Tech.Model.Entities.ForEach(a => a.IsSelected = value);
			}
		}

		double mJawGripHeading = double.NaN;

		public double JawGripHeading { get => mJawGripHeading; set => mJawGripHeading = value; }

		Matrix3 mPartLightXfm = Matrix3.Identity;
		Matrix3 mPartRestXfm = Matrix3.Identity;
		Matrix3 mPartXferXfm = Matrix3.Identity;

		/// <summary>
		/// Transform of the part when the backlight is on.
		/// </summary>
		public Matrix3 PartLightXfm
		{
			get => mPartLightXfm;
			// Dirty runs only when the value actually changes.
			set => FX.Set(ref mPartLightXfm, value, Dirty);
		}

		/// <summary>
		/// Where is the part placed on the shelf (at the "rest" position)?
		/// </summary>
		public Matrix3 PartRestXfm
		{
			get => mPartRestXfm;
			set
			{
				// Any rest change also resets the transfer transform to the same value. To make
				// them differ, set PartXferXfm afterwards.
				if(FX.Set(ref mPartRestXfm, value))
				{
					mPartXferXfm = value;
					Dirty();
				}
			}
		}

		/// <summary>
		/// Where is the part placed on the shelf at the time it is transferred 
		/// to the gripper?
		/// </summary>
		public Matrix3 PartXferXfm
		{
			get => mPartXferXfm;
			set => FX.Set(ref mPartXferXfm, value, Dirty);
		}

		/// <summary>
		/// TRUE if the part is to be gripped with the other side up.
		/// </summary>
		public bool PartFlipped { get { return Get(EFlags.PartFlipped); } set { if(!Set(EFlags.PartFlipped, value)) return; var priorhold = GripperHoldXfm; mCell.Regrips.RemoveIf(a => a.PostPickup); if(value && !mCell.UsingJawGripper) { var op = mCell.Tech.Ops[0]; mCell.Regrips.Insert(0, new BCRegrip(op, BCRegrip.EFlavor.Pickup, priorhold.ToCS(), op.GripperPlane)); } GripperHoldXfm = BCellUtil.OtherSide(mCell, GripperHoldXfm); if(mCell.UsingJawGripper) mCell.DispenserExpert.Recompute(true); else new PickupExpert(mCell).PlaceBlankOnPallet(); new BCellRefiner(mCell).DoRefineRegrips(); } }

		/// <summary>
		/// Works only for a flipped part held by a cup gripper. A pickup regrip is inserted at the
		/// front from the current hold, the hold is moved to the other side, and placement is tried
		/// with 7 and then with 2. If both fail, the flipped hold is kept.
		/// </summary>
		public void ForceAddPickupRegrip()
		{
			if(!PartFlipped)
				return;

			if(mCell.Gripper is BCupGrip g)
			{
				mCell.Regrips.Insert(0, new BCRegrip(mCell.Tech.Ops[0], BCRegrip.EFlavor.Pickup, GripperHoldXfm.ToCS()));
				GripperHoldXfm = BCellUtil.OtherSide(mCell, GripperHoldXfm);
				var result = g.PlaceUsingNFP(mCell, this, 7) ?? g.PlaceUsingNFP(mCell, this, 2);
				if(result != null)
				{
					GripperHoldXfm = result;
				}
				new BCellRefiner(mCell).DoRefineRegrips();
			}
		}

		public ImmutableArray<BNC.Recog> Recogs
		{
			get => mCell.Recogs;
		}

		float[] mRegripStnPos;

		public ImmutableArray<float> RegripStnPos
		{
			// A null field means the value follows the cell's regrip-station home.
			get => mRegripStnPos != null ? mRegripStnPos.ToIArray() : Tech.Cell.RegripStnHome;

			set
			{
				// Default or empty input resets the field to null, returning to the home value.
				mRegripStnPos = value.IsDefaultOrEmpty ? null : value.ToArray();
				Dirty(EBDirty.Steps | EBDirty.Crashes);
				Tech.Ops[0].Dirty(EBDirty.Steps | EBDirty.Crashes);
				Tech.CodeDirty = true;
			}
		}

		BCComponent mShelf;

		/// <summary>
		/// Swapping shelves moves the event subscriptions and the ForPickup flag from the old shelf
		/// to the new one. The blank is then repositioned to suit a pallet or a dispenser.
		/// </summary>
		public BCComponent Shelf
		{
			get => mShelf;
			set
			{
				if(mShelf == value)
					return;

				if(mShelf != null)
				{
					mShelf.ForPickup = false;
					mShelf.XfmChanged -= this.Dirty;
					mShelf.PUnwatch(this.OnShelfPropChanged);
				}
				mShelf = value;
				mShelf.XfmChanged += this.Dirty;
				mShelf.PWatch(this.OnShelfPropChanged);
				mShelf.ForPickup = true;

				if(mShelf.Item is BPallet)
					new PickupExpert(mCell).PlaceBlankOnPallet();
				if(mShelf.Item is BDispenser)
					mCell.DispenserExpert.Recompute(true);

				Dirty();
			}
		}

		/// <summary>
		/// The setter assigns the field directly and skips the wiring done by Shelf; PostLoad
		/// subscribes to whichever shelf is loaded.
		/// </summary>
		[AuIncludeAttribute]
		int ShelfIndex { get => mCell.Components.IndexOf(mShelf); set { mShelf = mCell.Components[value]; } }

		/// <summary>
		/// Lifts the part frame by three thicknesses, so a thickness of 2 gives 6.
		/// </summary>
		public Matrix3 StackXfm { get => Matrix3.Translation(0, 0, mCell.Tech.Thickness * 3); }

		/// <summary>
		/// Gripper type decides the builder, tested in order: jaw, finger, cup with light table,
		/// and vacuum for everything else. Custom waypoints are inserted into the result.
		/// </summary>
		protected override List<IBSimStep> BuildSteps()
		{
			List<IBSimStep> steps =
				mCell.Gripper is BJawGrip ? PickupWithJaw() :
				mCell.Gripper is BFingerGrip ? PickupFromLoadmaster() :
				mCell.Gripper is BCupGrip && UseLightTable ? PickupWithLightBox() :
				PickupVacuum();

			steps.InsertCustom(this, mUWaypoints);
			return steps;
		}

		bool mUseLightTable;

		/// <summary>
		/// Turning this on assumes the shelf item is a BPallet and that a backlight component
		/// exists; First throws otherwise.
		/// </summary>
		public bool UseLightTable
		{
			get => mUseLightTable;

			set
			{
				if(mUseLightTable == value)
					return;

				mUseLightTable = value;

				if(value)
				{
					new PickupExpert(mCell).SetupLightTable();

					var ht = ((BPallet)(object)Shelf.Item).FloorHeight;

					mBackLight = mCell.Components.First(a => a.IsBacklight);
					mBackLight.XfmChanged += this.Dirty;

					var c = ((BLightBox)(object)mBackLight.Item).Size;
					// The light-box pose is copied from the transfer pose and moved to the box
					// centre, raised by box height minus floor height, with X and Y reversed. For
					// a box of 800×600×100, floor 40 and origin Z 10, the origin becomes
					// (400,300,70).
					var cs = PartXferXfm.ToCS();
					cs.Org = new Point3(c.X / 2, c.Y / 2, cs.Org.Z + c.Z - ht);
					cs.VecX = -cs.VecX;
					cs.VecY = -cs.VecY;
					PartLightXfm = Matrix3.To(ref cs);
				}
				else
				{
					if(mBackLight != null)
					{
						// Turning off clears the component's backlight flag and unsubscribes
						// before the reference is dropped.
						mBackLight.IsBacklight = false;
						mBackLight.XfmChanged -= this.Dirty;
					}
					mBackLight = null;
				}
				Dirty();

				Tech.FirstOp.Dirty(EBDirty.Steps);

				// Re-simulates to the first image only when the cell has deposits.
				if(mCell.Deposits.Count > 0)
					Tech.SimulateTo(EBPhase.PickImage1, 1);
			}
		}

		BCComponent mBackLight;

		ImmutableArray<bool> mLeakyCups = ImmutableArray<bool>.Empty;

		public bool ErrCupLeaking
		{
			get
			{
				// Leak, cup-near-hole and hole-under-jaw are computed together. A recompute
				// happens when the bit is stale or the array is empty, and the one-element false
				// array placed here prevents the empty case from repeating.
				if(!Valid(EBCStatus.CupLeaking) || mLeakyCups.IsDefaultOrEmpty)
				{
					bool leak = false, cupNearHole = false, holeUnderJaw = false;
					mLeakyCups = false.Yield().ToIArray();
					// Cup grippers report per-cup leaks and jaw grippers report all three bits.
					// Any other gripper leaves all three false.
					if(Cell.Gripper is BCupGrip cg)
					{
						(var ll, var nhh) = cg.GetLeakyCups(Cell.Tech.Ops[0], this, false, false);
						mLeakyCups = ll.ToIArray();
						leak = mLeakyCups.AnyTrue();
						cupNearHole = nhh;
					}
					else if(Cell.Gripper is BJawGrip jg)
					{
						(var lk, var ch, var hu) = jg.CheckMaterial(Cell.Tech.Ops[0], this, false);
						leak = lk;
						cupNearHole = ch;
						holeUnderJaw = hu;
					}
					Set(EBCStatus.CupLeaking, leak);
					Set(EBCStatus.CupNearHole, cupNearHole);
					Set(EBCStatus.HoleUnderJaw, holeUnderJaw);
				}
				return Get(EBCStatus.CupLeaking);
			}
		}

		public bool ErrSensorMissed
		{
			get
			{
				if(!Valid(EBCStatus.SensorMissed))
				{
					bool ssm = false;
					// Only cup grippers can miss a sensor; other grippers store false.
					if(Cell.Gripper is BCupGrip cg)
						ssm = cg.GetSensorMissed(Cell.Tech.Ops[0], this);
					Set(EBCStatus.SensorMissed, ssm);
				}
				return Get(EBCStatus.SensorMissed);
			}
		}

		/// <summary>
		/// Reading ErrCupLeaking first refreshes the shared leak computation before the cached
		/// result is returned.
		/// </summary>
		public ImmutableArray<bool> LeakyCups { get { var _ = ErrCupLeaking; return mLeakyCups; } }

		public bool WarnCupNearHole { get { var _ = ErrCupLeaking; return Get(EBCStatus.CupNearHole); } }

		public bool WarnHoleUnderJaw { get { var _ = ErrCupLeaking; return Get(EBCStatus.HoleUnderJaw); } }

		/// <summary>
		/// Compares gripper and forming colliders at the PickContact pose, computed once until the
		/// bit is invalidated.
		/// </summary>
		public bool WarnGripperFormCrash { 
			get
			{
				if(!Valid(EBCStatus.GripperFormCrash))
				{
					Set(EBCStatus.GripperFormCrash, CheckGripperFormCrash());
				}
				return Get(EBCStatus.GripperFormCrash);
			}
		}

		/// <summary>
		/// Raised by Dirty() after every reset of this stage.
		/// </summary>
		public event Action XfmChanged;

		PropChangedHandler mPCHandler;

		#endregion

		#region Methods

		public void AddImage()
		{
			mCell.Computer.AddPickupImage(this);
		}

		/// <summary>
		/// Writes the pickup programs. With a light table the steps split after PickStartSwing: if
		/// it sits at index 4, steps 0–4 go to LOAD_SHEET_001 and the rest to
		/// TRANSMITTED_LIGHT_001.
		/// </summary>
		public override void AppendCode(StringBuilder sb)
		{
			void AddLine(string s) => sb.AppendLine(s);

			// Step points are cleared first so that each step's AppendCode creates them again.
			Steps.ForEach(a => a.BCPoint = null);

			var fw = Steps.ToList();

			List<IBSimStep> fg = new();
			if(UseLightTable)
			{
				var ix = Steps.IndexOf(a => a.Phase == EBPhase.PickStartSwing) + 1;
				fw = Steps.Take(ix).ToList();
				fg = Steps.Skip(ix).ToList();
			}

			var bc = (BM5000Tech)Cell;

			AddLine("//");
			AddLine("PROGRAM LOAD_SHEET_001");  // Fold program from end-of-stack to before light box.

			// Needs built steps: it reads mHomePose axes and the gripper args of the first step.
			var inverted = new BRobotPose(this.Tech.FirstOp, EGripStage.Insert)
			{
				Holding = false,
				Axes = mHomePose.Axes,
				GripperArgs = Steps[0].RobotPose(1).GripperArgs,
			};

			var pflat = BCPoint.Make(bc, inverted, RegripStnPos, bc.NCSPickupArea, 5, 25);
			AddLine(pflat.Prefix + "MOVE (P001);");

			fw.ForEach(a => a.AppendCode(sb));

			AddLine("END_PROGRAM");

			// A cup gripper without a light table gets a second load program with the camera steps
			// removed.
			if(mCell.Gripper is BCupGrip && !UseLightTable)
			{
				AddLine("//");
				AddLine("PROGRAM LOAD_SHEET_002");
				AddLine(pflat.Prefix + "MOVE (P001);");

				fw.Where(a => !IsCameraStep(a)).ForEach(a => a.AppendCode(sb));

				AddLine("END_PROGRAM");
			}

			// This program is always emitted; its body is empty when no light table is used.
			AddLine("//");
			AddLine("PROGRAM TRANSMITTED_LIGHT_001");  // Lightbox image acquisition program
			fg.ForEach(a => a.AppendCode(sb));
			AddLine("END_PROGRAM");
			return;

			bool IsCameraStep(IBSimStep step)
			{
				var phase = step.Phase;
				return phase == EBPhase.PickFlipCamera || phase == EBPhase.PickImageSafe
					|| phase.IsImaging(this);
			}
		}

		/// <summary>
		/// Stores the hold without GripXfmChanged, so later stages and leaky cups are left as they
		/// are.
		/// </summary>
		public void AssignGripperHoldXfm(Matrix3 xfm)
		{
			mGripperHoldXfm = xfm;
			Dirty();
		}

		/// <summary>
		/// A gripper change drops the grip config so it is recreated lazily, and marks self-crash
		/// and overload stale. It then repositions either the dispenser (jaw) or the gripper on the
		/// blank.
		/// </summary>
		public void Dirty(EBDirty dirty)
		{
			if(dirty.Has(EBDirty.Gripper))
			{
				mGripConfig = null;
				mCValid &= ~(EBCStatus.GripperSelf | EBCStatus.RobotOverload);
				if(mCell.Gripper is BJawGrip)
					mCell.DispenserExpert.Recompute(true);
				else
					new PickupExpert(mCell).PlaceGripperOnBlank();
				if(mCell.Gripper is BCupGrip cg)
					cg.TurnLeakyCupsOff(mCell.Tech.Ops[0], this);
				if(mCell.Gripper is BGripperS)
				{
					mCell.Computer.AddRegrips(mCell.Tech.Ops, assignGripperXfm: false);
					new BCellRefiner(mCell).RotateGripperS();
				}
			}
			// Any steps, gripper, config or crash change also runs the full Dirty().
			if(dirty.Has(EBDirty.Steps | EBDirty.Gripper | EBDirty.GripperConfig | EBDirty.Crashes))
				Dirty();
			if(dirty.Has(EBDirty.Components))
			{
				// A component change invalidates only the cell-crash bits.
				Invalidate(EBStatus.OK, EBCStatus.CellCrashes);
				mCell.Redraw();
			}
		}

		public override void Dirty()
		{
			// Rebuilding pickup steps also dirties the first operation's steps. GripperSelf and
			// RobotOverload are not in this invalidation list.
			ResetSteps();
			mCell.Tech.Ops[0].Dirty(EBDirty.Steps);
			Invalidate(NBendCrash.Gamut, NBendCrash.CGamut | EBCStatus.GripperWeak | EBCStatus.CupLeaking | EBCStatus.HoleUnderJaw | EBCStatus.SensorMissed);
			// Cell recognitions are reset to default so they are rebuilt from the new pickup.
			mCell.Recogs = default;
			XfmChanged?.Invoke();
			mCell.Redraw();
		}

		/// <summary>
		/// Status lines are written only when nonzero, and cup state only for grippers with cup
		/// groups.
		/// </summary>
		public void Dump(TextWriter tw)
		{
			tw.WriteLine("[Pickup]");
			tw.WriteLine("  Shelf={0}", mShelf.Item.Name);
			tw.WriteLine("  PartXfm={0}", CoordSystem.World * mPartRestXfm);
			tw.WriteLine("  GripXfm={0}", CoordSystem.World * mGripperHoldXfm);
			if(mCell.Gripper is BCupGrip cg && cg.HasCupGroups)
				tw.WriteLine("  CupState={0}", ((BCupGripConfig)GripConfig).CupState.ToCSV(",", "'"));
			if(State != 0uL)
				tw.WriteLine("  State={0}", State.ToString().Replace(" ", ""));
			if(CState != 0uL)
				tw.WriteLine("  CState={0}", CState.ToString().Replace(" ", ""));
		}

		/// <summary>
		/// Among shelf-local ±X and ±Y, returns the axis whose world displacement best matches
		/// worldShift. On a shelf rotated 90° about Z, a world +Y shift selects XAxis.
		/// </summary>
		public Vector3 GetPartAdjustDir(Vector3 worldShift)
		{
			// Find the X,Y axis of the Stack box that best matches the net part shift along the stack. 
			Vector3 adjust = Vector3.XAxis;

			// −2 is below any cosine, so the first axis always replaces the default; ties keep the
			// earlier axis.
			double minSim = -2;  // Cosine of the angle between the two displacement vectors.
			foreach(var axis in new Vector3[] { Vector3.XAxis, Vector3.YAxis, -Vector3.XAxis, -Vector3.YAxis })
			{
				// World location of the "Stack" box origin.
				Point3 def = Point3.Zero * PartRestXfm * Shelf.Xfm;

				// World location of the "Stack" box origin under adjust transform.
				Point3 adj = Point3.Zero * PartRestXfm * Matrix3.Translation(axis) * Shelf.Xfm;

				// Similarity of the adjust change of origin to our desired change.
				double sim = (adj - def).CosineTo(worldShift);

				if(sim > minSim)
				{
					minSim = sim;
					adjust = axis;
				}
			}
			return adjust;
		}

		/// <summary>
		/// Picks operation 0's hold when the current Z axis opposes it, else its flipped hold. Jaw
		/// grippers are left alone.
		/// </summary>
		public void GripOtherSide()
		{
			if(mCell.UsingJawGripper)
				return;

			Matrix3 p0 = mCell.Tech.Ops[0].GripperHoldXfm;
			Matrix3 p0flip = mCell.Tech.Ops[0].GripperHoldXfmFlipped;
			var cs = GripperHoldXfm.ToCS();
			Vector3 dz = cs.VecZ;
			AssignGripperHoldXfm(dz.Opposing(p0.ToCS().VecZ) ? p0 : p0flip);
		}

		/// <summary>
		/// Index 0 maps to PickImage1 and 1 to the next phase, matching the phases the step
		/// builders assign.
		/// </summary>
		public void SimulateToImage(int index)
		{
			mCell.Tech.SimulateTo(this, (EBPhase)((int)EBPhase.PickImage1 + index), 1);
		}

		#endregion

		#region Implementation

		[AuIncludeAttribute]
		int BackLightIndex { get => Cell.Components.IndexOf(mBackLight); set { if(value != -1) mBackLight = Cell.Components[value]; } }

		/// <summary>
		/// Needs a PickContact step. Returns true at the first forming-plane collider that crashes
		/// with any gripper collider.
		/// </summary>
		bool CheckGripperFormCrash()
		{
			var gripC = Cell.GripperBC;
			var gg = gripC.Item as BCupGrip;
			if(gg is null)
				return false;

			var wristXfm = GetStep(EBPhase.PickContact).RobotPose(1).WristXfm;
			var gripW = gripC.GetCollider(wristXfm);  // world collider of gripper at the contact point.

			// Collider of a forming plane colliding with that of the gripper.
			foreach(var fcol in Cell.Tech.Model.Entities.OfType<E3Plane>().Select(a => a.FormingCollider))
				foreach(var col in gripW)
					if(Collider.Crash(fcol, col))
						return true;

			return false;
		}

		/// <summary>
		/// The camera visits each image focus first, with an extra safe point for north shelves.
		/// The robot then flips the camera and approaches, contacts, separates, lifts and swings
		/// away. Speeds and tolerances follow each call.
		/// </summary>
		List<IBSimStep> PickupVacuum()
		{
			List<IBSimStep> steps = new();
			var op = mCell.Tech.FirstOp;  // Always do mouths with op[0] -- which is assumed to be entered in the world.

			void AddStep(EBPhase phase, BRobotPose pose, int speed = 5, int tolerance = 25)
			{
				pose.Speed = speed;
				pose.Tolerance = tolerance;
				steps.Add(new BSimStepNeo(this, phase, pose));
			}

			// Part is solid on the table when the gripper is below these keyframes.
			var stackXfm = PartXferXfm * Shelf.Xfm * StackXfm;
			var csFlat = CoordSystem.World * stackXfm;

			Point3 Goal(int n, double z)
			{
				return csFlat.Org
					+ csFlat.VecX * Images[n].Focus.X
					+ csFlat.VecY * Images[n].Focus.Y
					+ Vector3.ZAxis * z;
			}

			BRobotPose P006 = new(op, EGripStage.Insert)
			{
				ModelCS = stackXfm,
				GripperPlane = GripperPlane,
				GripperHoldXfm = GripperHoldXfm,
			};

			var psz = P006.GripperArgs;

			// The side flag is the XOR of the shelf side and AltGripper. A north shelf without
			// AltGripper passes true; AltGripper inverts it.
			BCellUtil.AdjustGripperArgs(P006, mCell.Gripper, !Shelf.IsSouth ^ AltGripper);
			P006.Holding = false;
			// The flip-camera pose keeps the gripper args read before the adjustment.
			var p000 = P006.LocalZMoved(-500); // To below Work Surface
			p000.Kinematic = EKinematic.Forward;
			p000.GripperArgs = psz;

			var p001 = P006.LocalZMoved(-100);  // A little bit above P006

			var p007 = P006.Clone();  // Alone on the table.
			p007.Holding = true;
			p007 = p007.LocalZMoved(-50);

			var p008 = P006.Clone();
			p008.Holding = true;

			// Lifts 400 on tilt tables and 800 otherwise.
			p008 = p008.ZMoved(Shelf.Item is ITiltTable ? 400 : 800);
			if(p008.AnyOvertravel)
			{
				// Back it off axis-3 so that we have passed axis-3 zero over travel.

				var backOff = p008;
				// Backs off in 50-unit local Z steps, at most 16 times. The first pose clear of
				// overtravel gets one more 50 step as margin; if none clears, p008 is unchanged.
				for(int ix = 0; ix < 16; ix++)
				{
					backOff = backOff.LocalZMoved(50);
					if(!backOff.AnyOvertravel)
					{
						p008 = backOff.LocalZMoved(50);
						break;
					}
				}
			}

			// Home axes are the south or north home, with axis 0 taken from the contact pose.
			mHomePose = new(op, EGripStage.Insert) { GripperPlane = GripperPlane, Holding = false, Axes = HomingAxes(), ModelCS = stackXfm, Kinematic = EKinematic.Forward, }; ;

			double[] HomingAxes()
			{
				var home = (Shelf.IsSouth ? mCell.Home : mCell.HomeN).ToArray();
				home[0] = P006.Axes[0];
				return home;
			}

			// Also copies axis 4 from the contact pose.
			double[] HomingAxes1()
			{
				var home = (Shelf.IsSouth ? mCell.Home : mCell.HomeN).ToArray();
				home[0] = P006.Axes[0];
				home[4] = P006.Axes[4];
				return home;
			}

			var p009 = new BRobotPose(op, EGripStage.Insert)
			{
				Axes = HomingAxes1(),
				Kinematic = EKinematic.Forward,
				GripperPlane = GripperPlane,
				GripperHoldXfm = GripperHoldXfm
			};

			CoordSystem NormalWrist(int n)
			{
				// The wrist is turned to 0 or 180 degrees. DAxis 30 rotates by −30 to 0, while
				// DAxis 170 has a cosine near −0.98 and rotates by 10 to 180.
				double flipdA = Math.Cos(P006.DAxis.D2R()) >= -0.1 ? 0 : 180;

				double delta = flipdA - P006.DAxis;

				var wrist = P006.LocalZRotated(delta.D2R())
					.XRotated(180).WristCS;

				var distZ = mCell.ZImage + 144; // 144mm between sensor and table
				wrist.Org = Goal(n, distZ) + new Vector3(-mCell.XYImage.Midpoint.X, 0, 0);

				return wrist;
			}

			// With no images, no camera steps are added at all, including PickFlipCamera.
			for(int ix = 0; ix < Images.Length; ix++)
			{
				var p00XMF = NormalWrist(ix); // Camera positions.
				var p00MF = new BRobotPose(op, EGripStage.Insert)
				{
					Holding = false,
					WristCS = p00XMF,
					ModelCS = stackXfm,
					Kinematic = EKinematic.Forward,
				};
				AddStep((EBPhase)((int)EBPhase.PickImage1 + ix), p00MF, 5, 25);
				if(ix == Images.Length - 1)
				{
					if(!Shelf.IsSouth)
					{
						// 2024.3.1  Designed to avoid the side wall as we swing back from north-side light table.

						var wr = p00MF.WristPt;
						var hT = 600.0;
						if(Shelf.CanChangeFloorZ)
							hT += Shelf.FloorZ;

						// Moves the wrist to world Y −1100 at height hT. With the wrist at Y −300
						// and Z 900 and hT 600, the move is (0,−800,−300).
						var eW = Geo.V3(0, -1100 - wr.Y, hT - wr.Z);
						var eW1 = p00MF.Clone().Moved(eW);
						eW1.Kinematic = EKinematic.Inverse;

						AddStep(EBPhase.PickImageSafe, eW1, 5, 25);
					}

					AddStep(EBPhase.PickFlipCamera, p000, 5, 25);
				}
			}

			AddStep(EBPhase.PickApproach, p001, 5, 25);
			AddStep(EBPhase.PickContact, P006, 3, 21);
			AddStep(EBPhase.PickSeparate, p007, 1, 23);
			AddStep(EBPhase.PickLiftClear, p008, 5, 25);
			AddStep(EBPhase.PickStartSwing, p009, 5, 25);
			return steps;
		}

		/// <summary>
		/// Picks from the stack, sets the part on the light box and images it there, then re-picks
		/// it. Assumes a backlight component exists and that the shelf item is a pallet.
		/// </summary>
		List<IBSimStep> PickupWithLightBox()
		{
			List<IBSimStep> steps = new();
			var op = mCell.Tech.FirstOp;  // Always do mouths with op[0] -- which is assumed to be entered in the world.

			void AddStep(EBPhase phase, BRobotPose pose, ECoordSys basis = ECoordSys.Stack, int speed = 5, int tolerance = 25)
			{
				pose.Speed = speed;
				pose.Tolerance = tolerance;
				steps.Add(new BSimStepNeo(this, phase, pose));
			}

			// Part is solid on the table when the gripper is below these keyframes.
			var stackXfm = PartXferXfm * Shelf.Xfm * StackXfm;

			BRobotPose P006 = new(op, EGripStage.Insert) { ModelCS = stackXfm };
			BCellUtil.AdjustGripperArgs(P006, mCell.Gripper, !Shelf.IsSouth ^ AltGripper);
			P006.Holding = false;
			var p000 = P006.ZMoved(500);
			p000.Kinematic = EKinematic.Forward;
			var p001 = P006.ZMoved(100);
			var p007 = P006.Clone();  // Alone on the table.
			p007.Holding = true;
			p007 = p007.ZMoved(50); ;
			var p008 = P006.Clone();
			p008.Holding = true;
			// The lift pose is derived from p007, so it sits 800 above the separate pose.
			p008 = p007.ZMoved(800);

			mHomePose = new(op, EGripStage.Insert) { Holding = false, Axes = HomingAxes(P006), ModelCS = stackXfm, Kinematic = EKinematic.Forward, }; ;

			double[] HomingAxes(BRobotPose refP)
			{
				var home = (Shelf.IsSouth ? mCell.Home : mCell.HomeN).ToArray();
				home[0] = refP.Axes[0];
				home[4] = refP.Axes[4];
				return home;
			}

			var p009 = new BRobotPose(op, EGripStage.Insert) { Axes = HomingAxes(P006), Kinematic = EKinematic.Forward };
			if(mCell.Gripper is BGripperS)
				p009.GripperArgs = P006.GripperArgs;

			AddStep(EBPhase.PickSecure, p000, ECoordSys.StackSecure, 5, 25);
			AddStep(EBPhase.PickApproach, p001, ECoordSys.Stack, 5, 25);
			AddStep(EBPhase.PickContact, P006, ECoordSys.Stack, 3, 21);
			AddStep(EBPhase.PickSeparate, p007, ECoordSys.Stack, 1, 23);
			AddStep(EBPhase.PickLiftClear, p008, ECoordSys.StackSecure, 5, 25);
			AddStep(EBPhase.PickStartSwing, p009, ECoordSys.Area, 5, 25);

			// Throws when no component is marked as backlight.
			var backlit = mCell.Components.First(a => a.IsBacklight);
			var lightinterf = PartLightXfm * backlit.Xfm;  // World presentation by BCLightBox

			var csFlat = CoordSystem.World * lightinterf;

			Point3 Goal(int n, double z)
			{
				return csFlat.Org
					+ csFlat.VecX * Images[n].Focus.X
					+ csFlat.VecY * Images[n].Focus.Y
					+ Vector3.ZAxis * z;
			}

			var pavi = new BRobotPose(op, EGripStage.Insert) { ModelCS = lightinterf };
			BCellUtil.AdjustGripperArgs(pavi, mCell.Gripper, !backlit.IsSouth ^ AltGripper);
			var p010 = pavi.ZMoved(50);
			var pavi3 = new BRobotPose(op, EGripStage.Insert) { Axes = HomingAxes(pavi), Kinematic = EKinematic.Forward };
			if(mCell.Gripper is BGripperS)
				pavi3.GripperArgs = pavi.GripperArgs;
			var pavi4 = pavi.Clone();
			pavi4.Holding = false;
			pavi4 = pavi4.ZMoved(400);
			var pavi5 = pavi.Clone();
			pavi5.Holding = false;
			var p045 = pavi5.Clone();
			p045.Holding = false;
			p045 = p045.ZMoved(50);
			var p006 = pavi5.Clone();
			p006.Holding = false;
			p006 = p006.ZMoved(400);
			p006.Kinematic = EKinematic.Forward;
			var p011 = pavi5.Clone();
			p011.Holding = true;
			p011 = p011.ZMoved(50);
			var pavi11 = pavi3.Clone();
			pavi11.Kinematic = EKinematic.Forward;

			AddStep(EBPhase.PickLBSecure, pavi3, ECoordSys.TransmittedLight, 5, 25);
			AddStep(EBPhase.PickLBApproach1, p010, ECoordSys.TransmittedLight, 5, 25);
			// Deposit and contact use tolerance 0, unlike the 21–25 used elsewhere.
			AddStep(EBPhase.PickLBDeposit1, pavi, ECoordSys.TransmittedLight, 3, 0);
			AddStep(EBPhase.PickLBLift1, pavi4, ECoordSys.TransmittedLight, 5, 25);

			for(int ix = 0; ix < Images.Length; ix++)
			{
				CoordSystem wrist = pavi4.XRotated(180).WristCS;
				// Camera height adds the pallet floor height to the imaging distance.
				double dist = mCell.ZImage + ((IBPallet)mShelf.Item).FloorHeight;
				wrist.Org = Goal(ix, dist);

				var p00X = new BRobotPose(op, EGripStage.Insert) { Holding = false, WristCS = wrist, ModelCS = lightinterf, Kinematic = EKinematic.Forward, };

				AddStep((EBPhase)((int)EBPhase.PickImage1 + ix), p00X, ECoordSys.TransmittedLight, 5, 25);
			}
			// Need to do the deposit step (out of the light box)

			AddStep(EBPhase.PickFlipCamera, p006, ECoordSys.TransmittedLight, 5, 25);
			AddStep(EBPhase.PickLBApproach2, p045, ECoordSys.TransmittedLight, 5, 25);
			AddStep(EBPhase.PickLBContact, pavi5, ECoordSys.TransmittedLight, 3, 0);
			AddStep(EBPhase.PickLBLift2, p011, ECoordSys.TransmittedLight, 1, 25);
			AddStep(EBPhase.PickLBSwing, pavi11, ECoordSys.TransmittedLight, 5, 25);

			return steps;
		}

		/// <summary>
		/// Finger pickup: level off at 500 along X, approach 10 above the part, close on it, then
		/// extract. An extra swing follows when the wrist points along +X.
		/// </summary>
		List<IBSimStep> PickupFromLoadmaster()
		{
			List<IBSimStep> steps = new();
			var op = mCell.Tech.FirstOp;  // Always do mouths with op[0] -- which is assumed to be entered in the world.

			void AddStep(EBPhase phase, BRobotPose pose, int speed = 5, int tolerance = 25)
			{
				pose.Speed = speed;
				pose.Tolerance = tolerance;
				steps.Add(new BSimStepNeo(this, phase, pose));
			}

			// Part is solid on the table when the gripper is below these keyframes.
			var csFlat = PartXferXfm * Shelf.Xfm;

			// Used as named: the narrow args hold the open angle and the wide args hold the close
			// angle.
			var narrow = new double[] { BCellTech.JawOpenAngle };
			var wide = new double[] { mCell.JawCloseAngle };

			var p012 = op.GetRobotPoseAtLie(0d, null, adjustArgs: false);

			var modelCS = csFlat;

			var p013 = new BRobotPose(op, EGripStage.Insert) { ModelCS = modelCS, GripperArgs = wide, Holding = false, };

			var p013a = p013.ZMoved(10);  // Lifted Jaw opening
			p013a.GripperArgs = narrow;

			var p013b = p013a.XMoved(500);
			p013b.Kinematic = EKinematic.Inverse;

			var p013b1 = p013b.YRotated(-90).Moved(200, 0, 300);

			var p013f = p013.Clone();  // Alone on the table.
			p013f.Holding = true;
			// Extracts 300 along X and rises to 50 above the tip of the lie pose.
			p013f = p013f.Moved(300, 0, p012.TipCS.Org.Z - p013f.TipCS.Org.Z + 50);

			mHomePose = p013b1;

			AddStep(EBPhase.JawZLevel, p013b, 5, 25);
			AddStep(EBPhase.JawApproach, p013a, 5, 25);
			AddStep(EBPhase.JawContact, p013, 5, 25);
			AddStep(EBPhase.JawExtract, p013f, 5, 25);

			// Secure pose clears the operation's Y bound by 200 and rises 50.
			BRobotPose p014 = p012.Moved(0, -op.BoundAt0.YMax - 200, 50);

			// A wrist X component above 0.1 adds a swing step before securing.
			if(p012.WristVec.X > 0.1)
			{
				// Swing is necessary to get out from under the frame.

				var jf = new CoordSystem(new Point3(p013f.TipPt.X + 300, -300, 300), Vector3.YAxis, Vector3.XAxis);

				var p014a = p014.Clone();
				p014a.WristCS = jf;
				p014a.XSeed = jf.Org.X;
				p014a.Kinematic = EKinematic.Inverse;

				AddStep(EBPhase.JawSwing, p014a, 5, 25);
			}
			AddStep(EBPhase.JawSecure, p014, 5, 25);

			return steps;
		}

		/// <summary>
		/// Jaw pickup from a dispenser: approach from above the stack, contact, lift away along the
		/// shelf's Y axis, then swing home. When the sled position moved, a second swing restores
		/// it.
		/// </summary>
		List<IBSimStep> PickupWithJaw()
		{
			List<IBSimStep> steps = new();
			var op = mCell.Tech.FirstOp;  // Always do mouths with op[0] -- which is assumed to be entered in the world.

			void AddStep(EBPhase phase, BRobotPose pose, int speed = 5, int tolerance = 25)
			{
				pose.Speed = speed;
				pose.Tolerance = tolerance;
				steps.Add(new BSimStepNeo(this, phase, pose));
			}

			double[] HomingAxes(BRobotPose refP, double dAxis = double.NaN)
			{
				var home = (Shelf.IsSouth ? mCell.Home : mCell.HomeN).ToArray();
				home[0] = refP.Axes[0];
				home[4] = refP.Axes[4];
				if(!double.IsNaN(dAxis))
					home[4] = dAxis;
				return home;
			}

			// Part is solid on the table when the gripper is below these keyframes.
			var csFlat = PartXferXfm * Shelf.Xfm;
			var csStack = PartRestXfm * Shelf.Xfm * StackXfm;

			var p013Args = op.GripperArgs.ToArray();
			var gg = mCell.Gripper as BJawGrip;

			// When both are set, SledRight wins because it is applied last.
			if(SledLeft)
				p013Args[0] = gg.SledRange.Min;
			if(SledRight)
				p013Args[0] = gg.SledRange.Max;

			p013Args[2] = mCell.JawCloseAngle;

			var p013AJawClosed = p013Args.ToArray();

			p013AJawClosed[2] = BCellTech.JawOpenAngle;

			var home = CoordSystem.World * Shelf.Xfm;
			var modelCS = csFlat;

			var p013 = new BRobotPose(op, EGripStage.Insert) { ModelCS = modelCS, GripperArgs = p013Args, Holding = false, };

			// If the wrist points upward, rotate the jaws 180.

			if(p013.WristVec.Z > 0)
			{
				var bg = (mCell.Gripper as BJawGrip);
				// A wrist pointing up mirrors the jaw rotation, so an arg of 30 becomes
				// ForceRotation(150).
				p013Args[1] = bg.ForceRotation(180 - p013Args[1]);
				p013AJawClosed[1] = bg.ForceRotation(180 - p013AJawClosed[1]);
				p013 = new BRobotPose(op, EGripStage.Insert) { ModelCS = modelCS, GripperArgs = p013Args, Holding = false, };
			}

			// Approach offset is +10 when the rotation arg is zero and −10 otherwise.
			var dir = p013Args[1].IsZero() ? 10 : -10;
			var dispenser = (BDispenser)Shelf.Item;

			var p0132 = p013.ZMoved(dir);
			p0132.GripperArgs = p013AJawClosed;

			// Offsets follow the shelf's Y axis, with the sign reversed for inverted dispensers.
			var p013aboveStack = p0132.Moved(home.VecY * (dispenser.Inverted ? 100 : -100));
			var p013atStack = p013aboveStack.ZMoved(100);
			p013atStack.Kinematic = EKinematic.Forward;

			mHomePose = new(op, EGripStage.Insert) { Holding = false, Axes = HomingAxes(p013atStack, double.NaN), ModelCS = csStack, Kinematic = EKinematic.Forward, GripperArgs = p013AJawClosed };

			var p013hatStackWithPart = p013.Clone();
			p013hatStackWithPart.Holding = true;
			p013hatStackWithPart = p013hatStackWithPart.ZMoved(-20);

			var p013SwingOutAboveStackWithPart = p013hatStackWithPart.Moved(home.VecY * (dispenser.Inverted ? 400 : -400));
			var p013StackExitAsjWithPart = p013SwingOutAboveStackWithPart.ZMoved(100);

			// True when the closed-jaw sled position differs from the operation's. D axis is then
			// forced to 0 and a JawSwing2 step restores the operation's args.
			bool sledRotn = !p013AJawClosed[0].EQ(op.GripperArgs[0]);

			var p013SecureWithPart = new BRobotPose(op, EGripStage.Insert)
			{
				Axes = HomingAxes(p013StackExitAsjWithPart, sledRotn ? 0 : double.NaN),
				Kinematic = EKinematic.Forward,
				GripperArgs = p013Args
			};

			AddStep(EBPhase.JawSecure, p013atStack, 5, 25);
			AddStep(EBPhase.JawZLevel, p013aboveStack, 5, 25);
			AddStep(EBPhase.JawApproach, p0132, 5, 23);
			AddStep(EBPhase.JawContact, p013, 2, 21);
			AddStep(EBPhase.JawSeparate, p013hatStackWithPart, 5, 25);
			AddStep(EBPhase.JawExtract, p013SwingOutAboveStackWithPart, 5, 25);
			AddStep(EBPhase.JawSecure2, p013StackExitAsjWithPart, 5, 25);
			AddStep(EBPhase.JawSwing, p013SecureWithPart, 5, 25);
			if(sledRotn)
			{
				var p013SecureWithPartA = p013SecureWithPart.Clone();
				p013SecureWithPartA.GripperArgs = op.GripperArgs;
				AddStep(EBPhase.JawSwing2, p013SecureWithPartA, 5, 25);
			}
			return steps;
		}

		#endregion

		#region INotifyPropChanged Members

		/// <summary>
		/// Registration passes caller file and line through to BA.PWatch.
		/// </summary>
		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);

		public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);

		/// <summary>
		/// Notifies every handler registered through PWatch.
		/// </summary>
		public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

		#endregion

	}
}
