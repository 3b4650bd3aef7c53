/*
 * Holds the error and warning checks of one fold operation, each exposed as a boolean property
 * over shared status bits. Most checks follow the pattern spelled out in ErrAirHemming and
 * ErrRotorSlip: when IsValid reports a flag stale it is recomputed and stored with Set, and Get
 * then reads it from the shared status word. Other checks are handed to Get as a crash-test
 * selection or as one of the private Check methods, and a single Check call sets several related
 * flags. RawState runs the full crash test when needed, masks the stored bits and ORs in the
 * remaining checks to build the status the operation reports. WarningCount and the Warn/Err pairs
 * read the same bits, so any change to a flag reaches them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;
using Flux.Internal;

namespace Flux
{
    public sealed partial class FoldOp : FSimStage, ISheafSite
    {
        /// <summary>
        /// Passes every jaw-, horn- and ENW-related crash flag together with the matching
        /// crash-test parts in one call. The per-tool properties further down call this first and
        /// then read their own bit, so one test fills all five flags.
        /// </summary>
        public bool ErrJawCrash => Get(EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.HornCrash, FoldOp.ECrashTest.PartPart | FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.LJawPart | FoldOp.ECrashTest.HornPart | FoldOp.ECrashTest.ENWPart | FoldOp.ECrashTest.ENWPlatePart | FoldOp.ECrashTest.RFramePart);

        public bool ErrAirHemming
        {
            get
            {
                // A skipped operation reports no air hemming and leaves the flag as it was.
                if (IsSkipped)
                {
                    return false;
                }
                if (!IsValid(EFStatus.AirHemming))
                {
                    bool value = false;
                    // Only heel hems are checked, and the path needs more than five points because
                    // point 4 is read.
                    if (IsHeelHem && mHeelHemPath.Length > 5)
                    {
                        // The comparison depth is the machine jaw depth, or the ENW tool's Y
                        // footprint when hemming with ENW300 and an ENW tool is present.
                        double jawDepth = mTech.FMachine.JawYDepth;
                        if (HemWithENW300 && mTech.ENWTool != null)
                        {
                            jawDepth = mTech.ENWTool.YFootprint;
                        }
                        // Path X is negated to get a depth, and the hem counts as air hemming when
                        // that depth is within 0.9 of the jaw depth or beyond it. Example: jaw
                        // depth 100 and path[4].X of -99.5 give 99.5 > 99.1, so the flag is set.
                        value = -mHeelHemPath[4].X > jawDepth - 0.9;
                    }
                    base.Set(EFStatus.AirHemming, value);
                }
                return base.Get(EFStatus.AirHemming);
            }
        }

        public bool ErrTableCrash => Get(EFStatus.TableCrash, FoldOp.ECrashTest.TablePart);

        public bool ErrBladeCrash => Get(EFStatus.BladeCrash, FoldOp.ECrashTest.BladePart);

        public bool ErrZBWCrash => Get(EFStatus.ZBWBladeCrash, FoldOp.ECrashTest.ZBWPart);

        public bool ErrZBWFrameCrash => Get(EFStatus.ZBWFrameCrash, FoldOp.ECrashTest.ZBWFramePart);

        public bool ErrZBWGaugingCrash => Get(EFStatus.ZBWGaugingCrash, FoldOp.ECrashTest.ZBWGauging);

        /// <summary>
        /// Non-ZBW operations return false without running CheckZBWOverrun.
        /// </summary>
        public bool ErrZBWOverrun => UsesZBWTool && Get(EFStatus.ZBWOverrun, new Action(CheckZBWOverrun));

        public bool ErrGripperCrash => Get(EFStatus.GripperCrash, FoldOp.ECrashTest.GripperPart);

        public bool ErrCFrameCrash => Get(EFStatus.CFrameCrash, FoldOp.ECrashTest.CFramePart);

        public bool ErrGripENWCrash2 => Get(EFStatus.GripENWCrash2, FoldOp.ECrashTest.GripENW2);

        public bool ErrRotorSlip
        {
            get
            {
                // Machines that are not rotary never report slip, and their rotor flags are left
                // unchanged.
                if (IsSkipped || !mTech.Rotary)
                {
                    return false;
                }
                if (!IsValid(EFStatus.RotorSlip))
                {
                    // Both rotor flags are cleared first, so a fraction of 0.8 or more leaves
                    // neither set.
                    base.Set(EFStatus.RotorWeak | EFStatus.RotorSlip, value: false);
                    double rotorFraction = GetRotorFraction();
                    // Below 0.6 is slip and 0.6 up to 0.8 is weak. Example: a fraction of 0.7 sets
                    // only RotorWeak, and the property returns false because it reports RotorSlip
                    // alone.
                    if (rotorFraction < 0.6)
                    {
                        base.Set(EFStatus.RotorSlip, value: true);
                    }
                    else if (rotorFraction < 0.8)
                    {
                        base.Set(EFStatus.RotorWeak, value: true);
                    }
                }
                return base.Get(EFStatus.RotorSlip);
            }
        }

        /// <summary>
        /// Reading ErrJawCrash first makes sure the shared jaw crash test has run before the single
        /// bit is read.
        /// </summary>
        public bool ErrUJawCrash => ErrJawCrash && base.Get(EFStatus.UJawCrash);

        public bool ErrLJawCrash => ErrJawCrash && base.Get(EFStatus.LJawCrash);

        public bool ErrENWCrash => ErrJawCrash && base.Get(EFStatus.ENWCrash);

        public bool ErrENWPlateCrash => ErrJawCrash && base.Get(EFStatus.ENWPlateCrash);

        public bool ErrHornCrash => ErrJawCrash && base.Get(EFStatus.HornCrash);

        public bool ErrPartPartCrash => Get(EFStatus.PartPartCrash, FoldOp.ECrashTest.PartPart);

        public bool ErrOffCenter
        {
            get
            {
                // _offCenter caches the result: -1 means not yet computed, bit 2 is the error and
                // bit 1 the warning. Setting it to 0 first means skipped, testing or disabled
                // cases are cached as neither.
                if (_offCenter == -1)
                {
                    _offCenter = 0;
                    if (!IsSkipped)
                    {
                        // When BA.Testing is set on a machine that is not rotary, the check is
                        // skipped.
                        if (!BA.Testing || mTech.Rotary)
                        {
                            if (Experimental.CheckFoldOffCenter)
                            {
                                DRange xSpanMC = XSpanMC;
                                // The span length is rounded up by one and truncated to pick the
                                // limit band. Spans of 1000 or more keep the default limits of 100
                                // and 200.
                                int length = (int)(xSpanMC.Length + 1f);
                                int warnLimit = 100;
                                int errLimit = 200;
                                if (length < 200)
                                {
                                    warnLimit = 50;
                                    errLimit = 75;
                                }
                                else if (length < 600)
                                {
                                    warnLimit = 50;
                                    errLimit = 100;
                                }
                                else if (length < 800)
                                {
                                    warnLimit = 75;
                                    errLimit = 150;
                                }
                                else if (length < 1000)
                                {
                                    warnLimit = 100;
                                    errLimit = 175;
                                }
                                // The offset is the distance from the span middle to the table
                                // shift, truncated to an int. Example: a 451 span falls in the
                                // below-600 band (warn 50, err 100), so an offset of 120 sets the
                                // error bit and an offset of 70 sets only the warning bit.
                                int offset = Math.Abs((int)(xSpanMC.Mid - Tech.TableShift));
                                if (offset > errLimit)
                                {
                                    _offCenter |= 2;
                                }
                                else if (offset > warnLimit)
                                {
                                    _offCenter |= 1;
                                }
                            }
                        }
                    }
                }
                return (_offCenter & 2) != 0;
            }
        }

        public bool ErrMCOverload => Force > mTech.FMachine.MaxForce;

        public bool ErrBladeOverload => LinearForce > BladeTonnage;

        public bool ErrJawOverload
        {
            get
            {
                // When the ENW is used for the pre-bend, a linear force above 1,000,000 is an
                // overload even without an ENW tool. Otherwise the force is tested against the ENW
                // negative-bend tonnage, and with no ENW tool the result is false.
                if (UsesENWForPreBend)
                {
                    if (LinearForce > 1000000f)
                    {
                        return true;
                    }
                    return mTech.ENWTool != null && LinearForce > mTech.ENWTool.TonnageNegativeBend;
                }
                return LinearForce > JawTonnage;
            }
        }

        /// <summary>
        /// All four gripper properties pass CheckGripperOverrun, which sets GripperOverrun,
        /// GripLJCrash, GripUJCrash and GripENWCrash in one run.
        /// </summary>
        public bool ErrGripperOverrun => Get(EFStatus.GripperOverrun, new Action(CheckGripperOverrun));

        public bool ErrGripLJCrash => Get(EFStatus.GripLJCrash, new Action(CheckGripperOverrun));

        public bool ErrGripUJCrash => Get(EFStatus.GripUJCrash, new Action(CheckGripperOverrun));

        public bool ErrGripENWCrash => Get(EFStatus.GripENWCrash, new Action(CheckGripperOverrun));

        /// <summary>
        /// CheckSpans sets both span flags together, and so does CheckZBWSpans for the ZBW pair
        /// below.
        /// </summary>
        public bool WarnSpanShort => Get(EFStatus.SpanShort, new Action(CheckSpans));

        public bool ErrSpanTooShort => Get(EFStatus.SpanTooShort, new Action(CheckSpans));

        public bool WarnZBWShort => Get(EFStatus.ZBWShort, new Action(CheckZBWSpans));

        public bool ErrZBWTooShort => Get(EFStatus.ZBWTooShort, new Action(CheckZBWSpans));

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public override EFStatus RawState
        {
            get
            {
                EFStatus status = EFStatus.OK;
                if (IsSkipped)
                {
                    // A skipped operation reports OK even if stale bits remain in mStat.
                    return status;
                }
                if (!IsValid(EFStatus.AllCrashes))
                {
                    // Runs the full crash test only when one of the crash flags is stale, so
                    // repeated reads reuse the stored bits.
                    CrashTest(ECrashTest.All);
                }
                // Keeps only the listed stored bits. RFrameCrash is not in the list, so it is
                // dropped here and added back below from ErrRFrameCrash.
                status |= mStat & EFStatus.AllCrashes & (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
                // Each real jaw or ENW crash clears its own overbend warning. The ENW crash mask
                // leaves out ENWCrashOverbend, the plate mask ENWPlateCrashOverbend, the upper-jaw
                // mask UJawCrashOverbend and HornCrash, and the lower-jaw mask LJawCrashOverbend.
                if ((status & EFStatus.ENWCrash) != 0)
                {
                    status &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
                }
                if ((status & EFStatus.ENWPlateCrash) != 0)
                {
                    status &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
                }
                if ((status & EFStatus.UJawCrash) != 0)
                {
                    status &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
                }
                if ((status & EFStatus.LJawCrash) != 0)
                {
                    status &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
                }
                // The checks from here on are ORed in after the masks, so a jaw crash cannot clear
                // them.
                if (ErrMCOverload)
                {
                    status |= EFStatus.MCOverload;
                }
                if (ErrRFrameCrash)
                {
                    status |= EFStatus.RFrameCrash;
                }
                if (ErrBladeOverload)
                {
                    status |= EFStatus.BladeOverload;
                }
                if (ErrJawOverload)
                {
                    status |= EFStatus.JawOverload;
                }
                if (ErrBGDisengaged)
                {
                    status |= EFStatus.BGDisengaged;
                }
                if (ErrBGStroke)
                {
                    status |= EFStatus.BGStroke;
                }
                // The error is tested first so that at most one of SpanTooShort and SpanShort is
                // reported. The ZBW pair and the off-centre pair below follow the same order.
                if (ErrSpanTooShort)
                {
                    status |= EFStatus.SpanTooShort;
                }
                else if (WarnSpanShort)
                {
                    status |= EFStatus.SpanShort;
                }
                if (ErrZBWTooShort)
                {
                    status |= EFStatus.ZBWTooShort;
                }
                else if (WarnZBWShort)
                {
                    status |= EFStatus.ZBWShort;
                }
                if (ErrZBWOverrun)
                {
                    status |= EFStatus.ZBWOverrun;
                }
                // Manual-extract is reported only on the last operation of a section. Missing back
                // gauge, overturn and grip strength are reported only on the first, and a missing
                // back gauge is ignored on rotary machines.
                if (IsSectionEnd && mSection.NeedsManualExtract)
                {
                    status |= EFStatus.ManualExtract;
                }
                if (IsSectionStart)
                {
                    if (mSection.IsBGMIssing && !mTech.Rotary)
                    {
                        status |= EFStatus.BGMissing;
                    }
                    if (mSection.NeedsOverturn)
                    {
                        status |= EFStatus.PartOverturn;
                    }
                    if (mSection.ErrNoGrip)
                    {
                        status |= EFStatus.NoGripper;
                    }
                    else if (mSection.WarnWeakGrip)
                    {
                        status |= EFStatus.WeakGripper;
                    }
                }
                if (ErrGripperOverrun)
                {
                    status |= EFStatus.GripperOverrun;
                }
                if (WarnReverseMove)
                {
                    status |= EFStatus.ReverseMove;
                }
                if (ErrFGDisengaged)
                {
                    status |= EFStatus.FGDisengaged;
                }
                if (ErrOffCenter)
                {
                    status |= EFStatus.ErrOffCenter;
                }
                else if (WarnOffCenter)
                {
                    status |= EFStatus.WarnOffCenter;
                }
                if (ErrAirHemming)
                {
                    status |= EFStatus.AirHemming;
                }
                // The bit is set when the operation does not need gauging.
                if (!NeedsGauging)
                {
                    status |= EFStatus.BGUnnecessary;
                }
                if (HasCustomAirGap)
                {
                    status |= EFStatus.CustomAirGap;
                }
                // GripType holds one value, so at most one of the three grip bits is set.
                if (mSection.GripType == FZCode.EGrip.Front)
                {
                    status |= EFStatus.FrontGrip;
                }
                if (mSection.GripType == FZCode.EGrip.Bottom)
                {
                    status |= EFStatus.BottomGrip;
                }
                if (mSection.GripType == FZCode.EGrip.Rotor)
                {
                    status |= EFStatus.RotorGrip;
                }
                return status;
            }
        }

        public bool WarnJawCrashOverbend
        {
            get
            {
                if (IsSkipped)
                {
                    return false;
                }
                // Refreshes only the jaw and ENW crash parts when their flags are stale, and then
                // reports the IconExplosion2 bit left in mStat. The four properties below read
                // their own overbend bit once this is true.
                if (!IsValid(EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash))
                {
                    CrashTest(ECrashTest.UJawPart | ECrashTest.LJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart);
                }
                return (mStat & EFStatus.IconExplosion2) != 0;
            }
        }

        public bool WarnENWCrashOverbend => WarnJawCrashOverbend && base.Get(EFStatus.ENWCrashOverbend);

        public bool WarnENWPlateCrashOverbend => WarnJawCrashOverbend && base.Get(EFStatus.ENWPlateCrashOverbend);

        public bool WarnUJawCrashOverbend => WarnJawCrashOverbend && base.Get(EFStatus.UJawCrashOverbend);

        public bool WarnLJawCrashOverbend => WarnJawCrashOverbend && base.Get(EFStatus.LJawCrashOverbend);

        public int WarningCount
        {
            get
            {
                if (IsSkipped)
                {
                    return 0;
                }
                // Counts the set bits of State under a fixed mask, so the result is the number of
                // masked status bits currently on.
                return IntExtensions.BitCount((ulong)State & 0x40AA140101004F00ul);
            }
        }

        public bool WarnOffCenter
        {
            get
            {
                // Reading ErrOffCenter fills the _offCenter cache, and bit 1 then holds the
                // warning.
                _ = ErrOffCenter;
                return (_offCenter & 1) != 0;
            }
        }

        public bool WarnReverseMove
        {
            get
            {
                // The first operation of a section has no earlier gripper position to compare
                // with.
                if (IsSkipped || IsSectionStart)
                {
                    return false;
                }
                // A reverse move is a gripper Y more than 0.001 below the previous operation's Y.
                // Example: 50.0 after 50.0005 is not flagged, but 49.99 after 50.0 is.
                return GripperPos.Y < PrevOp.GripperPos.Y - 0.001;
            }
        }

        public bool WarnZBWExcess
        {
            get
            {
                if (IsSkipped || !UsesZBWTool)
                {
                    return false;
                }
                // Warns when any ZBW mount reports excess.
                return ZBWMounts.Any((ZBWMount a) => a.HasExcess);
            }
        }

        private void CheckGripperOverrun()
        {
            // The first pass samples each grip phase at both step ends and sets each flag at most
            // once, since every test first checks that its flag is still false.
            FoldMachine fMachine = mTech.FMachine;
            FoldMachine.FMCGripData grip = fMachine.Grip;
            double frontY = Section.Gripper.FrontY;
            bool overrun = false;
            bool ljCrash = false;
            bool ujCrash = false;
            bool enwCrash = false;
            double ljMin = mTech.LowerJawYMin;
            EFPhase[] phases = sGrpPhase;
            foreach (EFPhase key in phases)
            {
                FoldStep foldStep = this[key];
                if (foldStep == null)
                {
                    continue;
                }
                for (int end = 0; end <= 1; end++)
                {
                    // The PartBladeAvoid step is sampled at its middle for both loop passes rather
                    // than at its ends.
                    double t = ((key == EFPhase.PartBladeAvoid) ? 0.5 : ((double)end));
                    Point3 point = foldStep.GripperPosEx(t);
                    // The gripper Y must stay within the grip Y stroke shifted by the gripper
                    // front Y, with 0.1 of slack on both sides.
                    if (!overrun && (point.Y < grip.YStroke.Min + frontY - 0.1 || point.Y > grip.YStroke.Max + frontY + 0.1))
                    {
                        overrun = true;
                    }
                    // A lower-jaw crash is a gripper whose bottom (Z minus grip height) is more
                    // than 0.01 below zero while Y is past the lower-jaw minimum.
                    if (!ljCrash && point.Z - grip.Height < -0.01 && point.Y > ljMin + 0.01)
                    {
                        ljCrash = true;
                    }
                    // The upper-jaw test and the ENW test are alternatives chosen by UsesENWTool.
                    // The ENW test lowers the jaw position by ENWHeight and uses the ENW footprint
                    // in place of the jaw depth.
                    if (!UsesENWTool && !ujCrash && point.Z > foldStep.JawPos(end) + 0.01 && point.Y > -fMachine.JawYDepth)
                    {
                        ujCrash = true;
                    }
                    if (UsesENWTool && !enwCrash && point.Z > foldStep.JawPos(end) - ENWHeight + 0.01 && point.Y > -mTech.ENWTool.YFootprint)
                    {
                        enwCrash = true;
                    }
                }
            }
            // On rotary machines the overrun found above is discarded and worked out again over
            // the second phase group. Only the upper stroke limit is tested, and a lower-jaw clash
            // with 1.0 of slack counts as an overrun here, not as GripLJCrash.
            if (fMachine.Rotary)
            {
                overrun = false;
                phases = sGrpPhase2;
                foreach (EFPhase key in phases)
                {
                    FoldStep foldStep = this[key];
                    if (foldStep == null)
                    {
                        continue;
                    }
                    // The step is 0.25, which is exact in binary, so s takes 0, 0.25, 0.5, 0.75
                    // and 1.0, giving five samples per step.
                    for (double s = 0.0; s <= 1.0; s += 0.25)
                    {
                        if (!overrun)
                        {
                            Point3 point = foldStep.GripperPosEx(s);
                            if (point.Y > grip.YStroke.Max + frontY + 0.1)
                            {
                                overrun = true;
                            }
                            if (point.Z - grip.Height < -0.01 && point.Y > ljMin + 1.0)
                            {
                                overrun = true;
                            }
                        }
                    }
                }
            }
            // All four flags are written on every run, so a clean run clears earlier results.
            base.Set(EFStatus.GripperOverrun, overrun);
            base.Set(EFStatus.GripLJCrash, ljCrash);
            base.Set(EFStatus.GripUJCrash, ujCrash);
            base.Set(EFStatus.GripENWCrash, enwCrash);
        }

        private void CheckSpans()
        {
            // Finds any unsupported stretch of the part's X spans: the supports are subtracted,
            // and the length of what is left is checked against the limits.
            DRange jawSpan = JawSpan;
            bool isShort = false;
            bool isTooShort = false;
            double warnSpan = 7.6;
            double errSpan = 12.6;
            // Empty spans are dropped and the rest are moved into the support coordinates by
            // MappingPt.X.
            List<DRange> spans = (from a in XSpans
                                  where !a.IsEmpty
                                  select a.Translated(MappingPt.X)).ToList();
            List<DRange> supports = new List<DRange>();
            // When an ENW tool is used with a nonzero side gap, the supports are the ENW segments.
            // Negative widths in the composition add to the left side and positive widths to the
            // right. Example: {-100, 50, 200} gives a left width of 100 and a right width of 250.
            if (UsesENWTool && (!FloatExtensions.IsZero(Tech.ENWLeftGap) || !FloatExtensions.IsZero(Tech.ENWRightGap)))
            {
                int leftWidth = 0;
                int rightWidth = 0;
                int[] eNWComposition = mTech.ENWComposition;
                foreach (int width in eNWComposition)
                {
                    if (width < 0)
                    {
                        leftWidth -= width;
                    }
                    else
                    {
                        rightWidth += width;
                    }
                }
                if (leftWidth > 0)
                {
                    // The left block ends at 0 and is moved left by the left gap. The right block
                    // starts at 0 and is moved right by the right gap.
                    supports.Add(new DRange(-leftWidth, 0.0).Translated(-mTech.ENWLeftGap));
                }
                if (rightWidth > 0)
                {
                    supports.Add(new DRange(0.0, rightWidth).Translated(mTech.ENWRightGap));
                }
                // Unless the machine's ENW is unpinned, both blocks are also moved by TableShift -
                // 82.5.
                if (!mTech.FMachine.ENWUnpinned)
                {
                    supports = (from a in supports
                                select a.Translated(Tech.TableShift - 82.5)).ToList();
                }
            }
            else
            {
                // Without side gaps, the jaw span is the support. Without an ENW tool, a 900-wide
                // block is added beyond each end of the split taken from
                // jawSpan.InflatedL(UpperBHSplit).
                supports.Add(jawSpan);
                if (!UsesENWTool)
                {
                    DRange split = jawSpan.InflatedL(UpperBHSplit);
                    if (mTech.FMachine.AssymetricSplit)
                    {
                        // With an asymmetric split, the split minimum is reset to -420, less 160
                        // more when the extra BH gap is present, plus UpperBHSplit and the jaw
                        // span minimum.
                        split.Min = -420 - (mTech.HasExtraBHGap ? 160 : 0) + UpperBHSplit + jawSpan.Min;
                    }
                    supports.Insert(0, new DRange(split.Min - 900f, split.Min));
                    supports.Add(new DRange(split.Max, split.Max + 900f));
                }
            }
            foreach (DRange support in supports)
            {
                // The spans list is passed to each subtraction and read again afterwards, so what
                // remains is the part of the spans that no support covers.
                DRange.Subtract(spans, support);
            }
            // A remaining stretch longer than 12.6 is the error, and one longer than 7.6 but none
            // above 12.6 is the warning. Example: stretches of 5 and 9 set only SpanShort.
            if (spans.Any((DRange a) => a.Length > errSpan))
            {
                isTooShort = true;
            }
            else if (spans.Any((DRange a) => a.Length > warnSpan))
            {
                isShort = true;
            }
            base.Set(EFStatus.SpanTooShort, isTooShort);
            base.Set(EFStatus.SpanShort, isShort);
        }

        /// <summary>
        /// The left and right ZBW carriers run on one beam, so the right mount may not reach more
        /// than 1 past the left one (the limit the tooling places them with).
        /// </summary>
        private void CheckZBWOverrun()
        {
            // Both positions must be numbers. With either one NaN, the flag is cleared.
            var overrun = !FloatExtensions.IsNaN(ZBWLeft) && !FloatExtensions.IsNaN(ZBWRight) && ZBWRight < ZBWLeft - 1 - 0.01;
            base.Set(EFStatus.ZBWOverrun, overrun);
        }

        /// <summary>
        /// The left and right back gauges must stay inside their X strokes at both ends of every step.
        /// </summary>
        private void CheckBGStroke()
        {
            var bg = mTech.FMachine.BGData;
            var bad = false;
            foreach (FoldStep step in Steps)
            {
                for (int end = 0; end <= 1 && !bad; end++)
                {
                    Point2[] pos = step.BGaugePos(end);
                    if (pos == null || pos.Length < 2)
                        continue;
                    // bad is set by the last step end checked, and each inner loop stops once bad
                    // is true. An end with fewer than two gauge positions is skipped and leaves
                    // bad as it was.
                    bad = !bg.XStrokeL.Contains(pos[0].X) || !bg.XStrokeR.Contains(pos[1].X);
                }
            }
            base.Set(EFStatus.BGStroke, bad);
        }

        private void CheckZBWSpans()
        {
            // Both flags are cleared first, so each early return below reports neither.
            base.Set(EFStatus.ZBWShort | EFStatus.ZBWTooShort, value: false);
            if (!UsesZBWTool)
            {
                return;
            }
            List<DRange> mountSpans = new List<DRange>();
            // Unlike CheckSpans, all XSpans are taken here, each moved by MappingPt.X.
            List<DRange> spans = (from a in XSpans
                                  select a.Translated(MappingPt.X)).ToList();
            if (!FloatExtensions.IsNaN(ZBWLeft))
            {
                // The mount kind is picked by fold direction: 2 for down folds and 0 otherwise on
                // the left, and 3 or 1 on the right. A missing mount adds no support.
                ZBWMount leftMount = mTech.ZBWMounts.FirstOrDefault((ZBWMount a) => (int)a.Kind == (IsDownFold ? 2 : 0));
                if (leftMount != null)
                {
                    // Left mount spans are mirrored about ZBWLeft. Example: a mount span of 10 to
                    // 30 with ZBWLeft at 500 becomes 470 to 490. Right mount spans are only moved
                    // by ZBWRight.
                    mountSpans.AddRange(from a in leftMount.Spans
                                        select new DRange(ZBWLeft - a.Max, ZBWLeft - a.Min));
                }
            }
            if (!FloatExtensions.IsNaN(ZBWRight))
            {
                ZBWMount rightMount = mTech.ZBWMounts.FirstOrDefault((ZBWMount a) => (int)a.Kind == (IsDownFold ? 3 : 1));
                if (rightMount != null)
                {
                    mountSpans.AddRange(from a in rightMount.Spans
                                        select a.Translated(ZBWRight));
                }
            }
            foreach (DRange mountSpan in mountSpans)
            {
                DRange.Subtract(spans, mountSpan);
            }
            // When the mounts cover every span, nothing is left. Max would throw on an empty
            // sequence, so the method returns with both flags false.
            if (spans.Count <= 0)
            {
                return;
            }
            // Only the longest uncovered stretch is tested, against the same 12.6 and 7.6 limits
            // as CheckSpans.
            double maxGap = spans.Max((DRange a) => a.Length);
            if (maxGap > 12.6)
            {
                base.Set(EFStatus.ZBWTooShort, value: true);
            }
            else if (maxGap > 7.6)
            {
                base.Set(EFStatus.ZBWShort, value: true);
            }
        }

        /// <summary>
        /// Marks status flags stale with no EFDirty bits, through the two-argument Dirty.
        /// </summary>
        public void Dirty(EFStatus flags)
        {
            Dirty(flags, (EFDirty)0);
        }

        /// <summary>
        /// Passes EFStatus.OK, so only the EFDirty bits are marked.
        /// </summary>
        public void Dirty(EFDirty dirty)
        {
            Dirty(EFStatus.OK, dirty);
        }
    }
}
