/*
 * Invalidates the cached simulation state of a fold operation and defines the helper types its
 * crash tests use. mValid is a bitmask of EFStatus results, and a set bit means that result is
 * current. Dirty clears bits and drops cached geometry, colliders and pose sheets according to
 * what changed. The private Get overloads re-run an updater or CrashTest only when the requested
 * bit has been cleared. CrashPhase, EntCollider and FormCollider carry per-phase and per-segment
 * data into those tests, and ManualStep calls Dirty whenever one of its values is edited.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using static Flux.ESRow;
using static System.Math;
using static Flux.FZCode;

namespace Flux
{
    public sealed partial class FoldOp : FSimStage, ISheafSite {
        /// <summary>
        /// Invalidates cached results: flags names status bits to clear, and dirty names which
        /// inputs changed. Each dirty bit drops the caches derived from that input. The final
        /// masking, and the _isteps reset after it, depend on every branch having run first.
        /// </summary>
        public void Dirty(EFStatus flags, EFDirty dirty) {
            // Runs on every call, whatever flags and dirty hold.
            mTech.ResetAllOutputs();
            // "mValid &= mask" keeps only the status bits named in the mask. Any EFStatus bit
            // missing from the list becomes invalid. The flags passed in are cleared again at the
            // end even when they appear here, as GripperCrash does.
            if ((flags & EFStatus.GripperCrash) != 0 || (dirty & EFDirty.ProcessCS) != 0)
                mValid &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
            if ((dirty & EFDirty.ENWToolName) != 0) {
                _enwToolCollider = null;
                // This mask leaves out UJawCrash, BladeCrash, ENWCrash, HornCrash, GripperCrash,
                // AirHemming and StepList, among others, so a new ENW tool forces those to be
                // recomputed. The phase list and hem data are also dropped.
                mValid &= EFStatus.PartPartCrash | EFStatus.LJawCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.LJawCrashOverbend | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
                _cPhasesValid = false;
                _hemData = null;
            }
            if ((dirty & EFDirty.JawComposition) != 0) {
                mJawComposition = null;
                _enwToolCollider = null;
                // -1 marks the off-centre value as not yet computed.
                _offCenter = -1;
                _hemData = null;
                // Unlike the ENW mask, this one keeps BladeCrash and the gripper results valid,
                // but it drops UJawCrash, the ENW results and StepList.
                mValid &= EFStatus.PartPartCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
            }
            if ((dirty & EFDirty.XSpan) != 0) {
                mXSpans = null;
                _offCenter = -1;
                mValid &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
            }
            if ((dirty & EFDirty.PoseSheet) != 0) {
                // This branch runs before the ProcessCS branch. When both bits are set, the pose
                // sheets are already null there, so they are not re-applied.
                _zeroPoseSheet = _onePoseSheet = null;
                _poses = null;
                // Only the hubs at 0 and 1 are reset here. _hubAtRelease is cleared only by the
                // ProcessCS branch.
                _hubAt0 = _hubAt1 = CoordSystem.Nil;
            }
            // A stale step list or phase list invalidates the computed phases and the hem data
            // built from them.
            if ((flags & EFStatus.StepList) != 0 || (dirty & EFDirty.PhaseList) != 0) {
                _cPhasesValid = false;
                _hemData = null;
            }
            if ((flags & EFStatus.BGCrash) != 0) {
                _bgEngaged = null;
                _bgColliders.Clear();
            }
            if ((flags & EFStatus.FGCrash) != 0) {
                _fgColliders.Clear();
            }
            // Re-applies the still-cached pose sheets for positions 0 and 1. It then clears every
            // bound, collider, pose and span that depends on the process coordinate system.
            if ((dirty & EFDirty.ProcessCS) != 0) { //this can be slow, even if geometry is not dirty
                if (_zeroPoseSheet != null)
                    Tech.ApplyToPoseSheet(SeqNo, 0, _zeroPoseSheet, true);
                if (_onePoseSheet != null)
                    Tech.ApplyToPoseSheet(SeqNo, 1, _onePoseSheet, true);
                // Bound3.Empty marks a bound as not computed, so the next reader rebuilds it.
                _foldedBound = _flatBoundNearMC = _fullFoldedBound = Bound3.Empty;
                _bladeCollider = null;
                _cframeCollider = null;
                _poses = null;
                mXSpans = null;
                _offCenter = -1;
                _hubAt0 = _hubAt1 = _hubAtRelease = CoordSystem.Nil;
                // Passes the crash statuses and StepList to the single-argument Dirty overload.
                Dirty(EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.StepList);
            }
            // Resets cached derived values. UsesZBW is cleared from mFlags, and NaN marks the
            // flange height as not computed.
            if ((dirty & EFDirty.MiscCache) != 0) {
                mFlags &= ~EFlags.UsesZBW;
                _flatBoundNearMC = _foldedBound = _fullFoldedBound = Bound3.Empty;
                mFlangeHeight = Double.NaN;
            }
            if ((dirty & EFDirty.AirGap) != 0) {
                // An air-gap change affects the same crash statuses as a process-coordinate
                // change. It also affects the blade collider and the cached forces, which are set
                // to NaN.
                Dirty(EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.StepList);
                _bladeCollider = null;
                _force = _linearForce = Single.NaN;
            }
            // A ZBW change clears its height (NaN) and every ZBW-related collider.
            if ((dirty & EFDirty.ZBW) != 0) {
                _zbwHeight = Single.NaN;
                _bladeCollider = _otherZBWCollider = null;
                _zbwBladeColliders = _zbwFrameColliders = null;
                Dirty(EFStatus.BladeCrash | EFStatus.ZBWBladeCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.ZBWOverrun | EFStatus.StepList | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
                mFlags &= ~EFlags.UsesZBW;
                // Neighbouring operations that also use the ZBW tool get their StepList cleared,
                // because their steps depend on this one. Then ZBWHeight change is announced.
                if (PrevOp != null && PrevOp.UsesZBWTool)
                    PrevOp.Dirty(EFStatus.StepList);
                if (NextOp != null && NextOp.UsesZBWTool)
                    NextOp.Dirty(EFStatus.StepList);
                PFire(EProp.ZBWHeight);
            }
            // Horn tools affect only the upper-jaw and horn crash results and the step list. A
            // property-change notice follows.
            if ((dirty & EFDirty.UseHornTools) != 0) {
                Dirty(EFStatus.UJawCrash | EFStatus.HornCrash | EFStatus.StepList);
                PFire(EProp.UseHornTools);
            }

            // Code output is marked stale on every call, even when no status bit changes.
            mTech.CodeDirty = true;
            // The caller's flags are cleared last, after all the masks, so they cannot be restored
            // by any branch above.
            mValid &= ~flags;
            if ((mValid & EFStatus.StepList) == 0) //can't do that until we're sure about validity.
                _isteps = default;
        }

        /// <returns>What fraction of the part length the rotor must go through</returns>
        public double GetRotorFraction() {
            // Non-rotary machines and operations that do not start a section always return 1. Only
            // the first operation of a section can return less.
            if (!mTech.Rotary)
                return 1;
            var s = mSection;
            var pubs = s.PrevSide;
            var c = mTech.Centering;
            var cpubs = s.Centering;
            var rz = 1.0;
            if (IsSectionStart) {
                // When SkipInitialRegrip is set on the technology's first operation, a full-length
                // pass is needed.
                if (mTech.Ops[0] == this && c.SkipInitialRegrip)
                    return 1.0;
                var theta = s.Centering.Theta;
                Point2 cen;
                Vector2 off;
                // With two rotations, the centre comes from ROffset when there is no previous
                // side. Otherwise it comes from the previous side's centre shift, rotated back by
                // that side's Theta.
                if (s.NeedsTwoRotations) {
                    cen = pubs == null ? c.ROffset : (Point2)pubs.Centering.CenterShift.Rotated(-pubs.Centering.Theta);
                    rz  = cpubs.GetRotorFraction(cen);
                }
                // Each candidate centre can only lower rz. For example, fractions of 0.8
                // (two-rotation centre), 0.7 (inter-centre) and 0.6 (own centre shift) give 0.6.
                if (s.UseInterCenter) {
                    var ic2   = s.Centering.InterCenter.Rotated(-theta);
                    rz = Min(rz, cpubs.GetRotorFraction((Point2)ic2));
                }
                off = s.CenterShift.Rotated(-theta);
                rz  = Min(rz, cpubs.GetRotorFraction((Point2)off));
            }
            return rz;
        }

        /// <summary>
        /// Returns false for skipped operations without computing anything. Otherwise it runs
        /// updater only when the bit is invalid, then reads the status through the single-argument
        /// Get.
        /// </summary>
        private bool Get(EFStatus flag, Action updater) {
            if (IsSkipped)
                return false;
            if (!IsValid(flag))
                updater();
            return Get(flag);
        }

        /// <summary>
        /// Same lazy pattern as above, except that a stale bit triggers CrashTest on the given test
        /// mask.
        /// </summary>
        private bool Get(EFStatus flag, ECrashTest tests) {
            if (IsSkipped)
                return false;
            if(!IsValid(flag))
                CrashTest(tests);
            return Get(flag);
        }

        /// <summary>
        /// The row list is built once and kept in _cells. Dirty does not reset it.
        /// </summary>
        public override DorlaNiaCell[] Cells {
            get {
                if (_cells == null) {
                    var rows = new List<ESRow> {Flange, FGauge, BlankHolder, Blade, PartHandling};
                    // Index 4 places FACB just before PartHandling, so the order becomes Flange,
                    // FGauge, BlankHolder, Blade, FACB, PartHandling.
                    if (Tech.ACBInstalled)
                        rows.Insert(4, FACB);
                    _cells = rows.Select(a => new FSimCell(this, a)).ToArray();
                }
                return _cells;
            }
        }

        /// <summary>
        /// SeqNo is 0-based, so the name and nav tag show 1 for the first operation.
        /// </summary>
        public override string Name => "foldop-name".XL(SeqNo + 1);
        public override string NavTag => (SeqNo + 1).ToString();
        public override FoldOp Op => this;

        /// <summary>
        /// Skipped wins over tool icons. Using both ENW and ZBW shows "asterisk", using either one
        /// alone shows that tool's icon, and using neither gives an empty string.
        /// </summary>
        public override string RightIcon => IsSkipped ? "skipped-bend" : UsesENWTool ? UsesZBWTool ? "asterisk" : "enw-tool" : UsesZBWTool ? "zbw-tool" : "";

        protected override Color32 SectionColor => mSection.Color;

        // ReSharper disable once InconsistentNaming
        private static readonly EZBW[] sCodes = [EZBW.None, EZBW.BotLeft, EZBW.BotRight, EZBW.BotBoth, 
                              EZBW.None, EZBW.TopLeft, EZBW.TopRight, EZBW.TopBoth];

        // ReSharper disable once InconsistentNaming
        private static double[] sLiftLie = [0.025, 0.050, 0.100, 0.150, 0.200, 0.350, 0.500, 0.600, 0.700, 0.750, 0.800, 1.000];

        // ReSharper disable once InconsistentNaming
        private static double[] sRotCrashLies = [0.015, 0.025, 0.050, 0.100, 0.150, 0.200, 0.750, 0.950, 0.975, 1.000];

        // ReSharper disable once InconsistentNaming
        private static EFPhase[] sGrpPhase =
        [
            EFPhase.GripInAtSideEnd,
            EFPhase.BGRetract,
            EFPhase.GripInToAllowJawUngrip,
            EFPhase.GripInToClearJaw,

            EFPhase.GripperGrip,

            EFPhase.GripOutForHem,
            EFPhase.Fold,
            EFPhase.PartBladeAvoid,
            EFPhase.RearPlierUngrip,
            EFPhase.GripInForENWIn,
            EFPhase.Extricate1
        ];

        // ReSharper disable once InconsistentNaming
        private static EFPhase[] sGrpPhase2 =
        [
            EFPhase.GripperOut,
            EFPhase.GripperOut3,
            EFPhase.PartRotate
        ];

        /// <summary>
        /// A run of flexes treated together, with the box that covers them. Start and End give its
        /// X extent.
        /// </summary>
        private class FGroup {
            public Bound3 Bound;
            public List<E3Flex>  Flexes;
            public FGroup(Bound3 bound, E3Flex flex) {
                Bound = bound;
                Flexes = [flex];
            }
            /// <summary>The group of one flex, bounded where the pose sheet puts it (machine coordinates).</summary>
            public FGroup(FoldOp op, E3Flex flex, PoseSheet ps) : this(ps[flex].Bound, flex) { }
            /// <summary>The X where the group starts and ends.</summary>
            public double Start => Bound.XMin;
            public double End => Bound.XMax;
        }
        
        /// <summary>
        /// One sampled moment of a fold: a phase, a lie within it, and the crash tests to run
        /// there. Step-derived values are looked up on demand.
        /// </summary>
        private struct CrashPhase {
            private Flux.Internal.FoldStep mStep;
            public readonly EFPhase      Phase;
            public readonly double       Lie;
            public readonly ECrashTest Mask;
            private readonly FoldOp        Op;
            public CrashPhase(FoldOp op, EFPhase phase, double lie, ECrashTest mask) {
                Phase = phase;
                Lie   = lie;
                Mask  = mask;
                Op    = op;
                mStep = null;
            }
            public override string ToString() => $"Op:{Op.SeqNo} Phase:{Phase} Lie:{Lie}";
            /// <summary>
            /// FoldLie, PartShift and HubPosition all evaluate the resolved step at this sample's
            /// Lie.
            /// </summary>
            public double FoldLie => Step.FoldLie(Lie);
            public Matrix3 PartShift => Step.PartShift(Lie);
            public CoordSystem HubPosition => Step.HubPosition(Lie);
            public Flux.Internal.FoldStep Step {
                get {
                    if (mStep == null) {
                        // Phase is copied into a local because a lambda inside a struct cannot use
                        // instance members of this.
                        var phase = Phase;
                        // Falls back to the operation's first step when no step has this phase.
                        // First throws if Steps is empty.
                        mStep = Op.Steps.FirstOrDefault(a => (a.Phase == phase)) ?? Op.Steps.First();
                    }
                    return mStep;
                }
            }

            public readonly bool IsManualMove {
                get {
                    var phase = Phase;
                    // The test relies on EFPhase numbering: values 116 through 135 count as manual
                    // moves. Renumbering the enum changes the result.
                    return (int) phase >= 116 && (int) phase < 136;
                }
            }
        }

        /// <summary>
        /// Pairs a collider with an integer index. None is a shared empty array for the no-collider
        /// case.
        /// </summary>
        private struct FormCollider {
            public readonly Collider Coll;
            public readonly int Index;

            public FormCollider(Collider collider, int index) {
                Coll = collider;
                Index = index;
            }

            public static FormCollider[] None = Array.Empty<FormCollider>();
        }

        /// <summary>
        /// A segment collider with flags that decide which tool checks it takes part in. IsPostBend
        /// is copied from the operation when the collider is built.
        /// </summary>
        private class EntCollider {
            public readonly Collider Coll;

            public readonly bool IsOverhanging;

            /// <summary>0-based index into FoldOp.Segments</summary>
            public readonly int Index;

            public bool IsDirty;

            private readonly FoldOp Op;
            private readonly bool IsMoving;
            private readonly bool IsAdjacent;
            private readonly bool mIsDeforming;
            private readonly bool mIsFlex;
            private readonly bool mNotForBlade;
            private readonly bool IsPostBend;

            public EntCollider(
                FoldOp op,
                Collider coll,
                bool moving,
                bool adjacent,
                bool deforming,
                int index,
                bool flex,
                bool overhang,
                bool notForBlade) {
                Op = op;
                Coll = coll;
                IsMoving = moving;
                IsAdjacent = adjacent;
                mIsDeforming = deforming;
                Index = index;
                mIsFlex = flex;
                IsOverhanging = overhang;
                mNotForBlade = notForBlade;
                IsPostBend = Op.IsPostBend;
            }

            /// <summary>
            /// Post-bend colliders and two-phase folds are always checked. Otherwise, an adjacent
            /// segment that is not overhanging is skipped outside FoldSecondHalf. An adjacent
            /// segment is also skipped in ENWPrebend, which in practice affects only overhanging
            /// ones, because the non-overhanging ones already returned.
            /// </summary>
            public bool ForENW(EFPhase phase, double lie) {
                if (IsPostBend)
                    return true;
                if (!Op.IsTwoPhaseFold) {
                    // Angle is compared with 2.443 in the units Op.Angle uses. This rule overrides
                    // the adjacency exclusions below.
                    if (Op.IsRadiusBend && Op.Angle > 2.443 && IsAdjacent && IsMoving)
                        return true;
                    if (IsAdjacent && !IsOverhanging && phase != EFPhase.FoldSecondHalf)
                        return false; //allow brush-overbend
                    if (IsAdjacent && phase == EFPhase.ENWPrebend)
                        return false; //allow prebend of 100* d175-s175
                }
                return true;
            }
            /// <summary>
            /// Checks run in this order: post-bend, excluded from the blade, the ENW jaw-open
            /// phases (always checked, even when adjacent), adjacency outside FoldSecondHalf, and
            /// then the bump-bend case. For example, a deforming segment in Fold at lie 0.2 is
            /// skipped, but at 0.3 it is checked.
            /// </summary>
            public bool ForBlade(EFPhase phase, double lie, bool bumpBend) {
                if (IsPostBend)
                    return true;
                if (NotForBlade)
                    return false;
                if (phase == EFPhase.JawOpenForENWIn || phase == EFPhase.JawOpenForENWOut)
                    return true;
                if (IsAdjacent && phase != EFPhase.FoldSecondHalf)
                    return false;
                if (bumpBend && phase == EFPhase.Fold && lie < 0.25 && mIsDeforming)
                    return false;
                return true;
            }
            /// <summary>
            /// Adjacent segments get past here only in FoldSecondHalf or its XFeed variant, and
            /// then ForUpperJaw decides. So an adjacent segment that is not overhanging still
            /// returns false there unless the angle rule applies.
            /// </summary>
            public bool ForLowerJaw(EFPhase phase, double lie) {
                if (IsPostBend)
                    return true;
                if (IsAdjacent && phase != EFPhase.FoldSecondHalf && phase != EFPhase.FoldSecondHalfXFeed)
                    return false;
                return ForUpperJaw(phase);
            }
            public bool ForUpperJaw(EFPhase phase) {
                if (IsPostBend)
                    return true;
                // While the jaw closes to hem, only segments that are neither adjacent nor moving
                // are checked.
                if (phase == EFPhase.JawToHemClose)
                    return !IsAdjacent && !IsMoving;
                if (Op.Angle > 2.443 && IsAdjacent && IsMoving)
                    return true;
                return !IsAdjacent || IsOverhanging;
            }
            /// <summary>
            /// Each property gives the rule for one kind of check. Post-bend colliders are included
            /// in the BG, CFrame and ZBW checks.
            /// </summary>
            public bool ForBG => !mIsDeforming || IsPostBend;
            public bool ForCFrame => !mIsFlex || IsMoving || IsPostBend;
            public bool ForFlangeA => !IsMoving && !mIsFlex;
            public bool ForFlangeB => IsMoving && !mIsFlex;
            public bool ForZBW => !IsAdjacent || !IsMoving || IsPostBend;
            public bool ForOtherZBW => IsAdjacent;
            public bool NotForBlade => mNotForBlade;
        }

        /// <summary>
        /// An editable manual step of an operation. Op must be set before any property is assigned,
        /// because every setter uses it.
        /// </summary>
        public class ManualStep {
            public FoldOp Op;

            private FZCode.EAxis mAxis;
            private double mFoldLie;
            private double mShift;
            private int mWaitTime;

            public FZCode.EAxis Axis {
                get => mAxis;
                set {
                    mAxis = value;
                    // Every assignment invalidates the crash results and StepList, even when the
                    // value does not change.
                    Op.Dirty(EFStatus.UJawCrash |
                                EFStatus.LJawCrash |
                                EFStatus.BladeCrash |
                                EFStatus.ENWCrash |
                                EFStatus.ZBWBladeCrash |
                                EFStatus.TableCrash |
                                EFStatus.CFrameCrash |
                                EFStatus.GripLJCrash |
                                EFStatus.RotorCrash |
                                EFStatus.StepList);
                }
            }

            public double FoldLie {
                get => mFoldLie;
                set {
                    mFoldLie = value;
                    Op.Dirty(EFStatus.UJawCrash |
                                EFStatus.LJawCrash |
                                EFStatus.BladeCrash |
                                EFStatus.ENWCrash |
                                EFStatus.ZBWBladeCrash |
                                EFStatus.TableCrash |
                                EFStatus.CFrameCrash |
                                EFStatus.GripLJCrash |
                                EFStatus.RotorCrash |
                                EFStatus.StepList);
                    // On rotary machines, it also marks the first rotation whose Prev is this
                    // operation's section, compared by reference, since a changed fold lie affects
                    // it.
                    if (Op.mTech.Rotary)
                        Op.mTech.Rotations.FirstOrDefault(a => ReferenceEquals(a.Prev, Op.Section))?.Dirty();
                }
            }

            public double Shift {
                get => mShift;
                set {
                    mShift = value;
                    Op.Dirty(EFStatus.UJawCrash |
                                EFStatus.LJawCrash |
                                EFStatus.BladeCrash |
                                EFStatus.ENWCrash |
                                EFStatus.ZBWBladeCrash |
                                EFStatus.TableCrash |
                                EFStatus.CFrameCrash |
                                EFStatus.GripLJCrash |
                                EFStatus.RotorCrash |
                                EFStatus.StepList);
                }
            }

            public int WaitTime {
                get => mWaitTime;
                set {
                    mWaitTime = value;
                    // Wait time affects only the generated code, so no crash result is
                    // invalidated.
                    Op.Tech.CodeDirty = true;
                }
            }
        }
    }
}
