/*
 * Keeps a bend operation's cached results in step with its inputs, and turns its status flags into
 * error counts, warning counts and penalty scores. Two validity masks, mValid for EBStatus checks
 * and mCValid for EBCStatus checks, record which results held in mStat and mCState are current.
 * Invalidate, the Dirty overloads and the property-change handlers clear bits in those masks and
 * null or NaN cached fields, so the next read recomputes them. Getters such as ErrToolNotClamped
 * and WarnAdapterGap follow one pattern: when IsValid reports the bit stale, recompute, store with
 * Set, then read back through IsSet. Dirty can call itself for dependent categories and clears the
 * passed status flags only at its end.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
#nullable disable
namespace Flux
{
    public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
    {
        /// <summary>
        /// Applies each EBInvalid category present in bit, in the fixed order below; several
        /// categories touch the same fields, so a combined bit gets the union of their resets.
        /// </summary>
        private void Invalidate(EBInvalid bit)
        {
            // The mask is applied without negation, so only the listed status bits keep their
            // validity. Every other EBStatus bit goes stale, including crash checks missing from
            // the list such as PunchCrash and DieCrash.
            if (bit.Has(EBInvalid.BCrash))
                mValid &= EBStatus.PunchMissing | EBStatus.PunchSpan | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.DieMissing | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BGMissing | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BAMissing | EBStatus.BAPoor;

            // The EBCStatus masks below are negated instead: only the named bits go stale.
            if (bit.Has(EBInvalid.CCrash))
                mCValid &= ~(EBCStatus.GripperPunch | EBCStatus.GripperDie | EBCStatus.GripperBoth | EBCStatus.MaybeCrashOnRobotPunch | EBCStatus.MaybeCrashOnRobotDie);

            if (bit.Has(EBInvalid.GripCrash))
                mCValid &= ~(EBCStatus.CrashGrip0 | EBCStatus.CrashGrip1);

            if (bit.Has(EBInvalid.GripShape))
                mCValid &= ~(EBCStatus.GripShape0 | EBCStatus.GripShape1);

            // Whether Has wants one or both of these bits rests on its own definition. When it
            // passes, the step array goes back to a default ImmutableArray, and the robot program,
            // schedule and insert checks go stale with it.
            if (bit.Has(EBInvalid.RPath | EBInvalid.Steps))
            {
                _steps  = default(ImmutableArray<IBSimStep>);
                mCValid &= ~(EBCStatus.RobotProgram | EBCStatus.RobotSchedule | EBCStatus.RobotInsert);
            }

            // A path change stales every robot crash check. It also applies the same keep-only
            // EBStatus mask as the BCrash case.
            if (bit.Has(EBInvalid.RPath))
            {
                mCValid &= ~(EBCStatus.CrashPunch | EBCStatus.CrashSkew | EBCStatus.CrashDie | EBCStatus.CrashPad0 | EBCStatus.CrashPad1 | EBCStatus.CrashFrame0 | EBCStatus.CrashFrame1 | EBCStatus.CrashSensor0 | EBCStatus.CrashSensor1 | EBCStatus.CrashFlange |
                            EBCStatus.CrashBendGuard | EBCStatus.CrashFloor | EBCStatus.CrashBACrash0 | EBCStatus.CrashBACrash1 | EBCStatus.CrashACBCrash0 | EBCStatus.CrashACBCrash1 | EBCStatus.CrashBGACBCrash | EBCStatus.CrashForge | EBCStatus.CrashFFBound | EBCStatus.CrashFFlex | EBCStatus.CrashFFFClamp);
                mValid  &= EBStatus.PunchMissing | EBStatus.PunchSpan | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.DieMissing | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BGMissing | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BAMissing | EBStatus.BAPoor;
            }

            if (bit.Has(EBInvalid.RGRGCrash))
                mCValid &= ~(EBCStatus.CrashRGRG0 | EBCStatus.CrashRGRG1);

            if (bit.Has(EBInvalid.RGCrash))
                mCValid &= ~(EBCStatus.CrashRG0 | EBCStatus.CrashRG1);

            // A new gripper transform drops the cached plane, the hold transform, the grip-shape
            // checks and any user waypoints.
            if (bit.Has(EBInvalid.GripXfm))
            {
                _gripperPlane   = null;
                _gripperHoldXfm = null;
                mCValid &= ~(EBCStatus.GripShape0 | EBCStatus.GripShape1);
                mUWaypoints?.Clear();

                // Gripper arguments are dropped here only for a jaw gripper; a null Cell counts as
                // not using one.
                if (Owner.Cell?.UsingJawGripper ?? false)
                    mGripperArgs = null;
            }

            // Clears only the cached plane, plus the arguments for a jaw gripper.
            if (bit.Has(EBInvalid.GripPlane))
            {
                _gripperPlane = null;
                if (Owner.Cell?.UsingJawGripper ?? false)
                    mGripperArgs = null;
            }

            // Both fields are nulled before the flip test reads GripperPlane, so _gripperPlane is
            // null at that read.
            if (bit.Has(EBInvalid.GripArgs | EBInvalid.GripPlane))
            {
                mGripperArgs  = null;
                _gripperPlane = null;

                // A jaw gripper is tested with one threshold; any other gripper, or a missing
                // Cell, uses the else branch.
                if (Owner.Cell?.Gripper is BJawGrip jawGrip)
                {
                    // Maps the origin through the insert transform, the plane's handle frame and
                    // the zero pose sheet's XfmToMC. A result with Y = 20, which is over 15, on a
                    // gripper whose neck is not fixed leads to DoFlipWithPunch.
                    Point3 pt = Point3.Zero * GripperXfmAtInsert * GripperPlane.ToHandleCS * ZeroPoseSheet[GripperPlane].XfmToMC;

                    if (pt.Y > 15 && !jawGrip.IsNeckFixed)
                        DoFlipWithPunch();
                }
                else if ((GripperPlane.HandleCS.Org * ZeroPoseSheet[GripperPlane].XfmToMC).Y > 10 && !IsHem && !IsZBend)
                    DoFlip(true);
            }

            if (bit.Has(EBInvalid.RGKind))
            {
                // Takes the first regrip whose Op is this operation; with none, SetRegrip receives
                // null.
                BCRegrip regrip = Tech.Cell.Regrips.FirstOrDefault(a => a.Op == this);
                SetRegrip(regrip);
            }

            if (bit.Has(EBInvalid.ImpossibleIK))
                mCValid &= ~(EBCStatus.ImpossibleIK0 | EBCStatus.ImpossibleIK1);

            // Set on every call, even when bit matches none of the categories above.
            Tech.CodeDirty = true;
        }


        /// <summary>
        /// Flips the part. If the flip creates a punch crash at this bend that was not there
        /// before, it also toggles every flippable punch mount. It keeps that toggle only when no
        /// other operation gains a punch crash from it.
        /// </summary>
        public void DoFlipWithPunch()
        {
            // Read before the flip, so the test below can spot a crash the flip introduced.
            bool old = ErrPunchCrashAtBend;
            DoFlip(true);

            // This snapshot covers all operations after the part flip but before any mount toggle;
            // it is the baseline for the comparison.
            List<bool> useSwitch0 = Tech.Ops.Select(a => a.ErrPunchCrash).ToList();

            if (!old && ErrPunchCrashAtBend)
            {
                List<BendMount> mounts = PunchMounts.Where(a => a.CanFlip).ToList();
                mounts.ForEach(a => a.IsFlipped = !a.IsFlipped);

                List<bool> useSwitch1 = Tech.Ops.Select(a => a.ErrPunchCrash).ToList();

                // Only an operation going from false to true counts. With ops [A, B] at [false,
                // true] before the toggle and [true, false] after it, A gained a crash, so the
                // mounts are toggled back and the method returns. A lost crash never triggers the
                // revert.
                for (int i = 0; i < useSwitch0.Count; ++i)
                {
                    if (useSwitch0[i] == false && useSwitch1[i] == true)
                    {
                        mounts.ForEach(a => a.IsFlipped = !a.IsFlipped);
                        return;
                    }
                }

                // The cached routing is dropped only when the mount toggle is kept.
                mRouting = null;
            }
        }

        /// <summary>
        /// flags names EBStatus checks to mark stale; dirty names cached categories to reset. Each
        /// category is handled in turn. PartFlip and UsedMounts call back into this method for
        /// categories that depend on them.
        /// </summary>
        public void Dirty(EBStatus flags, EBDirty dirty)
        {
            if (dirty.Has(EBDirty.DiskACBReset))
            {
                // Only the ACB matching the requested system is marked; a null mACB or another
                // system leaves it alone.
                if (mACB?.System == EACBSystem.Disk)
                    mACB.Dirty = true;
            }

            if (dirty.Has(EBDirty.LaserACBReset))
            {
                if (mACB?.System == EACBSystem.Laser)
                    mACB.Dirty = true;
            }

            if (dirty.Has(EBDirty.SeqNoChanged))
                mCValid &= ~(EBCStatus.GripRobotNeck | EBCStatus.GripHeld | EBCStatus.GripRnNSpread  |
                             EBCStatus.GripNeckFixed   | EBCStatus.GripNeckSpan | EBCStatus.GripRobotLegs);

            // A locked open stroke keeps its value; otherwise it is reset to NaN.
            if (dirty.Has(EBDirty.OpenStroke) && !IsOpenStrokeLocked)
                mOpenStroke = float.NaN;

            // Clears the span lists, the full X span and the local flat together, so none of them
            // outlive the others.
            if (dirty.Has(EBDirty.XSpan))
            {
                mXSpans   = null;
                _XFullSpan = DRange.Empty;
                _localFlat = null;
                mUnmergedXSpans = null;
            }

            if (dirty.Has(EBDirty.BGReset))
                RestGauges();

            if (dirty.Has(EBDirty.ToolVetoReset) && _btHint != null)
                _btHint.Reset();

            if (dirty.Has(EBDirty.Cells))
                _cells     = null;

            if (dirty.Has(EBDirty.RightIcon))
                _rightIcon = null;

            if (dirty.Has(EBDirty.LeftIcon))
                _leftIcon  = null;

            if (dirty.Has(EBDirty.TableVariant))
            {
                // A keep-only mask, like those in Invalidate but longer: it also keeps the
                // table-independent crash bits such as PunchCrash and DieCrash. Every bit outside
                // the list goes stale, and the cached table collider is dropped.
                mValid &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang |
                          EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang |
                          EBStatus.RamCrash | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash | EBStatus.FloorCrash | EBStatus.FrameCrash |
                          EBStatus.BGMissing | EBStatus.BGCrash | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGPunchCrash | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.BGCrashTransition |
                          EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash |
                          EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.BGACBCrash | EBStatus.ACBCrash | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed |
                          EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash;

                Owner.TableCollider = null;
            }

            if (dirty.Has(EBDirty.Steps))
            {
                _steps  = default(ImmutableArray<IBSimStep>);
                mCValid &= ~(EBCStatus.RobotProgram | EBCStatus.RobotSchedule | EBCStatus.RobotInsert);
            }

            if (dirty.Has(EBDirty.Crashes))
            {
                // Keeps only the non-crash status bits and stales every robot crash bit, so
                // crash-related results in both masks are recomputed.
                mValid &= EBStatus.PunchMissing    | EBStatus.PunchSpan         | EBStatus.PunchProcess    | EBStatus.SensorOnEdge     | EBStatus.SensorsTooClose | EBStatus.PunchOverload  | EBStatus.PunchExcess   | EBStatus.PunchOverhang |
                          EBStatus.DieMissing      | EBStatus.DieSpan           | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex     | EBStatus.DieProcess      | EBStatus.DieOverload    | EBStatus.DieExcess     | EBStatus.NoHemmingBar  | EBStatus.DieOverhang |
                          EBStatus.BendTooLong     | EBStatus.BendTooAcute      | EBStatus.ToolTooShort    | EBStatus.MCOverload       | EBStatus.BGMissing       | EBStatus.BGCrashAtPinch | EBStatus.BGSingle      |
                          EBStatus.BGStroke        | EBStatus.BGPoor            | EBStatus.BGVeryPoor      | EBStatus.Skipped          | EBStatus.OverbendCrash   | EBStatus.TippingBack    | EBStatus.Fractured     | EBStatus.SelfCrash     |
                          EBStatus.NoACB           | EBStatus.ACBFlange         | EBStatus.ACBOffRange     | EBStatus.ACBHole          | EBStatus.ACBReference    |
                          EBStatus.ACBLengthLow    | EBStatus.ACBLengthVeryLow  | EBStatus.ACBOneLaserUsed | EBStatus.ToolNotClamped   | EBStatus.AdapterGap      | EBStatus.BAMissing      | EBStatus.BAPoor;

                mCValid &= ~(EBCStatus.CrashPunch   | EBCStatus.CrashSkew   | EBCStatus.CrashDie      | EBCStatus.CrashPad0      | EBCStatus.CrashPad1    | EBCStatus.CrashFrame0 | EBCStatus.CrashFrame1 |
                            EBCStatus.CrashSensor0 | EBCStatus.CrashSensor1 | EBCStatus.CrashFlange | EBCStatus.CrashBendGuard | EBCStatus.CrashFloor | EBCStatus.CrashBACrash0 | EBCStatus.CrashBACrash1 |
                            EBCStatus.CrashACBCrash0 | EBCStatus.CrashACBCrash1 | EBCStatus.CrashBGACBCrash | EBCStatus.CrashForge | EBCStatus.CrashFFBound | EBCStatus.CrashFFlex | EBCStatus.CrashFFFClamp);
            }

            if (dirty.Has(EBDirty.ToolWideOB))
                mCValid &= ~(EBCStatus.WidePunchOB | EBCStatus.WideDieOB);

            if (dirty.Has(EBDirty.PartFlip))
            {
                // A flip also resets the neighbouring operations' flip state, because flips are
                // judged between consecutive bends.
                mPartFlip = EHandlingFlip.Unknown;
                mMaxPullback = double.NaN;
                _userSidePlanes = null;

                if (PrevOp != null)
                    PrevOp.mPartFlip = EHandlingFlip.Unknown;

                if (NextOp != null)
                    NextOp.mPartFlip = EHandlingFlip.Unknown;

                // Only _flexColliders0 is tested, so both collider collections are expected to
                // exist together.
                if (_flexColliders0 != null)
                {
                    _flexColliders0.Clear();
                    _flexColliders1.Clear();
                }
                _flatFlexColliders = null;

                // Calls the EBDirty overload, which routes back here with EBStatus.OK. As a
                // result, the final mValid line of the nested call clears no extra flags.
                Dirty(EBDirty.XSpan);
                _slimBound    = DRange.Empty;
                _baPlacer     = null;
                _crashOnDieLower = null;
                mRouting?.Reset();
                _steps        = default(ImmutableArray<IBSimStep>);
                // Reuses the Crashes handling instead of repeating its masks.
                Dirty(EBDirty.Crashes);
                mCValid      &= ~(EBCStatus.RobotProgram | EBCStatus.RobotSchedule | EBCStatus.RobotInsert);
                mGripperArgs  = null;
            }

            if (dirty.Has(EBDirty.Bound))
            {
                // Every cached bound is emptied at once, and the pullback that depends on them is
                // reset.
                _bound = _boundAt0 = _boundAt1 = _foreBoundAt0 = _foreBoundAt1 = Bound3.Empty;
                mMaxPullback = double.NaN;
            }

            if (dirty.Has(EBDirty.PoseSheet))
            {
                _zeroPoseSheet = _onePoseSheet = null;
                _userSidePlanes = null;
                mMaxPullback    = double.NaN;
                // Pose sheets at fractional progress are cached in _centPoses apart from the 0 and
                // 1 sheets, so they are cleared too.
                _centPoses.Clear();

                if (_flexColliders0 != null)
                {
                    _flexColliders0.Clear();
                    _flexColliders1.Clear();
                }
                _flatFlexColliders = null;
            }

            if (dirty.Has(EBDirty.Y0Shadow))
                _Y0Shadow = null;

            // Cached pose sheets are re-applied in place instead of dropped. iDontRecomputeLies is
            // passed as true on each call.
            if (dirty.Has(EBDirty.ProcessCS))
            {
                _userSidePlanes = null;
                if (_zeroPoseSheet != null)
                    Owner.ApplyToPoseSheet(SeqNo, 0, _zeroPoseSheet, iDontRecomputeLies: true);

                if (_onePoseSheet != null)
                    Owner.ApplyToPoseSheet(SeqNo, 1, _onePoseSheet, iDontRecomputeLies: true);

                // The 101 slots stand for progress in hundredths: i = 0 gives 0.0, i = 37 gives
                // 0.37 and i = 100 gives 1.0. Only slots already filled are updated.
                for (int i = 0; i <= 100; ++i)
                {
                    if (_centPoses[i] != null)
                        Owner.ApplyToPoseSheet(SeqNo, i / 100d, _centPoses[i], iDontRecomputeLies: true);
                }

                if (_flexColliders0 != null)
                {
                    _flexColliders0.Clear();
                    _flexColliders1.Clear();
                }
                _flatFlexColliders = null;
            }

            if (dirty.Has(EBDirty.UsedMounts))
            {
                mIAxisPosition   = double.NaN;
                _bendTarget      = _pinchTarget = double.NaN;
                _crashOnDieLower = null;

                // Only positive values are reset; zero and negative values are left as they are.
                if (mVNumber > 0)
                    mVNumber = 0;

                _dieMounts = _punchMounts = null;
                _dieHeight = _punchHeight = 0;
                // Keeps X and Y. Z is read through DieHeight after _dieHeight has been zeroed
                // above.
                MappingPt = Geo.P3(MappingPt.X, MappingPt.Y, DieHeight);
                _unbiasedPunchColliders = null;
                _dieColliders = _punchColliders = null;
                _adjacentPlanes = null;
                Owner.Owner?.Dwg?.FlushBendAnnotations();

                // Staples are not regenerated while Owner.RunningTSO is set.
                if (!Owner.RunningTSO)
                    RegenStaples();

                // New mounts change the icon overload, the process frame and the wide-tool checks.
                // The recursive call applies the ProcessCS handling above and clears IconOverload.
                Dirty(EBStatus.IconOverload, EBDirty.ProcessCS | EBDirty.ToolWideOB);
            }

            // ACB lengths are reset either for an explicit ACBLengthLow flag or for any mount
            // change.
            if (   (flags & EBStatus.ACBLengthLow) != 0
                || dirty.Has(EBDirty.UsedMounts))
                mACB?.ResetLengths();

            if (dirty.Has(EBDirty.RobotChanged))
            {
                mOpenStroke = float.NaN;
                mRegripStnPos = null;
            }

            // A component change stales every gripper placement check listed, including the
            // gripper and grip-kind checks.
            if (dirty.Has(EBDirty.Components))
                mCValid &= ~(EBCStatus.GripRobotNeck | EBCStatus.GripHeld    | EBCStatus.GripRobotLegs |
                             EBCStatus.Gripper       | EBCStatus.GripKind    | EBCStatus.GripNeckFixed |
                             EBCStatus.GripNeckSpan  | EBCStatus.GripRnNSpread);

            if (dirty.Has(EBDirty.ACBLaser))
            {
                // Another keep-only mask. Compared with the TableVariant list, this one also keeps
                // BedCrash and leaves out ACBLaserCrash, so the laser crash check goes stale. Only
                // the two ACB robot crash bits go stale in mCValid.
                mValid  &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang |
                           EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang |
                           EBStatus.RamCrash | EBStatus.BedCrash | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash | EBStatus.FloorCrash | EBStatus.FrameCrash |
                           EBStatus.BGMissing   | EBStatus.BGCrash   | EBStatus.BGCrashAtPinch         | EBStatus.BGSingle     | EBStatus.BGPunchCrash | EBStatus.BGDieCrash    | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor |
                           EBStatus.BGCrashTransition |
                           EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash |
                           EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.BGACBCrash | EBStatus.ACBCrash  | EBStatus.ACBLengthLow  | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed |
                           EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash;

                mCValid &= ~(EBCStatus.CrashACBCrash0 | EBCStatus.CrashACBCrash1);
            }

            if (dirty.Has(EBDirty.Gripper))
            {
                // A gripper change resets the steps, arguments, hold transform, plane and every
                // grip crash, grip-shape and robot program check.
                _steps               = default(ImmutableArray<IBSimStep>);
                mGripperArgs         = null;
                _gripperHoldXfm      = null;
                _gripperPlane        = null;
                mCValid             &= ~(EBCStatus.CrashGrip0 | EBCStatus.CrashGrip1 | EBCStatus.GripShape0 | EBCStatus.GripShape1 | EBCStatus.RobotProgram | EBCStatus.RobotSchedule | EBCStatus.RobotInsert);
            }

            // Clearing AdapterGapChecked makes WarnAdapterGap run Setup.CheckAdapterGap again on
            // its next read.
            if ((flags & EBStatus.AdapterGap) != 0 && Setup != null)
                Setup.AdapterGapChecked = false;

            // Done last, after every category handler, so the flags passed by the caller are stale
            // however the handlers above set mValid.
            mValid &= ~flags;
        }
        public void Dirty(EBStatus  flags) => Dirty(flags,             EBDirty.Zero);
        public void Dirty(EBDirty   dirty) => Dirty(      EBStatus.OK, dirty       );
        /// <summary>
        /// Clears EBCStatus bits directly, with no category side effects.
        /// </summary>
        public void Dirty(EBCStatus flags) => mCValid &= ~flags;

        /// <summary>
        /// Translates an input change to EBInvalid categories through InvalidateMap and applies
        /// them.
        /// </summary>
        public void IDirty(EBInput input) => Invalidate(input.Map(InvalidateMap));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsValid(EBStatus  flag) => (mValid  & flag) == flag;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsSet  (EBStatus  flag) => (mStat   & flag) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsValid(EBCStatus bit)  => (mCValid & bit)  == bit;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsSet  (EBCStatus bit)  => (mCState & bit)  != 0;

        /// <summary>
        /// Only a clamp-span change matters to this bend; it stales the two clamp checks.
        /// </summary>
        private void SetupPropChanged(object o, EProp prop)
        {
            if (prop == EProp.ClampSpans)
                Dirty(EBStatus.ClampCrash | EBStatus.ToolNotClamped);
        }

        /// <summary>
        /// Turns a property change on one mount into stale flags for this bend. Selection and
        /// highlight changes are ignored. Mounts outside the bend's X span are ignored unless they
        /// are in MountsOfInterest.
        /// </summary>
        private void MountPropChanged(object sender, EProp prop)
        {
            BendMount mount = (BendMount)sender;

            if (prop is EProp.IsSelected or EProp.IsHighlighted)
                return;

            bool ofInterest = MountsOfInterest.Contains(mount);

            // UsedBAEnd only concerns mounts of interest, even when the mount lies inside the
            // span.
            if (prop == EProp.UsedBAEnd && !ofInterest)
                return;

            if (!Bound.XSpan.Overlaps(mount.XSpan) && !ofInterest)
                return;

            EBStatus  flags  = EBStatus.OK;
            // By default any relevant change resets the used mounts and the open stroke.
            EBDirty   dirty  = EBDirty.UsedMounts | EBDirty.OpenStroke;
            EBCStatus cflags = EBCStatus.OK;

            if (mount.Tool is BPunch)
            {
                // An ACBDisks change replaces both defaults. Only the ACB flange and hole checks
                // and the disk ACB reset apply, and the used mounts are kept.
                if (prop == EProp.ACBDisks)
                {
                    flags = EBStatus.ACBFlange | EBStatus.ACBHole;
                    dirty = EBDirty.DiskACBReset;
                }
                else
                {
                    flags |= EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchProcess | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.BGPunchCrash;

                    if (prop == EProp.MountPt)
                    {
                        flags |= EBStatus.PunchDieCrash | EBStatus.RamCrash;
                        dirty |= EBDirty.DiskACBReset;
                    }

                    if (prop == EProp.Pieces)
                    {
                        flags |= EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.ACBFlange | EBStatus.ACBCrash;
                        dirty |= EBDirty.DiskACBReset;
                    }

                    cflags |= EBCStatus.WidePunchOB;

                    // The swivel-unit check is only staled on machines that have a swivel hem
                    // unit.
                    if (Owner.BMachine.HasSwivelHemUnit)
                        cflags |= EBCStatus.BGSwivelUnit;
                }
            }
            else if (mount.Tool is BDie)
            {
                flags |= EBStatus.PunchOverload | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.DieOverhang | EBStatus.FloorCrash | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash;

                if (prop == EProp.MountPt)
                    flags |= EBStatus.PunchDieCrash | EBStatus.BedCrash;

                // A die's used back-end also affects the bed crash check and the cached I-axis
                // position.
                if (prop == EProp.UsedBAEnd)
                {
                    flags |= EBStatus.BedCrash;
                    mIAxisPosition = double.NaN;
                }

                cflags |= EBCStatus.WideDieOB;
            }
            else if (mount.Tool is BAdapter)
            {
                if (mount.IsUpper)
                    flags |= EBStatus.PunchCrash | EBStatus.PunchOverhang;
                else
                    flags |= EBStatus.DieCrash | EBStatus.DieOverhang;
            }

            // Applies to every tool type, the ACBDisks case included.
            if (mount.IsUpper)
                cflags |= EBCStatus.RobotPunch | EBCStatus.GripperPunch;
            else
                cflags |= EBCStatus.RobotDie | EBCStatus.GripperDie;

            // An upper mount seated at Z zero is a mount that ErrToolNotClamped examines, so it
            // stales that check. A raised upper mount stales the adapter gap check instead. An
            // adapter at Z zero stales both checks.
            if (prop == EProp.MountPt || prop == EProp.Pieces)
            {
                if (mount.IsUpper)
                {
                    if (mount.MountPt.Z.IsZero())
                    {
                        if (mount.Tool is BAdapter)
                            flags |= EBStatus.AdapterGap;

                        flags |= EBStatus.ToolNotClamped;
                    }
                    else
                        flags |= EBStatus.AdapterGap;
                }
            }

            // Status flags and categories go through Dirty; the EBCStatus bits are cleared
            // directly afterwards.
            Dirty(flags, dirty);
            mCValid &= ~cflags;
        }

        public int ErrorCount
        {
            get
            {
                // A skipped bend reports no errors; the same holds for WarningCount.
                if (IsSkipped)
                    return 0;

                return BendCellExtensions.ErrorCount(this, false);
            }
        }

        /// <summary>
        /// Adds 1 for a back-gauge stroke error, giving a range of 0 to 5.
        /// </summary>
        public int PenaltyPunchDieBGStatus  =>  PenaltyPunchDieStatus + (ErrBGStroke ? 1 : 0);

        /// <summary>
        /// Each tool side scores 2 when it has no mounts, else 1 for a crash or span error. The
        /// total runs from 0 to 4: no punch mounts plus a die crash gives 3.
        /// </summary>
        public int PenaltyPunchDieStatus
        {
            get
            {
                int penalty = 0;

                if (!IsSkipped)
                {
                    if (PunchMounts.Length == 0)
                        penalty += 2;
                    else if (ErrPunchCrash || ErrPunchSpan)
                        penalty++;
                    
                    if (DieMounts.Length == 0)
                        penalty += 2;
                    else if (ErrDieCrash || ErrDieSpan)
                        penalty++;
                }

                return penalty;
            }
        }

        /// <summary>
        /// Counts punch and die crashes only, 0 to 2. It ignores missing mounts and span errors.
        /// </summary>
        public int PenaltyPunchDieCrash
        {
            get
            {
                int penalty = 0;

                if (!IsSkipped)
                {
                    if (ErrPunchCrash) penalty++;
                    if (ErrDieCrash) penalty++;
                }
                
                return penalty;
            }
        }

        /// <summary>
        /// Bit weights make any crash outrank everything below it when compared as integers. Crash
        /// plus an unstable warning gives 0x9 = 9, which beats tipping plus both unstable flags at
        /// 0x7 = 7. Skipped bends are not excluded here.
        /// </summary>
        public int PenaltyForFlipOp
        {
            get
            {
                int penalty = 0;

                if (ErrPunchOrDieCrash)
                    penalty |= 0x8;

                if (WarnTippingBack)
                    penalty |= 0x4;

                if (ErrUnstableBG)
                    penalty |= 0x2;

                if (WarnUnstableBG)
                    penalty |= 0x1;

                return penalty;
            }
        }

        public bool    ErrToolNotClamped
        {
            get
            {
                // False without a setup, for skipped bends and on machines without punch clamps,
                // and no stored result is consulted.
                if (IsSkipped || Setup == null || !Setup.BMachine.HasPunchClamps)
                    return false;

                if (IsValid(EBStatus.ToolNotClamped) == false)
                {
                    // Only upper mounts seated at Z zero are examined, which matches the mounts
                    // MountPropChanged stales this check for.
                    var upperMounts = Setup.Mounts.Where(a => a.IsUpper && a.MountPt.Z.IsZero());
                    
                    bool broken = false;

                    foreach (var mount in upperMounts)
                    {
                        if (broken)
                            break;

                        // Pieces are laid end to end from the mount's left edge, taking MountPt.X
                        // as its centre. A mount of length 300 at X = 1000 starts at 850.
                        double at = mount.MountPt.X - mount.Length / 2;
                        foreach (var piece in mount.Pieces)
                        {
                            DRange span = new DRange(at, at + piece.Length);
                            
                            var overfucks = mSetup.ClampSpans.Select(a => a.OverlapDist(span));

                            // A piece counts as clamped when one clamp covers more than half of
                            // it, or when at least two clamps each overlap it by 10 or more. For a
                            // 100-long piece, overlaps of 40 and 15 pass with two clamps at 10 or
                            // more. Overlaps of 40 and 5 fail, because 0.4 is not over half and
                            // only one clamp reaches 10.
                            if (!overfucks.Any(a => a / piece.Length > 0.5))
                            {
                                if (overfucks.Count(a => a >= 10.0) <= 1)
                                {
                                    // The first unclamped piece ends both loops, so the outer loop
                                    // stops at its next check.
                                    broken = true;
                                    break;
                                }
                            }

                            at += piece.Length;
                        }
                    }

                    // Stores the result so later reads skip the scan until the flag goes stale
                    // again.
                    Set(EBStatus.ToolNotClamped, broken);
                }

                return IsSet(EBStatus.ToolNotClamped);
            }
        }
            
        public bool WarnAdapterGap
        {
            get
            {
                if (IsSkipped || Setup == null)
                    return false;

                if (IsValid(EBStatus.AdapterGap) == false)
                {
                    // Refreshes the setup's adapter gap data before the punch mounts are asked
                    // about their own gaps.
                    Setup.CheckAdapterGap();

                    // Set when any punch mount reports a gap.
                    Set(EBStatus.AdapterGap, PunchMounts.Any(x => x.HasAdapterGap));
                }

                return IsSet(EBStatus.AdapterGap);
            }
        }

        public int WarningCount
        {
            get
            {
                if (IsSkipped)
                    return 0;
                
                return BendCellExtensions.WarningCount(this);
            }
        }
    }
}
