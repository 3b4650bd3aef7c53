/*
 * Models a regrip stage in a bending cell's stage sequence. Here the robot releases the part and
 * takes it again with a new gripper hold transform and gripper plane. This happens at regrip
 * stations, at clamping, after a bend or during it. Most derived values are computed lazily into
 * cached fields: the other-side test, the part pose on the station, station positions, swivel side
 * and leak checks. The Invalidate and Dirty overrides clear those caches when inputs change.
 * Setters that change the grip send IDirty to the following stages up to the next regrip, PostLoad
 * rebuilds flavor, stations and status validity for loaded data, and BuildSteps produces the
 * motion steps with user waypoints inserted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Flux
{
    public partial class BCRegrip : BCStage, IBSimStage, DorlaNiaStage, INotifyPropChanged, IGripSource, IComparable<BCRegrip>
    {
        // DorlaNiaStage defaults (moved here from the interface)
        public string LeftIcon => "";

        /// <summary>
        /// Where and how the regrip happens; AtClamping, AtPostBend, AtStation, PostPickup,
        /// PreDeposit and NeedsStation each test a subset of these values, and PostLoad replaces
        /// Unknown using the stored flags.
        /// </summary>
        public enum EFlavor
        {
            Unknown,
            Clamp,
            PostBend,
            Station,
            ClampStation,
            Pickup,
            PickupClamp,
            PickupClampStation,
            Deposit,
            DepositPostBend,
            DuringBend,
            /// <summary>Asked for by AddRegrip: chosen there from the cell's gripper and stations.</summary>
            Any,
            JawGrip,
            RegripStn,
            Auto,
        }

        /// <summary>
        /// Read only by PostLoad, which maps a stored "Kind" entry to a flavor; Pickup is 5 and
        /// Auto is 4, so their numbers do not follow declaration order.
        /// </summary>
        public enum EKind
        {
            RegripStn,
            Clamping,
            PostBend,
            Deposit,
            Pickup = 5,
            Auto = 4
        }

        /// <summary>
        /// SwivelSide only ever returns Front, Left or Right; NotFront and Unknown are setter
        /// inputs, the first resolved to a side and the second used to request recomputation.
        /// </summary>
        public enum ESwivel
        {
            Front,
            Left,
            Right,
            NotFront,
            Unknown,    // To force recomputation
            None
        }

        /// <summary>
        /// _Unknown is the empty-cache marker for mStations; the next read of Stations replaces it
        /// through ComputeStations.
        /// </summary>
        public enum EStations
        {
            None, // Not using stations
            Both, // Both stations used
            Left, // Left only
            Right, // Right only
            _Unknown // To force recomputation
        }

        // Remember to bump BCStage.AuVersion whenever adding new fields

        BGripConfig                       mGripConfig;
        /// <summary>
        /// Cached gripper hold before the regrip, taken from the previous stage's grip source;
        /// cleared when EBInvalid.GripXfm is raised.
        /// </summary>
        Matrix3                           _gripHoldXfmBefore;
        /// <summary>
        /// Plane caches: the before plane comes from the previous stage, the after plane is
        /// resolved from mGripperPlaneAfterID; null means not yet looked up.
        /// </summary>
        E3Plane                _gripPlaneBefore, _gripPlaneAfter;
        /// <summary>
        /// Gripper hold after the regrip; the only grip transform stored by this class, changed
        /// through GripperHoldXfm and possibly flipped in GripXfmChanged.
        /// </summary>
        Matrix3                             mGripXfmAfter = Matrix3.Identity;
        int                         mGripperPlaneAfterID;
        double                          _jawGripHeading = double.NaN;
        EFlavor                                   mFlavor;
        /// <summary>
        /// Per-cup leak results; a default or empty array makes ErrCupLeaking recompute them.
        /// </summary>
        ImmutableArray<bool>              mLeakyCups = ImmutableArray<bool>.Empty;
        /// <summary>
        /// -1 means the flip is undecided; together with a NaN rotation and a Nil center, these
        /// mark values ComputePartAtRegripXfm must choose automatically.
        /// </summary>
        int                       mPartOnStnFlipped = -1;
        double                        mPartOnStnRotate = double.NaN;
        Point3                        mPartOnStnCenter = Point3.Nil;
        BendOp                                       _op, _op0;
        /// <summary>
        /// Cached OtherSide result; reset to null whenever the flavor or the after-grip transform
        /// changes.
        /// </summary>
        bool?                             _otherSide;
        /// <summary>
        /// Cached part-on-station transform; null makes PartOnRegripStnXfm recompute it.
        /// </summary>
        Matrix3 mPartAtRegripXfm;
        E3Plane  _regripStnPlane;
        int                         mRegripStnPlaneUID;
        PoseSheet               _poseDuringRegrip;
        Drawing2                       _regripFootprint;
        ImmutableArray<float>          mRegripStnPos;
        EStations                       mStations = EStations._Unknown;
        /// <summary>
        /// PostLoad sets this to AuType.ObjVersion, and any SwivelSide assignment sets it back to
        /// 14.
        /// </summary>
        int                             _version = 14;
        public int Version => _version;

        // Compatiblity
        [AuInclude]
        int BendOpUID
        {
            // Serialized through AuInclude: reading gives the bend op's UID, writing looks the op
            // up in Tech.Ops, and First throws InvalidOperationException if no op has that UID.
            get { return _op.UID; }
            set { _op = Tech.Ops.First(a => a.UID == value); }
        }


        /// <summary>
        /// Leak flag per regrip-station sucker from the last GetRegripCupsEngaged; empty when not
        /// at a station, null until first computed.
        /// </summary>
        bool[]                                 _rgLeaking;
        /// <summary>
        /// Handlers registered through PWatch and notified by PFire.
        /// </summary>
        PropChangedHandler                  mPCHandler;


        /// <summary>
        /// Stores the after-grip as a matrix built from the given coordinate system. A supplied
        /// regrip plane becomes both the after-grip plane and the regrip station plane; otherwise
        /// both UIDs stay zero and are resolved lazily with fallbacks.
        /// </summary>
        public BCRegrip(BendOp op, EFlavor flavor, CoordSystem after, E3Plane regripPlane = null) : base(op.Tech.Cell) 
        {
            _op = op;
            mGripXfmAfter = Matrix3.To(ref after);
            mFlavor = flavor;
            if (regripPlane != null)
                mRegripStnPlaneUID = mGripperPlaneAfterID = regripPlane.UID;

            // Any gripper configuration change in the cell goes through
            // Dirty(EBDirty.GripperConfig), which resets steps and crash statuses.
            mCell.GripperConfigChanged += () => Dirty(EBDirty.GripperConfig);
        }

        /// <summary>
        /// Parameterless constructor without the event hookup; PostLoad subscribes in its place.
        /// </summary>
        BCRegrip() { }

        /// <summary>
        /// BA.Set reports whether the op changed, so Dirty runs only on a real rebind.
        /// </summary>
        public void RebindTo(BendOp op)
        {
            if (BA.Set(ref _op, op))
                Dirty();
        }

        /// <summary>
        /// Slides both station arms and the part on the station sideways by dx. It returns false
        /// and changes nothing unless the regrip is at a station using both stations and every
        /// shifted position lies in the DRange built from RegripStnHome. Example: if that range is
        /// -800 to 800 and positions are -475 and 475, dx 400 gives -75 and 875, so the call is
        /// refused.
        /// </summary>
        public bool ShiftX(double dx)
        {
            if (!AtStation)
                return false;
            if (Stations != EStations.Both)
                return false;
            var stnRange = new DRange(mCell.RegripStnHome.Select(a => (double) a));
            var positions = RegripStnPos
                .Select(a => (float) (a + dx)).ToArray();
            if (positions.Any(pos => !stnRange.Contains(pos)))
                return false;

            // The center moves before the swivel check below, so that check sees the new X.
            PartOnStnCenter += Geo.V3(dx, 0,0);
            RegripStnPos = positions.ToIArray();

            // A side swivel is re-chosen once the part center passes 500 either way: X above 500
            // gives Left, X below -500 gives Right, values between keep the side, and a Front
            // swivel is never changed here.
            if (SwivelSide is ESwivel.Left or ESwivel.Right)
            {
                if (PartOnStnCenter.X > 500)
                    SwivelSide = ESwivel.Left;
                if (PartOnStnCenter.X < -500)
                    SwivelSide = ESwivel.Right;
            }
            return true;
        }

        /// <summary>
        /// Acts only when user waypoints exist: it clears them, flags them as reset and drops the
        /// motion validity bits so paths are recomputed.
        /// </summary>
        void ResetWaypoints()
        {
            if (!mUWaypoints.IsBlank())
            {
                mUWaypoints.Clear();
                mFlags |= BCStage.EFlags.WaypointsReset;
                mCValid &= ~EBCStatus.AllMotion;
            }
        }

        /// <summary>
        /// Runs after loading. It restores the gripper-config event hookup and fills in stations
        /// and flavor from stored flags when they are unknown. It then maps a stored Kind entry to
        /// a flavor and clears cached status bits according to the cell's FXBuildNo and FXBuildRev,
        /// so the affected checks run again.
        /// </summary>
        [PostLoad]
        void PostLoad(Dictionary<string, object> dict)
        {
            mCell.GripperConfigChanged += () => Dirty(EBDirty.GripperConfig);

            // Determine station before this regrip
            if (mStations == EStations._Unknown)
            {
                // Station flags map as follows: both set gives Both, only left gives Left, only
                // right gives Right, neither gives None.
                bool left = Get(EFlags._LeftStation), right = Get(EFlags._RightStation);
                mStations = left ? (right ? EStations.Both : EStations.Left)
                                 : (right ? EStations.Right : EStations.None);
            }

            // One-off: assign flavor to regrips made before flavor tracking
            if (mFlavor == EFlavor.Unknown)
            {
                // Order matters: the pickup flag wins over the predeposit flag, then any station
                // use gives Station, and otherwise the other-side flag chooses Clamp over
                // PostBend.
                if (Get(EFlags._PostPickup))
                    mFlavor = EFlavor.Pickup;
                else if (Get(EFlags._PreDeposit))
                    mFlavor = EFlavor.Deposit;
                else if (mStations != EStations.None)
                    mFlavor = EFlavor.Station;
                else
                    mFlavor = Get(EFlags._OtherSide) ? EFlavor.Clamp : EFlavor.PostBend;
            }

            // A stored Kind overrides whatever flavor was derived above; Auto has no mapping and
            // keeps the current flavor.
            if (dict != null && dict.TryGetValue("Kind", out var o) && o is EKind)
            {
                EKind oldKind = (EKind)o;
                mFlavor = oldKind switch
                {
                    EKind.Clamping => EFlavor.Clamp,
                    EKind.Deposit => EFlavor.Deposit,
                    EKind.Pickup => EFlavor.Pickup,
                    EKind.PostBend => EFlavor.PostBend,
                    EKind.RegripStn => EFlavor.Station,
                    _ => mFlavor
                };
            }

            // Each threshold below clears cached validity bits when the loaded data's build number
            // is under it, so the matching getters recompute those statuses on their next read.
            int fvs = mCell.FXBuildNo;


            if (fvs < 359)
                mCValid &= ~EBCStatus.CupLeaking;
            if (fvs < 361)
                mCValid &= ~EBCStatus.CupNearHole;
            if (fvs < 366)
            {
                // ANDing with this mask keeps only the listed validity bits and clears every other
                // bit in mValid.
                mValid &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess |
                    EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang |
                    EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess |
                    EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.RamCrash | EBStatus.BedCrash |
                    EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash |
                    EBStatus.FrameCrash | EBStatus.BGMissing | EBStatus.BGCrash | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGPunchCrash |
                    EBStatus.BGDieCrash | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.BGCrashTransition |
                    EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured |
                    EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference |
                    EBStatus.BGACBCrash | EBStatus.ACBCrash | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow |
                    EBStatus.ACBOneLaserUsed | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap |
                    EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash;
            }

            int frv = mCell.FXBuildRev;
            if (frv < 40402)
                mCValid &= ~EBCStatus.CupLeaking;

            // Only neck-fixed jaw grippers lose their user waypoints at this threshold.
            if (fvs < 387 && mCell.Gripper is BJawGrip jaw && jaw.IsNeckFixed)
                ResetWaypoints();  // Part XY computation may have changed

            // Fix up some stuff that may have not been saved correctly
            if (fvs < 388 && mCell.Gripper is BCupGrip cupGrip && !cupGrip.HasCupGroups)
                mGripConfig = mCell.Pickup.GripConfig;

            if (fvs < 413)
                mCValid &= ~EBCStatus.HoleUnderJaw;

            if (fvs < 551)
                mCValid &= ~(EBCStatus.GripperWeak | EBCStatus.SensorMissed);

            // V5.1.10
            if (fvs < 438)
            {
                mCValid &= ~EBCStatus.CupClutter;
                ResetWaypoints();  // Cup positions may have changed
                // Also clears the crash gamut validity bits.
                mCValid &= ~NBendCrash.CGamut;
            }

            if (fvs < 445)
                mCValid &= ~EBCStatus.RGStnLeaking;

            if (fvs < 446)
            {
                // Same masking with a different list; any bit not listed is cleared.
                mValid &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess |
                    EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang |
                    EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess |
                    EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.RamCrash | EBStatus.BedCrash |
                    EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash |
                    EBStatus.FloorCrash | EBStatus.BGMissing | EBStatus.BGCrash | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGPunchCrash |
                    EBStatus.BGDieCrash | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.BGCrashTransition |
                    EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured |
                    EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference |
                    EBStatus.BGACBCrash | EBStatus.ACBCrash | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow |
                    EBStatus.ACBOneLaserUsed | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap |
                    EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash;
            }

            if (fvs < 447)
                mCValid &= ~EBCStatus.CupClutter;

            if (fvs < 450)
                mCValid &= ~EBCStatus.HoleUnderJaw;

            if (fvs < 451)
            {
                // Same masking again with another list; bits outside it become invalid.
                mValid &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess |
                    EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang |
                    EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess |
                    EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.RamCrash | EBStatus.BedCrash |
                    EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash |
                    EBStatus.FloorCrash | EBStatus.FrameCrash | EBStatus.BGMissing | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGPunchCrash |
                    EBStatus.BGDieCrash | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.BGCrashTransition |
                    EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured |
                    EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference |
                    EBStatus.BGACBCrash | EBStatus.ACBCrash | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow |
                    EBStatus.ACBOneLaserUsed | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap |
                    EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash;
            }

            if (fvs < 499)
                mCValid &= ~EBCStatus.NoDieHole;

            // Applies only when the cell's gripper is a BGripperS.
            if (fvs < 514 && mCell.Gripper is BGripperS)
                mCValid &= ~EBCStatus.CupLeaking;

            if (fvs < 531)
                mCValid &= ~EBCStatus.CellCrashes;

            _version = AuType.ObjVersion;

            // Reattaches a cup grip config to the cell's current gripper; if that gripper is not a
            // BCupGrip, the as-cast stores null.
            if (mGripConfig is BCupGripConfig cguc)
                cguc.Gripper = mCell.Gripper as BCupGrip;

            if (fvs < 556)
            {
                // Under build 556, the stored cup state is passed to the cup gripper's
                // TurnGroupsWithLeakyCupsOff.
                if (mGripConfig is BCupGripConfig ccfg && mCell.Gripper is BCupGrip cg)
                    cg.TurnGroupsWithLeakyCupsOff(ccfg.CupState);
            }
        }

        public bool DuringBend => Flavor == EFlavor.DuringBend;
        /// <summary>
        /// Clamping covers four flavors, including the pickup and station variants.
        /// </summary>
        public bool AtClamping => Flavor is EFlavor.Clamp or EFlavor.ClampStation or EFlavor.PickupClamp or EFlavor.PickupClampStation;
        public bool AtPostBend => Flavor == EFlavor.PostBend;
        /// <summary>
        /// Only Station, Pickup and Deposit count as at a station; ClampStation and
        /// PickupClampStation count as clamping, though NeedsStation includes them.
        /// </summary>
        public bool AtStation => Flavor is EFlavor.Station or EFlavor.Pickup or EFlavor.Deposit;

        /// <summary>
        /// The wrist X where the gripper swivels: beside the part on the swivel side, clear of it
        /// by the gripper radius plus 100, or the part's middle for a front swivel. Reading it
        /// marks AvoidStation when a station in use stands on the swivel side.
        /// </summary>
        public double SwivelXPos
        {
            get
            {
                var side = SwivelSide;
                // Part bound of Op0's one-pose sheet, taken at the last grip stage with the part
                // placed at release.
                var bound = new BRobotPose(Op0, EGripStage.Last, 0) { PartXfm = PartXfmAtRelease }.GetPartBound(Op0.OnePoseSheet);
                var clear = mCell.GripperRadius + 100;
                // AvoidStation becomes true when a station in use sits on the swivel side: Left
                // with Both or Left, or Right with Both or Right.
                Set(EFlags.AvoidStation, side == ESwivel.Left ? Stations is EStations.Both or EStations.Left
                    : side == ESwivel.Right && Stations is EStations.Both or EStations.Right);
                // Example: gripper radius 150 and a left swivel with bound XMin -400 give -400 -
                // 250 = -650.
                return side == ESwivel.Left ? bound.XMin - clear : side == ESwivel.Right ? bound.XMax + clear : (bound.XMin + bound.XMax) / 2;
            }
        }

        public bool AvoidStationAtSwivel
        {
            get
            {
                // Read only for its side effect of refreshing the AvoidStation flag.
                var _ = SwivelXPos;
                return Get(EFlags.AvoidStation);
            }
        }

        // ----------------- Stage

        IBSimStage PrevStage => mCell.Tech.Stages.Prev(DuringBend ? Op : (IBSimStage)this);
        /// <summary>
        /// Neighbouring stages are found around the op for a during-bend regrip and around this
        /// regrip otherwise.
        /// </summary>
        IBSimStage NextStage => mCell.Tech.Stages.Next(DuringBend ? Op : (IBSimStage)this);

        public BGripConfig GripConfig
        {
            // Lazily copies the previous stage's grip config when none is stored.
            get => mGripConfig ?? (mGripConfig = PrevStage.GetGripSource(EBPhase.Nil).GripConfig);
            set
            {
                // Assigning null clears the stored config without dirtying anything; the next read
                // copies it from the previous stage again.
                if (mGripConfig == value)
                    return;
                mGripConfig = value;
                if (value != null)
                {
                    IDirty(EBInput.GripCfg);
                    // Dirties the next stage and every stage after it, without stopping at later
                    // regrips.
                    mCell.Tech.Stages.After(NextStage).Prepend(NextStage).ForEach(a => a.IDirty(EBInput.GripCfg));
                }
            }
        }

        public override EBCStatus CRawState
        {
            get
            {
                // Combines this stage's gripper, cup, sensor and station checks with the base
                // status; each getter recomputes its bit only when invalid.
                var x = EBCStatus.OK;
                if (ErrGripperWeak)
                    x |= EBCStatus.GripperWeak;
                if (ErrCupLeaking)
                    x |= EBCStatus.CupLeaking;
                if (ErrSensorMissed)
                    x |= EBCStatus.SensorMissed;
                if (WarnHoleUnderJaw)
                    x |= EBCStatus.HoleUnderJaw;
                if (WarnCupNearHole)
                    x |= EBCStatus.CupNearHole;
                // RGStnFlimsy is reported only when the station is not already leaking.
                if (ErrRGStnLeaking)
                    x |= EBCStatus.RGStnLeaking;
                else if (WarnRGStnFlimsy)
                    x |= EBCStatus.RGStnFlimsy;
                return x | base.CRawState;
            }
        }

        public bool ErrCupLeaking
        {
            get
            {
                // Recomputes when the bit is invalid or no per-cup result exists yet.
                if (!Valid(EBCStatus.CupLeaking) || mLeakyCups.IsDefaultOrEmpty)
                {
                    bool leak = false, warnNearHole = false, warnOnHole = false;
                    mLeakyCups = ImmutableArray.Create(false);  // Prevent re-entering in next line
                    
                    // Cup grippers yield a per-cup array plus a near-hole warning. Jaw grippers
                    // yield leak, near-hole and hole-under-jaw flags. Any other gripper leaves all
                    // three false.
                    if (Cell.Gripper is BCupGrip bcg)
                    {
                        var (result, warning) = bcg.GetLeakyCups(Op, this, false);
                        mLeakyCups = result.ToIArray();
                        leak = mLeakyCups.AnyTrue();
                        warnNearHole = warning;
                    }
                    else if (Cell.Gripper is BJawGrip jaw)
                        (leak, warnNearHole, warnOnHole) = jaw.CheckMaterial(Op, this, false);

                    // All three bits are written together, so the near-hole and hole-under-jaw
                    // warnings are refreshed by reading ErrCupLeaking.
                    Set(EBCStatus.CupLeaking, leak);
                    Set(EBCStatus.CupNearHole, warnNearHole);
                    Set(EBCStatus.HoleUnderJaw, warnOnHole);
                }
                return Get(EBCStatus.CupLeaking);
            }
        }

        public bool ErrSensorMissed
        {
            get
            {
                if (!Valid(EBCStatus.SensorMissed))
                {
                    // Only cup grippers are checked for a missed sensor; all other grippers report
                    // false.
                    var missed = Cell.Gripper is BCupGrip bcg && bcg.GetSensorMissed(Op, this);
                    Set(EBCStatus.SensorMissed, missed);
                }
                return Get(EBCStatus.SensorMissed);
            }
        }

        public bool ErrGripperWeak
        {
            get
            {
                // Weak when the cell's part weight exceeds the gripper's payload for this stage's
                // grip config.
                if (!Valid(EBCStatus.GripperWeak))
                    Set(EBCStatus.GripperWeak, mCell.PartWeight > mCell.Gripper.GetPayload(mCell.Settings, GripConfig));
                return Get(EBCStatus.GripperWeak);
            }
        }

        public bool ErrRGStnLeaking
        {
            get
            {
                if (!Valid(EBCStatus.RGStnLeaking))
                {
                    // Count of engaged regrip cups on the weaker side: 0 marks leaking, 1 marks
                    // flimsy, 2 or more marks neither. Regrips not at a station return 2.
                    var count = GetRegripCupsEngaged();
                    Set(EBCStatus.RGStnFlimsy, count == 1);
                    Set(EBCStatus.RGStnLeaking, count == 0);
                }
                return Get(EBCStatus.RGStnLeaking);
            }
        }

        // The first two are used when computing the RPath of the regrip itself,
        // the rest are exposed to other classes
        public Matrix3 GripperHoldXfmBefore => _gripHoldXfmBefore ??= PrevStage.GetGripSource(EBPhase.Nil).GripperHoldXfm;
        /// <summary>
        /// Both before-values are cached from the previous stage's grip source and cleared together
        /// when EBInvalid.GripXfm is raised.
        /// </summary>
        public E3Plane GripperPlaneBefore => _gripPlaneBefore ??= PrevStage.GetGripSource().GripperPlane;
        public Matrix3 GripperHoldXfm
        {
            get => mGripXfmAfter;
            
            // GripperHoldXfm changes propagate across regrip for all stages after this one
            set
            {
                // EQ skips no-op assignments, so they do not dirty later stages.
                if (mGripXfmAfter.EQ(value))
                    return;
                // The other-side test depends on this transform, so its cache is dropped.
                _otherSide = null;
                mGripXfmAfter = value;
                GripXfmChanged(EBInput.GripXfm);
            }
        }

        public E3Plane GripperPlane
        {
            // Falls back to the model's baseplane when the stored UID does not resolve to a plane.
            get => _gripPlaneAfter ??= (mCell.Tech.Model.GetByUID(mGripperPlaneAfterID) as E3Plane)
                    ?? mCell.Tech.Model.Baseplane;
            set
            {
                if (value == GripperPlane)
                    return;

                // If the regrip station plane follows the gripper plane as the gripper changes,
                // maintain that linkage
                bool regripStnAtGripPlane = GripperPlane == RegripStnPlane
                    && value == GripperPlaneBefore;

                // Caches the plane and records its UID in one step so the choice is saved.
                mGripperPlaneAfterID = (_gripPlaneAfter = value).UID;
                if (regripStnAtGripPlane)
                    RegripStnPlane = value;

                // GripperHoldXfm changes propagate across regrip for all stages after this one
                GripXfmChanged(EBInput.GripXfm | EBInput.GripPlane);
            }
        }

        /// <summary>
        /// Shared follow-up for grip transform and plane changes. It adjusts this regrip, then
        /// dirties the following stages up to and including the next regrip. Finally it dirties
        /// this stage's path, the cell code and the display.
        /// </summary>
        void GripXfmChanged(EBInput input)
        {
            // Exact equality: only a pure transform change, not one combined with a plane change,
            // turns off a flexible gripper's leaky cups.
            if (input == EBInput.GripXfm)
            {
                if (mCell.Gripper is BFlexiGripper bfg)
                    bfg.TurnLeakyCupsOff(Op, this);
            }

            if (input.HasFlag(EBInput.GripPlane))
            {
                // Automatically flip baseplate if the robot wrist would face downwards
                var cs1 = new BRobotPose(Op, EGripStage.Bending, 0) { PartXfm = Op.ZeroPoseSheet.XfmToMC }.WristCS;
                var cs2 = new BRobotPose(Op, EGripStage.Bending, 1) { PartXfm = Op.OnePoseSheet.XfmToMC }.WristCS;
                if ((cs1.VecZ + cs2.VecZ).Normalized().Y < -0.05)
                {
                    // At this point GripperHOldXfm still includes the old baseplate orientation
                    CoordSystem cs = mGripXfmAfter.ToCS();
                    // The flip moves the origin one sheet thickness along Z and reverses Y; the
                    // stored matrix changes only for grippers that are not neck-fixed jaw
                    // grippers.
                    cs.Org += cs.VecZ * Op.Owner.Thickness;
                    cs.VecY = -cs.VecY;

                    // Because of neck fix for jaw grippers, flipping will cause a crash
                    if (mCell.Gripper is not BJawGrip jg || !jg.IsNeckFixed)
                        mGripXfmAfter = Matrix3.To(ref cs);
                }
            }

            // GripperHoldXfm & Plane changes propagate across regrip for all stages after this one
            foreach (var a in mCell.Tech.Stages.After(NextStage).Prepend(NextStage))
            {
                // Each stage is dirtied before the checks, so the next regrip and a deposit that
                // ends the walk still receive the input.
                a.IDirty(input);
                if (a is BCRegrip)
                    break;
                if (a is BCDeposit dep)
                {
                    // On a plane change, a passing deposit sanity check stops the walk before that
                    // deposit's gripper transform is marked dirty.
                    if ((input & EBInput.GripPlane) !=0 && mCell.SanityCheckDeposits(false))
                        break; // Deposits exhausted below modified gripper plane
                    dep.Dirty(EBDirty.GripperXfm);
                }
            }

            // Refine
            if (DuringBend)
                Op.IDirty(input);

            IDirty(EBInput.GripXfm);  // Computes RPath
            mCell.CodeDirty();
            Dirty();
        }

        public EFlavor Flavor
        {
            get => mFlavor;
            set
            {
                // Computed before the change: steps need rebuilding only when the flavor moves
                // into or out of DuringBend.
                bool dirtySteps = DuringBend != (value == EFlavor.DuringBend);

                if (BA.Set(ref mFlavor, value))
                {
                    // The flavor feeds OtherSide, the regrip pose, the footprint and the station
                    // choice, so those caches are emptied.
                    _otherSide = null;
                    _poseDuringRegrip = null;
                    _regripFootprint = null;
                    mStations = EStations._Unknown;

                    Op.SetRegrip(this);
                    // A during-bend regrip forces the op's bend routing to DoubleDown; any other
                    // flavor resets it to Auto.
                    Op.Routing.Bend = DuringBend ? BRouting.EBend.DoubleDown : BRouting.EBend.Auto;
                    if (dirtySteps)
                    {
                        Op.SetGripperHoldXfm(null, null);
                        mCell.Tech.ResetStages();  // Must reset regrip before steps are dirtied
                    }
                    Dirty(EBDirty.RegripType);
                    mCell.CodeDirty();
                }
            }
        }


        public double JawGripHeading
        {
            get => _jawGripHeading;
            set => _jawGripHeading = value;
        }

        public ImmutableArray<bool> LeakyCups
        {
            get
            {
                // Reading ErrCupLeaking makes sure the array has been computed.
                var _ = ErrCupLeaking;
                return mLeakyCups;
            }
        }

        /// <summary>
        /// Only clamping regrips report NoSupport, while the setter writes the op's routing
        /// whatever the flavor and invalidates the path.
        /// </summary>
        public bool NoSupport
        {
            // Called during regrip construction
            get => AtClamping && Op.Routing.Bend == BRouting.EBend.NoSupport;
            set
            {
                Op.Routing.Bend = value ? BRouting.EBend.NoSupport : BRouting.EBend.Auto;
                Invalidate(EBInvalid.RPath);
            }
        }

        /// <summary>
        /// If before Deposit, is the pickup op. Else is just Op.
        /// </summary>
        public BendOp Op => _op;

        /// <summary>
        /// If before Deposit or after PostPickup, is Op.
        /// Else is the previous op (which may or may not be the pickup op).
        /// </summary>
        public BendOp Op0 => _op0 ??= (PreDeposit || PostPickup) ? Op : Op.PrevOp;

        /// <summary>
        /// Flipped over bending before-and-after pose
        /// </summary>
        public bool OtherSide => _otherSide ?? (_otherSide = ComputeOtherSide()).Value;

        /// <summary>
        /// Maps the gripper Z axis before and after the regrip into machine coordinates, through
        /// each plane's handle frame and the pose sheet. It reports a flip when their cosine is
        /// below 0.5, meaning the axes differ by more than 60 degrees. A deposit regrip uses the
        /// one-pose sheet; all others use the zero-pose sheet.
        /// </summary>
        bool ComputeOtherSide()
        {
            // Deposit/NoRegrip uses same op as Pick
            PoseSheet pose = Op.GetPoseSheet(PreDeposit ? 1 : 0);
            E3Plane g0p = GripperPlaneBefore, g1p = GripperPlane;
            Matrix3 g0h = GripperHoldXfmBefore, g1h = GripperHoldXfm;
            Vector3 v0 = Vector3.ZAxis * g0h * g0p.ToHandleCS * pose[g0p].XfmToMC;
            Vector3 v1 = Vector3.ZAxis * g1h * g1p.ToHandleCS * pose[g1p].XfmToMC;
            return v0.CosineTo(v1) < 0.5;
        }

        /// <summary>
        /// The first read runs ComputePartAtRegripXfm, which also fills the flip, rotation and
        /// center fields read by the properties below.
        /// </summary>
        public Matrix3 PartOnRegripStnXfm => mPartAtRegripXfm ?? (mPartAtRegripXfm = ComputePartAtRegripXfm());

        /// <summary>
        /// 0: not flipped
        /// 1: flipped over
        /// -1: undefined
        /// </summary>
        public int PartOnStnFlipped
        {
            get
            {
                // Touches the transform so an undecided -1 is resolved before returning, when it
                // can be.
                var _ = PartOnRegripStnXfm;
                return mPartOnStnFlipped;
            }
            set
            {
                // Setting 0 or 1 fixes the choice; -1 hands it back to automatic detection, since
                // the PartXfm input makes the placement recompute.
                if (mPartOnStnFlipped != value)
                {
                    mPartOnStnFlipped = value;
                    IDirty(EBInput.PartXfm);
                }
            }
        }

        /// <summary>
        /// CCW angle (rad) in plane XY
        /// </summary>
        public double PartOnStnRotate
        {
            get
            {
                var _ = PartOnRegripStnXfm;
                return mPartOnStnRotate;
            }
            set
            {
                // Changing the rotation dirties the part transform input, so the placement is
                // recomputed using the new angle.
                if (BA.Set(ref mPartOnStnRotate, value))
                    IDirty(EBInput.PartXfm);
            }
        }

        public Point3 PartOnStnCenter
        {
            get
            {
                var _ = PartOnRegripStnXfm;
                return mPartOnStnCenter;
            }
            set
            {
                // A Nil center makes the next computation place the part automatically; otherwise
                // the stored X and Y are reused with Z reset to the station top.
                if (!mPartOnStnCenter.EQ(value))
                {
                    mPartOnStnCenter = value;
                    IDirty(EBInput.PartXfm);
                }
            }
        }

        public bool Refined
        {
            get => Get(EFlags.Refined);
            set => Set(EFlags.Refined, value);
        }

        public E3Plane RegripStnPlane
        {
            get
            {
                // Without a stored plane, whichever of the before and after gripper planes has the
                // larger outer area is used, and its UID is then stored so the choice persists.
                _regripStnPlane ??= (mCell.Tech.Model.GetByUID(mRegripStnPlaneUID) as E3Plane)
                                    ?? (GripperPlaneBefore.OuterArea > GripperPlane.OuterArea ? GripperPlaneBefore : GripperPlane);
                mRegripStnPlaneUID = _regripStnPlane.UID;
                return _regripStnPlane;
            }
            set
            {
                if (RegripStnPlane == value)
                    return;
                // Clearing the transform, center and rotation restarts the part placement on the
                // new plane; the flip choice is kept.
                mRegripStnPlaneUID = (_regripStnPlane = value).UID;
                mPartAtRegripXfm = null;
                mPartOnStnCenter = Point3.Nil;
                mPartOnStnRotate = double.NaN;
                IDirty(EBInput.PartXfm);
            }
        }

        /// <summary>
        /// Before regrip, or nil if C1
        /// </summary>
        public PoseSheet PoseSheetBefore
            => PostPickup ? Op0.ZeroPoseSheet : (AtPostBend ? PoseDuringRegrip : Op0.OnePoseSheet);

        /// <summary>
        /// After regrip, or nil if C2
        /// </summary>
        public PoseSheet PoseSheetAfter
            => !PreDeposit ? Op.ZeroPoseSheet : (AtPostBend ? PoseDuringRegrip : Op.OnePoseSheet);

        public PoseSheet PoseDuringRegrip
        {
            get
            {
                // Built once per cache cycle; Invalidate, Dirty and the Flavor setter clear it.
                if (_poseDuringRegrip == null)
                {
                    // Post-bend uses the previous op's bent pose and sink, at the springback lie
                    // when overbending. Deposit flavors use this op's bent pose. All others use
                    // the op's zero pose without sink.
                    var (pose, sink) = Flavor switch
                    {
                        EFlavor.PostBend => Op0.NeedsOverbending
                            ? (Op0.GetPoseSheet(Op0.SimSpringbackLie), Op0.ModelSinkAtSBLie)
                            : (Op0.OnePoseSheet, Op0.ModelSinkAt1),
                        EFlavor.DepositPostBend => (Op.OnePoseSheet, Op.ModelSinkAt1),
                        EFlavor.Deposit => (Op.OnePoseSheet, Op.ModelSinkAt1),
                        _ => (Op.ZeroPoseSheet, 0d)
                    };

                    // If regripping at station, the pose is placed using the station plane directly,
                    // else using the actual bend plane
                    Matrix3 xfm = AtStation
                        ? PartOnRegripStnXfm
                        : pose.XfmToMC * Matrix3.Translation(0, 0, sink);

                    _poseDuringRegrip = pose.WithPartXfm(xfm);
                }

                return _poseDuringRegrip;
            }
        }

        /// <summary>
        /// Part placement when the gripper lets go; swivel position and side are judged against it.
        /// </summary>
        public Matrix3 PartXfmAtRelease => PoseDuringRegrip.XfmToMC;

        public bool PostPickup => Flavor is EFlavor.Pickup or EFlavor.PickupClamp or EFlavor.PickupClampStation;
        public bool PreDeposit => Flavor is EFlavor.Deposit or EFlavor.DepositPostBend;

        public bool ForDeposit2
        {
            get => Get(EFlags.ForDeposit2);
            set => Set(EFlags.ForDeposit2, value);
        }

        // Left is -X, Right is +X, in model space.
        // If one station is used, it will be placed at the left or right station.
        // If two stations are used, the part will straddle the stations
        // If the R axis is locked, it will straddle the Zero station position
        // In all cases, no element is NaN
        public ImmutableArray<float> RegripStnPos
        {
            // Default means not computed: ComputeRegripStnPos fills it, and EBInvalid.RGStnPos
            // resets it to default.
            get => mRegripStnPos.IsDefault ? (mRegripStnPos = ComputeRegripStnPos()) : mRegripStnPos;
            set
            {
                if (mRegripStnPos.EQ(value))
                    return;

                // Left arm does not move if R-locked
                mRegripStnPos = Tech.BMachine.IsRegripRLocked ? value.SetItem(1, mCell.RegripStnHome[1]) : value;
                IDirty(EBInput.RGStnPos);
            }
        }

        Drawing2 RegripFootprint
        {
            get
            {
                if (_regripFootprint == null)
                {
                    var rg = mCell.RegripStns[0];
                    var station = rg.Item as BRegripStn;
                    // The footprint is sliced from 0.5 below the first station's cup top to 1
                    // above the sheet's top face. Example: top 900 and thickness 2 give the band
                    // 899.5 to 902.5.
                    double z0 = station.GetZTop(rg) - 0.5;
                    double z1 = z0 + mCell.Tech.Thickness + 1;
                    return _regripFootprint = PoseDuringRegrip.GetFootprint(z0, z1);
                }
                return _regripFootprint;
            }
        }

        public EStations Stations
        {
            get
            {
                if (mStations == EStations._Unknown)
                    mStations = ComputeStations();
                return mStations;
            }
            set
            {
                if (value == Stations)
                    return;
                // Assignments are ignored for regrips that are not among the cell's current
                // stages.
                if (!mCell.Tech.SafeGetStages().Contains(this))
                    return;
                mStations = value;
                // Rotation and center are cleared so the part is re-placed for the new station
                // layout.
                mPartOnStnRotate = double.NaN;
                mPartOnStnCenter = Point3.Nil;
                IDirty(EBInput.RGStations | EBInput.RGKind | EBInput.PartXfm);
            }
        }

        public ESwivel SwivelSide
        {
            get
            {
                // Both flags set is the recompute request stored by assigning Unknown.
                if (Get(EFlags.SwivelLeft) && Get(EFlags.SwivelRight))
                {
                    // Both sides possible. Prefer to swivel in the direction from which the gripper approaches the part at regrip time
                    // Swiveling away from the part would require the regrip arm or other machine parts to
                    // pass by the part, which would be less robust

                    var bp = new BRobotPose(Op0, EGripStage.Last, 0) { PartXfm = PartXfmAtRelease };
                    var wp = bp.WristPt;
                    var bound = bp.GetPartBound(Op0.OnePoseSheet);

                    // Posture for swiveling by 90 degrees in either direction, with part still at station
                    var rotatedL = bp.MovedXRotated(0, bound.YMin - wp.Y - 50, 0, 90 * (bp.WristDown ? 1 : -1));

                    // Both flags are cleared first, so the result is Front unless a condition
                    // below sets a side.
                    Set(EFlags.SwivelLeft | EFlags.SwivelRight, false);
                    if (OtherSide)
                    {
                        // A side swivel is chosen only for other-side regrips whose trial pose
                        // overtravels or puts the wrist below Y -750; the cell settings give the
                        // default side.
                        if (rotatedL.AnyOvertravel || rotatedL.WristPt.Y < -750)
                        {
                            bool left = mCell.Settings.RegripSwivelSide == Sheaf.ERegripSwivelSide.Left;
                            if (AtClamping || DuringBend)
                            {
                                // swivel away from the machine slightly to improve material flow
                                if (!wp.X.IsZero(300))
                                    left = wp.X > 0;
                            }
                            Set(left ? EFlags.SwivelLeft : EFlags.SwivelRight, true);
                        }
                    }

                    // If using both stations, the swivel dial can't be placed too far away from the part,
                    // else the gap will be too big and the right arm can't avoid overtravelling the right station.
                    // So always use left swivel dial when using both stations with a locked R axis
                    if (Tech.BMachine.IsRegripRLocked)
                        Set(EFlags.SwivelRight, false);
                }

                if (Get(EFlags.SwivelLeft))
                    return ESwivel.Left;
                if (Get(EFlags.SwivelRight))
                    return ESwivel.Right;
                return ESwivel.Front;
            }
            set
            {
                // NotFront resolves to Right when only the left station is used, or when settings
                // prefer right and R is not locked; otherwise it resolves to Left.
                if (value == ESwivel.NotFront)
                    value = (Stations == EStations.Left
                             || (mCell.Settings.RegripSwivelSide == Sheaf.ERegripSwivelSide.Right && !Tech.BMachine.IsRegripRLocked))
                            ? ESwivel.Right : ESwivel.Left;
                // SwivelSide never returns Unknown, so an Unknown assignment always goes on to set
                // both flags.
                if (value == SwivelSide)
                    return;

                _version = 14;
                Set(EFlags.SwivelLeft, value == ESwivel.Left || value == ESwivel.Unknown);
                Set(EFlags.SwivelRight, value == ESwivel.Right || value == ESwivel.Unknown);
                // Other-side clamping regrips and during-bend regrips also dirty the op's steps.
                if ((AtClamping && OtherSide) || DuringBend)
                    Op.Dirty(EBDirty.Steps);
                IDirty(EBInput.RGSide);  // Computes RPath
            }
        }

        /// <summary>
        /// Flavors that put the part on a station, including the clamping ones whose names contain
        /// Station.
        /// </summary>
        public bool NeedsStation => Flavor is EFlavor.ClampStation or EFlavor.PickupClampStation or EFlavor.Station or EFlavor.Pickup or EFlavor.Deposit;
        public bool UsesStation => Stations != EStations.None;
        // Flag only displayed if gripper were safe from leak / hole under jaw
        public bool WarnCupNearHole { get { var _ = ErrCupLeaking; return Get(EBCStatus.CupNearHole); } }
        public bool WarnRGStnFlimsy { get { var _ = ErrRGStnLeaking; return Get(EBCStatus.RGStnFlimsy); } }
        public bool WarnHoleUnderJaw { get { var _ = ErrCupLeaking; return Get(EBCStatus.HoleUnderJaw); } }

        // ----------------- General

        public int CompareTo(BCRegrip other)
        {
            // Orders post-pickup regrips first, pre-deposit regrips last, and the rest by op
            // sequence number.
            if (PostPickup != other.PostPickup)
                return PostPickup ? -1 : 1;
            if (PreDeposit != other.PreDeposit)
                return PreDeposit ? 1 : -1;
            return Op.SeqNo.CompareTo(other.Op.SeqNo);
        }

        /// <summary>
        /// Counts working regrip-station suction cups under the part. Each cup's arm position is
        /// shifted by the station X of its side. A cup is marked leaking if it is off the part,
        /// over a hole, near a hole's first point, or if its footprint crashes the part outline.
        /// Returns the smaller per-side count of good cups. Example: Both stations with two good
        /// left cups and one good right cup gives 1.
        /// </summary>
        public int GetRegripCupsEngaged(bool dumpDwg = false)
        {
            if (!AtStation)
            {
                // Non-station regrips need no cups: the flags are empty and the count of 2 raises
                // neither warning.
                _rgLeaking = Array.Empty<bool>();
                return 2;
            }

            static Pline cloneRepaired(E2Pline a)
            {
                return a.Pline.Clone();
            }

            var footprint = RegripFootprint;

            // Closed outlines are split into outer boundaries and inner ones, which are treated as
            // holes.
            var plines = footprint.ClosedPlines.Select(cloneRepaired).ToList();
            var plinesO = plines.Where(a => a.IsOuter).ToList();
            var plinesI = plines.Where(a => !a.IsOuter).ToList();

            // Per sucker: center, moved footprint, radius, side W (0 for a left station, 1 for a
            // right one) and pin index S.
            var suckers = new List<(Point2 Pos, Pline Footprint, double Rad, int W, int S, bool Leaking)>();
            foreach (var rg in mCell.RegripStns)
            {
                var args = rg.Args;
                var station = (BRegripStn)rg.Item;
                // Each station uses its first cup type for every pin.
                var cup = BSuctionCup.SafeGet(rg.CupTypes[0]);
                int W = station.Right ? 1 : 0;
                // Pins whose arm position comes back Nil are skipped and get no entry.
                for (int S = 0; S < station.YPins.Length; S++)
                {
                    Point2 posS = station.GetArmPos(args, S);
                    if (posS.IsNil)
                        continue;
                    // Cup X positions are offset by the station position of their side (W).
                    // RegripStnPos computes the positions if they are not yet known.
                    posS = posS.Move(RegripStnPos[W], 0);
                    var fpT = cup.FootprintP.Clone().Move(posS.X, posS.Y);
                    suckers.Add((posS, fpT, cup.Radius, W, S, false));
                }
            }

            // Diagnostic drawing of the outlines and cup footprints, opened through
            // DwgBuilder.Edit.
            if (dumpDwg)
            {
                var dwg2 = new DwgBuilder();
                dwg2.Add(plinesO, Color32.Black);
                dwg2.Add(plinesI, Color32.DarkYellow);
                dwg2.Add(suckers.Select(a => a.Footprint), Color32.Blue);
                dwg2.Edit();
            }

            // Mark leaking suckers
            for (int i = 0; i < suckers.Count; i++)
            {
                var sucker = suckers[i];
                double radSquare = sucker.Rad * sucker.Rad;
                // A cup leaks when its center is in no outer outline, lies inside a hole, or is
                // within its radius of a hole outline's P1.
                if (plinesO.None(a => a.QContains(sucker.Pos)) ||
                    plinesI.Any(a => a.QContains(sucker.Pos)) ||
                    plinesI.Any(a => a.P1.DistToSq(sucker.Pos) < radSquare))
                {
                    sucker.Leaking = true;
                    // The tuple is a copy, so it must be written back into the list.
                    suckers[i] = sucker;
                }
            }

            var sFP = suckers.Where(a => !a.Leaking).Select(a => a.Footprint).ToList();
            // One crash test against all good cups runs first; the cups are tested one at a time
            // only if it hits.
            if (sFP.Count > 0 && PlinesCrasher.Crashing(plines, Vector2.Zero, sFP, Vector2.Zero))
            {
                // This is relatively expensive, just check against the remaining suckers instead
                for (int i = 0; i < suckers.Count; i++)
                {
                    var sucker = suckers[i];
                    if (!sucker.Leaking && PlinesCrasher.Crashing(plines, Vector2.Zero, new[] { sucker.Footprint }, Vector2.Zero))
                    {
                        sucker.Leaking = true;
                        suckers[i] = sucker;
                    }
                }
            }

            // W 0 counts toward the first counter and W 1 toward the second. The unused side of a
            // single-station layout is preset to 2, so with two good cups on the used side the
            // minimum is still 2.
            int stnCounter = Stations == EStations.Right ? 2 : 0, eqmCounter = Stations == EStations.Left ? 2 : 0;
            foreach (var sucker in suckers.Where(a => !a.Leaking))
            {
                if (sucker.W == 0)
                    stnCounter++;
                else
                    eqmCounter++;
            }
            // Stored per sucker in station and pin order; RGLeaking returns it.
            _rgLeaking = suckers.Select(a => a.Leaking).ToArray();
            return Math.Min(stnCounter, eqmCounter);
        }

        // Populates _rgLeaking[] if called from a station regrip (2 suckers)
        //      left element = sucker S=0, right element = sucker S=1; true if leaking
        // If called from a mid-bend regrip, no T-axis needed and _rgLeaking[] will point to the empty array
        // Cannot be null
        public bool[] RGLeaking
        {
            // When regripping at a station (C1 or C2), and this is with the station idle force,
            // the two unpowered suckers do not contribute to the idle force
            get
            {
                // Null until first computed; GetRegripCupsEngaged assigns a non-null array on both
                // of its return paths.
                if (_rgLeaking == null)
                    GetRegripCupsEngaged();
                return _rgLeaking;
            }
        }

        // Flip abut YZ plane, translate X by StnPos
        Matrix3 ComputePartAtRegripXfm()
        {
            // Places the part on the regrip station, starting from the station plane's handle
            // frame. Flip, Z rotation and center are chosen only where the stored values are
            // unset. Each choice is recorded in mPartOnStnFlipped, mPartOnStnRotate and
            // mPartOnStnCenter, so later reads and edits reuse it.
            double thk2 = mCell.Tech.Thickness / 2;
            // The returned station supplies the cup top height, the Y center and the arm stroke
            // used below.
            BRegripStn rgst1 = mCell.AddRegripStations();
            BCComponent comp = mCell.RegripStns[0];
            Model3 typedModel = mCell.Tech.Model;
            E3Plane baseplane = RegripStnPlane;

            PoseSheet pose = new PoseSheet(typedModel, PoseSheet.ETech.Model)
                { Lies = PoseSheetBefore.Lies };

            // Local helpers keep the stored rotation and center in step with every transform
            // change they make.
            void RotateZ(double delta)
            {
                mPartOnStnRotate += delta;
                pose.XfmToMC *= Matrix3.Rotation(EAxis.Z, delta);
            }

            void ShiftCen(double dx, double dy, double dz)
            {
                mPartOnStnCenter += Geo.V3(dx, dy, dz);
                pose.XfmToMC *= Matrix3.Translation(dx, dy, dz);
            }

            // Only for manually assigned regrips, _plane may differ from the current gripper plane
            pose.XfmToMC = Matrix3.From(baseplane.HandleCS * pose[baseplane].XfmToMC);

            // Determine whether part is flipped or not (if auto)
            if (mPartOnStnFlipped == -1)
            {
                var bound = pose.Bound;
                // A part clearly below the plane (Z min under -150, max under 50) counts as
                // flipped, one clearly above (min over -50, max over 150) as not flipped; anything
                // between falls back to the wrist direction of a trial pose.
                if (bound.ZMin < -150 && bound.ZMax < 50)
                    mPartOnStnFlipped = 1;
                else if (bound.ZMin > -50 && bound.ZMax > 150)
                    mPartOnStnFlipped = 0;
                else
                {
                    // Flat part on flat baseplate, need to way up
                    var wp0 = new BRobotPose(Op, GripperHoldXfm, Op.GripperArgs.ToArray(), GripperPlane, true, pose);
                    mPartOnStnFlipped = wp0.WristDown ? 1 : 0;
                }
            }
            // The flip is a half turn about a line parallel to X at half the sheet thickness, so
            // the sheet keeps the same Z band.
            if (mPartOnStnFlipped == 1)
                pose.XfmToMC *= Matrix3.Rotation(new Point3(0, 0, thk2), new Point3(100, 0, thk2), Math.PI);


            if (mPartOnStnRotate.IsNaN())
            {
                mPartOnStnRotate = 0;
                // The rotation starts at 0 so RotateZ can accumulate onto it.
                var footprint = pose.GetFootprint().Bound;
                // A footprint taller than wide by more than 5 is turned 90 degrees; a
                // single-station layout adds another 90, so a tall part on one station ends up
                // turned 180.
                if (footprint.Height > footprint.Width + 5)
                    RotateZ(Math.PI / 2);

                if (Stations is EStations.Left or EStations.Right)
                    RotateZ(Math.PI / 2);

                // Determine whether part is "upright". Only needed for bent parts, where we check
                // between the before-bend and after-bend gripper planes
                CoordSystem csPart = baseplane.HandleCS * pose[baseplane].XfmToMC;
                CoordSystem csBefore = baseplane.HandleCS * Op0.ZeroPoseSheet[baseplane].XfmToMC;
                // A half turn is added when the part's X axis opposes the reference's while its Z
                // axis does not, checked first against Op0's flat pose and then against Op's.
                if (!csPart.VecZ.Opposing(csBefore.VecZ) && csPart.VecX.Opposing(csBefore.VecX))
                {
                    RotateZ(Math.PI);
                    csPart = baseplane.HandleCS * pose[baseplane].XfmToMC;
                }

                CoordSystem csAfter = baseplane.HandleCS * Op.ZeroPoseSheet[baseplane].XfmToMC;
                if (!csPart.VecZ.Opposing(csAfter.VecZ) && csPart.VecX.Opposing(csAfter.VecX))
                    RotateZ(Math.PI);

                // Align starting gripper plane Z heading with robot's Y axis
                // This will invariably winds up being the regrip stn plane, because
                // we always prefer that plane as the starting plane
                Vector3 sheetYHeading = GripperPlaneBefore.HandleCS.VecZ * pose[GripperPlaneBefore].XfmToMC;
                // RotateZ by -π/2 - atan2(y, x) makes the heading point along -Y: a heading along
                // +X (atan2 0) is turned by -π/2. The turn is skipped when the heading is vertical
                // within 1E-4.
                if (!sheetYHeading.X.IsZero(1E-4) || !sheetYHeading.Y.IsZero(1E-4))
                    RotateZ(-Math.PI / 2 - Math.Atan2(sheetYHeading.Y, sheetYHeading.X));

                // Now align ending gripper plane Z heading with robot's -Y axis, i.e. (0,-1)
                // This helps C2 poses for deposit regripping
                sheetYHeading = GripperPlane.HandleCS.VecZ * pose[GripperPlane].XfmToMC;
                if (!sheetYHeading.X.IsZero(1E-4) || !sheetYHeading.Y.IsZero(1E-4))
                    RotateZ(-Math.PI / 2 - Math.Atan2(sheetYHeading.Y, sheetYHeading.X));

                // Flip by 180 deg if the start gripper plane is facing the floor
                sheetYHeading = GripperPlaneBefore.HandleCS.VecZ * pose[GripperPlaneBefore].XfmToMC;
                // Y below -0.7071 means the heading is within 45 degrees of -Y.
                if (sheetYHeading.Y < -0.7071)
                    RotateZ(Math.PI);

                // Flip by 180 deg if the end gripper plane is facing the floor
                sheetYHeading = GripperPlane.HandleCS.VecZ * pose[GripperPlane].XfmToMC;
                if (sheetYHeading.Y < -0.7071)
                    RotateZ(Math.PI);
            }
            else
                pose.XfmToMC *= Matrix3.Rotation(EAxis.Z, mPartOnStnRotate);

            var fp_rgst1 = comp.CupTypes[0];
            var fp_rgst2 = BSuctionCup.SafeGet(fp_rgst1);
            // Automatic center: starts at zero and accumulates shifts through ShiftCen.
            if (mPartOnStnCenter.IsNil)
            {
                mPartOnStnCenter = Point3.Zero;

                Bound2 footprint = pose.GetFootprint().Bound;
                // x0 centers the footprint in X; with R locked it adds station 1's home minus half
                // the footprint width minus the arm's minimum stroke, plus the cup radius and 5.
                float suckerR = fp_rgst2.Radius;

                // Default placement, centered on grip arm, or, if a dual-cup gripper,
                // the midpoint of the two arms
                double x0 = -footprint.Midpoint.X + (Tech.BMachine.IsRegripRLocked
                    ? mCell.RegripStnHome[1] - footprint.Width / 2 - rgst1.ArmStroke.Min + suckerR + 5 : 0);
                double y0 = rgst1.GetYCenter(comp.Args);
                switch (Stations)
                {
                    // Single station: Left puts the footprint's XMin at -(cup radius + 5); Right
                    // puts XMax at +(cup radius + 5).
                    case EStations.Left:
                        x0 = -(footprint.XMin + suckerR + 5);
                        break;
                    case EStations.Right:
                        x0 = -(footprint.XMax - suckerR - 5);
                        break;
                }

                // The Y offset is the station's Y center minus the footprint's X midpoint.
                double y0Prev = y0 - footprint.Midpoint.X;

                // Example for the raise below: a translated YMax of -40 lowers y0Prev by 60, so
                // YMax sits at -100.
                footprint = footprint.Translated(x0, y0Prev);

                // Very long parts may crash of higher part than pickup, so raise up a little if it helps
                if (footprint.YMax > -100)
                    y0Prev += -100 - footprint.YMax;

                // The part sits at the station's cup top height.
                double z0 = rgst1.GetZTop(comp);
                ShiftCen(x0, y0Prev, z0);

                // Check if 'this' op is now forcing the regrip arm into the frame
                // Check if prev op would not cause a crash either
                // Note that the wrist is placed on the Y+ face of cup station artifact geom
                double maxY = ((BM5000Tech)mCell).WristMaxY;
                // Trial wrist pulled back 50 along its own axis for Op0's bend pose; overtravel,
                // or an upward wrist beyond WristMaxY, shifts the part in Y so the wrist lands on
                // the station's Y center, if the wrist was beyond it.
                var sixp = new BRobotPose(Op0, EGripStage.Bending, 0) { PartXfm = pose.XfmToMC };
                sixp = sixp.Moved(sixp.WristVec * -50);
                if (sixp.AnyOvertravel || (sixp.WristUp && sixp.WristPt.Y > maxY))
                {
                    // Too long or too high if placed on regrip arm; try and place it on the station
                    if (sixp.WristPt.Y > y0)
                    {
                        // Example: a Y center of 0 and a wrist at Y 120 shift the part by -120.
                        y0Prev = y0 - sixp.WristPt.Y;
                        ShiftCen(0, y0Prev, 0);
                    }
                }
                // The same test with this op, applied after any Op0 shift.
                var sixn = new BRobotPose(Op, EGripStage.Bending, 0) { PartXfm = pose.XfmToMC };
                sixn = sixn.Moved(sixn.WristVec * -50);
                if ((sixn.AnyOvertravel || (sixn.WristUp && sixn.WristPt.Y > maxY)) && sixn.WristPt.Y > y0)
                {
                    // Center part (but don't derive Y via ShiftCenY as this would put us
                    // back to (0, -footprint.Midpoint.X) => y0Prev
                    y0Prev = y0 - sixn.WristPt.Y;
                    ShiftCen(0, y0Prev, 0);
                }
            }
            else
            {
                // A stored center keeps its X and Y, with Z forced to the current station top.
                mPartOnStnCenter = mPartOnStnCenter.WithZ(rgst1.GetZTop(comp));
                pose.XfmToMC *= Matrix3.Translation((Vector3)mPartOnStnCenter);
            }

            return pose.XfmToMC;
        }

        /// <summary>
        /// Chooses one station (Left) only for flavors needing stations, when w is 500 to 1500, h
        /// is 50 to 200 and h - dx - r1 is not negative; dx here receives the third tuple element.
        /// A cup gripper that is not regripping to the other side also needs its footprint midpoint
        /// within 80 of the origin. Otherwise the choice is Both.
        /// </summary>
        EStations ComputeStations()
        {
            if (!NeedsStation)
                return EStations.None;

            var (r1, rh, dx, w, h) = GetMiscValues();

            bool oneStation = w is >= 500 and <= 1500
                && h is >= 50 and <= 200;
            if (h - dx - r1 < 0)
                oneStation = false;   // Don't regrip if in YZ station plane

            if (oneStation && mCell.Gripper is BCupGrip bcg && !OtherSide)
            {
                double dist = Point2.Zero.DistTo(bcg.FPBound.Midpoint);
                if (dist > 80)
                    oneStation = false;
            }

            return oneStation ? EStations.Left : EStations.Both;
        }

        // Never NaN
        ImmutableArray<float> ComputeRegripStnPos()
        {
            // Single station: only that side's RegripStnHome element is replaced, the left by -rh
            // and the right by rh unless R is locked. Both: positions ±x with x = w/2 - r1 + rh -
            // 5 through RoundN; w 1000, r1 40, rh 20 give ±475. With R locked, the right arm stays
            // at home and the left goes to -2x plus that home: home 300 gives -650 and 300.
            var (r1, rh, dx, w, h) = GetMiscValues();

            switch (Stations)
            {
                case EStations.Left:
                    return mCell.RegripStnHome.SetItem(0, (float)-rh);

                case EStations.Right:
                    return mCell.RegripStnHome.SetItem(1, Tech.BMachine.IsRegripRLocked
                        ? mCell.RegripStnHome[1] : (float)rh);
            }

            // Station at center, R-locked at a nonzero position
            double center = w / 2 - r1 + rh - 5;
            int x = center.RoundN();
            bool rlocked = Tech.BMachine.IsRegripRLocked;
            if (!rlocked)
                return ImmutableArray.Create((float)-x, (float)x);
            return ImmutableArray.Create((float)(-2 * x + mCell.RegripStnHome[1]), mCell.RegripStnHome[1]);
        }

        (double R1, double RH, double DX, double W, double H) GetMiscValues()
        {
            // Returns, in tuple order, the regrip cup radius, the arm's minimum stroke, a gripper
            // size value and the two part footprint sizes.
            BRegripStn a = mCell.AddRegripStations();

            // Footprint of the op's flat pose, or of its bent pose for deposit regrips.
            PoseSheet pose = new(mCell.Tech.Model, PoseSheet.ETech.Model, true)
                { Lies = (PreDeposit ? Op.OnePoseSheet : Op.ZeroPoseSheet).Lies };
            Drawing2 footprint = pose.GetFootprint();
            Bound2 b2 = footprint.Bound;
            double w = b2.Width, h = b2.Height;
            BA.Sort(ref h, ref w);  // Longest dimension first
            double r1, rh;

            if (mCell.Gripper is BCupGrip cg)
            {
                r1 = BSuctionCup.SafeGet(mCell.RegripStns[0].CupTypes[0]).Radius;
                // For a cup gripper, the size value is the smaller footprint dimension; other
                // grippers use a cup radius of 50 and a size of 500.
                var gripBound = cg.FPSize;
                rh = Math.Min(gripBound.X, gripBound.Y);
            }
            else
            {
                r1 = 50;
                rh = 500;
            }
            return (r1, a.ArmStroke.Min, rh, w, h);
        }

        #region BCStage

        /// <summary>
        /// Rebuilds steps and invalidates the crash gamut plus the cup, hole and sensor statuses,
        /// then redraws.
        /// </summary>
        public override void Dirty()
        {
            ResetSteps();
            Invalidate(NBendCrash.Gamut, NBendCrash.CGamut | EBCStatus.CupLeaking
                       | EBCStatus.HoleUnderJaw | EBCStatus.SensorMissed);
            mCell.Redraw();
        }

        /// <summary>
        /// Writes a text summary: the index, op number and flavor first. Swivel, station, flip and
        /// wrist above/below follow only where they apply. Then come the transforms, station
        /// positions, cup state and non-zero states.
        /// </summary>
        public void Dump(TextWriter tw)
        {
            tw.WriteLine("[Regrip {0}]", mCell.Regrips.IndexOf(this) + 1);
            tw.Write("  Op={0} ({1})", _op.SeqNo + 1, Flavor);
            if (OtherSide)
                tw.Write("  Swivel:{0}", SwivelSide);
            if (Stations != EStations.Both && Stations != EStations.None)
                tw.Write("  Station:{0}", Stations);
            if (AtStation)
            {
                if (PartOnStnFlipped == 1)
                    tw.Write("  Flipped");
                // Wrist direction before and after, in the regrip pose, printed as Above or Below.
                bool wd0 = new BRobotPose(Op0, GripperHoldXfmBefore, Op0.GripperArgs.ToArray(), GripperPlaneBefore, true, PoseDuringRegrip).WristDown;
                bool wd1 = new BRobotPose(Op, GripperHoldXfm, Op.GripperArgs.ToArray(), GripperPlane, true, PoseDuringRegrip).WristDown;
                tw.Write(wd0 ? "  Above->" : "  Below->");
                tw.Write(wd1 ? "Above" : "Below");
            }
            tw.WriteLine();
            tw.WriteLine("  GripXfm={0}", mGripXfmAfter.ToCS());
            if (AtStation)
                tw.WriteLine("  PartOnStnXfm={0}", PartOnRegripStnXfm.ToCS());
            if (UsesStation)
                tw.WriteLine("  StnPos={0}", RegripStnPos.ToCSV());
            // Cup state is printed only for cup grippers with cup groups, and casts GripConfig to
            // BCupGripConfig.
            if (mCell.Gripper is BCupGrip bcg && bcg.HasCupGroups)
                tw.WriteLine("  CupState={0}", ((BCupGripConfig)GripConfig).CupState.ToCSV());
            if (!DuringBend)
            {
                // States are omitted for during-bend regrips.
                if (State != 0)
                    tw.WriteLine("  State={0}", State.ToString().Replace(" ", ""));
                if (CState != 0)
                    tw.WriteLine("  CState={0}", CState.ToString().Replace(" ", ""));
            }
        }
        #endregion

        #region They point to the Components panel

        /// <summary>
        /// When BA.DeveloperMC is set, the UID is appended.
        /// </summary>
        public string Name => NavTag.Replace("R", 5002.XL()) + (BA.DeveloperMC ? $" #{UID}" : "");
        /// <summary>
        /// One-based position among the cell's regrips, so the third regrip is tagged R3.
        /// </summary>
        public string NavTag => "R" + (Cell.Regrips.IndexOf(this) + 1);
        public object Section => null;
        public object Tooltip => Hub.MakeTooltip.Invoke(this);
        public void OnClick() => BHub.Selection = this;
        public override string ToString() => "Regrip " + NavTag;

        #endregion

        #region Code & Steps

        public override void AppendCode(StringBuilder sb)
        {
            Steps.ForEach(a => a.BCPoint = null); // Not needed now, but may be in the future
            sb.AppendLine("// ..........");
            sb.AppendLine("// Regripping");
            // Clamping regrips begin with a BEND_STEP for the op, numbered from 1 with three
            // digits: SeqNo 4 gives Work005.
            if (AtClamping)
                sb.AppendLine($"BEND_STEP (Work{Op.SeqNo + 1:000});");
            Steps.ForEach(a => a.AppendCode(sb));
        }

        #endregion

        #region Dirtiness

        /// <summary>
        /// Maps each input change to the cached results it invalidates; the base stage gets it
        /// through InvalidateMap, and the Invalidate override below acts on the flags.
        /// </summary>
        static readonly Dictionary<EBInput, EBInvalid> sMap = new Dictionary<EBInput, EBInvalid>
        {
            [EBInput.GripXfm] = EBInvalid.RPath | EBInvalid.GripXfm,
            [EBInput.GripPlane] = EBInvalid.RPath | EBInvalid.GripPlane,
            [EBInput.GripCfg] = EBInvalid.RPath | EBInvalid.GripLoad | EBInvalid.GripLeak,
            [EBInput.GripShape] = EBInvalid.GripLeak | EBInvalid.GripCrash | EBInvalid.Steps,
            [EBInput.PartFlip] = EBInvalid.RPath | EBInvalid.PartXfm,
            [EBInput.RGStations] = EBInvalid.RPath | EBInvalid.PartXfm | EBInvalid.RGStnPos | EBInvalid.RGSide,
            [EBInput.RGKind] = EBInvalid.RPath | EBInvalid.RGStnPos | EBInvalid.RGKind,
            [EBInput.RGSide] = EBInvalid.RPath,
            [EBInput.PartXfm] = EBInvalid.RPath | EBInvalid.PartXfm | EBInvalid.RGLeak,
            [EBInput.RGStnPos] = EBInvalid.RPath | EBInvalid.RGLeak,
            [EBInput.Waypoint] = EBInvalid.RPath,
            [EBInput.RGStnCfg] = EBInvalid.RGCrash | EBInvalid.RGLeak,
            [EBInput.MappingPt] = EBInvalid.RPath | EBInvalid.PartXfm | EBInvalid.SwivelSide
        };

        protected override Dictionary<EBInput, EBInvalid> InvalidateMap => sMap;

        /// <summary>
        /// Base invalidation runs first, then this class's caches are cleared flag by flag.
        /// </summary>
        protected override void Invalidate(EBInvalid bit)
        {
            base.Invalidate(bit);
            if (bit.Has(EBInvalid.SwivelSide))
                SwivelSide = ESwivel.Unknown; // Cannot call Dirty (=> Redraw => Back => Steps => Dirty)
            if (bit.Has(EBInvalid.PartXfm))
            {
                mPartAtRegripXfm = null;
                _poseDuringRegrip = null;
                _regripFootprint = null;
            }
            if (bit.Has(EBInvalid.RGKind))
            {
                // Both the op and its previous op are told of a kind change.
                _op?.IDirty(EBInput.RGKind);
                _op?.PrevOp.IDirty(EBInput.RGKind);
            }
            // Default makes RegripStnPos recompute on its next read.
            if (bit.Has(EBInvalid.RGStnPos))
                mRegripStnPos = default;
            // Unknown sets both swivel flags, which is the recompute request SwivelSide reads.
            if (bit.Has(EBInvalid.RGSide))
                SwivelSide = ESwivel.Unknown;
            if (bit.Has(EBInvalid.GripXfm))
            {
                _gripPlaneBefore = null;
                _gripHoldXfmBefore = null;
            }
            if (bit.Has(EBInvalid.RGLeak))
                mCValid &= ~EBCStatus.RGStnLeaking;
            // A plane change resets the whole station placement, including the flip choice and the
            // station plane UID, so the station plane is chosen again.
            if (bit.Has(EBInvalid.GripPlane))
            {
                mPartAtRegripXfm = null;
                mPartOnStnCenter = Point3.Nil;
                mPartOnStnFlipped = -1;
                mPartOnStnRotate = double.NaN;
                _regripStnPlane = null;
                mRegripStnPlaneUID = 0;
            }
        }

        /// <summary>
        /// Applies each set flag in turn; several flags re-enter Dirty with Steps and Crashes, and
        /// every call ends with a redraw.
        /// </summary>
        public void Dirty(EBDirty dirty)
        {
            // Die changes affect the pose only for post-bend and clamping regrips.
            if (dirty.Has(EBDirty.Die))
            {
                if (AtPostBend || AtClamping)
                    _poseDuringRegrip = null;
            }

            if (dirty.Has(EBDirty.Steps))
                ResetSteps();

            if (dirty.Has(EBDirty.ACBLaser))
                Invalidate(EBStatus.ACBLaserCrash, EBCStatus.ACBCrashes);

            if (dirty.Has(EBDirty.Crashes))
                Invalidate(NBendCrash.Gamut | EBStatus.DieCrash | EBStatus.PunchCrash | EBStatus.BGCrash,
                    NBendCrash.CGamut | EBCStatus.GripperWeak | EBCStatus.CupLeaking
                    | EBCStatus.HoleUnderJaw | EBCStatus.SensorMissed);

            // Gripper and config changes also reset steps and crash checks through a recursive
            // call.
            if (dirty.Has(EBDirty.Gripper | EBDirty.GripperConfig))
                Dirty(EBDirty.Steps | EBDirty.Crashes);

            var cg = mCell.Gripper as BCupGrip;
            if (dirty.Has(EBDirty.Gripper))
            {
                // A new gripper drops the stored config, so it is copied again from the previous
                // stage.
                mGripConfig = null;
                cg?.TurnLeakyCupsOff(Op, this);
            }

            if (dirty.Has(EBDirty.Components))
                Invalidate(EBStatus.OK, EBCStatus.CellCrashes);

            // A change in cup height re-places the part and resets the station leak and flimsy
            // statuses.
            if (dirty.Has(EBDirty.RegripCupHeight))
            {
                Dirty(EBDirty.Steps | EBDirty.Crashes);
                base.Dirty(EBCStatus.RGStnLeaking | EBCStatus.RGStnFlimsy);
                Invalidate(EBInvalid.PartXfm);
            }

            // Called when Flavor changes, e.g. when converting normal to post-bend regrip
            if (dirty.Has(EBDirty.Kind) && _op != null)
            {
                mCValid &= ~EBCStatus.RGStnLeaking;  // Cup state may change
                Op.Dirty(EBDirty.Steps | EBDirty.Crashes);
                // DepositPostBend leaves the previous op's steps alone.
                if (Flavor != EFlavor.DepositPostBend)
                    Op.PrevOp.Dirty(EBDirty.Steps | EBDirty.Crashes);
                Op.SetRegrip(this);
            }

            // Called when converting clamp regrip to pickup regrip
            if (dirty.Has(EBDirty.Kind) && PreDeposit)
                mCell.Deposits.ForEach(a => a.Dirty());
            
            mCell.Redraw();
        }

        protected override List<IBSimStep> BuildSteps()
        {
            // Steps come from BRegripStepComputer, user waypoints are then inserted, and the
            // following stage's steps are marked dirty.
            var list = new BRegripStepComputer(this).GetSteps();
            list.InsertCustom(this, mUWaypoints);
            Tech.Stages.NextElemOrDefault(this)?.Dirty(EBDirty.Steps);
            return list;
        }

        #endregion

        #region Misc

        /// <summary>
        /// Icon for the flavor group: clamping, post-bend, or station for every other flavor.
        /// </summary>
        public string RightIcon
        {
            get
            {
                switch (Flavor)
                {
                    case EFlavor.Clamp:
                    case EFlavor.ClampStation:
                    case EFlavor.PickupClamp:
                    case EFlavor.PickupClampStation:
                        return "atclamp";

                    case EFlavor.PostBend:
                    case EFlavor.DepositPostBend:
                        return "atpostbend";

                    default:
                        return "atstation";
                }
            }
        }

        /// <summary>
        /// Registers a change handler through BA.PWatch, passing the caller's file and line; PFire
        /// notifies the registered handlers.
        /// </summary>
        public void PWatch(PropChangedHandler handler,
           [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
            => BA.PWatch(ref mPCHandler, handler, file, line);
        public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
        public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

        #endregion
    }
}
