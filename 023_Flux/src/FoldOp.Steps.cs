/*
 * Builds the ordered list of simulation steps for one fold operation by passing step objects, each
 * tagged with an EFPhase, to Add. ComputeSteps takes one of three routes: a skipped op gets a
 * single external-bend step, a post-bend op replays its manual axis moves, and any other op runs
 * the full sequence. That sequence covers section-start insertion and gripping, jaw pack changes,
 * ENW engagement, ZBW blade engagement, clamping, fold strokes, ZBW disengagement, jaw opening or
 * extraction, and rotation to the next side. The private Sim helpers append their own steps, and
 * the flags passed by ref let them avoid adding the same group twice. The error and warning
 * properties read crash status, and BGEngaged works out once and caches per-gauge engagement in
 * _bgEngaged.
 */
using System;
using System.Linq;

using static Flux.FoldTech;
using static Flux.FZCode;
using Flux.Internal;
using System.Collections.Immutable;

namespace Flux
{
    public sealed partial class FoldOp : FSimStage, ISheafSite
    {
        /// <summary>
        /// Steps are emitted strictly in call order, so moving an Add changes the simulated machine
        /// sequence.
        /// </summary>
        public override void ComputeSteps()
        {
            var fm = mTech.FMachine;

            // A skipped op gets only an FSExternalBend and none of the steps below.
            if (IsSkipped)
            {
                Add(new FSExternalBend(this));
                return;
            }

            // Post-bend ops emit one FSGeneric per manual step, then optional section-end steps,
            // and return. Each further manual step takes the next EFPhase value after
            // ManualAxisMove1.
            if (IsPostBend)
            {
                var phase = EFPhase.ManualAxisMove1;

                for (int i = 0; i < ManualSteps.Count; ++i)
                {
                    var ms = ManualSteps[i];

                    FoldStep prevStep;
                    double org;
                    CoordSystem hub;

                    // The first manual step continues from the previous op's last step. Later ones
                    // continue from entry i - 1 of Op.Steps.
                    if (i == 0)
                        prevStep = PrevOp.Steps.Last();
                    else
                        prevStep = Op.Steps[i - 1];

                    if (i == 0)
                    {
                        // For the first step the jaw origin is the previous op's ungrip gap plus
                        // sheet thickness plus its ENW height, e.g. 2 + 1.5 + 0 = 3.5.
                        org = PrevOp.JawUngripDZ + mTech.Thickness + PrevOp.ENWHeight;
                        hub = PrevOp.HubAt1;
                    }
                    else
                    {
                        org = prevStep.JawPos();
                        hub = prevStep.HubPosition();
                    }

                    var bp = prevStep.BladePos();

                    // For later steps the hub keeps the previous step's position, but its VecX and
                    // VecY are reset to those of the previous op's HubAt1.
                    if (i != 0)
                    {
                        hub.VecX = PrevOp.HubAt1.VecX;
                        hub.VecY = PrevOp.HubAt1.VecY;
                    }

                    var op = new FSGeneric(this, phase)
                    {
                        FoldLie1 = ms.FoldLie,
                        Hub1 = hub,
                        Blade1 = bp,
                        Jaw1 = org
                    };

                    // Only one of Hub1, Jaw1 or Blade1 is shifted, by ms.Shift. X and X2 translate
                    // the hub by -Shift in Y, R by +Shift in Z, and Y adds Shift to the jaw. BY
                    // moves the blade in Z and BX moves it in Y. Any other axis leaves the step at
                    // the previous pose. Example: X with Shift 10 moves the hub by (0, -10, 0).
                    switch (ms.Axis)
                    {
                        case FZCode.EAxis.X:
                        case FZCode.EAxis.X2:
                            op.Hub1 = hub * Matrix3.Translation(0, -ms.Shift, 0);
                            break;

                        case FZCode.EAxis.R:
                            op.Hub1 = hub * Matrix3.Translation(0, 0, ms.Shift);
                            break;

                        case FZCode.EAxis.Y:
                            op.Jaw1 = org + ms.Shift;
                            break;

                        case FZCode.EAxis.BY:
                            op.Blade1 = bp.Move(0, 0, ms.Shift);
                            break;

                        case FZCode.EAxis.BX:
                            op.Blade1 = bp.Move(0, ms.Shift, 0);
                            break;
                    }

                    Add(op);

                    phase += 1;
                }

                // At a section end without manual extraction, a non-rotary machine gets
                // gripper-out plus rotation. A rotary machine instead gets one hub move taken from
                // the last step's Hub1 and pulled back twice JawYDepth in Y, e.g. JawYDepth 100
                // gives -200.
                if (IsSectionEnd && !mSection.NeedsManualExtract)
                {
                    if (!mTech.Rotary)
                    {
                        Add(new FSGripperOut(this, EFPhase.GripperOut));
                        SimRotateToNextSide();
                    }
                    else
                    {
                        var h = Steps.Last() as FSGeneric;
                        var newh = h.Hub1 * Matrix3.Translation(0, -mTech.FMachine.JawYDepth * 2, 0);

                        Add(new FSGeneric(this, EFPhase.GripperOut) { Hub1 = newh });
                    }
                }

                return;
            }

            bool rotary = fm.Rotary;
            bool manualextr = mSection.NeedsManualExtract;

            // enwout records that ENW has been disengaged and gripengaged that manual extraction
            // was added. Both are passed by ref to the Sim helpers so those steps appear at most
            // once.
            bool enwout = false;
            bool enwengage = false;
            bool gripengaged = false;


            var valprevcomposition = ValidPrevOp.JawComposition;
            var comp = JawComposition;

            // For a new core, or for the first op when any op starts a new core, the previous
            // composition is treated as equal to this one, so no pack change is detected.
            if (NewCore || SeqNo == 0 && Tech.Ops.Any((a) => a.NewCore))
                valprevcomposition = comp;


            // A jaw change is needed when any gap flag is set or a gap index differs from the
            // previous op's. It is cancelled for a new core or when both ops use the ENW tool.
            var packJawChange = PrevOp != null &&
                (LeftGapChanges ||
                RightGapChanges ||
                LeftExtraGapChanges ||
                RightExtraGapChanges ||
                LeftGapIdx != PrevOp.LeftGapIdx ||
                RightGapIdx != PrevOp.RightGapIdx);

            if (NewCore || PrevOp != null && UsesENWTool && PrevOp.UsesENWTool)
                packJawChange = false;

            // A pack change follows from differing jaw compositions and is likewise cancelled when
            // both this op and ValidPrevOp use the ENW tool.
            var packChange = !valprevcomposition.EQ(comp);

            if (packChange && PrevOp != null 
                && ValidPrevOp.UsesENWTool
                && UsesENWTool)
                packChange = false;

            // Section-start insertion: a rotary op after the first gets an FSDummy, the first
            // rotary op gets nothing, and a non-rotary op gets an FSInsertEx kept in insert for
            // later adjustment.
            if (IsSectionStart)
            {
                FSInsertEx insert = null;

                if (rotary && SeqNo > 0)
                    Add(new FSDummy(this));
                else if (!rotary)
                    Add(insert = new FSInsertEx(this));

                bool enwinsert = false;

                // With a non-standard grip, an ENW tool and no ENW on the previous op, the pack
                // split, jaw open and ENW engage all run before the grip. The first insert then
                // becomes a dummy Insert0, and a second insert with ENW engaged follows for
                // non-rotary machines.
                if (mSection.GripType.NonStd() && UsesENWTool)
                {
                    if (PrevOp == null || !PrevOp.UsesENWTool)
                    {
                        if (packChange || packJawChange)
                        {
                            Add(new FSSplitPack(this, (NeedsSplitJaw ? EFPhase.Pack : EFPhase.Unpack))
                            {
                                BeforeGrip = true
                            });
                            // Clearing packChange stops the later packChange-driven split-pack
                            // steps from being added again.
                            packChange = false;
                        }

                        Add(new FSJawOpen(this, EFPhase.JawOpenForENWIn)
                        {
                            BeforeGrip = true
                        });
                        Add(new FSEngageENW(this, EFPhase.EngageENW)
                        {
                            BeforeGrip = true
                        });

                        if (insert != null)
                        {
                            insert.Phase = EFPhase.Insert0;
                            insert.Dummy = true;
                        }

                        // enwengage keeps the general ENW block further down from engaging a
                        // second time.
                        enwengage = enwinsert = true;
                    }
                }

                if (enwinsert && !rotary)
                {
                    Add(new FSInsertEx(this)
                    {
                        ENWEngaged = true,
                    });
                }

                bool needsgripper = false;

                if (mSection.GripType.NonStd() && !rotary)
                {
                    Add(new FSGripperGrip(this) 
                    {
                        ENWEngaged = enwengage,
                    });
                    // needsgripper is set only here, on the non-rotary path, and it suppresses the
                    // horn retract at the end of this block.
                    needsgripper = rotary ? false : true;
                }

                // Values at or below 0.001 count as zero, so no gripper back-off is added.
                if (!rotary && mSection.GripperOutAfterGauging > 0.001)
                {
                    Add(new FSGripperOut(this, EFPhase.GripperBackForGaugeRetract));
                }

                // Back-gauge retract is added only where an FSInsertEx was created, that is on
                // non-rotary machines.
                if (insert != null)
                {
                    Add(new FSBGRetract(this));
                }

                if (packChange || packJawChange)
                {
                    Add(new FSSplitPack(this, NeedsSplitJaw ? EFPhase.Pack : EFPhase.Unpack));
                    packChange = false;
                }

                bool lh = Section.UseLeftHorn;
                bool rh = Section.UseRightHorn;

                // Horns the previous op already used are not retracted again, unless this op
                // starts a new core or follows a heel hem. When this op uses the ENW tool, neither
                // horn is retracted.
                if (PrevOp != null 
                    && !NewCore 
                    && !PrevOp.IsHeelHem)
                {
                    if (PrevOp.Section.UseLeftHorn)
                        lh = false;

                    if (PrevOp.Section.UseRightHorn)
                        rh = false;

                    if (UsesENWTool)
                    {
                        lh = rh = false;
                    }
                }

                if ((lh || rh) && !needsgripper)
                    Add(new FSHornMove(this, EFPhase.HornRetract, lh, rh));
            }

            // Outside a section start, a jaw pack change needs the jaw opened first, with the
            // section's horns pulled in, and then the split or unpack. A composition change left
            // unhandled at the section start also lands here.
            if (packChange || (packJawChange && !IsSectionStart))
            {
                Add(new FSJawOpen(this, EFPhase.JawOpenForPack)
                {
                    LHornIn = (!IsSectionStart && Section.UseLeftHorn),
                    RHornIn = (!IsSectionStart && Section.UseRightHorn)
                });
                Add(new FSSplitPack(this, NeedsSplitJaw ? EFPhase.Pack : EFPhase.Unpack));
                packChange = false;
            }


            // R-axis lift: rcup is the gripper Z rise plus 5, capped at 80. For example, Z going
            // from 60 to 120 gives 65, and from 10 to 200 gives 80. The blade moves from the
            // previous op's retract position by rcup + 5 for a down fold, or rcup - 5 otherwise.
            if (Op.NeedsRAxisLift)
            {
                var rcup = Math.Min(GripperPos.Z - PrevOp.GripperPos.Z + 5, 80);

                var bpStart = new FSBladeRetract(PrevOp, EFPhase.BladeRetract).BladePos();
                var bp = bpStart.Move(0, 0, rcup + 5 * (PrevOp.IsDownFold ? +1 : -1));

                Add(new FSGeneric(this, EFPhase.BladeRetract)
                {
                    Blade1 = bp
                });

                // Each hub move builds on the one before: Y advances by Thickness, Z by rcup, then
                // Y again by the gripper Y difference between the two ops.
                var c = PrevOp.HubAt1;
                c = c.WithY(c.Org.Y + Thickness);
                Add(new FSGeneric(this, EFPhase.GripInToClearJaw)
                {
                    Hub1 = c
                });

                c = c.WithZ(c.Org.Z + rcup);
                Add(new FSGeneric(this, EFPhase.GripperLift) { Hub1 = c });

                var diffY = GripperPos.Y - PrevOp.GripperPos.Y;

                c = c.WithY(c.Org.Y + diffY);
                Add(new FSGeneric(this, EFPhase.GripperOut) { Hub1 = c });
            }

            // Engages ENW here unless the section-start block already did. The sequence is an
            // optional grip-in when DYBeforeENWInsert exceeds 0.1, a jaw open with horns in, horn
            // extend, engage, an optional move for the down-radius prebend, and a jaw close except
            // at a section start without ENW prebend.
            if (UsesENWTool || ENWDownRadius)
            {
                if (PrevOp == null || !PrevOp.UsesENWTool)
                {
                    if (!enwengage)
                    {
                        if (DYBeforeENWInsert > 0.1)
                        {
                            Add(new FSGripperIn(this, EFPhase.GripInForENWIn));
                        }

                        Add(new FSJawOpen(this, EFPhase.JawOpenForENWIn)
                        {
                            LHornIn = Section.UseLeftHorn,
                            RHornIn = Section.UseRightHorn
                        });
                        if (Section.UseLeftHorn || Section.UseRightHorn)
                        {
                            Add(new FSHornMove(this, EFPhase.HornExtend,
                                Section.UseLeftHorn, Section.UseRightHorn));
                        }

                        Add(new FSEngageENW(this, EFPhase.EngageENW));

                        enwengage = true;

                        if (ENWDownRadius)
                        {
                            Add(new FSENWMove(this, EFPhase.ENWInForPrebend));
                        }

                        if (!IsSectionStart || UsesENWForPreBend)
                        {
                            Add(new FSJawClose(this, EFPhase.JawCloseAfterEngageENW));
                        }
                    }
                }
            }

            if (IsSectionStart && Section.DoRecenter)
            {
                Add(new FSRecenter7K(this));
                if (mSection.GripperOutAfterGauging > 0.001)
                {
                    Add(new FSGripperOut(this, EFPhase.GripperBackForGaugeRetract));
                }
                Add(new FSBGRetract(this));
            }

            // The ZBW code is compared with the previous op's, and a section start counts as None.
            // A change to a non-None code retracts the blade, may pull the part back, slides the
            // blade to engage, and may move forward again. An unchanged non-None code only
            // repositions the blade.
            var pzbw = FZCode.EZBW.None;
            var zbw = ZBWCode;

            if (PrevOp != null && !IsSectionStart)
            {
                pzbw = PrevOp.ZBWCode;
            }

            if (pzbw != zbw)
            {
                if (zbw != EZBW.None)
                {
                    Add(new FSBladeRetract(this, EFPhase.BladeRetractPreZBW));

                    // The pullback is skipped when the previous op in this section disengaged with
                    // part retract, because that op omits its forward move when this op engages
                    // with part retract. The forward step below still follows.
                    bool notdisengage = (!IsSectionStart && PrevOp != null && PrevOp.PartRetractZBWDisengage);
                    if (PartRetractZBWEngage && !notdisengage)
                    {
                        if (PrevOp != null && PrevOp.FoldedBoundAboveBP.YMin < 0f)
                            Add(new FSGripperIn(this, EFPhase.GripInToClearJaw));
                        Add(new FSPullback(this, EFPhase.BackForZBWEngage, ZBWAvoidEngage));
                        
                    }

                    Add(new FSZBWBladeMove(this, EFPhase.ZBWBladeSlideEngage));

                    if (PartRetractZBWEngage)
                        Add(new FSPullback(this, EFPhase.ForwardAfterZBWEngage, ZBWAvoidEngage));
                }
            }
            else if (zbw != EZBW.None)
            {
                Add(new FSZBWBladeMove(this, EFPhase.ZBWBladeSlideReposition));
            }

            if (NeedsGripInForFolding)
            {
                Add(new FSGripperIn(this, EFPhase.GripInToFolding));
            }

            // At a section start, if the flat part reaches below Y 0 above the base plane, the
            // gripper steps in, the jaw clamps at 5 plus ENW height (e.g. 5 + 20 = 25), and the
            // gripper steps in again to folding.
            if (IsSectionStart && FlatBoundAboveBP.YMin < 0)
            {
                Add(new FSGripperIn(this, EFPhase.GripInToClearJaw));
                Add(new FSGeneric(this, EFPhase.JawClamp)
                {
                    Jaw1 = 5 + (UsesENWTool ? ENWHeight : 0)
                });
                Add(new FSGripperIn(this, EFPhase.GripInToFolding));
            }

            var ba = BladeAvoidance;

            if (!ba.IsZero && !UsesZBWTool)
            {
                Add(new FSPartBladeAvoid(this));
            }

            // The normal clamp is skipped for ENW down-radius and ENW prebend. The prebend path
            // clamps at ENWHeight + Thickness instead, e.g. 20 + 1.5 = 21.5.
            if (!ENWDownRadius && !UsesENWForPreBend)
            {
                Add(new FSJawClose(this, EFPhase.JawClamp)
                {
                    LHornOut = Section.UseLeftHorn,
                    RHornOut = Section.UseRightHorn
                });
            }

            if (UsesENWForPreBend)
            {
                Add(new FSENWMove(this, EFPhase.ENWInForPrebend));
                Add(new FSGeneric(this, EFPhase.JawClamp)
                {
                    Jaw1 = ENWHeight + Tech.Thickness
                });
                Add(new FSENWMove(this, EFPhase.ENWPrebend));
                Add(new FSENWMove(this, EFPhase.ENWBackAfterPrebend));
            }

            // A non-radius bend gets blade touch and fold, an optional air-gap restroke, the five
            // ACB steps with a refold, and a second fold half when Angle exceeds
            // TwoBladeFoldAngle. mFlags gains TwoPhaseFold in that case and loses it otherwise.
            if (!IsRadiusBend)
            {
                Add(new FSBladeTouch(this));
                Add(new FSFold(this));

                if (UseTwoStrokesForAirGap)
                {
                    Add(new FSBladeRetract(this, EFPhase.BladeRetractResetAirgap));
                    Add(new FSBladeTouch(this, EFPhase.BladeTouchResetAirgap));
                    Add(new FSFold(this, EFPhase.FoldResetAirgap));
                }

                if (UsesACB)
                {
                    Add(new FSACB(this, EFPhase.PrepareForACB));
                    Add(new FSACB(this, EFPhase.BeginACB));
                    Add(new FSACB(this, EFPhase.ScanACB));
                    Add(new FSACB(this, EFPhase.EndACB));
                    Add(new FSACB(this, EFPhase.ReturnAfterACB));
                    Add(new FSFold(this, EFPhase.FoldAfterACB));
                }

                // For example, with TwoBladeFoldAngle 90 an Angle of 120 takes the two-phase
                // route, and 80 does not.
                if (Angle > fm.TwoBladeFoldAngle)
                {
                    mFlags |= EFlags.TwoPhaseFold;

                    if (TwoStepUsingXFeed)
                    {
                        Add(new FSBladeTouch(this, EFPhase.BladeTouchXFeed));
                        Add(new FSFold(this, EFPhase.FoldSecondHalfXFeed));
                        Add(new FSBladeRetract(this, EFPhase.BladeRetractXFeed));
                    }
                    else
                    {
                        Add(new FSBladeTouch(this, EFPhase.OtherBladeTouch));
                        Add(new FSFold(this, EFPhase.FoldSecondHalf));
                        Add(new FSBladeRetract(this, EFPhase.OtherBladeRetract));
                    }

                    if (!BladeLiftAfterBend.IsZero())
                    {
                        Add(new FSBladeRetract(this, EFPhase.BladeLiftAfterBend));
                    }

                    // The grip-in phase depends on the heel-hem path. With fewer than two points
                    // at a section end or for flattening, the gripper clears the jaw. Otherwise it
                    // steps in only far enough to allow the jaw to ungrip.
                    if (IsSectionEnd || NeedsFlattening)
                    {
                        if (HeelHemPath == null || HeelHemPath.Length < 2) //eg: 100-100-20-HH
                        {
                            Add(new FSGripperIn(this, EFPhase.GripInToClearJaw));
                        }
                        else
                        {
                            Add(new FSGripperIn(this, EFPhase.GripInToAllowJawUngrip));
                        }
                    }
                    else
                    {
                        Add(new FSGripperIn(this, EFPhase.GripInToAllowJawUngrip));
                    }

                    if (NeedsFlattening)
                    {
                        // A path of two or more points goes through SimHeelHem, which may mark ENW
                        // as disengaged. Otherwise a plain hem opens the jaw, moves the gripper
                        // out by the first path point's X (NaN when there is no path), then
                        // touches and closes the jaw.
                        if (HeelHemPath != null && HeelHemPath.Length > 1)     //this is an invasive heelhem
                        {
                            SimHeelHem(out enwout);
                        }
                        else
                        {
                            Add(new FSJawOpen(this, EFPhase.JawToHemOpen));
                            Add(new FSGripperOut(this, EFPhase.GripOutForHem)
                            {
                                YShift = mHeelHemPath?[0].X ?? Double.NaN,
                            });
                            Add(new FSJawClose(this, EFPhase.JawToHemTouch));
                            Add(new FSJawClose(this, EFPhase.JawToHemClose));
                        };
                        if (RecenterAfter)
                        {
                            Add(new FSRecenterHem(this));
                            Add(new FSBGRetract(this, null, EFPhase.BGRetractHem));
                        }
                    }
                }
                else
                {
                    if (!BladeLiftAfterBend.IsZero())
                    {
                        Add(new FSBladeRetract(this, EFPhase.BladeLiftAfterBend));
                    }

                    mFlags &= ~EFlags.TwoPhaseFold;
                }
            }
            else if (ENWDownRadius)
            {
                Add(new FSBladeRetract(this, EFPhase.BladeBeforeENWRadius));
                Add(new FSRadiusBend(this));
                Add(new FSENWMove(this, EFPhase.ENWBackAfterPrebend));
                SimDisengageENW(ref enwout);
            }
            else
            {
                Add(new FSBladeTouch(this));
                Add(new FSRadiusBend(this));
            }

            // After the fold, ZBW is disengaged when the next op in this section has a different
            // code; at a section end the next code counts as None. zbwDone later stops a second
            // blade retract.
            var ozbw = FZCode.EZBW.None;
            var zbwDone = false;

            if (NextOp != null && !IsSectionEnd)
            {
                ozbw = NextOp.ZBWCode;
            }

            if ((ozbw != zbw) && zbw != EZBW.None)
            {
                if (!ZBWExtractClearance.IsZero())
                {
                    Add(new FSBladeRetract(this, EFPhase.BladeHome));
                }

                if (PartRetractZBWDisengage)
                {
                    if (FoldedBoundAboveBP.YMin < 0)
                        Add(new FSGripperIn(this, EFPhase.GripInToClearJaw));
                    Add(new FSPullback(this, EFPhase.BackForZBWDisengage, ZBWAvoidDisengage));
                    Add(new FSZBWBladeMove(this, EFPhase.ZBWBladeSlideDisengage));
                    zbwDone = true;

                    if (!IsSectionEnd)
                    {
                        // The forward move is left out when the next op will engage ZBW with its
                        // own part retract, which pairs with the skipped pullback in the engage
                        // block.
                        var advance = NextOp.UsesZBWTool && NextOp.PartRetractZBWEngage;

                        if (!advance)
                            Add(new FSPullback(this, EFPhase.ForwardAfterZBWDisengage, ZBWAvoidDisengage));
                    }
                }
                else
                {
                    Add(new FSZBWBladeMove(this, EFPhase.ZBWBladeSlideDisengage));
                    zbwDone = true;
                }
            }

            // Mid-section: the jaw opens (a new-core opening if the next op starts a core) unless
            // flattening handled it. Then ENW may disengage and the method returns without
            // rotating the part.
            if (!IsSectionEnd)
            {
                if (!NeedsFlattening)
                {
                    var ph = EFPhase.JawUngrip;

                    if (NextOp.NewCore)
                        ph = EFPhase.JawOpenForNewCore;
                    Add(new FSJawOpen(this, ph));
                }
                else if (HeelHemPath == null || HeelHemPath.Length < 2)
                {
                    if (!RecenterAfter)
                    {
                        Add(new FSJawOpen(this, EFPhase.JawUngripBladeFixed));
                    }
                }

                SimDisengageENW(ref enwout);
                return;
            }
            else
            {
                // op holds whichever jaw-open step ends the section, so the horns can be set to
                // pull in on it below.
                FSJawOpen op = null;

                // A single-phase fold whose folded part reaches below Y 1 is extricated. vextr
                // tells SimExtricateJaw the jaw is still clamped. It turns false when the blade
                // retracts using a 135 blade, or for an ENW down radius.
                if (!IsTwoPhaseFold && FoldedBound.YMin < 1)
                {
                    var vextr = true;

                    if (!zbwDone && FloatExtensions.IsZero(BladeLiftAfterBend) && !ENWDownRadius)
                    {
                        Add(new FSBladeRetract(this, EFPhase.BladeRetract));
                        if (AcuteUsing135Blade) vextr = false;
                    }

                    if (ENWDownRadius)
                        vextr = false;

                    SimExtricateJaw(ref op, vextr);
                    SimManualExtract(ref gripengaged, ref op);
                    SimDisengageENW(ref enwout);
                }
                else
                {
                    // Otherwise manual extraction and ENW release come first, then a jaw open:
                    // blade-fixed for two-blade folds, plain unless heel-hemming, plus a grip-in
                    // at the side end for single-phase folds without manual extraction.
                    SimManualExtract(ref gripengaged, ref op);
                    SimDisengageENW(ref enwout);
                    if (!manualextr)
                    {
                        if (IsTwoBladeFold)
                        {
                            Add(op = new FSJawOpen(this, EFPhase.JawOpenBladeFixed));
                        }
                        else
                        {
                            if (!IsHeelHem)
                                Add(op = new FSJawOpen(this, EFPhase.JawOpen));

                            if (!mSection.NeedsManualExtract 
                                && !IsTwoPhaseFold)
                                Add(new FSGripperIn(this, EFPhase.GripInAtSideEnd));
                        }

                    }
                }

                if (op != null)
                {
                    if (Section.UseLeftHorn)
                        op.LHornIn = true;
                    if (Section.UseRightHorn)
                        op.RHornIn = true;
                }

                // At the section end, a horn extends when this section used it, this is not a heel
                // hem, and the next op either doesn't exist, doesn't use that horn or starts a new
                // core. A non-standard grip on the next section forces extension, and the ENW tool
                // suppresses it.
                var lh = Section.UseLeftHorn && !IsHeelHem && (NextOp == null
                    || (!NextOp.Section.UseLeftHorn || NextOp.NewCore));
                var rh = Section.UseRightHorn && !IsHeelHem && (NextOp == null
                    || (!NextOp.Section.UseRightHorn || NextOp.NewCore));

                if (NextOp != null && NextOp.Section.GripType.NonStd())
                {
                    if (Section.UseLeftHorn)
                        lh = true;
                    if (Section.UseRightHorn)
                        rh = true;
                }

                if ((lh || rh) && !UsesENWTool)
                    Add(new FSHornMove(this, EFPhase.HornExtend, 
                        Section.UseLeftHorn, Section.UseRightHorn));

                if (mSection.NeedsGripperLift)
                    Add(new FSGripperLift(this, EFPhase.GripperLift));

                // Safe to repeat because enwout turns true once the disengage steps have been
                // added.
                SimDisengageENW(ref enwout);

                if (!mSection.NeedsManualExtract && !mTech.Rotary)
                {
                    Add(new FSGripperOut(this, EFPhase.GripperOut));
                }

                SimRotateToNextSide();
            }
        }

        /// <summary>
        /// Adds nothing with manual extraction, or when the section's last op disengaged ZBW with
        /// part retract. A route of more than two points gives one FSExtricate per point on
        /// consecutive phases; four points give Extricate to Extricate + 3. Otherwise it ungrips if
        /// still clamped, grips in, and opens the jaw with the blade fixed, returning that step
        /// through jawopen.
        /// </summary>
        private void SimExtricateJaw(ref FSJawOpen jawopen, bool jawClamped)
        {
            if (mSection.NeedsManualExtract)
                return;

            var lastOp = mSection.Ops.Last();
            if (lastOp.PartRetractZBWDisengage)
                return;

            var exts = mSection.ExtractRoute;
            if (exts.Count > 2)
            {
                var phase = EFPhase.Extricate;
                foreach (var p in exts)
                {
                    Add(new FSExtricate(this, phase++, p));
                }
            }
            else 
            {
                if (jawClamped)
                    Add(new FSJawOpen(this, EFPhase.JawUngrip));
                if (!PartRetractZBWDisengage)
                    Add(new FSGripperIn(this, EFPhase.GripInAtSideEnd));
                Add(jawopen = new FSJawOpen(this, EFPhase.JawOpenBladeFixed));
            }
        }

        /// <summary>
        /// Adds the jaw open and both manual-extract steps only when the section needs manual
        /// extraction and extracted is still false, then sets it so a later call adds nothing.
        /// </summary>
        private void SimManualExtract(ref bool extracted, ref FSJawOpen jawopen)
        {
            if (!mSection.NeedsManualExtract)
                return;

            if (!extracted)
            {
                Add(jawopen = new FSJawOpen(this, EFPhase.JawOpenManualExtract));
                Add(new FSManualExtract(this));
                Add(new FSManualExtract2(this));

                extracted = true;
            }
        }

        /// <summary>
        /// Releases ENW only when this op uses it, or uses the down radius, and ValidNextOp does
        /// not. The gripper first clears the jaw mid-section when the folded part reaches below
        /// -Thickness, e.g. YMin -3 with Thickness 2. At a section end with manual extraction the
        /// steps are marked AfterRelease.
        /// </summary>
        private void SimDisengageENW(ref bool enwDisengaged)
        {
            if (!enwDisengaged)
            {
                bool afterRelease = IsSectionEnd && mSection.NeedsManualExtract;

                if (UsesENWTool || ENWDownRadius)
                {
                    if (!ValidNextOp.UsesENWTool)
                    {
                        if (FoldedBoundAboveBP.YMin < -Thickness && !IsSectionEnd)
                            Add(new FSGripperIn(this, EFPhase.GripInToClearJaw));
                        Add(new FSJawOpen(this, EFPhase.JawOpenForENWOut)
                        {
                            AfterRelease = afterRelease
                        });
                        Add(new FSEngageENW(this, EFPhase.DisengageENW)
                        {
                            AfterRelease = afterRelease
                        });
                        enwDisengaged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads HeelHemPath entries 0 to 6: the X values of 0, 2, 4 and 6 set the gripper Y
        /// shifts, and the Y values of 1, 3 and 5 set the jaw heights. Horns are used only without
        /// the ENW tool. enwDisengaged reports to the caller whether ENW ends the hem released.
        /// </summary>
        private void SimHeelHem(out bool enwDisengaged)
        {
            enwDisengaged = false;

            Add(new FSGripperIn(this, EFPhase.GripInToClearJaw)
            {
                YShift = HeelHemPath[0].X
            });

            var lh = mSection.UseLeftHorn;
            var rh = mSection.UseRightHorn;

            if (UsesENWTool)
                lh = rh = false;

            // The opening height adds 50 when a horn is used, plus ENW height; e.g. 30 + 50 + 20 =
            // 100.
            Add(new FSJawOpen(this, EFPhase.JawToHemOpen)
            {
                JawZ = HeelHemPath[1].Y + (lh || rh ? 50 : 0) + ENWHeight,
                LHornIn = lh,
                RHornIn = rh,
            });
            if (lh || rh)
            {
                Add(new FSHornMove(this, EFPhase.HornExtend, 
                    mSection.UseLeftHorn, mSection.UseRightHorn));
            }

            Add(new FSGripperOut(this, EFPhase.GripOutForHem)
            {
                YShift = HeelHemPath[2].X
            });

            // ENW is released for the hem unless HemWithENW300. Without the ENW tool but with
            // HemWithENW300, it is engaged just for the hem and released afterwards at
            // ENWBackAfterPrebend.
            if (UsesENWTool && !HemWithENW300)
            {
                Add(new FSJawOpen(this, EFPhase.JawOpenForTmpENWOut));
                Add(new FSEngageENW(this, EFPhase.TmpDisengageENW));

                enwDisengaged = true;
            }

            if (!UsesENWTool && HemWithENW300)
            {
                Add(new FSJawOpen(this, EFPhase.JawOpenForTmpENWIn));
                Add(new FSEngageENW(this, EFPhase.EngageENW));
                Add(new FSENWMove(this, EFPhase.ENWInForPrebend));
            }

            if (HemWithWiderJaw && !HemWithENW300)
                Add(new FSSplitPack(this, EFPhase.PackForHem));

            Add(new FSJawClose(this, EFPhase.JawToHemTouch)
            {
                JawZ = HeelHemPath[3].Y
            });
            Add(new FSGripperIn(this, EFPhase.GripInToHeelHem)
            {
                YShift = HeelHemPath[4].X
            });
            Add(new FSJawClose(this, EFPhase.JawToHemClose));

            Add(new FSJawOpen(this, EFPhase.JawOpenAfterHem)
            {
                JawZ = HeelHemPath[5].Y + (lh || rh ? 50 : 0)
            });

            if (HemWithWiderJaw && !HemWithENW300)
                Add(new FSSplitPack(this, EFPhase.UnpackAfterHem));

            // Re-engaging for a following ENW op resets enwDisengaged, so ComputeSteps' later
            // disengage call is not blocked.
            if (UsesENWTool && NextOp != null && NextOp.UsesENWTool)
            {
                Add(new FSJawOpen(this, EFPhase.JawOpenForTmpENWIn));
                Add(new FSEngageENW(this, EFPhase.ReengageENW));
                enwDisengaged = false;
            }

            if (!UsesENWTool && HemWithENW300)
            {
                Add(new FSJawOpen(this, EFPhase.JawOpenForTmpENWOut));
                Add(new FSENWMove(this, EFPhase.ENWBackAfterPrebend));
                Add(new FSEngageENW(this, EFPhase.DisengageENW));
            }

            // Mid-section, the gripper returns by path point 6, any horns retract, and the jaw
            // closes to Thickness + JawUngripDZ + ENWHeight.
            if (!IsSectionEnd)
            {
                Add(new FSGripperIn(this, EFPhase.GripInAfterHeelHem)
                {
                    YShift = HeelHemPath[6].X
                });
                if (lh || rh)
                {
                    Add(new FSHornMove(this, EFPhase.HornRetract,
                        lh, rh));
                }
                Add(new FSJawClose(this, EFPhase.JawCloseAfterHeelHem) 
                {
                    JawZ = Thickness + JawUngripDZ + ENWHeight,
                    LHornOut = lh,
                    RHornOut = rh,
                });
            }
        }

        /// <summary>
        /// Part rotation is simulated only on non-rotary machines when a non-skipped next op
        /// exists, with an overturn added when the next section needs one.
        /// </summary>
        private void SimRotateToNextSide()
        {
            if (!mTech.Rotary && NextOp != null && !NextOp.IsSkipped)
            {
                Add(new FSPartRotate(this));
                if (NextOp.Section.NeedsOverturn)
                {
                    Add(new FSPartOverturn(this));
                }
            }
        }

        /// <summary>
        /// Reported only for a non-skipped op at a section start; the value comes from Get for the
        /// BGCrash status with the BGPart test.
        /// </summary>
        public bool ErrBGPartCrash
        {
            get
            {
                if (IsSkipped || !IsSectionStart)
                    return false;

                return Get(EFStatus.BGCrash, ECrashTest.BGPart);
            }
        }

        /// <summary>
        /// Checked only for the first op of the whole tech, when the machine has a front gauge.
        /// </summary>
        public bool ErrFGPartCrash                  
        {
            get
            {
                if (IsSkipped 
                    || this != Tech.Ops[0]
                    || !Tech.FMachine.HasFrontGauge)
                    return false;

                return Get(EFStatus.FGCrash, ECrashTest.FGPart);
            }
        }

        /// <summary>
        /// True only for the first op on a rotary machine with a front gauge and loading not at the
        /// back, and only when both centering points equal exactly (-3000, 0) and (3000, 0).
        /// </summary>
        public bool ErrFGDisengaged
        {
            get
            {
                if (SeqNo > 0 || !Tech.Rotary || !Tech.FMachine.HasFrontGauge)
                    return false;

                if (Tech.Loading.AtBack)
                    return false;

                if (Tech.Centering.Left.EQ(Geo.P2(-3000, 0)))
                    return Tech.Centering.Right.EQ(Geo.P2(3000, 0));

                return false;
            }
        }

        /// <summary>
        /// True when either back-gauge entry is false. The setter ignores the assigned value and
        /// marks both gauges engaged.
        /// </summary>
        public bool ErrBGDisengaged
        {
            get
            {
                if (IsSkipped || !IsSectionStart)
                    return false;

                var ben = BGEngaged;
                return !ben[0] || !ben[1];
            }
            set
            {
                _bgEngaged = new bool[] { true, true };
            }
        }

        public bool ErrBGStroke
        {
            get
            {
                return Get(EFStatus.BGStroke, CheckBGStroke);
            }
        }

        /// <summary>
        /// A warning only on the first op when a QPalletPart is set, raised if any KB40 stack
        /// reports Error.
        /// </summary>
        public bool WarnKB40OtherSide
        {
            get
            {
                if (SeqNo == 0 && mTech.QPalletPart != null)
                {
                    return mTech.Centering.KB40Stacks.Any((a) => a.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Computed once, at a section start, and cached in _bgEngaged; later reads return the
        /// cached array. Rotary machines, or fewer than two colliders, count both gauges as
        /// engaged. Otherwise each of the first two colliders is nudged by (0, -0.3 -
        /// YShiftForCrash, -0.1) and marked engaged if it crashes any zero-pose entry. This also
        /// sets CPhase to an Insert-phase BGPart crash phase.
        /// </summary>
        public bool[] BGEngaged
        {
            get
            {
                if (IsSectionStart && _bgEngaged == null)
                {
                    _bgEngaged = new bool[2];
                    if (mTech.Rotary)
                    {
                        _bgEngaged[0] = _bgEngaged[1] = true;
                    }
                    else
                    {
                        var poses = ZeroPoseSheet;
                        CPhase = new CrashPhase(this, EFPhase.Insert, 1.0, ECrashTest.BGPart);
                        // hxfm comes from Matrix3.Between, taking the base-plane pose of the tech
                        // centre and the hub at the Insert step, and places every pose collider
                        // for the test.
                        var c = mTech.Center * poses[(E3Thick)mTech.Model.Baseplane].Xfm;
                        var d = this[EFPhase.Insert].HubPosition();
                        var hxfm = Matrix3.Between(c, d);
                        var cx = BGColliders;

                        if (cx.Length < 2)
                        {
                            _bgEngaged[0] = _bgEngaged[1] = true;
                            return _bgEngaged;
                        }

                        for (int i = 0; i < 2; ++i)
                        {
                            var cc = cx[i].Xformed(Geo.V3(0, -0.3 - YShiftForCrash, -0.1));

                            foreach (var p in poses.Entries)
                            {
                                if (Collider.Crash(cc, p.GetCollider(hxfm, true)))
                                {
                                    _bgEngaged[i] = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                return _bgEngaged;
            }
        }
    }
}
