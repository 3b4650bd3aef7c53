/*
 * Models the last simulation stage of a part, where it is carried from its final bend (or from a
 * regrip when flipped) to a shelf or pallet position, released and the robot returns home. Drop,
 * rest and gripper transforms and the deposit bound are computed lazily, cached in nullable
 * fields, and thrown away by Invalidate and both Dirty overloads so the next read rebuilds them.
 * BuildSteps turns those transforms into robot poses for the part chosen by SimIndex, then shifts
 * the drop phases by that part's offset in the deposit plan. Stroke, gripper and separator checks,
 * and AppendCode, walk the plan's positions by temporarily changing SimIndex and restoring it
 * afterwards, and every SimIndex change rebuilds the steps. Shelf moves reach ShelfMoved only
 * while AddedToList has subscribed it.
 */
#pragma warning disable CA1708

using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Generic;

namespace Flux {
	public class BCDeposit : BCStage, IBSimStage, DorlaNiaStage, INotifyPropChanged, IAListItem {
		// DorlaNiaStage defaults (moved here from the interface)
		public string LeftIcon => "";
		public string RightIcon => "";

		/// <summary>
		/// Union of the part hull at every corner position of this deposit; Bound3.Empty means not
		/// yet computed.
		/// </summary>
		Bound3				_depositBound = Bound3.Empty;
		Matrix3				_gripperHoldXfm;
		E3Plane				_gripperPlane;
		/// <summary>
		/// Null in either transform field means the value must be rebuilt by the PartDropXfm
		/// getter.
		/// </summary>
		Matrix3				mPartDropXfm = Matrix3.Identity;
		Matrix3				mPartRestXfm = Matrix3.Identity;
		/// <summary>
		/// -1 means no regrip stage is linked.
		/// </summary>
		int					mRegripId = -1;

		BCComponent			_shelf;				//D even if shelf deleted
		/// <summary>
		/// Starts at int.MaxValue so the first read clamps it to the last part of this deposit.
		/// </summary>
		int					_simIndex = int.MaxValue;
		BSeparatorInfo		mSepInfo;

		bool				_selected;
		double				mInchDistance;
		float[]				mRegripStnPos;

		/// <summary>
		/// Per-cup leak flags from the last cup-leak evaluation; rebuilt only when a separator and
		/// a cup gripper are in use.
		/// </summary>
		ImmutableArray<bool> mLeakyCups = ImmutableArray<bool>.Empty;

		BCDeposit () { }

		//--------
		public BCDeposit (BCellTech owner, BCComponent shelf, CoordSystem partDropCS, CoordSystem partRestCS) : base(owner) {
			_shelf		= shelf;
			mPartDropXfm	= Matrix3.To(ref partDropCS);
			mPartRestXfm	= Matrix3.To(ref partRestCS);
			_oldShelfCS	= _shelf.Xfm.ToCS();
		}

		public override string ToString () {
			return Name;
		}

		//--------
		public int				NDeposit							=> (int)System.Math.Max(0, mCell?.Deposits.IndexOf(this) ?? 0);
		public event Action		XfmChanged;

		/// <summary>
		/// Returns true at the first overtravel found. Each corner of this deposit is checked in
		/// turn, and every step after the first is sampled 21 times, at t = 0, 0.05, … 1.0. The
		/// bound 1.00001 keeps t = 1.0 despite float rounding. The finally block puts SimIndex back
		/// even after the early return.
		/// </summary>
		public bool RobotStrokeError () {
			int oldSI = SimIndex;

			try {
				int nd = NDeposit;

				foreach (BDepositPlan.Item item in mCell.DPlan.Enum()) {
					if (item.Corner && item.NDeposit == nd) {
						SimIndex = item.NSpecific;

						foreach (IBSimStep	step in Steps.Skip(1)) {
							for (double t1 = 0.0; t1 < 1.00001; t1 += 0.05) {
								if (step.RobotPose(t1).AnyOvertravel)
									return true;
							}
						}
					}
				}
			} finally {
				SimIndex = oldSI;
			}

			return false;
		}

		//--------
		static readonly Dictionary<EBInput, EBInvalid> sMap = new Dictionary<EBInput, EBInvalid> {
			[EBInput.MappingPt]	= EBInvalid.RPath,
			[EBInput.Waypoint]	= EBInvalid.RPath,  
			[EBInput.GripCfg]	= EBInvalid.CCrash | EBInvalid.GripLeak | EBInvalid.Steps,
			[EBInput.GripShape]	= EBInvalid.GripLeak | EBInvalid.GripCrash | EBInvalid.Steps,
			[EBInput.GripXfm]	= EBInvalid.RPath | EBInvalid.GripXfm,
			[EBInput.GripPlane]	= EBInvalid.GripPlane,
			[EBInput.PartFlip]	= EBInvalid.RPath
		};

		/// <summary>
		/// The base class uses this table to turn a changed input into invalidation bits; for
		/// example, a GripXfm change clears both the robot path and the cached gripper transforms.
		/// </summary>
		protected override Dictionary<EBInput, EBInvalid> InvalidateMap => sMap;

		protected override void Invalidate (EBInvalid bit) {
			base.Invalidate(bit);

			// Nulling the transforms makes PartDropXfm, GripperPlane and GripperHoldXfm fetch
			// fresh values on their next read. Listeners are told at once.
			if (bit.Has(EBInvalid.GripXfm)) {
				mPartDropXfm	= null;
				_gripperPlane	= null;
				_gripperHoldXfm = null;
				XfmChanged?.Invoke();
			}

			if (bit.Has(EBInvalid.GripPlane))
				mCell.SanityCheckDeposits(true);
		}

		//--------
		[PostLoad]
		void PostLoad() {
			// Upgrades state loaded from older builds by clearing validity bits, so those checks
			// run again instead of trusting stored results.
			_oldShelfCS = _shelf.Xfm.ToCS();

			int bn = mCell.FXBuildNo;
			int BR = mCell.FXBuildRev;
			int ov = AuType.ObjVersion;

			if (BR < 37404)
				mCValid &= ~(EBCStatus.RobotStroke);

			if (BR < 40402)
				mCValid &= ~(EBCStatus.CellDeposit);

			if (bn < 424)
				mCValid &= ~EBCStatus.RobotPath;

			#pragma warning disable 618
			// Objects older than version 5 stored the transforms in a different frame; here they
			// are re-expressed by applying the shelf transform and then the inverse of its
			// floor-center transform.
			if (ov < 5) {
				mPartDropXfm	= PartDropXfm  * Shelf.Xfm * Shelf.FloorCenterXfm.GetInverse();
				mPartRestXfm	= PartRestXfm  * Shelf.Xfm * Shelf.FloorCenterXfm.GetInverse();
			}
			#pragma warning restore 618

			// Does nothing when there are no user waypoints. Otherwise it drops them, flags the
			// reset and invalidates the checks that depended on them.
			void ResetWaypoints() {
				if (mUWaypoints.IsBlank()) return;

				mUWaypoints.Clear();
				mFlags	|= EFlags.WaypointsReset;
				mCValid &= ~(EBCStatus.RobotStroke | EBCStatus.InvDepSlide | EBCStatus.RobotCrashes);
			}

			if (bn < 429)
				ResetWaypoints();
			
			// Masking with All minus the named bits clears only those bits and keeps every other
			// one.
			if (bn < 446)		//Deposit crash on Edge => deposit crash only
				mValid  &= EBStatus.All & ~(EBStatus.DepositCrash | EBStatus.EdgeCrash);

			if (bn < 463)		//Removed frame crash for deposits
				mValid  &= EBStatus.All & ~(EBStatus.FrameCrash);

			if (bn < 449 && mCell.DPlan.ByPile) {		//Validity logic changed for stack deposits
				mCValid &= ~(EBCStatus.RobotStroke | EBCStatus.InvDepSlide);
				ResetWaypoints();
			}

			if (bn < 519)
				mCValid &= EBCStatus.All & ~(EBCStatus.InverseSeparation);
		}

		//--------
		public Bound3 DepositBound {
			// With no corner items the bound stays empty, so it is recomputed on every read.
			get {
				if (_depositBound.IsEmpty) {
					int						nd		= NDeposit;
					Polyhedron				gp		= mCell.Tech.Model.ConvexHull;
					Matrix3					fxf		= Shelf.FloorCenterXfm;

					foreach (BDepositPlan.Item item in mCell.DPlan.Enum()) {
						if (item.Corner && item.NDeposit == nd) {
							// item.NDeposit equals nd here, so this deposit's own rest transform
							// is placed at the floor center and shifted by the item's offset.
							Matrix3 partRestXfm = mCell.Deposits[(int)item.NDeposit].PartRestXfm * fxf * Matrix3.Translation(item.Shift);
							_depositBound.Union(gp.GetBound(partRestXfm));
						}
					}
				}

				return _depositBound;
			}
		}

		/// <summary>
		/// Both values come from the grip source on first read and are cached until Dirty or a
		/// GripXfm invalidation nulls them.
		/// </summary>
		public Matrix3		GripperHoldXfm	=> _gripperHoldXfm	?? (_gripperHoldXfm	= this.GetGripSource().GripperHoldXfm);
		public E3Plane		GripperPlane	=> _gripperPlane	?? (_gripperPlane	= this.GetGripSource().GripperPlane);

		//--------
		public BCComponent	Shelf {
			// The setter does nothing for the same instance. It flags the new shelf as a deposit,
			// records its frame as the base for ShelfMoved, and tells the deposit expert about the
			// change by the route the plan pattern requires.
			get => _shelf;
			set {
				if (ReferenceEquals(_shelf, value)) return;

				// The ShelfMoved handler is moved to the new shelf only inside this branch, that
				// is, only when a shelf was set before.
				if (_shelf != null) {
					_shelf.XfmChanged -= ShelfMoved;
					_shelf.ForDeposit = false;
					value.XfmChanged += ShelfMoved;
				}

				(_shelf = value).ForDeposit = true;
				_oldShelfCS = _shelf.Xfm.ToCS();

				switch (mCell.DPlan.Pattern) {
					case EBDeposit.ByPile:
					case EBDeposit.ByStack:
					case EBDeposit.InclinedPair:	mCell.DepositExpert.PalletChanged();  break;
					default:						mCell.DepositExpert.Shelf = value;  break;
				}

				Dirty();
			}
		}

		[AuInclude]
		int	ShelfIndex {
			// Exposes the shelf as its position in the cell's component list. The setter writes
			// the field directly and so skips the subscriptions and notifications of Shelf.
			get => mCell.Components.IndexOf(_shelf);
			set => _shelf = mCell.Components[value];
		}

		//--------
		public BCRegrip Regrip {
			// Enumerable.First throws if no regrip in the cell has the stored id.
			get {
				if (RegripId == -1)
					return null;

				return mCell.Regrips.First(a => a.UID == RegripId);
			}
		}

		public int RegripId {
			get => mRegripId; 
			set => mRegripId = value;
		}

		//--------
		public BSeparatorInfo SeparatorInfo {
			// The info object is created on demand only when the plan uses separators; otherwise
			// it can remain null.
			get {
				if (mSepInfo == null && mCell.DPlan.UsesSeparator)
					mSepInfo = new BSeparatorInfo(this);

				return mSepInfo;
			}

			set {
				mSepInfo = value;
				this.Dirty(EBCStatus.DepositUnstable);
			}
		}

		public bool UsingSeparator => SeparatorInfo?.Used ?? false;

		/// <summary>
		/// Falls back to 1 when there is no separator info.
		/// </summary>
		public double SeparatorWeight => SeparatorInfo?.Sheet.Weight ?? 1;

		//--------
		public override EBStatus RawState {
			// The stroke flag is sampled before the base call. ExtendedStrokeCheck runs here only
			// for its side effect of updating the stroke state; its result is not used.
			get {
				bool st = !mCValid.Has(EBCStatus.RobotStroke);
				var rc = base.RawState;
				if (st) ExtendedStrokeCheck();
				return rc;
			}
		}

		/// <summary>
		/// Adds the separately computed status bits to the base state, including a stroke error
		/// from the extended per-corner check when that check was stale.
		/// </summary>
		public override EBCStatus CRawState {
			get {
				bool st = !mCValid.Has(EBCStatus.RobotStroke);
				var res = base.CRawState;
				if (st && ExtendedStrokeCheck())
					res |= EBCStatus.RobotStroke;

				if (!Cell.DPlan.Stable)		res |= EBCStatus.DepositUnstable;
				if (WarnDepositNearRail)	res |= EBCStatus.DepositNearRail;
				if (ErrCellDeposit)			res |= EBCStatus.CellDeposit;
				if (ErrGripperWeak)			res |= EBCStatus.GripperWeak;
				if (ErrCupLeaking)			res |= EBCStatus.CupLeaking;
				if (WarnCupNearHole)		res |= EBCStatus.CupNearHole;
				if (ErrGripperDepositSim)	res |= EBCStatus.GripperDepositSim;

				return res;
			}
		}

		public bool ErrCellDeposit		=> mCell.CellDepositCrash.AnyTrue();

		/// <summary>
		/// Cached in the status bits. The gripper is too weak when a separator sheet is in use and
		/// weighs more than the gripper's payload for the current grip configuration.
		/// </summary>
		public bool ErrGripperWeak {
			get {
				if (!Valid(EBCStatus.GripperWeak)) {
					bool	bad = UsingSeparator && SeparatorInfo.Sheet.Weight > mCell.Gripper.GetPayload(mCell.Settings, this.GetGripSource().GripConfig);
					Set(EBCStatus.GripperWeak, bad);
				}

				return Get(EBCStatus.GripperWeak);
			}
		}

		/// <summary>
		/// Evaluated only for basket pallets. Each corner is tried in turn, and its validity bit is
		/// cleared first so ErrGripperDeposit recomputes for that position. The first failure stops
		/// the loop. SimIndex is restored afterwards.
		/// </summary>
		public bool ErrGripperDepositSim {
			get {
				if (!Valid(EBCStatus.GripperDepositSim)) {
					Set(EBCStatus.GripperDepositSim, false);

					if (Shelf.Item is BPallet pallet && pallet.IsBasket) {
						int oldSI = SimIndex;
						foreach (BDepositPlan.Item item in mCell.DPlan.Enum()) {
							if (item.Corner && NDeposit == item.NDeposit) {
								SimIndex = item.NSpecific;
								mCValid &= ~EBCStatus.GripperDepositSim;
								if (ErrGripperDeposit) {
									Set(EBCStatus.GripperDepositSim, true);
									break;
								}
							}
						}

						SimIndex = oldSI;
					}
				}

				return Get(EBCStatus.GripperDepositSim);
			}
		}

		/// <summary>
		/// Leak and near-hole are computed together from one cup-gripper query and cached as two
		/// status bits, so both are false when no separator or cup gripper is in use.
		/// </summary>
		public bool ErrCupLeaking {
			get {
				if (!Valid(EBCStatus.CupLeaking)) {
					bool		leak	= false;
					bool		nearHole	= false;

					if (UsingSeparator && Cell.Gripper is BCupGrip cg) {
						(bool[] cups, bool hole) = cg.GetLeakyCups(SeparatorInfo, this.GetGripSource());
						mLeakyCups	= cups.ToIArray();
						leak		= mLeakyCups.AnyTrue();
						nearHole		= hole;
					}
					
					Set(EBCStatus.CupLeaking, leak);
					Set(EBCStatus.CupNearHole, nearHole);
				}

				return Get(EBCStatus.CupLeaking);
			}
		}

		public bool WarnCupNearHole {
			get {
				// Reading ErrCupLeaking first makes sure the shared near-hole bit is current.
				_ = ErrCupLeaking;

				return Get(EBCStatus.CupNearHole);
			}
		}

		public ImmutableArray<bool> LeakyCups {
			get {
				// Refreshes the cup evaluation so the returned flags match the current state.
				_ = ErrCupLeaking;

				return mLeakyCups;
			}
		}

		/// <summary>
		/// Warns only on BM5000 cells with a south shelf, when the deposit bound reaches past the
		/// elbow's minimum Y.
		/// </summary>
		public bool WarnDepositNearRail => mCell is BM5000Tech tech && Shelf.IsSouth && DepositBound.YMax > tech.ElbowMinY;

		//--------
		public bool PartFlipped {
			// Set reports a change; only a real change dirties the stage.
			get => Get(EFlags.PartFlipped);

			set {
				if (Set(EFlags.PartFlipped, value))
					Dirty();
			}
		}

		public bool IsSelected {
			get => _selected;

			set {
				// The selection event fires only when the value actually changes.
				if (BA.Set(ref _selected, value))
					PFire(EProp.Selection);
			}
		}


		public double InchDistance {
			get => mInchDistance;
			set => mInchDistance = value;
		}

		//--------
		BendOp _lastBend;
		public BendOp LastBend => _lastBend;

		//--------
		public Matrix3 PartDropXfm {
			get {
				if (mPartDropXfm == null) {
					(mPartDropXfm, mPartRestXfm, bool flipped) = mCell.DepositExpert.GetDropAndRest(this);
					Set(EFlags.PartFlipped, flipped);
				}
				return mPartDropXfm;
			}
			set => FX.Set(ref mPartDropXfm, value, Dirty);
		}

		public Matrix3 PartRestXfm {
			get {
				_ = PartDropXfm;
				return mPartRestXfm;
			}
			set => FX.Set(ref mPartRestXfm, value, Dirty);
		}

		/// <summary>
		/// A null array means this deposit uses the cell's shared default. Assigning a default or
		/// empty array returns to that default. A write also marks this stage and the final bend
		/// operation dirty and flags the program code for regeneration.
		/// </summary>
		public ImmutableArray<float>		RegripStnPos {
			get {
				if (mRegripStnPos != null)
					return mRegripStnPos.ToIArray();

				return Tech.Cell.RegripStnHome;		//sharing default
			}
			set {
				mRegripStnPos = value.IsDefaultOrEmpty ? null : value.ToArray();

				Dirty(EBDirty.Steps | EBDirty.Crashes);
				Tech.Ops.Final().Dirty(EBDirty.Steps | EBDirty.Crashes);
				Tech.CodeDirty = true;
			}
		}

		//--------
		public int SimIndex {
			// Clamped on every read to 0 … CParts-1; for example, with 4 parts the initial
			// int.MaxValue reads as 3. The setter compares against the raw field and rebuilds
			// steps only on a change.
			get {
				_simIndex = _simIndex.Clamp(0, mCell.DPlan.CParts(NDeposit)-1);
				return _simIndex;
			}

			set {
				if (value == _simIndex) return;

				_simIndex = value;
				ResetSteps();
			}
		}

		/// <summary>
		/// Turns each kind of change into the caches and check results it affects. Step, gripper or
		/// crash changes finish with the full Dirty.
		/// </summary>
		public void Dirty(EBDirty dirty) {
			if (dirty.Has(EBDirty.Components | EBDirty.DepositReset))
				mCell.CellDepositCrash = null;

			// A gripper or reset change drops every cached transform and the bound. For jaw
			// grippers, a gripper transform change also clears the plan part's canonical drop
			// frame so it is derived again.
			if (dirty.Has(EBDirty.GripperXfm | EBDirty.DepositReset)) {
				_gripperHoldXfm = null;
				_gripperPlane	= null;
				mPartDropXfm	=
				mPartRestXfm	= null;
				_depositBound	= Bound3.Empty;

				BDepositPlan.Part part = mCell.DPlan.Parts.SafeGet(NDeposit);

				if (part != null && dirty.Has(EBDirty.GripperXfm) && mCell.UsingJawGripper) 
					part.CanonicalDropCS = CoordSystem.Nil;

				ResetSteps();
				XfmChanged?.Invoke();
			}

			// A new separator sheet invalidates the weight and leak checks and resets the plan
			// pitch, since the sheet changes the spacing.
			if (dirty.Has(EBDirty.SeparatorSheet)) {
				mCValid &=	~(EBCStatus.GripperWeak | EBCStatus.CupLeaking);

				mCell.DPlan.ResetPitch();
				Tech.PFire(EProp.Frame);
				ResetSteps();

				mCell.Redraw();
			}

			if (dirty.Has(EBDirty.ACBLaser))
				Invalidate(EBStatus.ACBLaserCrash, EBCStatus.ACBCrashes);

			if (dirty.Has(EBDirty.GripperXfm | EBDirty.Crashes | EBDirty.DepositReset))
				Invalidate(NBendCrash.Gamut, NBendCrash.CGamut | EBCStatus.GripperDepositSim);

			if (dirty.Has(EBDirty.Components))
				Invalidate(EBStatus.OK, EBCStatus.CellCrashes);

			if ((dirty & (EBDirty.Steps | EBDirty.Gripper | EBDirty.Crashes)) != 0)
				Dirty();
		}

		/// <summary>
		/// Drops the gripper caches and the deposit bound, invalidates crash results and steps,
		/// then notifies listeners and redraws. It runs as the tail of several setters and of
		/// Dirty(EBDirty).
		/// </summary>
		public override void Dirty() {
			_gripperHoldXfm	= null;
			_gripperPlane	= null;

			Invalidate(NBendCrash.Gamut, NBendCrash.CGamut | EBCStatus.RobotCrashes);
			_depositBound	= Bound3.Empty;
			ResetSteps();

			XfmChanged?.Invoke();
			mCell.Redraw();
		}

		//--------
		public void Dump (TextWriter tw) {
			// Formats a frame as its rounded origin and the heading of its X axis; for example,
			// VecX (0,1) gives 90°.
			string Describe (CoordSystem cs) {
				double aa		= System.Math.Atan2(cs.VecX.Y, cs.VecX.X).R2D();
				return $"({cs.Org.X.ToS(0)},{cs.Org.Y.ToS(0)})~{aa.ToS(0)}°";
			}

			// Deposits are shown one-based.
			tw.WriteLine("[Deposit {0}]", NDeposit+1);
			tw.Write	("  Shelf={0}",      _shelf.Item.Name);
			if (PartFlipped) tw.Write("  Flipped");
			tw.WriteLine();

			tw.WriteLine("  DropXfm={0}", PartDropXfm.ToCS().ToS());
			tw.WriteLine("  RestXfm={0}", PartRestXfm.ToCS().ToS());

			var	sinfo = SeparatorInfo;
			if (sinfo != null && sinfo.Used) {
				tw.Write		("  Separator=" + sinfo.Sheet.Name + "  Grip=" + Describe(sinfo.GripperCS));
				tw.WriteLine	("  Pick=" + Describe(sinfo.PickPos) + "  Drop=" + Describe(sinfo.DropPos));
			}

			if (State != 0)  tw.WriteLine("  State={0}",  State. ToString().Replace(" ", ""));
			if (CState != 0) tw.WriteLine("  CState={0}", CState.ToString().Replace(" ", ""));
		}

		//--------
		public string		Name		=> NavTag.Replace("D", 5001.XL());
		/// <summary>
		/// One-based position of this deposit in the cell, prefixed with D.
		/// </summary>
		public string		NavTag		=> "D" + (Cell.Deposits.IndexOf(this) + 1);
		public object		Section		=> null;
		public object		Tooltip		=> Hub.MakeTooltip(this);
		public void			OnClick()	=> BHub.Selection = this;

		//--------
		public override void AppendCode (StringBuilder sb) {
			void TWL(string s) => sb.AppendLine(s);

			// SimIndex is stepped through the parts to be emitted and restored at the end.
			int oldSI = SimIndex;
			int offset = 1;
			int d = NDeposit, labelStart = d;

			if (mCell.DPlan.IsBasket)
				offset = mCell.DPlan.CPartsPerLayer(d);
			
			// Separator-sheet steps are left out of the unload programs and emitted separately
			// below.
			Predicate<IBSimStep> pred = a => a.Phase.IsSepSheet(this);

			// Basket plans emit one UNLOAD_SHEET program per part in a layer, other plans emit
			// one. Labels count up from NDeposit with three digits, so deposit index 2 starts at
			// UNLOAD_SHEET_003.
			for (int si = 0; si < offset; si++) {
				SimIndex = si;
				Steps.ForEach(a => a.BCPoint = null);
				TWL("//");
				TWL($"PROGRAM UNLOAD_SHEET_{++labelStart:000}");

				if (PartFlipped)
					Regrip?.AppendCode(sb);

				foreach (IBSimStep step in Steps.Except(pred))
					step.AppendCode(sb);

				TWL("END_PROGRAM");

				// Separator steps are emitted once, on the first pass, starting from the part
				// position of the last generated step.
				if (mCell.DPlan.Parts[d].Separator && si == 0) {
					var steps = new List<IBSimStep>();
					AddSeparatorSteps(steps, Steps.Final().RobotPose(1).PartXfm);
					steps.ForEach(a => a.BCPoint = null);
					TWL("//");
					TWL("PROGRAM LOAD_LAYER_003");

					// AddSeparatorSteps adds five pick steps before SepSecure3, so index is 5. The
					// pick half goes into LOAD_LAYER_003 and the drop half into a further
					// UNLOAD_SHEET program.
					int index = steps.FindIndex(a => a.Phase == EBPhase.SepSecure3);
					foreach (IBSimStep step in steps.Take(index))						//first half
						step.AppendCode(sb);

					TWL("END_PROGRAM");
					TWL("//");
					TWL($"PROGRAM UNLOAD_SHEET_{++labelStart:000}");

					foreach (IBSimStep step in steps.Skip(index))						//second half
						step.AppendCode(sb);

					TWL("END_PROGRAM");
				}
			}

			SimIndex = oldSI;
		}

		//--------
		readonly static EBPhase[]	sShiftable = {
										EBPhase.DropSafe, 
										EBPhase.DropApproach, 
										EBPhase.DropRelease, 
										EBPhase.DropRetreat, 
										EBPhase.DropRetreat2, 
										EBPhase.DropHome
									};

		/// <summary>
		/// Starts from a copy of the previous stage's final pose and places the model at the drop
		/// position in world space.
		/// </summary>
		public BRobotPose PoseAtDrop {
			get {
				IBSimStep step		= mCell.Tech.GetPrevSimStage(this).Steps.Final();
				BRobotPose	dp		= step.RobotPose(1).Clone();
				dp.ModelCS			= PartDropXfm * Shelf.FloorCenterXfm;

				// For a jaw gripper on a simple plan with the wrist up, the rotation argument is
				// mirrored as 180 minus its value; for example, 30 becomes ForceRotation(150).
				if (mCell.Gripper is BJawGrip jg && mCell.DPlan.IsSimple && dp.WristUp) {
					var argss = dp.GripperArgs;
					dp.GripperArgs = argss.SetItem(1, jg.ForceRotation(180 - argss[1]));
				}

				return dp;
			}
		}

		//--------
		private void AddSeparatorSteps (List<IBSimStep> steps, Matrix3 partXfm) {
			// Appends ten steps: five that pick a separator sheet and five that lay it over the
			// part.
			mCell.DepositExpert.AddSeparatorShelf(true);
			BSeparatorInfo sepInfo		= SeparatorInfo;
			CoordSystem	gripperCS		= sepInfo.GripperCS;
			Matrix3	mxf					= Matrix3.To(ref gripperCS);
			CoordSystem	tipPick			= (mxf * sepInfo.PickXfmInMCSpace(3)).ToCS();
			BDepositPlan plan			= mCell.DPlan;
			// In by-layer mode the sheet index is the layer number; for example, SimIndex 7 with 4
			// parts per layer gives 1.
			int	idx						= SimIndex;	if (sepInfo.Mode == BSeparatorInfo.EMode.ByLayer) idx /= plan.CPartsPerLayer(NDeposit);
			// The drop frame is lifted 3 along Z above the computed sheet position.
			CoordSystem tipDrop			= (mxf * sepInfo.DropXfmInMCSpace(idx)).ToCS() + Geo.V3(0, 0, 3);
			BendOp		op				= mCell.Tech.Ops.Final();
			bool		south			= Shelf.IsSouth;

			// Only speed and tolerance are applied to the pose.
			void AddStep(EBPhase phase, BRobotPose pose, int speed = 5, int tolerance = 25, ECoordSys basis = ECoordSys.Stack, int offset = 0) {
				pose.Speed		= speed;
				pose.Tolerance	= tolerance;

				steps.Add(new BSimStepNeo(this, phase, pose));
			}

			#region 7000
			// Pick sequence: home above the pick, 100 above it, contact, 50 up holding the sheet,
			// then home still holding.
			BRobotPose	piH			= new BRobotPose(op, EGripStage.Last) { Holding = false, TipCS = tipPick,  PartXfm = partXfm };
			BRobotPose	piHA		= piH.ZMoved(100);			piHA.Kinematic = EKinematic.Forward;
			BRobotPose	piHH		= piHA.AtHome(south);
			
			BRobotPose	piC			= piH.ZMoved(50);			piC.SepHolding = true;
			BRobotPose	piCH		= piC.AtHome(south);		piCH.SepHolding = true;

			AddStep(EBPhase.SepSecure1,		piHH,	5,	tolerance: 25,	basis: ECoordSys.Area,	offset: 4);
			AddStep(EBPhase.SepApproach,	piHA,	3,	tolerance: 25,	basis: ECoordSys.Stack,	offset: 4);
			AddStep(EBPhase.SepContact,		piH,	3,	tolerance: 21,	basis: ECoordSys.Stack,	offset: 4);
			AddStep(EBPhase.SepLift,		piC,	1,	tolerance: 23,	basis: ECoordSys.Stack,	offset: 4);
			AddStep(EBPhase.SepSecure2,		piCH,	3,	tolerance: 25,	basis: ECoordSys.Area,	offset: 4);
			#endregion
			#region 6800
			// Drop sequence: home holding the sheet, 100 above the drop, touch with zero
			// tolerance, 100 above again, then home with the sheet released.
			BRobotPose	dr			= piH.Clone();	dr.TipCS = tipDrop;
     
			BRobotPose	drH1		= dr.ZMoved(100);			drH1.SepHolding = true;	drH1.Kinematic = EKinematic.Forward;
			BRobotPose	drHH		= drH1.AtHome(south);		drHH.SepHolding = true;
			BRobotPose	drA			= dr.ZMoved(100);
			BRobotPose	drAH		= drH1.AtHome(south);		drAH.SepHolding = false;
			BRobotPose	drH			= dr;					drH.SepHolding = true;
			
			AddStep(EBPhase.SepSecure3,	drHH,	3,	tolerance: 25,	basis: ECoordSys.Area);
			AddStep(EBPhase.SepOverPart,drH1,	3,	tolerance: 25,	basis: ECoordSys.Stack);
			AddStep(EBPhase.SepTouchPart,drH,	1,	tolerance: 0,	basis: ECoordSys.Stack);
			AddStep(EBPhase.SepAfterPart, drA,	5,	tolerance: 25,	basis: ECoordSys.Stack);
			AddStep(EBPhase.SepHome,	drAH,	5,	tolerance: 25,	basis: ECoordSys.Area);
			#endregion
		}

		//--------
		protected override List<IBSimStep> BuildSteps () {
			// The shelf frame is recorded so a later ShelfMoved compares against the frame these
			// steps were built from.
			_oldShelfCS					= _shelf.Xfm.ToCS();
			List<IBSimStep>		steps	= new List<IBSimStep>();
			BendOp				op		= _lastBend = mCell.Tech.LastOp;

			bool 				less	= mCell.IsCell7000;
			BCellTech	cell			= mCell;
			Matrix3		pxf				= PartRestXfm * Shelf.FloorCenterXfm;
			IBSimStage			source	= op;

			if (PartFlipped)
				source = Regrip ?? source;

			// When the part is flipped, the steps start from the regrip's last pose if a regrip
			// exists, otherwise from the last bend.
			IBSimStep			lbs				= source.Steps.Final();
			int					dn				= NDeposit;
			BDepositPlan		plan			= mCell.DPlan;
			bool				inclined		= plan.IsInclined;
			// Front-wall height and floor tilt are used only for inclined plans on pallets where
			// the value exceeds 1.
			bool				frontalWall		= inclined && Shelf.Item is BPallet { FrontWallHeight: > 1 };
			double				fwh				= frontalWall ? ((BPallet)Shelf.Item).FrontWallHeight : 0;
			double				floorTilt 		= (plan.IsInclined && Shelf.Item is BPallet { FloorTilt: > 1 } pal) ? pal.FloorTilt : 0;

			ImmutableArray<double>	gripArgs	= lbs.RobotPose(1).GripperArgs.ToIArray();
			ImmutableArray<double>	dropArgs	= gripArgs;
			ImmutableArray<double>	approachArgs = gripArgs;

			// Jaw grippers mirror the rotation for flipped parts, and approach with the jaw opened
			// to the cell's open angle.
			if (mCell.Gripper is BJawGrip jg) {
				if (PartFlipped) dropArgs	= dropArgs.SetItem(1, jg.ForceRotation(180 - dropArgs[1]));
				approachArgs				= dropArgs.SetItem(2, BCellTech.JawOpenAngle);
			}

			BRobotPose			rpd				= PoseAtDrop;

			if (mCell.Gripper is BGripperS) {		//for glass gripper, we use the correct hexagon angle
				BCellUtil.AdjustGripperArgs(rpd, mCell.Gripper, !Shelf.IsSouth ^ AltGripper);
				approachArgs = dropArgs = rpd.GripperArgs.ToIArray();
			}

			// For pile plans the part bound grows by the pile's height; for example, Pitch.Z 10
			// with Qty.Z 3 adds 20.
			Bound3				pb				= rpd.GetLocalPartBound(op.OnePoseSheet);

			if (plan.ByPile && plan.Qty.Z > 1)
				pb.ZMax += (float)(plan.Pitch.Z * (plan.Qty.Z - 1));

			// Retreat pose: basket 50 up; jaw gripper 50 along the wrist Y; inclined backed off
			// along local Z; otherwise backed off along the wrist by min(rounded ZMin - 10, -50),
			// so ZMin -80 gives -90 and ZMin 0 gives -50.
			BRobotPose			rpr;

			if (plan.IsBasket)
				rpr	= rpd.ZMoved(50);
			else if (mCell.UsingJawGripper) {
				rpr	= rpd.Moved(rpd.WristCS.VecY * 50);
				approachArgs = approachArgs.SetItem(1, rpd.GripperArgs[1]);
			} else if (inclined)
				rpr = rpd.LocalZMoved(frontalWall ? -25 : -50);						//inclined
			else {
				rpr = rpd.Moved(rpd.WristVec * Math.Min(pb.ZMin.RoundN() - 10, -50));
				if (plan.ByPile && plan.Qty.Z > 1)										//for by pile legacy deposit, called stacks
					rpr = rpr.ZMoved(plan.Pitch.Z * (plan.Qty.Z - 1));
			}

			// The retreat pose releases the part and takes the approach gripper arguments.
			rpr.Holding		= false;
			rpr.ModelCS		= pxf;													//only arises if shelf has rotated since simx done

			rpr.GripperArgs	= (IReadOnlyList<double>)approachArgs;

			// The home pose keeps the cell home axes except axes 0 and 4, which come from the
			// retreat pose.
			var	home		= cell.Home.ToArray();
			home[0]			= rpr.Axes[0];
			home[4]			= rpr.Axes[4];

			var	drop		= new BRobotPose(op, EGripStage.Last) { Holding = false, Axes = home, Kinematic = EKinematic.Forward, ModelCS = pxf, GripperArgs = (IReadOnlyList<double>)dropArgs };
			
			//if an underneath deposit, shift our bound up so code curves not generated
			if ((!plan.TwoParts && plan.Qty.Y == 1) || plan.IsBasket)
				pb = new Bound3(0, 0, 0, 0, 0, 0);						//cheating a bit - same result as using !cell.DPlan.Pre2019, but simpler

			// For tilted floors the approach lift follows the tilt; for example, 10° without a
			// pair gives 50·tan 10° + 5 ≈ 13.8.
			bool inclinedPair	= plan.IsInclinedPair;
			double ax			= inclinedPair ? 0 : 50;

			if (floorTilt > 0) 
				ax				= (inclinedPair ? 100 : 50) * Math.Tan(floorTilt.D2R()) + 5;

			BRobotPose drl		= inclined ? rpr.LocalZMoved(frontalWall ? -25 : inclinedPair ? -100 : -50).ZMoved(ax)  : rpd.ZMoved(50);
			// The non-inclined safe pose sits max(part bound span + 20, 150) above the drop; for
			// example, a span of 200 gives 220.
			BRobotPose drs		= inclined ? drl.LocalZMoved(frontalWall ? -25 : -250).ZMoved(frontalWall ? fwh : 100)	: rpd.ZMoved((pb.ZSpan.Length + 20).Max(150));	//extra height for pallet stack

			drs.Kinematic		= EKinematic.Forward;
			BRobotPose aloftA	= cell.GetOverarmPose(rpd, !Shelf.IsSouth, true);
			BRobotPose aloftF	= cell.GetOverarmPose(lbs.RobotPose(1), true, true);
			aloftF.Kinematic	= EKinematic.Inverse;
			aloftF.GripperArgs	= (IReadOnlyList<double>)gripArgs;

			void AddStep(EBPhase phase, BRobotPose pose, ECoordSys basis = ECoordSys.Stack, int speed = 5, int tolerance = 25) {
				pose.CGBend		= op.SeqNo + 1;
				pose.Speed		= speed;
				pose.Tolerance	= tolerance;

				steps.Add(new BSimStepNeo(this, phase, pose));
			}

			// Cells with IsCell7000 get a short drop, retreat and fixed-point retreat; other cells
			// get the full aloft, approach, release and retreat sequence.
			if (less) {
				rpd.XSeed = rpd.WristCS.Org.X + 300;
				AddStep(EBPhase.DropApproach,	rpd,	ECoordSys.Stack,	5,	tolerance: 25);		//drop 
				drs.XSeed = drs.WristCS.Org.X + 300;
				AddStep(EBPhase.DropRetreat,	drs,	ECoordSys.Stack,	5,	tolerance: 25);		//up & over to retreat
				BRobotPose dr2 = drs.Clone();
				dr2.WristCS = new CoordSystem(new Point3(-800, -600, 250), Vector3.XAxis, -Vector3.YAxis); 
				AddStep(EBPhase.DropRetreat2,	dr2,	ECoordSys.Stack,	5,	tolerance: 25);		//up & over to retreat
			} else {
				AddStep(EBPhase.DropAloftFore,	aloftF,	ECoordSys.BendTool,	5,	tolerance: 25);	//based on layer (and spill section?)
				AddStep(EBPhase.DropAloftAft,	aloftA,	ECoordSys.Area,		5,	tolerance: 25);	//when aload, ready for free travel below stroke really?
				AddStep(EBPhase.DropSafe,		drs,	ECoordSys.Stack,	5,	tolerance: 25);	//center up above deposit column
				AddStep(EBPhase.DropApproach,	drl,	ECoordSys.Stack,	3,	tolerance: 25);	//above deposit pallets
				AddStep(EBPhase.DropRelease,	rpd,	ECoordSys.Stack,	1,	tolerance: 0);	//drop 
				AddStep(EBPhase.DropRetreat,	drs,	ECoordSys.Stack,	5,	tolerance: 25);	//up & over to retreat

				// Pallets with a front wall get an extra rise of wall height minus the
				// gripper-to-part gap plus 50.
				if (frontalWall) {		//inclined pallet with >0 wall height we go up additional distance
					var	db0 = drs.GetGripperBound();
					var	db1 = drs.GetPartBound(op.OnePoseSheet);
					float diff = db0.ZMin - db1.ZMin;
					AddStep(EBPhase.DropRetreat2,	drs.ZMoved(fwh - diff + 50),	ECoordSys.Stack,	5,	tolerance: 25);	//up & over to retreat
				}

				// When the wrist is not pointing mostly down, the robot rises until the gripper
				// bottom clears the part top by 25.
				if (-drs.WristVec.Z < 0.5 && !mCell.UsingJawGripper && !plan.IsInclined) {	//wrist down like jaw or not a dep under => down a little
					var	db0 = drs.GetGripperBound();
					var	db1 = drs.GetPartBound(op.OnePoseSheet);
					AddStep(EBPhase.DropRetreat2,	drs.ZMoved((db1.ZMax - db0.ZMin + 25).RoundN()),	ECoordSys.Stack,	5,	tolerance: 25);	//up & over to retreat
				} else if (mCell.UsingJawGripper && !plan.IsBasket)
					AddStep(EBPhase.DropRetreat2,	drs.ZMoved(50),	ECoordSys.Stack,	5,	tolerance: 25);		//upo & over to retreat

				// Shelves that are not south add an extra home-area pose before the final home.
				if (!Shelf.IsSouth)
					AddStep(EBPhase.DropRetreat2,	drop.AtHome(false),	ECoordSys.Stack,	5,	tolerance: 25);	//recalibrate on way
				
				AddStep(EBPhase.DropHome,		drop,	ECoordSys.Area,		5,	tolerance: 25);	//normal home

				// Separator steps are added after the last part of a layer, for example SimIndex 3
				// or 7 with 4 parts per layer, after every part in by-part mode, or always while a
				// waypoint is being edited.
				bool needSepSteps = false;
				if (plan.Parts[dn].Separator) {
					needSepSteps = mCell.EditingWaypoint || SimIndex % plan.CPartsPerLayer(NDeposit) == plan.CPartsPerLayer(NDeposit) - 1;		//last part in layer
					if (SeparatorInfo.Mode == BSeparatorInfo.EMode.ByPart)
						needSepSteps = true;
				}

				if (needSepSteps) {
					AddSeparatorSteps(steps, drop.PartXfm);
				}
			}

			// User waypoints are inserted before shifting so they move with their anchor phases.
			steps.InsertCustom(this, mUWaypoints);

			// The offset comes from the plan item matching this deposit and SimIndex;
			// Enumerable.First throws if there is none.
			var xfm = Matrix3.Translation(plan.Enum().First(a => a.NDeposit == NDeposit && a.NSpecific == SimIndex).Shift);

			// Custom steps are judged by their anchor phase. Drop-home and separator steps are
			// shifted with compensation.
			foreach (IBSimStep step in steps) {
				var phase = step.Phase;
				if (phase.IsCustom())
					phase = mUWaypoints[phase].Anchor;

				if (sShiftable.Contains(phase) || phase.IsSepSheet(this)) {
					bool compensate = step.Phase == EBPhase.DropHome || step.Phase.IsSepSheet(this);
					switch(step) {
						case BCustomSimStep cs:		cs.ShiftStep(xfm, compensate);  break;
						case BSimStepNeo	sn:		sn.ShiftStep(xfm, compensate);  break;
					}
				}
			}

			return steps;
		}

		//--------
		bool ExtendedStrokeCheck () {
			// Tests each corner position for stroke errors and stops once one is found. It then
			// restores SimIndex and marks the stroke result valid.
			NBendCrash	crasher = mCell.Tech.Crasher;

			int oldSI = SimIndex;
			int nd = NDeposit;
			foreach (BDepositPlan.Item	item in mCell.DPlan.Enum()) {
				if (item.Corner && item.NDeposit == nd) {
					if (mCState.Has(EBCStatus.RobotStroke))
						break;

					SimIndex = item.NSpecific;
					mCState |= crasher.TestStage(this, EBStatus.OK, EBCStatus.RobotStroke).Item2;
				}
			}

			SimIndex = oldSI;
			mCValid |= EBCStatus.RobotStroke;

			return mCState.Has(EBCStatus.RobotStroke);
		}

		//WPF stuff -------------
		private PropChangedHandler mPCHandler;

		/// <summary>
		/// Caller file and line are passed along with the handler to BA.PWatch.
		/// </summary>
		public void PWatch (PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) {
			BA.PWatch(ref mPCHandler, handler, file, line);
		}

		public void PUnwatch (PropChangedHandler handler) {
			BA.PUnwatch(ref mPCHandler, handler);
		}

		public void PFire (EProp prop) {
			mPCHandler.Fire(this, prop);
		}

		/// <summary>
		/// Shelf move notifications are tied to membership in the list.
		/// </summary>
		public void AddedToList			() => _shelf.XfmChanged += ShelfMoved;
		public void RemovingFromList	() => _shelf.XfmChanged -= ShelfMoved;

		/// <summary>
		/// The shelf frame at the last build or move, used as the baseline for ShelfMoved.
		/// </summary>
		private CoordSystem _oldShelfCS;

		void ShelfMoved () {
			CoordSystem newShelfCS = _shelf.Xfm.ToCS();

			// A turn where the cosine drops below 0.99 (about 8°) makes the deposit expert
			// recompute.
			if (_oldShelfCS.VecX.CosineTo(newShelfCS.VecX) < 0.99)
				mCell.DepositExpert.Recompute("ShelfXfm");

			double nx		= newShelfCS.Org.X;
			double ox		= _oldShelfCS.Org.X;
			// Movements in X under 0.1 are treated as no movement.
			bool moveDP		= !MiscExtensions1.EQ(nx, ox, 0.1);

			// On a south shelf, user waypoints whose position lies below the robot's Y follow the
			// shelf's X shift. Waypoints stored as axes are located with forward kinematics first.
			if (moveDP && _shelf.IsSouth && mUWaypoints != null) {
				foreach (BWaypoint wp in mUWaypoints.Values) {
					CoordSystem ucs = wp.WCS;
					if (wp.Axes != null)
						ucs = mCell.ForwardK(wp.Axes);

					if (ucs.Org.Y < mCell.Settings.RobotPosY)
						wp.ShiftX(nx - ox);
				}
			}

			// The new frame becomes the baseline before Dirty rebuilds the cached state.
			_oldShelfCS = newShelfCS;
			Dirty();
		}
	}

}
