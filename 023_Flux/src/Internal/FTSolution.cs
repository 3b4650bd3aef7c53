/*
 * Holds one candidate fold sequence for a part: a base plane plus an ordered list of FTSection
 * objects, each grouping the flexes that fold toward one direction. MakeSections builds the
 * sections from the model's flexes, and the Make*Variants methods clone, reorder or flip them into
 * further candidates. GetPenalty scores a candidate, and along the way composes ZBW mounts and
 * checks the jaw. Apply bakes the chosen candidate into the FoldTech sequence, composes the jaw,
 * then runs a fixed chain of refinements that each change one setting on live ops or sections,
 * read the error flags again and keep or undo the change. NENW, mZBWMounts, mAllOpsWithSplitJaw
 * and the short-span counters carry results from scoring and jaw composition into Apply and the
 * penalty, so mZBWMounts only holds mounts after GetPenalty has run ZBWCompose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
namespace Flux.Internal;

/// <summary>
/// One sequencing candidate: its sections are cloned into new FTSolution objects for each variant,
/// and the constructor sets each section's Owner to the solution that holds it.
/// </summary>
internal class FTSolution
{
    /// <summary>
    /// Set by the constructor and by MakeVariantsTray once a tray order has been decided by the
    /// ordering rules; it is passed on to every variant. When true, GetPenalty leaves out the
    /// split-and-pack and short-span penalties.
    /// </summary>
    bool mStrongOrdering;
    public readonly E3Plane Base;
    /// <summary>
    /// True when the base plane is the model's baseplane; it is passed to every CannotBeDoneAfter
    /// check made through WrongOrder, IsSequenceInvalid and the T-joint split search.
    /// </summary>
    public readonly bool GripperIsBase;
    public int UID;
    public bool ManualSeq;
    /// <summary>
    /// Set on the variant in MakeFlippedVariants that flips the first two opposing sections;
    /// GetPenalty then skips re-flipping later sections to match the first one.
    /// </summary>
    public bool TwoSidesFlipped;
    /// <summary>
    /// One-based index into the machine's ENW tools, with 0 meaning none chosen. AgreeOnENW,
    /// GetPenalty (maximum over the sections) and Apply (negative-bend tool for prebends) each
    /// overwrite it.
    /// </summary>
    public int NENW;

    /// <summary>
    /// Null until the Sections getter fills it through MakeSections, unless the constructor was
    /// given sections. Most members read this field directly, so they expect it to have been filled
    /// already.
    /// </summary>
    List<FTSection> mSections;
    public bool UseENWForPrebend;
    /// <summary>
    /// Widest flex next to the base plane, recorded by GetUniqueOutDirs; MakeSections uses its
    /// direction as the angle handed to every section.
    /// </summary>
    E3Flex mLongFlex;
    /// <summary>
    /// Reset at the start of GetPenalty. JawNeedsSplitPack recounts the first two and adds to the
    /// third, and GetPenalty turns each count into that many penalty entries.
    /// </summary>
    int mcWarnShort, mcErrTooShort, mcErrTooShortForHorn;
    readonly FoldTech mTech;
    readonly FTooler mTooler;
    /// <summary>
    /// Only ZBWCompose fills this with mounts; Apply empties it when no valid op uses ZBW and then
    /// copies it into mTech.ZBWMounts.
    /// </summary>
    ZBWMount[] mZBWMounts;
    /// <summary>
    /// Set by JawComposeLegacy when every op that needs no split jaw still fits inside the split
    /// span widened by 5; Apply then marks all ops as needing the split jaw.
    /// </summary>
    bool mAllOpsWithSplitJaw;

    /// <summary>
    /// Runs after the sequence is set on mTech, and every step works on the live ops, so each step
    /// sees what the earlier ones changed. ReduceLiftBetweenBends runs again after the ZBW steps
    /// and after a successful switch to ENW, because both change which parts crash. The steps that
    /// build a new FoldSeqRequest and retool, or that split sides, only run when no request was
    /// passed in.
    /// </summary>
    void DoAllRefinements(FoldSeqRequest request)
    {
        foreach (var op in mTech.Ops)
        {
            var debugB = op.State;
        }

        StretchUpperJaw();
        ApplyHemBar();
        SplitTwinZBW();
        SplitLongZBW();
        UseStrongerENW();
        ModulateGripper();
        ReduceLiftBetweenBends();
        ShiftPartSideways();
        // Second pass in warning mode: it only touches sections left without errors and shifts
        // them to reduce short-span warnings.
        ShiftPartSideways(true);
        ShiftPartSidewaysENW();
        ReduceBladeCollisions();
        AddZBWBlades();
        ShiftZBWMounts();
        ShiftZBWMounts2();
        ShiftZBWMounts3();
        // Each op's BackDuringZBWEngage and SetPushInBeforeENWInsert run here, between the ZBW and
        // ENW adjustments, so the later steps are judged with them applied.
        mTech.Ops.ForEach(a => a.BackDuringZBWEngage());
        UseDifferentZBWBlade();
        AdjustZBWClearance();
        mTech.Ops.ForEach(a => a.SetPushInBeforeENWInsert());
        ReduceLiftBetweenBends();
        MoveHemsForward();
        TryRetractingHorns();
        // Switching crashing ops to the ENW tool changes which part the crash tests use, so the
        // lift reduction is run once more only when the switch was kept.
        if  (TryUsingENW()) ReduceLiftBetweenBends();
        TryHemmingWithENW300();
        LiftENWOverForms();
        ReduceSplitPack();
        if  (request == null) AvoidManualExtraction();
        TryManualExtraction();
        ChangePickupType();
        AdjustMagnetGripper();
        AdjustBigPartRotation();
        CheckACBCollisions();
        if  (request == null) UnskipHemBladeCrashes();
        AdjustSkipReasons();
        if  (request == null) RecenterAfterHems();
        TryRemovingENW();
        AdjustAirgaps();
    }

    /// <summary>
    /// Lowers each op's air gap as far as the blade still overlaps the moving flange enough.
    /// Tolerance is 2 × StdAirGap / tan 18°: a standard gap of 1 gives about 6.16. The minimum
    /// blade overlap is 1.5 × thickness clamped to 0..2, so 1 mm gives 1.5 and 2 mm gives 2.
    /// </summary>
    void AdjustAirgaps()
    {
        var tolerance = 2 * mTech.StdAirGap / Math.Tan(18.D2R());
        const double minAirGap = 0.3;
        var minBladeOverlap = (1.5 * mTech.Thickness).Clamp(0, 2);
        foreach (var op in mTech.Ops)
        {
            // Ops that are skipped, need several strokes or feeds, pre-bend with ENW or already
            // report a too-short ZBW keep their air gap.
            if  (op.IsSkipped) continue;
            if  (op.ErrZBWTooShort) continue;
            if  (op.IsRadiusBend) continue;
            if  (op.IsTwoPhaseFold) continue;
            if  (op.UsesENWForPreBend) continue;
            if  (op.IsSmallZBend2) continue;
            if  (op.TwoStepUsingXFeed) continue;
            if  (op.UseTwoStrokesForAirGap) continue;

            var bLength = op.UnmergedXSpans.Sum(a => a.Length);
            var A = op.FlatWidth;
            var B = op.AirGap;
            var C = op.UsesENWTool ? mTech.ENWTool.Radius : mTech.FMachine.JawRadius;
            var D = op.UsesZBWTool ? mTech.FMachine.ZBWBlades.First(a => a.Name == mTech.ZBWMounts[0].Blade).Radius : mTech.FMachine.BladeRadius;
            // Local function capturing B, so assigning B in the loop below moves the blade line.
            // With A = 40, C = 1, B = 1, D = 0.8 and an overlap of 1.5 it returns −20 + 1 + 1 +
            // 0.8 + 1.5 = −15.7.
            double BladeYOut()
            {
                return -A/2 + C + B + D + minBladeOverlap;;
            }
            
            var plines = new List<Pline>();
            var zeroPose = op.ZeroPoseSheet;
            // For each flex, the first windward plane is used if the zero pose marks it as moving;
            // otherwise the leeward plane is tried. The outlines of whichever plane moves are
            // cloned into machine coordinates.
            foreach (var flex in op.Flexes)
            {
                var plane = flex.Windward.FirstOrDefault() as E3Plane;
                var moving = plane == null ? -1 : zeroPose.Entries.FindIndex(a => a.Ent == plane);
                if  (moving == -1 || !op.IsMoving(moving)) plane = flex.Leeward as E3Plane;
                moving = zeroPose.Entries.FindIndex(a => a.Ent == plane);
                if  (op.IsMoving(moving))
                {
                    var xFm = zeroPose.Entries[moving].XfmToMC;
                    plane.TrueShape.ForEach(a => plines.Add(a.Clone() * (plane.Xfm * xFm)));
                }
            }

            var aLength = 0.0;
            plines.ForEach(a => aLength += a.Bound.Width);

            // When the moving outlines add up to less than the bend length by more than the
            // tolerance, the method returns here and makes no further air gap changes.
            if  (aLength < bLength && bLength - aLength > tolerance) return;

            double aOverlap = op.AirGap;
            // Overlap at the current gap; if it already reaches the bend length minus the
            // tolerance, the gap is left alone.
            double bOverlap = plines.GetOverlap(new DRange(int.MinValue, int.MaxValue), BladeYOut(), false);
            if  (bOverlap >= bLength - tolerance) continue;

            var xs = new List<Tuple<double, double>>(); 
            // Tries gaps going down in steps of 0.3 while above 0.3, so a gap of 1.0 gives
            // candidates 1.0, 0.7 and 0.4.
            for (double airGap = op.AirGap; airGap > minAirGap; airGap -= minAirGap)
            {
                B = airGap;
                xs.Add(Tuple.Create(airGap, plines.GetOverlap(new DRange(int.MinValue, int.MaxValue), BladeYOut(), false)));
            }

            // Among the candidates whose overlap is enough, takes the one with the smallest
            // overlap; when none qualifies, the old gap stays.
            Tuple<double, double> best = xs.OrderBy(a => a.Item2).FirstOrDefault(a => a.Item2 >= bLength - tolerance);
            B = best?.Item1 ?? op.AirGap;
            // Only a changed gap is raised again, 0.1 at a time, while the op reports blade
            // overload and the gap is below the machine maximum.
            bool favorError = op.AirGap != B;
            op.AirGap = B;
            while (op.ErrBladeOverload && favorError && op.AirGap < mTech.FMachine.MaxAirGap) op.AirGap += 0.1;
        }
    }

    /// <summary>
    /// Switches every section to the machine's MagnetT gripper, but only when all sections use
    /// MagnetTF with grip type 0 and at least one of them reports no grip. The change is kept
    /// without checking errors again.
    /// </summary>
    void AdjustMagnetGripper()
    {
        if (mTech.Sections.Any(a => a.Gripper.Kind != EFGripper.MagnetTF)) return;
        if (mTech.Sections.Any(a => a.GripType != 0)) return;
        var gripper = mTech.FMachine.Grippers.FirstOrDefault(a => a.Kind == EFGripper.MagnetT);
        if (gripper == null || !mTech.Sections.Any(a => a.ErrNoGrip)) return;

        // The PropMemo on SimMechanism "Active" is held until the method returns, around the
        // gripper change and the FoldTech property notice.
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        mTech.Sections.ForEach(a => a.GripperKind = gripper.Kind);
        mTech.HasTwoStations = false;
        mTech.PFire(EProp.FoldTech);
        mTech.Redraw();
    }

    /// <summary>
    /// On rotary machines, gives a skipped op the PartWouldFlip reason when it folds a flex off the
    /// baseplane and another op folds a flex two levels further out with the opposite
    /// mountain/valley sense.
    /// </summary>
    void AdjustSkipReasons()
    {
        var mach = mTech.FMachine;
        if (!mach.Rotary) return;
        var baseplan = mTech.Model.Baseplane;
        foreach (var op in mTech.Ops)
        {
            // The last op is looked up on each pass and never changed.
            if (op == mTech.Ops.Last()) continue; 
            if (!op.IsSkipped) continue;
            if (op.Flexes[0].Leeward != baseplan) continue;
            var inside=op.Flexes[0];
            // Flexes on the far side of the planes this flex carries: flex to windward planes,
            // then to their windward flexes.
            var layerOfSkipped = inside.Windward
                .SelectMany(a => a.Windward)
                .OfType<E3Flex>()
                .ToList();
            if  (layerOfSkipped.Count == 0) continue;
            var next = mTech.Ops.FirstOrDefault(a => a.Flexes.Intersects(layerOfSkipped));
            if  (next == null) continue;
            // Only the first flex of that outer layer is compared; when its sense matches the
            // skipped flex, the reason stays as it was.
            if  (inside.IsMountain == layerOfSkipped[0].IsMountain) continue;
            op.SkipReason = FoldOp.ESkipReason.PartWouldFlip;
        }
    }

    /// <summary>
    /// On rotary machines, handles overflowing rotations whose following section has a zero-pose Y
    /// extent of at least 2000 and no Y center shift yet.
    /// </summary>
    void AdjustBigPartRotation()
    {
        var mach = mTech.FMachine;
        if (!mach.Rotary) return;
        foreach (var ro in mTech.Rotations.Where(a => a.Plan.Overflow))
        {
            var inward = ro.Next;
            if  (inward.Ops[0].ZeroPoseSheet.Bound.YSpan.Length < 2000) continue;

            var dy = inward.CenterShift;
            if  (!dy.Y.IsZero()) continue;
            inward.CenterShift = Geo.V2(dy.X, 30);
            if  (ro.Plan.Overflow) inward.CenterShift = Geo.V2(dy.X, -30);
            if  (ro.Plan.Overflow) inward.CenterShift = Geo.V2(dy.X, 0);
        }
    }

    /// <summary>
    /// Puts ZBW blades on ops whose normal blade crashes, trying the longest ops first. A ZBW
    /// choice that still crashes is dropped; one that is only too short is moved to the other side
    /// or given a longer mount.
    /// </summary>
    void AddZBWBlades()
    {
        // A blade side other than 0 or 1 never switches. Unused mounts are purged first, so only
        // mounts still in use on the opposite left/right of the same top/bottom row count. With no
        // such mount the switch is allowed; otherwise that mount must be longer than the deforming
        // length minus 5, so a length of 100 needs more than 95.
        bool CanSwitchToOtherSide(FoldOp op)
        {
            var bdSide = op.ZBWBladeSide;
            if (bdSide != 0 && bdSide != 1)
                return false;

            mTech.PurgeUnusedZBW();

            var mount = op.ZBWMounts[0];
            var matchSide = mTech.ZBWMounts.FirstOrDefault(a => a.IsBottom == mount.IsBottom && a.IsLeft != mount.IsLeft);
            if  (matchSide == null) return true;

            return matchSide.Length > op.DeformingLength - 5;
        }

        // Counts crash, frame-crash and too-short ZBW errors on every other ZBW op, up to three
        // per op; used to judge whether replacing a mount helped the rest of the sequence.
        int ErrCount(FoldOp op)
        {
            var cnt = 0;
            foreach (var other in mTech.Ops)
            {
                if  (other == op) continue;
                if  (!other.UsesZBWTool) continue;
                if  (other.ErrZBWCrash) cnt++;
                if  (other.ErrZBWFrameCrash) cnt++;
                if  (other.ErrZBWTooShort) cnt++;
            }
            return cnt;
        }

        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        foreach (var op in mTech.Ops.OrderByDescending(a => a.XSpanMC.Length))
        {
            if  (!op.ErrBladeCrash) continue;
            // The −1 argument is passed to TryUseZBWBlade; the op goes on to the checks below only
            // when that call returns true.
            if  (!op.TryUseZBWBlade(-1)) continue;
            if (op.ErrBladeCrash || op.ErrZBWCrash || op.ErrZBWFrameCrash)
            {
                // Writes NaN to both ZBW positions, the same value the split steps write when they
                // drop a position.
                op.ZBWLeft = op.ZBWRight = float.NaN;
                continue;
            }

            if  (!op.ErrZBWTooShort) continue;
            var oldErrs = ErrCount(op);

            if  (CanSwitchToOtherSide(op))
            {
                op.ZBWLeft = op.ZBWRight = float.NaN;
                // 1 − side picks the opposite blade side of 0 or 1.
                op.TryUseZBWBlade(1 - op.ZBWBladeSide);
                continue;
            }

            var oldMount = op.ZBWMounts[0];
            // New mount with the old blade and kind, sized to the op's machine-coordinate span.
            // When other ops' ZBW errors do not drop, the op's positions are cleared but the new
            // mount stays.
            var newMount = new ZBWMount(mTech, oldMount.Blade, oldMount.Kind, op.XSpanMC.Length);
            mTech.ReplaceZBWMount(oldMount, newMount);
            if (ErrCount(op) >= oldErrs) op.ZBWLeft = op.ZBWRight = float.NaN;
        }
    }

    /// <summary>
    /// For ZBW crashes, first sets extract clearance to 0; if the crash remains, restores it and
    /// tries doubling the air gap, clamped between the current gap and the machine maximum. With a
    /// gap of 3 and a maximum of 5 the trial is 5, and it is undone if the crash is still there.
    /// </summary>
    void AdjustZBWClearance()
    {
        foreach (var op in mTech.Ops)
        {
            if  (!op.ErrZBWCrash && !op.ErrZBWFrameCrash) continue;
            var old = op.ZBWExtractClearance;
            op.ZBWExtractClearance = 0;
            if  (!op.ErrZBWCrash && !op.ErrZBWFrameCrash) continue;
            op.ZBWExtractClearance = old;
            var airg = op.AirGap;
            op.AirGap = (2*airg).Clamp(airg, mTech.FMachine.MaxAirGap);
            if  (op.ErrZBWCrash || op.ErrZBWFrameCrash) op.AirGap = airg;
        }
    }

    /// <summary>
    /// When any op is a heel hem, moves the grip of each non-skipped standard-grip section by −75
    /// along machine Y. The offset is mapped back into the grip plane's frame with the inverse of
    /// that plane's zero-pose transform.
    /// </summary>
    void ApplyHemBar()
    {
        if (!mTech.Ops.Any(a => a.IsHeelHem)) return;

        foreach (var sec in mTech.Sections)
        {
            if (sec.IsSkipped) continue;

            var xfm = sec.Ops[0].ZeroPoseSheet[sec.GripPlane].XfmToMC;
            var xfmInv = xfm.GetInverse();
            if (sec.GripType == FZCode.EGrip.Std) sec.GripPosition += Geo.V3(0, -75, 0) * xfmInv;
        }
    }

    /// <summary>
    /// Rotary only, and only on machines without a C-type rotor. Scans sections from last to first;
    /// the first one needing manual extraction, or whose folded bound dips below −Grip.ZMax, has
    /// its final op skipped as CantLift.
    /// </summary>
    void AvoidManualExtraction()
    {
        // Builds a fresh request from the current tech, finds the first requested op sharing a
        // flex with the given op, marks it skipped and retools the whole tech from that request.
        void Skip(FoldOp op)
        {
            var request = new FoldSeqRequest(mTech);
            var target = request.Sides.SelectMany(a => a.Ops).FirstOrDefault(a => a.Flexes.Intersects(op.Flexes));
            if  (target == null) return;

            target.Skipped = true;
            target.SkipReason = FoldOp.ESkipReason.CantLift;
            FTooler.Retool(mTech, request);
        }

        if (!mTech.Rotary) return;

        foreach (var sec in mTech.UnskippedSections.Reversed())
        {
            if (sec.NeedsManualExtract || sec.FoldedBound.ZMin < -mTech.FMachine.Grip.ZMax)
            {
                if (!mTech.FMachine.HasCTypeRotor)
                {
                    Skip(sec.Ops.Final());
                    // Returns after one skip, because the retool replaced the sections being
                    // iterated.
                    return;
                }
            }
        }
    }

    void AvoidRotateDuringUnload()
    {
        // && binds tighter than ||, so the angle is zeroed either when a rotating unload overflows
        // or when the last valid op is a down fold.
        if (mTech.Unloading.UsingRotation && mTech.Unloading.Plan.Overflow
            || mTech.LastValidOp.IsDownFold) mTech.Unloading.RotAngle = 0;
    }

    void ChangePickupType()
    {
        var mach = mTech.FMachine;
        if (!mach.Rotary) return;
        var load = mTech.Loading;
        // Prefers vacuum pickup only on rotary machines that load with the rear pliers and can use
        // vacuum pickup.
        if (!load.UseRearPliers()) return;
        if  (!load.CanUseVacuumPickup) return;
        load.PreferVacuumPickup = true;
    }

    /// <summary>
    /// Turns off the ACB for ops whose blade crash is first found in the ScanACB phase, and records
    /// BladeCrash as the ACB problem.
    /// </summary>
    void CheckACBCollisions()
    {
        var subset = mTech.Ops.Where(a => a.UsesACB && a.ErrBladeCrash);
        foreach (var op in subset)
        {
            var crash = op.GetCrashPhase(FoldOp.ECrashTest.BladePart, false);
            if (crash.Item1 == EFPhase.ScanACB)
            {
                op.UsesACB = false;
                op.ACB.Problem= FACBMeasure.EProblem.BladeCrash;
            }
        }
    }

    /// <summary>
    /// Rotary-only follow-up, called from Apply after the general refinements. The order matters:
    /// overflows are removed first, then jaws are narrowed against rotor slip, then rotations are
    /// optimized before rotor handling is toggled and the KB40 stacks are set up.
    /// </summary>
    void DoRotaryRefinements()
    {
        RemoveRotateOverflows();
        UseFZ12ToAvoidRotorSlip();
        OptimizeRotations();
        mTech.ToggleRotorHandling();
        SetupKB40Stacks();
        if  (mTech.FMachine.Kind == FoldMachine.EKind.T7020) mTech.ErgoCentering.TrySideLoad();
        AvoidRotateDuringUnload();
        SetRotateCenterToZero();
    }

    /// <summary>
    /// Runs only when some rotation reports rotor slip and the first side's rotor fraction at the
    /// origin is at least 0.6. First it zeroes every section's center shift and keeps that only if
    /// the total stage errors fall. Then it tries rotor grip on each standard-grip section that
    /// allows rotor handling, and undoes it where that section's errors rise.
    /// </summary>
    void SetRotateCenterToZero()
    {
        if (mTech.Rotations.None(a => (a.State & EFStatus.RotorSlip) != 0)) return;

        var fract = mTech.FirstSide.Centering.GetRotorFraction(Point2.Zero);
        if (fract < 0.6) return;
                        
        var simStages = mTech.Stages.Sum(a => a.ErrorCount);
        var sections = mTech.UnskippedSections;
        var startErrors = simStages;
        // Old shifts are kept by index, in the order of UnskippedSections, so they can be written
        // back one-to-one.
        var shifts = sections.Select(a => a.Centering.CenterShift).ToList();
        sections.ForEach(a => a.Centering.CenterShift = Vector2.Zero);
 
        if  (mTech.Stages.Sum(a => a.ErrorCount) >= startErrors)
        {
            for (var i=0; i<shifts.Count; i++) sections[i].Centering.CenterShift = shifts[i];
            return;
        }

        foreach (var sec in sections)
        {
            if (sec.GripType != FZCode.EGrip.Std) continue;
            if (sec.CantUseRotorHandling) continue;
            startErrors = sec.Ops.Sum(a => a.ErrorCount);
            var old = sec.GripPosition;
            sec.GripType=FZCode.EGrip.Rotor;
            if  (sec.Ops.Sum(a => a.ErrorCount) > startErrors)
            {
                sec.GripType = FZCode.EGrip.Std;
                sec.ResetGripPosition(old);
            }
        }
    }

    /// <summary>
    /// For overflowing rotations between roughly opposite headings, looks for an intermediate
    /// center that raises the rotor fraction. The cosine must lie within 0.2 of −1, which means a
    /// heading difference within about 37° of 180°.
    /// </summary>
    void RemoveRotateOverflows()
    {
        var fixedRotor = false;
        foreach (var ro in mTech.Rotations.Where(a => a.Plan.Overflow))
        {
            var prev = ro.Prev;
            var next = ro.Next;
            var dot = Math.Cos(prev.Heading-next.Heading);
            if  (!dot.EQ(-1, 0.2)) continue;
            var cnCurr = prev.Centering;
            var cnNext = next.Centering;
            // Opposite-signed Y shifts on the two sides: the negative one is zeroed and the
            // section is re-centered in Y within the bounds; if that fails the old shift comes
            // back and the rotation is skipped.
            if  (cnCurr.CenterShift.Y * cnNext.CenterShift.Y < 0)
            {
                var units = mTech.UnskippedSections;
                var inward = cnCurr.CenterShift.Y < 0 ? cnCurr : cnNext;
                var bounds = new DRange(-9999, 9999);
                if (inward.CenterShift.Y < 0) bounds.Min = 0;
                else bounds.Max = 0;
                var shift = inward.CenterShift;
                inward.CenterShift = Vector2.Zero;
                if  (!mTech.Centering.ShiftSideCenterInY(units, units.IndexOf(inward.Owner), false, bounds))
                {
                    inward.CenterShift = shift;
                    continue;
                }
            }
                
            next.UseInterCenter = true;
            var best = 0.0;
            var bestPos = cnNext.InterCenter;
            cnNext.InterCenter = Geo.V2(350, 0); var rsmall=ro.Plan.RotorFraction;
            cnNext.InterCenter = Geo.V2(-350, 0); var rbig=ro.Plan.RotorFraction;
            var done = false;
            // Sweeps intermediate X offsets from 50 to 1000 in steps of 10, on both sides, up to
            // 192 trials. Fractions below 0.5 are ignored, a new best must beat the old one by
            // more than 0.001, and the sweep stops once the best exceeds 0.99.
            for (var mag = 50; mag <= 1000 && !done; mag += 10)
            {
                for (var dir = -1; dir <= 1; dir += 2)
                {
                    cnNext.InterCenter = Geo.V2(mag * dir, 0);
                    var rotor = ro.Plan.RotorFraction;
                    if  (rotor < 0.5) continue;
                    if (rotor > best + 0.001)
                    {
                        best = rotor;
                        bestPos = cnNext.InterCenter;
                        fixedRotor = true;
                    }

                    if  (best > 0.99)
                    {
                        done = true;
                        break;
                    }
                }
            }

            cnNext.InterCenter = bestPos;
        }
        // After any improvement, every section's RotorY is set to NaN.
        if  (fixedRotor) mTech.UnskippedSections.ForEach(a => a.Centering.RotorY = double.NaN);
    }

    /// <summary>
    /// For an ENW op that crashes while gripping in to folding, and whose previous op does not
    /// crash, makes the previous op lift before pushing in. The lift is undone if the crash
    /// remains.
    /// </summary>
    void LiftENWOverForms()
    {
        foreach (var op in mTech.Ops)
        {
            if (!op.UsesENWTool || op.IsSectionStart) continue;
            if  (!op.ErrENWCrash) continue;
            if  (op.PrevOp.ErrENWCrash) continue;
            var why = op.GetCrashPhase(FoldOp.ECrashTest.ENWPart, true);
            if  (why == null) continue;
            if  (why.Item1 != EFPhase.GripInToFolding) continue;
            if  (op.PrevOp.LiftBeforePushIn) continue;
            op.PrevOp.LiftBeforePushIn = true;
            if  (op.ErrENWCrash) op.PrevOp.LiftBeforePushIn = false;
        }
    }

    /// <summary>
    /// Sections with gripper crash, overrun, ENW grip crash or a weak-grip warning get
    /// ResetGripPosition called with Point3.Nil.
    /// </summary>
    void ModulateGripper()
    {
        foreach (var sec in mTech.Sections)
        {
            if  (sec.IsSkipped) continue;
            if  (!sec.Ops.Any(a => a.ErrGripLJCrash || a.ErrGripperOverrun || a.ErrGripENWCrash) && !sec.WarnWeakGrip) continue;
            sec.ResetGripPosition(Point3.Nil);
        }
    }

    /// <summary>
    /// For plain hems whose upper-jaw crash happens as the jaw closes the hem, tries hemming at the
    /// toe, and undoes it if the crash remains. The ?. makes a missing crash phase count as a
    /// different phase.
    /// </summary>
    void MoveHemsForward()
    {
        var subset = mTech.Ops.Where(a => a.IsHem && !a.IsHeelHem && a.ErrUJawCrash);
        foreach (var op in subset)
        {
            var crash = op.GetCrashPhase(FoldOp.ECrashTest.UJawPart, true);
            if (crash?.Item1 != EFPhase.JawToHemClose) continue;
            op.HemAtToe = true;
            if  (op.ErrUJawCrash) op.HemAtToe = false;
        }
    }

    void OptimizeRotations()
    {
        foreach (var seg in mTech.UnskippedSections) seg.RotOptimize(false);
    }

    /// <summary>
    /// After a hem at least HemRecenterLength long, on parts at least HemRecenterThickness thick
    /// (both with a 0.01 margin), tries re-centering the part before the next op. Rotary machines
    /// need the BG installed.
    /// </summary>
    void RecenterAfterHems()
    {
        var cfg = mTech.Settings.OpDefault;
        if  (mTech.Thickness < cfg.HemRecenterThickness - 0.01) return;
        if  (mTech.Rotary && !mTech.Settings.ZBWConfig.BGInstalled) return;

        for (int i = 0; i < mTech.Ops.Count; i++)
        {
            var op = mTech.Ops[i];
            if (op.IsSectionStart) continue;
            var prev = op.PrevOp;
            if (!prev.IsHem || prev.DeformingLength < cfg.HemRecenterLength - 0.01) continue;
            if  (mTech.Rotary && prev.IsDownFold) continue;
            int errs = mTech.ErrorCount, warns = mTech.WarningCount;
            if (mTech.Rotary)
            {
                // On rotary machines, hems whose flexes have any outer trim that is not a hole are
                // left alone. Otherwise the hem op is flagged to recenter, and the flag is cleared
                // again if errors or warnings rise.
                if (prev.Flexes.SelectMany(a => a.OuterTrims).Any(a => a.ShapeDesc.Id != ShapeId.Hole)) continue;
                prev.RecenterAfter = true;
                if (mTech.ErrorCount > errs || mTech.WarningCount > warns) prev.RecenterAfter = false;
                continue;
            }

            // Elsewhere the side is split at the op, and the op at index i is merged back if
            // errors or warnings rise. It is looked up by index because the split can rebuild the
            // op list.
            op.SplitSideHere();
            if (mTech.ErrorCount > errs || mTech.WarningCount > warns) mTech.Ops[i].MergeWithPreviousSide();
        }
    }

    /// <summary>
    /// For blade crashes: two-phase folds try a two-step X feed; other ops try smaller air gaps.
    /// The first trial gap is max(gap, 4) − 1, then it drops by 0.5 down to 2.4, so a gap of 3
    /// tries 3 and 2.5, and a gap of 6 tries 5 down to 2.5. If none clears the crash, the old gap
    /// is restored.
    /// </summary>
    void ReduceBladeCollisions()
    {
        foreach (var op in mTech.Ops)
        {
            if  (!op.ErrBladeCrash) continue;
            
            if (op.IsTwoPhaseFold && !op.TwoStepUsingXFeed)
            {
                op.TwoStepUsingXFeed = true;
                if  (op.ErrBladeCrash) op.TwoStepUsingXFeed = false;
                continue;
            }

            var airgap = op.AirGap;

            for (var dim = Math.Max(op.AirGap, 4) - 1; dim >= 2.4; dim -= 0.5)
            {
                op.AirGap = dim;
                if (!op.ErrBladeCrash) break;
            }

            if (op.ErrBladeCrash) op.AirGap = airgap;
        }
    }

    /// <summary>
    /// Sets reduced jaw lift after the bend on ops whose jaw crash happens at ungrip, testing the
    /// ENW part for ENW ops and the upper jaw otherwise. The flag is not undone.
    /// </summary>
    void ReduceLiftBetweenBends()
    {
        foreach (var op in mTech.Ops)
        {
            if (!op.ErrJawCrash) continue;
            var why = op.GetCrashPhase(op.UsesENWTool ? FoldOp.ECrashTest.ENWPart : FoldOp.ECrashTest.UJawPart, true);
            if (why == null) continue;
            if (why.Item1 != EFPhase.JawUngrip) continue;
            op.ReduceJawLiftAfterBend = true;
        }
    }

    /// <summary>
    /// For an inner section folded wholly with ENW, where the section before ends and the section
    /// after starts with the same jaw composition, gives its ops that composition too. This only
    /// applies when there are at least three sections.
    /// </summary>
    void ReduceSplitPack()
    {
        var secs = mTech.UnskippedSections;
        for (int i = 1; i < secs.Count - 1; i++)
        {
            var curr = secs[i];
            if (!curr.Ops.All(a => a.UsesENWTool))
                continue;
            var comp0 = secs[i-1].Ops.Last().JawComposition;
            var comp1 = secs[i+1].Ops[0].JawComposition;
            if (!comp0.EQ(comp1)) continue;
            curr.Ops.ForEach(a => a.JawComposition = comp0);
        }
    }

    /// <summary>
    /// Only on non-T7020 7K machines using KB40 with the BG installed. Tries every stack angle 0,
    /// 90, 180 and 270°, every load mode from KB40Front to KB40Right, and the unflipped case when
    /// KB44 is used; then switches back to the entry that ranks first.
    /// </summary>
    void SetupKB40Stacks()
    {
        if  (mTech.FMachine is not FoldMachine7K fm) return;
        if  (fm.Kind == FoldMachine.EKind.T7020) return;
        if  (!mTech.UsingKB40) return;
        if  (!fm.Settings.ZBWConfig.BGInstalled) return;
        var ctl = mTech.Centering;

        for (var theta = 0; theta <= 270; theta += 90)
        {
            for (var mode = FPartCentering.ELoadMode.KB40Front; mode <= FPartCentering.ELoadMode.KB40Right; mode++)
            {
                for (var unflipped = 0; unflipped <= 1; unflipped++)
                {
                    if (unflipped == 1 && !fm.Settings.UsingKB44) continue;
                    ctl.SwitchToKB40StackTheta(theta.D2R(), mode, unflipped == 1);
                }
            }
        }

        // The chained Prioritized calls rank stacks by being unflipped, by matching the first
        // side's theta, by back loading and by having no error. The first result is applied again
        // so the centering ends on it.
        var memo = ctl.KB40Stacks.Prioritized(a => !a.Flipped)
            .Prioritized(a => BA.AngleEQ(a.StackTheta, mTech.FirstSide.Centering.Theta))
            .Prioritized(a => a.Mode == FPartCentering.ELoadMode.KB40Back)
            .Prioritized(a => !a.Error)
            .First();
        ctl.SwitchToKB40StackTheta(memo.StackTheta, memo.Mode, memo.Flipped);
    }

    /// <summary>
    /// For an op whose ZBW blades crash, both mounts are moved together sideways, 5 to 20 either
    /// way; the first place without crash or too-short error is kept, else the old one.
    /// </summary>
    void ShiftZBWMounts()
    {
        // The PropMemo on SimMechanism "Active" is held through all the trial moves in this
        // method.
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        foreach (var op in mTech.Ops)
        {
            if (!op.UsesZBWTool || !op.ErrZBWCrash) continue;
            var leftInit = op.ZBWLeft;
            var rightInit = op.ZBWRight;
            foreach (var delta in new[] { 5f, -5f, 10f, -10f, 15f, -15f, 20f, -20f })
            {
                op.ZBWLeft = leftInit + delta;
                op.ZBWRight = rightInit + delta;
                if (!op.ErrZBWCrash && !op.ErrZBWTooShort) break;
            }
            // The old positions come back only when the crash or the too-short error remains after
            // all eight offsets.
            if (!op.ErrZBWCrash && !op.ErrZBWTooShort) continue;
            op.ZBWLeft = leftInit;
            op.ZBWRight = rightInit;
        }
    }

    /*
     * Tries shifting short ZBW mounts either way to clear ZBW collisions.
     */
    void ShiftZBWMounts2()
    {
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        foreach (var op in mTech.Ops)
        {
            var spans = op.XSpans;
            var mounts = op.ZBWMounts;
            // The spans and mounts are paired by index, so the method only applies when the op has
            // exactly one mount per span. A short pair is a span under 20 with a mount of length
            // 25.
            if (!op.ErrZBWCrash || spans.Length != mounts.Length) continue;

            var anyShort = spans.Zip(mounts, (a, b) => a.Length < 20 && b.Length.EQ(25)).AnyTrue(); 
            if (!anyShort) continue;

            // Each attempt is a bitmask with one bit per span, where bit i picks a forward or
            // backward move for mount i. Two spans give 4 combinations.
            int maxAttempts = 1 << spans.Length;
            var leftInit = op.ZBWLeft;
            var rightInit = op.ZBWRight;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                for (int i = 0; i < spans.Length; i++)
                {
                    if  (spans[i].Length > 20) continue;        
                    if  (!mounts[i].Length.EQ(25)) continue;        
                    var forward = ((1 << i) & attempt) != 0;
                    // Half the mount's overhang: a 15-long span under a 25 mount moves by 5.
                    var delta = (mounts[i].Length - spans[i].Length) / 2;
                    if (mounts[i].IsLeft)
                    {
                        if (forward) op.ZBWLeft = leftInit + delta;
                        else op.ZBWLeft = leftInit - delta;
                    } 
                    else 
                    {
                        if (forward) op.ZBWRight = rightInit + delta;
                        else op.ZBWRight = rightInit - delta;
                    }
                }

                if  (!op.ErrZBWCrash) break;
            }

            // Only a remaining ZBW crash brings the old positions back; a too-short error alone
            // keeps the last attempt.
            if  (!op.ErrZBWCrash) continue;
            op.ZBWLeft = leftInit;
            op.ZBWRight = rightInit;
        }
    }

    /// <summary>
    /// For an op with one span and one mount at least 5 longer than the span, tries four absolute
    /// positions that put one mount end 2.5 or 5 inside either end of the span, and stops at the
    /// first without crash or too-short error.
    /// </summary>
    void ShiftZBWMounts3()
    {
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        foreach (var op in mTech.Ops)
        {
            var spans = op.XSpans;
            var mounts = op.ZBWMounts;
            if (!op.ErrZBWCrash && !op.ErrZBWTooShort) continue;
            if (spans.Length != 1 || mounts.Length != 1) continue;
            var span = op.XSpanMC;
            var mount = mounts[0];
            if  (mount.Length < span.Length + 5) continue;

            double[] deltas;
            // Span [0, 100] with a 120 mount: a left mount tries 97.5, 95, 122.5 and 125, and a
            // right mount tries 2.5, 5, −22.5 and −25.
            if (mount.IsLeft) deltas=new[]{span.Max-2.5, span.Max-5, span.Min+2.5+mount.Length, span.Min+5+mount.Length};
            else deltas=new[]{span.Min+2.5, span.Min+5, span.Max-2.5-mount.Length, span.Max-5-mount.Length};

            var oldLeft = op.ZBWLeft;
            var oldRight = op.ZBWRight;
            foreach (var amount in deltas)
            {
                if (mount.IsLeft) op.ZBWLeft = (float)amount;
                else op.ZBWRight = (float)amount;
                if  (!op.ErrZBWCrash && !op.ErrZBWTooShort) break;
            }

            // As in ShiftZBWMounts2, the positions are restored only while a ZBW crash remains.
            if  (!op.ErrZBWCrash) continue;
            op.ZBWLeft = oldLeft;
            op.ZBWRight = oldRight;
        }
    }

    /*
     * Adjust sideways position of parts can use the jaw wall to set ENW center. 
     */
    void ShiftPartSidewaysENW()
    {
        // Only sections where every op uses ENW and at least one crashes are moved. The union of
        // the ops' spans is centered on the first op's jaw span: a jaw middle of 0 and a span
        // middle of 12 shifts the section by −12. The shift is not checked again.
        foreach (var sec in mTech.UnskippedSections)
        {
            var ops = sec.Ops;
            var n = ops.Count(a => a.ErrENWCrash);
            if (n == 0) continue;
            if (ops.Any(a => !a.UsesENWTool)) continue; 
            var xspan = new DRange(ops.Select(a => a.XSpanMC));
            var jspan = ops[0].JawSpan;
            sec.ShiftX(jspan.Mid - xspan.Mid);
        }
    }

    /*
     * Adjust sideways position of parts to avoid jaw collisions
     */
    void ShiftPartSideways(bool warning = false, bool checkRotorCrash = false)
    {
        // Score for a section: each upper-jaw crash or too-short span counts 1, plus rotor and
        // rotor-frame crashes of rotations on either side when checkRotorCrash is set. In warning
        // mode errors weigh 100 and short-span warnings 1, so one error and two warnings give 102.
        int Penalty(FoldSection sec)
        {
            var n = sec.Ops.Count(a => a.ErrUJawCrash || a.ErrSpanTooShort);
            if  (checkRotorCrash) n += mTech.Rotations.Where(an => an.Prev == sec || an.Next == sec).Count(ap => ap.ErrRotorCrash || ap.ErrRFrameCrash);
            return warning ? sec.Ops.Count(@as => @as.WarnSpanShort) + 100 * n : n;
        }
        
        foreach (var sec in mTech.Sections)
        {
            if  (sec.IsSkipped) continue;
            var N = Penalty(sec);
            
            // Warning mode only handles sections without errors.
            if  (warning && N >= 100) continue;
            if  (N == 0) continue;

            var comp = sec.Ops[0].JawComposition;
            var f = comp.Sum(a => Math.Abs(a));
            var os = new DRange(sec.Ops.Select(a => a.XSpanMC));
            var ss = sec.Ops[0].JawSpan;
            // Sections whose ops already line up with both jaw ends to within 7.6 are left alone.
            var xs = os.Min.EQ(ss.Min, 7.6) && os.Max.EQ(ss.Max, 7.6);
            if  (xs) continue;

            // Candidate shifts are absolute offsets: center on the jaw, align left ends, align
            // right ends.
            var deltas = new List<double> {ss.Mid - os.Mid, ss.Min - os.Min, ss.Max - os.Max};
            var lastOp = sec.Ops.Final();
            var pose = lastOp.OnePoseSheet;
            var tol = mTech.Thickness * 2;
            var xMin = -10000.0;
            var xMax = 10000.0;

            // Side walls of the last op, in its one-pose sheet, that rise above twice the
            // thickness and reach past Y −150. The nearest one left of X −1 bounds xMin and the
            // nearest one right of X 1 bounds xMax.
            foreach (var ent in lastOp.SideWallEnts)
            {
                if (ent is not E3Plane plane) continue;
                var bc = pose[plane].Bound;
                if (bc.ZMax < tol) continue;
                if (bc.YMax < -150) continue;
                if (bc.XMax < -1) xMin = Math.Max(xMin, (double)bc.XMax);
                if (bc.XMin > 1) xMax = Math.Min(xMax, (double)bc.XMin);
            }

            // When only one side has a wall and that wall lies inside the jaw span, one more shift
            // is added that moves the wall 10 past that jaw end.
            if (xMin > ss.Min && xMax > 9999) deltas.Add(ss.Min - xMin - 10);
            if (xMax < ss.Max && xMin < -9999) deltas.Add(ss.Max - xMax + 10);
            var sum = 0.0;
            var best = N;
            var bestX = 0.0;
            // Each step applies only the difference from the previous offset, so after step i the
            // section sits at deltas[i]. A strictly lower score is needed to be kept, and a score
            // of 0 ends the search.
            for (var i = 0; i < deltas.Count; i++)
            {
                if  (checkRotorCrash)
                {
                    // In rotor-crash mode the offset goes into the center shift rather than moving
                    // the ops.
                    sec.CenterShift += Geo.V2(deltas[i] - sum, 0);
                }
                else
                {
                    sec.ShiftX(deltas[i] - sum);
                }
                sum = deltas[i];
                
                var sc = Penalty(sec);
                if (sc < best)
                {
                    best = sc;
                    bestX = sum;

                    if (sc == 0) break;
                }
            }

            // Moves from the last tried offset back to the best one, which is 0 when nothing
            // scored lower.
            if  (checkRotorCrash)
            {
                sec.CenterShift += Geo.V2(bestX - sum, 0);
            }
            else
            {
                sec.ShiftX(bestX - sum);
            }
        }
    }

    /*
     * Ungroups ops whose ZBW mount covers several spans and is longer than its carrier.
     */
    void SplitLongZBW()
    {
        // A mount qualifies when it covers at least two spans and is at least 10 longer than the
        // carrier of its kind. Each op on it is ungrouped when it splits into exactly two sets,
        // and every resulting op has its positions cleared.
        var ops = mTech.Ops.ToList();
        var mounts = mTech.ZBWMounts;
        for (var mi = 0; mi < mounts.Length; mi++)
        {
            var mount = mounts[mi];
            if (mount.Spans.Length < 2) continue;
            if (mount.Length < mTech.ZBWCarriers[(int)mount.Kind].Length + 10) continue;
            var sel = ops.Where(a => a.ZBWMounts.Contains(mount)).ToList();
            foreach (var curOp in sel)
            {
                var subset = new List<FoldOp> {curOp};
                var sets = curOp.UngroupSets;
                if (sets.Count==2) subset = curOp.Ungroup(sets);
                foreach (var op in subset) op.ZBWLeft = op.ZBWRight = float.NaN;
            }
        }

        // Mounts that no op uses any more are purged afterwards.
        mTech.PurgeUnusedZBW();
    }

    /*
     * Forbids using ZBW mounts on opposite sides of a single group
     */
    void SplitTwinZBW()
    {
        var ungroup = false;
        var ops = mTech.Ops.ToList();
        var mounts = mTech.ZBWCarriers;
        foreach (var op in ops)
        {
            if  (op.ZBWMounts.Length < 2) continue;
            // Carrier indices run bottom-left, bottom-right, top-left, top-right, so down folds
            // check the top pair at 2 and 3 and up folds the bottom pair at 0 and 1. Only groups
            // whose row has exactly one carrier installed are split.
            var kind = op.IsDownFold ? 2 : 0;
            if  (mounts[kind].Installed == mounts[kind+1].Installed) continue;

            var sets = op.UngroupSets;
            if (sets.Count != 2) continue;

            ungroup = true;
            var newOps = op.Ungroup(sets);
            foreach (var newOp in newOps)
            {
                // Each new op keeps only the position on the side whose carrier is installed.
                if (mounts[kind].Installed) newOp.ZBWRight = float.NaN;
                else newOp.ZBWLeft = float.NaN;
            }
        }

        if (!ungroup) return;
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        mTech.PurgeUnusedZBW();
    }

    /// <summary>
    /// For extruded parts, widens the jaw when the part is between 100 narrower and 500 wider than
    /// the current jaw. The larger part dimension is used when the first op's section name starts
    /// with 'L', the smaller one otherwise.
    /// </summary>
    void StretchUpperJaw()
    {
        if  (!mTech.Model.IsExtrudedF) return;
        var size = mTech.PartSize;
        var width = mTech.Ops[0].Section.Name0 == 'L' ? Math.Max(size.X, size.Y) : Math.Min(size.X, size.Y);
        var jaw = mTech.JawComposition.Sum(Math.Abs);
        if (width <= jaw - 100 || width >= jaw + 500) return;
        // Rounds width + 20 up to a multiple of 160: a width of 1000 gives 1179 / 160 = 7, so
        // 1120, which is used only if it is wider than the jaw. The ENW size follows the new jaw
        // length.
        var newWidth = (int)(width + 20 + 159);
        newWidth = newWidth / 160 * 160;
        if  (newWidth <= jaw) return;
        mTech.JawComposition = mTech.FMachine.GetJawComposition(newWidth).ToArray();
        if  (mTech.UsesENWTool) mTech.SetENWSize(mTech.JawComposition.Sum(Math.Abs));
    }

    /// <summary>
    /// Non-rotary only: marks the last valid op's section for manual extraction when its jaw crash
    /// falls between the ScanningToExtract and ExtractToPull phases, going by the order of the
    /// phase values.
    /// </summary>
    void TryManualExtraction()
    {
        if  (mTech.Rotary) return;

        var lastOp = mTech.LastValidOp;
        if (!lastOp.Section.NeedsManualExtract && lastOp.ErrJawCrash)
        {
            var why = lastOp.GetCrashPhase(FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.ENWPart, true);
            if (why == null || why.Item1 < EFPhase.ScanningToExtract || why.Item1 > EFPhase.ExtractToPull) return;
            lastOp.Section.NeedsManualExtract = true;
        }
    }

    /// <summary>
    /// For each section, a −199 first jaw piece with the left horn off, or a 199 last piece with
    /// the right horn off, turns that horn on, but only when the last op reports a horn crash.
    /// </summary>
    void TryRetractingHorns()
    {
        foreach (var sec in mTech.UnskippedSections)
        {
            var setRetractable = false;
            var comp = sec.Ops.Last().JawComposition;

            if (comp[0] == -199 && !sec.UseLeftHorn) setRetractable = true;
            if (comp.Last() == 199 && !sec.UseRightHorn) setRetractable = true;
            if (setRetractable && !sec.Ops.Last().ErrHornCrash) setRetractable = false; 
            if  (!setRetractable) continue;
            if  (comp[0] == -199) sec.UseLeftHorn = true;
            if  (comp.Last() == 199) sec.UseRightHorn = true; 
        }
    }

    /// <summary>
    /// Every op with an air-hemming error hems with ENW300, when the machine's tool list contains
    /// it.
    /// </summary>
    void TryHemmingWithENW300()
    {
        var subset = mTech.Ops.Where(a => a.ErrAirHemming).ToList();
        if  (subset.Count == 0) return;
        if  (!mTech.FMachine.MCConfig.FENWTools.Contains("ENW300")) return;
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        subset.ForEach(a => a.HemWithENW300 = true);
    }

    /// <summary>
    /// When every ENW op is a hem, tries turning ENW off for all of them. If any of those ops then
    /// has an error, ENW is turned back on and their prebend and regrip flags are restored from the
    /// lists saved before.
    /// </summary>
    void TryRemovingENW()
    {
        var ops = mTech.Ops.Where(a => a.UsesENWTool).ToList();
        if  (ops.Count == 0) return;
        if  (ops.Any(a => !a.IsHem)) return;
        var preb = ops.Select(a => a.UsesENWForPreBend).ToList();
        var regrip = ops.Select(a => a.UsesENWForRegrip).ToList();
        ops.ForEach(a => a.UsesENWTool = false);
        if (!ops.Any(a => a.ErrorCount > 0)) return;
        for (var i = 0; i < ops.Count; i++)
        {
            ops[i].UsesENWTool = true;
            ops[i].UsesENWForPreBend = preb[i];
            ops[i].UsesENWForRegrip = regrip[i];
        }
    }

    /// <summary>
    /// Moves upper-jaw-crashing ops onto the ENW tool and returns whether that was kept. If ENW was
    /// not in use yet, its size is set from the widest op span, or the whole jaw for extruded
    /// parts, and the first tool is chosen.
    /// </summary>
    bool TryUsingENW()
    {
        if  (mTech.FMachine.ENWTools.Count == 0) return false;
        var ops = mTech.Ops.Where(a => a.ErrUJawCrash && !a.UsesENWTool).ToList();
        if  (ops.Count == 0) return false;
        
        var startState = mTech.UsesENWTool;
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        var mach = mTech.FMachine;
        var enws = mach.ENWTools;

        if (!startState)
        {
            var wide = ops.Max(a => a.XSpanMC.Length);
            if  (mTech.Model.IsExtrudedF) wide = mTech.JawComposition.Sum(Math.Abs);
            mTech.SetENWSize(wide);
            mTech.ENWToolName = enws[0].Name;
        }

        ops.ForEach(a => a.UsesENWTool = true);
        var sections = ops.Select(a => a.Section).Distinct().ToList();
        // Section centers are saved so a failed attempt can shift each section back to where it
        // was.
        var sideXs = sections.Select(a => a.CenterX).ToList();
        foreach (var sec in sections)
        {
            if (!startState && !mach.CenteredJaw)
            {
                // When ENW is newly used on a machine without a centered jaw, any too-short span
                // makes the ENW as long as the whole jaw.
                if (ops.Any(a => a.ErrSpanTooShort)) mTech.SetENWSize(mTech.JawComposition.Sum(Math.Abs));
            }
            sec.TryAdjustCenterX();
        }

        var success = true;
        if (ops.Any(a => a.ErrENWCrash || a.ErrENWPlateCrash))
        {
            success = false;
            // Other tools are only tried when ENW was newly chosen; tools are tried in the
            // machine's order and the first one without ENW or plate crash is kept.
            if (!startState)
            {
                for (var i = 1; i < enws.Count; i++)
                {
                    mTech.ENWToolName = enws[i].Name;
                    if (!ops.Any(a => a.ErrENWCrash || a.ErrENWPlateCrash))
                    {
                        success = true;
                        break;
                    }
                }
            }
        }

        if (!success)
        {
            ops.ForEach(a => a.UsesENWTool = false);
            for (var i = 0; i < sections.Count; i++) sections[i].ShiftX(sideXs[i] - sections[i].CenterX);
            return false;
        }

        // On success, horns are turned off for every changed section whose first op uses ENW.
        foreach (var sec in sections)
        {
            if  (!sec.Ops[0].UsesENWTool) continue;
            sec.UseLeftHorn = sec.UseRightHorn = false;
        }

        return true;
    }

    /// <summary>
    /// Against rotor slip, strips end pieces off the jaw one pair at a time until the slip is gone
    /// without any op gaining a new error bit. If that never happens, the old jaw and center come
    /// back.
    /// </summary>
    void UseFZ12ToAvoidRotorSlip()
    {
        // Removes the first and last piece when there are more than two, the first is −199 or −160
        // and the last is 160 or 199; otherwise it returns null. [−199, −160, 100, 160, 199]
        // becomes [−160, 100, 160], then [100], then null.
        int[] ReducedJaw(int[] jaw)
        {
            var ok = jaw.Length > 2;
            if (ok)
            {
                var first = jaw[0];
                ok = first == -199 || first == -160;
            }

            if (ok)
            {
                var last = jaw[^1];
                ok = last == 160 || last == 199;
            }

            if (ok) return jaw.Skip(1).Take(jaw.Length - 2).ToArray();
            return null;
        }

        foreach (var sec in mTech.UnskippedSections)
        {
            var op = sec.Ops[0];
            if  (!op.ErrRotorSlip) continue;
            if  (op.UsesENWTool) continue;
            if  (op.NewCore) continue;

            var barSpan = new Bound2(sec.GripFloor).XSpan;
            // A grip floor reaching past both X −50 and X 50 rules the section out.
            if (barSpan.Min < -50 && barSpan.Max > 50) continue;

            var success = false;
            var xCenter = sec.CenterX;
            var oldJaw = op.JawComposition;
            var newJaw = oldJaw;
            var states = sec.Ops.Select(a => a.State & EFStatus.AllErrors).ToArray();
            while (true)
            {
                var curJaw = newJaw;
                newJaw = ReducedJaw(newJaw);
                if  (newJaw == null) break;
                sec.Ops.ForEach(a => a.ChangeJawComposition(curJaw, newJaw));
                // The center is adjusted again after each change; if the first adjustment fails,
                // the call is repeated with true.
                if  (!sec.TryAdjustCenterX()) sec.TryAdjustCenterX(true);
                if  (op.ErrRotorSlip) continue;
                var newStates = sec.Ops.Select(a => a.State & EFStatus.AllErrors).ToArray();
                // Success means no op has an error bit it did not have before the jaw was
                // narrowed; errors that were already there are allowed.
                if  (!states.Zip(newStates, (os, ns) => (ns & ~os) != 0).AnyTrue())
                {
                    success = true;
                    break;
                }
            }

            if  (success) continue;
            sec.Ops.ForEach(a => a.ChangeJawComposition(op.JawComposition, oldJaw));
            sec.CenterX = xCenter;

        }
    }

    /// <summary>
    /// When some section skipped ops and an ENW op overloads the jaw, tries each ENW tool with
    /// strictly higher tonnage. Tools that cannot do negative bends are skipped while prebends use
    /// ENW.
    /// </summary>
    void UseStrongerENW()
    {
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        var ops = mTech.Ops.Where(a => !a.IsSkipped && a.UsesENWTool).ToList();

        if  (!mSections.Any(a => a.SkippedSomeOps)) return;
        if  (!ops.Any(a => a.ErrJawOverload)) return;

        var pick = mTech.ENWTool;
        ENWTool best = null;
        var enwCount = ops.Count(a => a.ErrENWCrash);
        var jawCount = ops.Count(a => a.ErrJawOverload);
        var upbends = mTech.Ops.Any(a => a.UsesENWForPreBend);

        foreach (var scan in mTech.FMachine.ENWTools)
        {
            if(scan == pick) continue;
            if  (scan.Tonnage <= pick.Tonnage + 0.001) continue;
            if (upbends && !scan.ForNegativeBend) continue;
            mTech.ENWToolName = scan.Name;
            var newENW = ops.Count(a => a.ErrENWCrash);
            var newJaw = ops.Count(a => a.ErrJawOverload);
            // A tool is kept only if neither the ENW crash count nor the overload count rises and
            // their sum falls. Counts update as tools are kept, so each later tool must beat the
            // best so far.
            if (newENW > enwCount) continue;
            if (newJaw > jawCount) continue;
            if (newENW + newJaw >= enwCount + jawCount) continue;
            best = scan;
            enwCount = newENW;
            jawCount = newJaw;
        }

        // Restores the original tool when none was better, since the loop leaves the last tried
        // tool selected.
        mTech.ENWToolName = (best ?? pick).Name;
    }

    /// <summary>
    /// Tries to unskip ops skipped for blade crash when their flex carries a plane with a hem flex
    /// beyond it. Each one is retooled with the current solution name and skipped again if the
    /// error count rises.
    /// </summary>
    void UnskipHemBladeCrashes()
    {
        var skippedInfo = mTech.Ops.Where(a => a.IsSkipped && a.SkipReason == FoldOp.ESkipReason.BladeCrash);
        var flexes = skippedInfo.SelectMany(a => a.Flexes);

        bool IsUpstreamOfHem(E3Flex flex)
        {
            var threeD = flex.Windward.OfType<E3Plane>().FirstOrDefault();
            if  (threeD == null) return false;
            var grandKid = threeD.Windward.OfType<E3Flex>().FirstOrDefault(a => a.IsHem);
            return grandKid != null;
        }

        var todo = flexes.Where(IsUpstreamOfHem).ToList();
        foreach (var flex in todo)
        {
            var startErrors = mTech.ErrorCount;
            var request = new FoldSeqRequest(mTech);
            
            // The request is rebuilt for each flex because every retool replaces the sequence.
            var flexOp = request.Sides.SelectMany(a => a.Ops).FirstOrDefault(a => a.Flexes.Contains(flex));
            if (flexOp != null && flexOp.Skipped)
            {
                flexOp.Skipped = false;
                request.UseThisSolution = mTech.SolutionName;
                FTooler.Retool(mTech, request);
            }

            if  (mTech.ErrorCount > startErrors)
            {
                flexOp.Skipped = true;
                flexOp.SkipReason = FoldOp.ESkipReason.BladeCrash;
                FTooler.Retool(mTech, request);
            }

            using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
            if  (mTech.Ops.Any(a => a.IsHeelHem)) mTech.PFire(EProp.NewOpSettings);
        }
    }

    /// <summary>
    /// Scores ZBW crash, ZBW frame crash and blade crash counts together, then tries every other
    /// blade on each mount kind and keeps the blade with the lowest score. The method returns as
    /// soon as the score reaches 0.
    /// </summary>
    void UseDifferentZBWBlade()
    {
        using var memo = new PropMemo(mTech.SimMechanism, "Active", true);
        var mach = mTech.FMachine;

        var ops = mTech.Ops;
        var mounts = mTech.ZBWMounts;
        if (mounts.Length == 0) return;

        int errsStart = ops.Count(a => a.ErrZBWCrash) + ops.Count(a => a.ErrZBWFrameCrash) + ops.Count(a => a.ErrBladeCrash);
        if (errsStart == 0) return;

        var blades = mach.ZBWBlades;
        var done = new HashSet<ZBWMount.EKind>();
        var botBoth = ops.Any(a => a.ZBWCode == FZCode.EZBW.BotBoth);
        var topBoth = ops.Any(a => a.ZBWCode == FZCode.EZBW.TopBoth);

        foreach (var mount in mTech.ZBWMounts)
        {
            // Mounts on both sides of a row change together when some op uses both bottom or both
            // top mounts; done stops the partner kind being handled again.
            if  (done.Contains(mount.Kind)) continue;
            var todo = new List<ZBWMount> {mount};
            switch (mount.Kind)
            {
                case ZBWMount.EKind.BotLeft:
                    if (botBoth) todo.AddRange(mounts.Where(a => a.Kind == ZBWMount.EKind.BotRight));
                    break;
                case ZBWMount.EKind.BotRight:
                    if (botBoth) todo.AddRange(mounts.Where(a => a.Kind == ZBWMount.EKind.BotLeft));
                    break;
                case ZBWMount.EKind.TopLeft:
                    if (topBoth) todo.AddRange(mounts.Where(a => a.Kind == ZBWMount.EKind.TopRight));
                    break;
                case ZBWMount.EKind.TopRight:
                    if (topBoth) todo.AddRange(mounts.Where(a => a.Kind == ZBWMount.EKind.TopLeft));
                    break;
            }

            done.AddRange(todo.Select(a => a.Kind));
            var oldName = todo[0].Blade;

            foreach (var newBlade in blades)
            {
                if  (newBlade.Name == oldName) continue; 
                foreach (var oldMount in todo) mTech.ReplaceZBWMount(oldMount.Kind, new ZBWMount(mTech, newBlade.Name, oldMount.Kind, oldMount.Spans));
                var errs = ops.Count(a => a.ErrZBWCrash) + ops.Count(a => a.ErrZBWFrameCrash) + ops.Count(a => a.ErrBladeCrash);
                if (errs < errsStart)
                {
                    oldName = newBlade.Name;
                    errsStart = errs;
                }

                if  (errsStart == 0) break;
            }
            // The loop leaves the last tried blade on the mounts, so the best one is put back when
            // they differ.
            if (mTech.ZBWMounts.First(a => a.Kind == todo[0].Kind).Blade != oldName)
            {
                foreach (var oldMount in todo) mTech.ReplaceZBWMount(oldMount.Kind, new ZBWMount(mTech, oldName, oldMount.Kind, oldMount.Spans));
            }

            if (errsStart == 0) return;
        }
    }

    static double GetMovingBoundYMin(FTSection sec) => sec?.MovingBoundAt1.YMin ?? 0;

    bool IsFinalFlexUsingDifferentBase(FTSection fs)
    {
        if (fs == null) return false;
        return fs.FinalFlex.Leeward != Base;
    }

    /// <summary>
    /// Builds a variant in which the last bend of two opposite sides is moved to the end of the
    /// sequence. It needs exactly one non-skipped section touching the base plane in each of the
    /// four directions, and returns null otherwise.
    /// </summary>
    public FTSolution LastBendShiftedVariant(bool alternate = false)
    {
        var cardinal = new FTSection[4];
        foreach (var sec in mSections)
        {
            if (sec.IsSkipped || sec.CardinalDir == -1 || !sec.TouchingBasePlane) continue;
            if  (cardinal[sec.CardinalDir] != null) return null;
            cardinal[sec.CardinalDir] = sec;
        }

        if (cardinal.Any(a => a == null)) return null;

        FTSection[] overhang;
        // When both of sections 0 and 2 are narrower than both of 1 and 3, the wider pair 1 and 3
        // gets its last bend moved, or 0 and 2 when alternate is set. The mirrored rule applies
        // the other way round; when the pairs overlap in width there is no variant.
        if (Math.Max(cardinal[0].Width, cardinal[2].Width) < Math.Min(cardinal[1].Width, cardinal[3].Width))
        {
            if (alternate)
            {
                overhang = new FTSection[2];
                overhang[0] = cardinal[0];
                overhang[1] = cardinal[2];
            }
            else
            {
                overhang = new FTSection[2];
                overhang[0] = cardinal[1];
                overhang[1] = cardinal[3];
            }
        }
        else if (Math.Max(cardinal[1].Width, cardinal[3].Width) < Math.Min(cardinal[0].Width, cardinal[2].Width))
        {
            if (alternate)
            {
                overhang = new FTSection[2];
                overhang[0] = cardinal[1];
                overhang[1] = cardinal[3];
            }
            else
            {
                overhang = new FTSection[2];
                overhang[0] = cardinal[0];
                overhang[1] = cardinal[2];
            }
        }
        else
        {
            return null;
        }

        var todo = new List<FTSection>();
        var overbend = new List<FTSection>();
        foreach (var old in mSections)
        {
            if (overhang.Contains(old))
            {
                // A section split into two keeps its first part in place; the split-off last bend
                // goes to a list that is appended after all other sections.
                var parts = old.SplitLastBendOut(old.Prev);
                if (parts != null)
                {
                    todo.Add(parts[0]);
                    overbend.Add(parts[1]);
                    continue;
                }
            }
            todo.Add(old.Clone(false, old.Prev));
        }

        if (overbend.Count == 0) return null;

        var variant = new List<FTSection>();
        // Clones again in the final order so each section is chained to the one before it.
        foreach (var part in todo.Concat(overbend))
        {
            variant.Add(part.Clone(false, variant.LastOrDefault()));
        }

        return new FTSolution(mTooler, Base, variant, mStrongOrdering);
    }

    /// <summary>
    /// Decides per section whether its flanges stand up or hang below the table, and builds two
    /// variants with the first section's choice negated in the second. Rotary machines get one
    /// variant with the same choice for every section.
    /// </summary>
    public List<FTSolution> MakeAltFlippedVariants()
    { 
        var thickness = mTech.Thickness;
        var flips = new List<int>();
        var mach = mTech.FMachine;

        for (var i = 0; i < mSections.Count; i++)
        {
            if (i == 0)
            {
                flips.Add(0);
                continue;
            }

            var ss = mSections[i];
            var bound = Bound3.Empty;

            // Union of non-flex parts in the first op's start pose and the last op's end pose
            // whose Y extent reaches past both 0 and the table front.
            var pose = ss.Ops[0].Pose0; 
            foreach (var it in pose.Entries)
            {
                if(it.Ent is E3Flex) continue;
                var check=it.Bound;
                if  (check.YMin > 0) continue;
                if  (check.YMax < mach.TableFrontY) continue;
                bound.Union(it.Bound);
            }

            pose = ss.Ops.Final().Pose1;
            foreach (var it in pose.Entries)
            {
                if(it.Ent is E3Flex) continue;
                var check=it.Bound;
                if  (check.YMin > 0) continue;
                if  (check.YMax < mach.TableFrontY) continue;
                bound.Union(it.Bound);
            }

            // Above thickness + 0.5 and not below −0.5 gives 1; below −0.5 and not above gives −1;
            // anything else, and always the first section, gives 0 for now.
            if (bound.ZMax > thickness + 0.5 && bound.ZMin > -0.5)
            {
                flips.Add(1);
                continue;
            }

            if (bound.ZMax < thickness + 0.5 && bound.ZMin < -0.5)
            {
                flips.Add(-1);
                continue;
            }

            flips.Add(0);
        }

        // Zeros take the next entry, or the previous one for the last entry, or 1 for a single
        // section. Filling is in place and repeats, so [0, 0, −1, 1] becomes [0, −1, −1, 1] and
        // then [−1, −1, −1, 1].
        for (var pass = 0; pass < flips.Count; pass++)
        {
            var anyLeft = false;
            for (var i = 0; i < flips.Count; i++)
            {
                if (flips[i] != 0) continue;
                flips[i] = i < flips.Count - 1 ? flips[i + 1] : i > 0 ? flips[i - 1] : 1;
                anyLeft = true;
            }
            if  (!anyLeft) break;
        }

        if (mach.Rotary)
        {
            // A tie in the sum gives 1.
            var flip = flips.Sum() >= 0 ? 1 : -1;
            for (var i = 0; i < flips.Count; i++) flips[i] = flip;
        }

        var rearranged = new List<FTSection>();
        var fsol = new List<FTSolution>();
        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < mSections.Count; j++)
            {
                // Sections marked −1 are cloned with flip set to true, each chained to the clone
                // before it.
                rearranged.Add(mSections[j].Clone(flips[j] == -1, j == 0 ? null : rearranged[j-1]));
            }

            fsol.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));
            flips[0] = -flips[0];
            rearranged.Clear();
            if (mach.Rotary) break;
        }

        return fsol;
    }

    /// <summary>
    /// Adds the unchanged solution and flipped copies depending on which side of the sheet each
    /// section's moving part lies. With a manual sequence it uses MakeAltFlippedVariants instead.
    /// </summary>
    public List<FTSolution> MakeFlippedVariants()
    {
        if  (ManualSeq) return MakeAltFlippedVariants();
        var variants = new List<FTSolution>();

        var rearranged = new List<FTSection>();

        var needsAltFlip = false;
        var invertBase = false;
        for (int i = 0;i < mSections.Count; i++)
        {
            var allMovingBound = new Bound2(mSections[i].SliceAt1.AllMoving);
            // A section other than the last whose moving slice reaches both below −1 and above
            // thickness + 1 stops the search; in that case the list stays empty.
            if (i < mSections.Count - 1 && allMovingBound.YMin < -1 && allMovingBound.YMax > mTech.Thickness + 1)
            {
                needsAltFlip = true;
                break;
            }

            if  (i == 0)
            {
                // The base counts as inverted when the first section reaches further below 0 than
                // above the thickness.
                invertBase = -allMovingBound.YMin > allMovingBound.YMax - mTech.Thickness;
            }
        }

        if (!needsAltFlip)
        {
            if (!invertBase)
            {
                variants.Add(this);
                for (int i = 0;i < mSections.Count ; i++)
                {
                    // Second variant: only the first section is cloned with flip set to true.
                    rearranged.Add(mSections[i].Clone(i == 0, i == 0 ? null : rearranged[i -1]));
                }

                variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));

                if (mSections.Count > 2 && mSections[0].Opposing(mSections[1]))
                {
                    var sec0 = new Bound2(mSections[0].SliceAt1.AllMoving);
                    var sec1 = new Bound2(mSections[1].SliceAt1.AllMoving);

                    // With more than two sections and opposing first two sections that lie on the
                    // same side (both above or both below), a variant with both cloned with flip
                    // true is added and marked TwoSidesFlipped.
                    var someFlipped = sec0.YMin > -1 && sec0.YMax > 5 && sec1.YMin > -1 && sec1.YMax > 5;
                    someFlipped |= sec0.YMin < -1 && sec0.YMax < 5 && sec1.YMin < -1 && sec1.YMax < 5;

                    if (someFlipped)
                    {
                        rearranged.Clear();
                        for (var i = 0; i < mSections.Count; i++)
                        {
                            rearranged.Add(mSections[i].Clone(i <= 1, i == 0 ? null : rearranged[i - 1]));
                        }

                        variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq) {TwoSidesFlipped = true});
                    }
                }
            }
            else
            {
                // With an inverted base, one variant clones every section with flip true and the
                // other every section but the first.
                for (int i = 0;i < mSections.Count; i++)
                {
                    rearranged.Add(mSections[i].Clone(true, i == 0 ? null : rearranged[i - 1]));
                }
                variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));
                rearranged.Clear();
                for (int i = 0;i < mSections.Count; i++)
                {
                    rearranged.Add(mSections[i].Clone(i != 0, i == 0 ? null : rearranged[i - 1]));
                }
                variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));
            }
        }

        return variants;
    }

    /// <summary>
    /// Picks the variant builder by section count: none for 0, itself for 1, extruded for 2, tray
    /// for 3 or 4, and polygon otherwise. Any section without a cardinal direction also sends it to
    /// the polygon builder.
    /// </summary>
    public List<FTSolution> MakeSequencingVariants(List<E3Plane> vetoAsBasePlanes)
    {
        var variants = new List<FTSolution>();
        var shapeCount = Sections.Count;
        if (Sections.Any(a => a.CardinalDir == -1))
        {
            shapeCount = 5;
        }

        switch (shapeCount)
        {
            case 0:
                break;
            case 1:
                variants.Add(this);
                break;
            case 2:
                MakeVariantsExtruded(variants, vetoAsBasePlanes);
                break;
            case 3:
            case 4:
                MakeVariantsTray(variants);
                break;
            default:
                MakeVariantsPoly(variants);
                break;
        }

        return variants;
    }

    /// <summary>
    /// Orders sections for T-joints by repeatedly taking a section that no remaining section must
    /// precede. When none is free, the most blocking section is split at its first op that splits
    /// another section. Returns false if no split point exists.
    /// </summary>
    bool MakeTJointSplitVariants(List<FTSolution> variants)
    {
        FTSection FindMatch(List<FTSection> sides, FTSection side)
        {
            var ents = side.Ops.SelectMany(s => s.Flexes).ToList();
            foreach (var pls in sides)
            {
                var plents = pls.Ops.SelectMany(t => t.Flexes).ToList();
                if (ents.EQ(plents)) return pls;
            }

            return null;
        }

        var todo = mSections.ToList();
        var done = new List<FTSection>();
        while (todo.Count > 0)
        {
            // FirstOrDefault takes the first free section in list order, and the clone is chained
            // to the last done section.
            var canDo = todo.FirstOrDefault(a => BlockingCount(a) == 0);
            if (canDo != null)
            {
                todo.Remove(canDo);
                done.Add(canDo.Clone(canDo.IsFlipped, LastDone()));
                continue;
            }

            // MinByOrDefault of the negated count picks the section blocking the most others among
            // those that can be split after their first op.
            var best = todo.Where(a => PivotIndex(a) > 0).MinByOrDefault(a => -BlockingCount(a));
            if (best == null) return false;
            var splitAt = PivotIndex(best);
            if (splitAt == 0 || splitAt == best.Ops.Length) return false;

            SplitBestBy(best, splitAt);
        }

        variants.Add(new FTSolution(mTooler, Base, done, mStrongOrdering, ManualSeq));

        // A second variant is built from the first one: sections that were free from the start are
        // moved to the end, and the rest keep the first-pass order. Sections are matched by having
        // equal flex lists, and the variant is inserted in front.
        var firstPass = done.ToList();
        todo = mSections.ToList();
        done.Clear();
        var unblocked = mSections.Where(a => BlockingCount(a) == 0).ToList();
        if (unblocked.Count > 0)
        {
            foreach (var sec in firstPass)
            {
                if (FindMatch(unblocked, sec) != null) continue;
                done.Add(sec.Clone(sec.IsFlipped, LastDone()));
            }

            foreach (var sec in unblocked)
            {
                done.Add(sec.Clone(sec.IsFlipped, LastDone()));
            }

            variants.Insert(0,new FTSolution(mTooler, Base, done, mStrongOrdering, ManualSeq));
        }
        
        return true;

        void SplitBestBy(FTSection side, int spot)
        {
            var first = side.Ops.Take(spot).Select(a => a.Clone(false)).ToArray();
            var second = side.Ops.Skip(spot).Select(a => a.Clone(false)).ToArray();
            done.Add(new FTSection(mTooler, side.Grip, side.Dir, side.ZeroAngle, first, side.IsFlipped, LastDone()));
            todo.Add(new FTSection(mTooler, side.Grip, side.Dir, side.ZeroAngle, second, side.IsFlipped, LastDone()));
            todo.Remove(side);
        }

        FTSection LastDone()
        {
            return done.Count > 0 ? done.Final() : null;
        }

        // Number of other remaining sections that cannot be done after the given one.
        int BlockingCount(FTSection side)
        {
            var cnt = 0;
            foreach (var pp in todo)
            {
                if (pp == side) continue;
                if (pp.CannotBeDoneAfter(side, GripperIsBase)) cnt++;
            }

            return cnt;
        }

        // Index of the first op that splits some other remaining section, or the op count when
        // none does.
        int PivotIndex(FTSection side)
        {
            for (var i = 0; i < side.Ops.Length; i++)
            {
                var op = side.Ops[i];
                foreach (var pp in todo)
                {
                    if (pp == side) continue;
                    if (!op.Splits(pp)) continue;
                    return i;
                }
            }

            return side.Ops.Length;
        }
    }

    /// <summary>
    /// Tries four fixed 8-digit orders and takes the first whose required pairs are all allowed.
    /// Each half of the string gives one variant: "01320312" yields sections 0, 1, 3, 2 and 0, 3,
    /// 1, 2.
    /// </summary>
    bool MakeTJointVariants(List<FTSolution> variants)
    {
        var cardinal = new FTSection[4];
        foreach (var s in mSections) cardinal[s.CardinalDir] = s;
        if (cardinal.Any(a => a == null)) return false;

        var sequence = (string)null;
        // Each digit pair is (earlier, later), and a pair fails when the later section cannot be
        // done after the earlier one.
        if (!WrongOrder(cardinal, GripperIsBase, 0, 1, 0, 3, 1, 2, 3, 2)) sequence = "01320312";
        else if (!WrongOrder(cardinal, GripperIsBase, 2, 1, 2, 3, 1, 0, 3, 0)) sequence = "21302310";
        else if (!WrongOrder(cardinal, GripperIsBase, 1, 0, 1, 2, 0, 3, 2, 3)) sequence = "10231203";
        else if (!WrongOrder(cardinal, GripperIsBase, 3, 0, 3, 2, 0, 1, 2, 1)) sequence = "30213201";
        
        if (sequence == null) return false;
        var rearranged = new List<FTSection>();
        for (int i = 0; i < 4; i++)
        {
            var digit = sequence.Substring(i, 1).ToInt();
            rearranged.Add(cardinal[digit].Clone(false, i == 0 ? null : rearranged[i - 1]));
        }
        variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));

        rearranged.Clear();
        for (int i = 4; i < 8; i++)
        {
            var digit = sequence.Substring(i, 1).ToInt();
            rearranged.Add(cardinal[digit].Clone(false, i == 4 ? null : rearranged[i - 5]));
        }
        variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));
        return true;
    }

    /// <summary>
    /// For two sections. Non-opposing sections get each order that is allowed, and with both
    /// allowed, the order whose first section's last fold is shorter goes first. Opposing sections
    /// always keep the current order and add the reverse, unless they are similar.
    /// </summary>
    void MakeVariantsExtruded(List<FTSolution> variants, List<E3Plane> vetoAsBasePlanes)
    {
        var rearranged = new List<FTSection>();

        if (!mSections[0].Opposing(mSections[1]))
        {
            if  (!WrongOrder(mSections, GripperIsBase, 0, 1)) variants.Add(this);

            if (!WrongOrder(mSections, GripperIsBase, 1, 0))
            {
                var j = 0;
                for (int i = mSections.Count - 1; j < mSections.Count; i--, j++)
                {
                    rearranged.Add(mSections[i].Clone(false, j == 0 ? null : rearranged[j-1]));
                }
                variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));
            }

            if (variants.Count == 2)
            {
                if  (mSections[0].LastOp.FoldSpan.Length > mSections[1].LastOp.FoldSpan.Length)
                {
                    variants.Swap(0, 1);
                }
            }
            return;
        }

        variants.Add(this);

        if (mSections[0].IsSimilarTo(mSections[1]))
        {
            // With similar opposing sections only one order is kept, and the planes moved by the
            // second section's last op are added to the caller's list of planes not to use as a
            // base.
            vetoAsBasePlanes.AddRange(mSections[1].Ops.Final().MovingEnts.OfType<E3Plane>());
            return;
        }

        var j2 = 0;
        for (int i = mSections.Count - 1; j2 < mSections.Count; i--, j2++)
        {
            rearranged.Add(mSections[i].Clone(false, j2 == 0 ? null : rearranged[j2-1]));
        }
        variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));
    }

    /// <summary>
    /// Orders any number of sections by direction angle, starting from the section with the longest
    /// fold. It makes three variants: as computed, sections without a cardinal direction
    /// prioritized, and cardinal ones prioritized.
    /// </summary>
    void MakeVariantsPoly(List<FTSolution> variants)
    {
        var refinery = new List<Tuple<FTSection, int, int>>();
        foreach (var sec in mSections)
        {
            var ang = (int)Math.Round((Math.Atan2(sec.Dir.Y, sec.Dir.X)).R2D());
            var spn = (int)sec.Ops.MaxOrDefault(a => a.FoldSpan.Length);
            refinery.Add(Tuple.Create(sec, ang, spn));
        }

        // Holds the angle, in degrees, of the section with the longest fold span.
        var maxOps = refinery.MaxBy(a => a.Item3).Item2;

        for (var i = 0; i < refinery.Count; i++)
        {
            var rel = refinery[i];
            // Angles are made relative to that section and wrapped into 0..360. With the longest
            // at 180°, 90° becomes 270°, 180° becomes 0° and −90° becomes 90°.
            var n = rel.Item2 - maxOps;
            for(;n<0;n+=360);
            refinery[i] = Tuple.Create(rel.Item1, n, rel.Item3);
        }

        refinery = refinery.OrderBy(a => a.Item2).ToList();
        if (refinery.Count > 1)
        {
            // After sorting, the first entry moves to the end when the last entry spans more than
            // the second; otherwise the order is reversed.
            if (refinery.Final().Item3 > refinery[1].Item3)
            {
                refinery.Add(refinery.Pop(0));
            }
            else
            {
                refinery.Reverse();
            }
        }

        for (var pass = 0; pass < 3; pass++)
        {
            var merge = refinery.Select(a => a.Item1).ToList();
            switch (pass)
            {
                case 0:
                    break;
                case 1:
                    merge = merge.Prioritized(a => a.CardinalDir == -1).ToList();
                    break;
                case 2:
                    merge = merge.Prioritized(a => a.CardinalDir != -1).ToList();
                    break;
            }

            // Rearranges into an allowed order, and on rotary machines moves sections that dip
            // below Z −1 to the end.
            RearrangeValid(merge, GripperIsBase);
            if  (mTech.Rotary)
            {
                var sml = merge.Where(a => a.MovingBoundAt1.ZMin < -1).ToList();
                merge.RemoveRange(sml);
                merge.AddRange(sml);
            }
            var arranged = new List<FTSection>();
            for (var i = 0; i < merge.Count; i++) arranged.Add(merge[i].Clone(false, i == 0 ? null : arranged[i-1]));
            variants.Add(new FTSolution(mTooler, Base, arranged, mStrongOrdering, ManualSeq));
        }
    }

    /// <summary>
    /// For trays whose every section has a distinct cardinal direction. Decides which opposite pair
    /// goes first, orders within each pair, and adds every allowed combination of swaps. Returns
    /// false for non-cardinal or duplicate directions.
    /// </summary>
    bool MakeVariantsTray(List<FTSolution> variants)
    {
        if (mSections.Any(a => a.CardinalDir == -1)) return false;
        var cardinal = new FTSection[4];
        foreach (var s in mSections) cardinal[s.CardinalDir] = s;
        if (cardinal.Count(a => a != null) != mSections.Count) return false;
        
        var method = -1;
        var pairOrderFixed = false;
        // The first check fails when 1 or 3 cannot come after 0 or 2, the second when 0 or 2
        // cannot come after 1 or 3. If both fail, the T-joint builders are tried; if exactly one
        // fails, the pair order is fixed by the other.
        var stringWrong = WrongOrder(cardinal, GripperIsBase, 0, 1, 2, 1, 0, 3, 2, 3);
        var byAngleWrong = WrongOrder(cardinal, GripperIsBase, 1, 0, 1, 2, 3, 0, 3, 2);
        if (stringWrong && byAngleWrong) return MakeTJointVariants(variants) || MakeTJointSplitVariants(variants);
        if (stringWrong && !byAngleWrong)
        {
            method = 0;
            pairOrderFixed = true;
        }

        if (!stringWrong && byAngleWrong)
        {
            method = 1;
            pairOrderFixed = true;
        }

        if (method == -1)
        {
            // Next deciders in turn: a pair whose final flexes all stay on the base, then a pair
            // reaching below Y −49 going first, then a narrowing pair going second.
            var zeroNineOK = !IsFinalFlexUsingDifferentBase(cardinal[0]) && !IsFinalFlexUsingDifferentBase(cardinal[2]);
            var twoSevenOK = !IsFinalFlexUsingDifferentBase(cardinal[1]) && !IsFinalFlexUsingDifferentBase(cardinal[3]);
            if (zeroNineOK != twoSevenOK)
            {
                method = zeroNineOK ? 0 : 1;
            }
        }

        if (method == -1)
        {
            var zeroNine = Math.Min(GetMovingBoundYMin(cardinal[0]), GetMovingBoundYMin(cardinal[2]));
            var twoSeven = Math.Min(GetMovingBoundYMin(cardinal[1]), GetMovingBoundYMin(cardinal[3]));
            var z09Much = zeroNine < -49;
            var z27Much = twoSeven < -49;

            if (z27Much != z09Much)
            {
                method = z27Much ? 1 : 0;
            }
        }

        if (method == -1)
        {
            if ((cardinal[0] != null && cardinal[0].IsNarrowing) || (cardinal[2] != null && cardinal[2].IsNarrowing))
            {
                method = 1;
            }
            else if ((cardinal[1] != null && cardinal[1].IsNarrowing) || (cardinal[3] != null && cardinal[3].IsNarrowing))
            {
                method = 0;
            }
        }
        else
        {
            // mStrongOrdering is set only when one of the earlier rules already decided the pair
            // order, not by the narrowing rule or the fallback.
            mStrongOrdering = true;
        }


        var zeroVsTwo = cardinal[0] != null && cardinal[2] != null;
        var oneVsThree = cardinal[1] != null && cardinal[3] != null;
        if (method == -1)
        {
            // Fallback: compares how far apart the two pairs' root points lie in the flat, with
            // 9999 for a missing pair. Pair 0/2 goes first unless it is closer than pair 1/3.
            var z02 = zeroVsTwo ? cardinal[0].RootPtInFlat.X - cardinal[2].RootPtInFlat.X : 9999;
            var z13 = oneVsThree ? cardinal[1].RootPtInFlat.Y - cardinal[3].RootPtInFlat.Y : 9999;
            method = (z02 >= z13) ? 1 : 0;
        }

        // Method 1 puts pair 0/2 first and method 0 puts pair 1/3 first.
        if (method == 1)
        {
            cardinal = new[] {cardinal[0], cardinal[2], cardinal[1], cardinal[3]};
        }
        else
        {
            cardinal = new[] {cardinal[1], cardinal[3], cardinal[0], cardinal[2]};
        }

        if (cardinal[0] != null && cardinal[1] != null)
        {
            var h0 = cardinal[0].MovingBoundAt1.ZSpan.Length;
            var h1 = cardinal[1].MovingBoundAt1.ZSpan.Length;
            // Heights are grouped in buckets of 20, rounded to the nearest one, so 25 gives 1 and
            // 31 gives 2. Only a lower bucket moves the second section in front.
            var buckets0 = (int)((h0 + 10) / 20);
            var buckets1 = (int)((h1 + 10) / 20);
            if (buckets1 < buckets0) cardinal.Swap(0, 1);
        }

        if (cardinal[2] != null && cardinal[3] != null)
        {
            var isFlippedFlex2 = cardinal[2].MovingBoundAt1.ZSpan;
            var isFlippedFlex3 = cardinal[3].MovingBoundAt1.ZSpan;
            // In the later pair, a section reaching below Z −1 is moved to the end; otherwise the
            // height buckets decide as above.
            if (isFlippedFlex2.Min < -1)
            {
                cardinal.Swap(2, 3);
            }
            else if (isFlippedFlex3.Min >= -1)
            {
                var h2 = isFlippedFlex2.Length;
                var h3 = isFlippedFlex3.Length;
                var buckets2 = (int)((h2 + 10) / 20);
                var buckets3 = (int)((h3 + 10) / 20);
                if (buckets3 < buckets2) cardinal.Swap(2, 3);
            }
        }
        // Bit 4 allows swapping the two pairs, bit 2 swapping within the first pair and bit 1
        // within the second. Each variant number whose bits are a subset is built: 0b110 gives
        // variants 0, 2, 4 and 6.
        int simple = 0;
        if (!pairOrderFixed) simple |= 0b100;
        if (cardinal[0] != null && cardinal[1] != null && !cardinal[0].IsSimilarTo(cardinal[1])) simple |= 0b10;
        if (cardinal[2] != null && cardinal[3] != null && !cardinal[2].IsSimilarTo(cardinal[3])) simple |= 0b01;

        var rearranged = new List<FTSection>();
        for (int variant = 0; variant < 8; variant++)
        {
            if ((simple & variant) != variant) continue;
            var stack = cardinal.ToList();
            if ((variant & 0b10) != 0) stack.Swap(0, 1);
            if ((variant & 0b01) != 0) stack.Swap(2, 3);
            if ((variant & 0b100) != 0)
            {
                stack.Swap(0, 2);
                stack.Swap(1, 3);
            }

            stack.RemoveIf(a => a == null);
            rearranged.Clear();
            for (int i = 0; i < stack.Count; i++) rearranged.Add(stack[i].Clone(false, i == 0 ? null : rearranged[i - 1]));
            variants.Add(new FTSolution(mTooler, Base, rearranged, mStrongOrdering, ManualSeq));
        }

        // When only one of the two fixed orders failed, T-joint orders are added as well.
        if (stringWrong != byAngleWrong) MakeTJointVariants(variants);

        return true;
    }

    /// <summary>
    /// Sections given here are taken as they are and get this solution as their owner; without them
    /// the list is built later from the model.
    /// </summary>
    public FTSolution(FTooler ft, E3Plane plane, IEnumerable<FTSection> sections = null, bool strongOrdering=false, bool manualSeq=false)
    {
        Base = plane;
        mTech = ft.Tech;
        mTooler = ft;
        mStrongOrdering = strongOrdering;
        ManualSeq = manualSeq;
        if (sections != null)
        {
            mSections = sections.ToList();
            mSections.ForEach(a => a.Owner = this);
        }

        GripperIsBase = plane == mTech.Model.Baseplane;
    }

    public double Area
    {
        get { return Base.TrueShape[0].Area; }
    }
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsSequenceInvalid
    {
        // True when some section cannot be done after a section placed before it; every ordered
        // pair is checked.
        get
        {
            for (int i = 0; i < mSections.Count; i++)
            {
                for (int j = i + 1; j < mSections.Count; j++)
                {
                    if(mSections[j].CannotBeDoneAfter(mSections[i], GripperIsBase))return true;
                }
            }
            return false;
        }
    }

    public bool NeedsOverturn
    {
        // True when any non-skipped section has a different flip state from the first section.
        get { return mSections.Any(a => !a.IsSkipped && a.IsFlipped != mSections[0].IsFlipped); }
    }

    public List<FTSection> Sections
    {
        get { return mSections ?? (mSections = MakeSections()); }
    }

    public IEnumerable<FTOp> ValidOps
    {
        get { return mSections.SelectMany(a => a.ValidOps); }
    }

    /// <summary>
    /// Writes this candidate into the FoldTech and refines it; returns false when no section bakes.
    /// Jaw composition and ENW choice come first, then baking and sequencing, then the ZBW mounts
    /// and BG placement, then all refinements. Rotary machines finish with FG placement,
    /// recentering decisions and the rotary refinements.
    /// </summary>
    public bool Apply(FoldSeqRequest request)
    {
        var mach = mTech.FMachine;
        var oldTwo = mTech.HasTwoStations;
        // Two-station mode is switched off during the rebuild; when it was on, the gripper kind is
        // recomputed for all sections and a FoldTech property notice is fired afterwards.
        mTech.HasTwoStations = false;
        var ops = ValidOps.ToList();
        if (ops.All(a => !a.UsesZBW)) mZBWMounts = Array.Empty<ZBWMount>(); 
        JawComposeLegacy();
        // Tooled flags are cleared for all flexes and set again later only for flexes of
        // non-skipped ops.
        mTech.Model.Flexes.ForEach(a => a.IsFoldTooled = false);
        if  (ValidOps.Any(a => a.UseENW)) AgreeOnENW(); 
        var secs = mSections.Select(a => a.BakeSection(request)).NonNull().ToList();
        var n = secs.Count;
        if (n == 0) return false;
        // Skipped ops and skip flexes not covered elsewhere are added as one extra section.
        var skipSec = MakeFromSkipped();
        secs.AddNonNull(skipSec);
        var flavors = mach.ENWTools;
        if (ValidOps.Any(a => a.UseENWForPrebend))
        {
            // With ENW prebends, the negative-bend tool with the smallest Y footprint replaces the
            // agreed tool; NENW is one-based.
            var third = flavors.Where(a => a.ForNegativeBend).OrderBy(a => a.YFootprint).FirstOrDefault();
            if (third != null) NENW = flavors.IndexOf(third) + 1;
        }

        if (NENW > 0) mTech.ENWToolName = flavors[NENW - 1].Name;
        mTech.SetSequence(secs, true, false);
        if  (mAllOpsWithSplitJaw) mTech.Ops.ForEach(a => a.NeedsSplitJaw = true);

        mTech.ZBWMounts = mZBWMounts == null ? Array.Empty<ZBWMount>() : mZBWMounts.ToArray();

        if (!mach.Rotary) secs.Where(a => !a.IsSkipped).ForEach(a => mTech.BGPlacer.AutoPlace(a));

        mTech.Ops.Where(a => !a.IsSkipped).SelectMany(a => a.Flexes).ForEach(a => a.IsFoldTooled = true);
        mTech.SolutionName = ToString();
        if (oldTwo)
        {
            var kind = mTech.ComputeGripperKind();
            mTech.Sections.ForEach(a => a.GripperKind = kind);
            mTech.PFire(EProp.FoldTech);
        }
        DoAllRefinements(request);
        if  (mach.Rotary)
        {
            new FoldFGPlacer(mTech).Apply();
            mTech.Centering.FGComputed();
            var cfg = mTech.Settings.ZBWConfig;
            foreach (var sec in secs.Where(a => !a.IsSkipped))
            {
                mTech.BGPlacer.AutoPlace(sec);                
                if  (sec.IsBGMIssing) continue;
                if  (!cfg.BGInstalled) continue;
                if  (!sec.GripType.CanSlip()) continue;
                var sz = sec.Ops.Max(a => a.XSpanMC.Length);
                // Sections longer than 1000 (stainless, when the material is "INOX" ignoring case)
                // or 2000 otherwise are recentered, and shorter ones only when AlwaysTryRecenter
                // is set. Recentering is tried if the section has a previous side or the machine
                // is not a T7020, and is withdrawn if BG placement then fails.
                var castAsString = mTech.TechMatl.EqualsIC("INOX") ? 1000 : 2000; 
                if (sz <= castAsString - 0.01 && !cfg.AlwaysTryRecenter) continue;
                if (sec.PrevSide != null || mach.Kind != FoldMachine.EKind.T7020)
                {
                    sec.DoRecenter = true;
                    if (!mTech.BGPlacer.AutoPlace(sec)) sec.DoRecenter = false;
                }
                if (sec.DoRecenter) sec.ResetGripForRecenter();
            }

            if(mach.HasCTypeRotor) mTech.BGPlacer.AutoPlace(mTech.Loading);

            ShiftPartSideways(checkRotorCrash:true);
            DoRotaryRefinements();
            mTech.Unloading.Dirty(FUnloadInfo.EDirty.Theta);
        }
        mTech.Ops.ForEach(a => a.Dirty(EFStatus.StepList));
        return true;
    }

    /// <summary>
    /// Scores how far this candidate's order differs from an existing sequence. Each valid op is
    /// matched to the first remaining op sharing a flex; it adds 1 for a different flip and 10 ×
    /// that op's position, and the match is then removed. Matches at positions 0 and 2 give 20 plus
    /// flip costs.
    /// </summary>
    internal int ComputeDissimilarity(FoldTech tech)
    {
        var rating = 0;
        var myOps = ValidOps.ToList();
        var theirOps = tech.Ops.Where(a => !a.IsSkipped).ToList();
        foreach (var op in myOps)
        {
            var pos = theirOps.IndexOf(s => s.Flexes.Intersects(op.Flexes));
            if  (pos == -1) continue;
            if (theirOps[pos].Section.IsFlipped != op.Owner.IsFlipped) rating++;
            rating += pos * 10;
            theirOps.RemoveAt(pos);
        }

        return rating;
    }

    internal FTPenalty GetPenalty()
    {
        var pt = new FTPenalty();
        mcWarnShort = mcErrTooShort = mcErrTooShortForHorn = 0;

        // On rotary machines, single-op sections other than the last that need manual extraction,
        // or dip below −Grip.ZMax, have their ops skipped as CantLift before scoring.
        if (mTech.Rotary)
        {
            foreach (var sec in mSections)
            {
                if(sec.IsSkipped) continue;
                var cantLift = (sec.ManualExtraction || sec.MovingBoundAt1.ZMin < -mTech.FMachine.Grip.ZMax) 
                          && sec.Ops.Length == 1 && mSections.Last() != sec;
                if (cantLift) sec.Ops.ForEach(a =>
                {
                    a.IsSkipped = true; 
                    a.SkipReason = FoldOp.ESkipReason.CantLift;
                } );
            }
        }

        var thickness = mTech.Thickness;
        for (int i = 0; i < mSections.Count; i++)
        {
            var sec = mSections[i];
            sec.AddPenalty(pt);
            // For the first section, without a sequencing request, a manual sequence or a
            // two-sides-flipped variant: if its moving part spans both sides, a table crash
            // penalty is added when there are more sections. Otherwise later sections are cloned
            // with flip true wherever their flip state differs from the side the first one chose.
            if (i == 0 && mTooler.SeqReq == null && !ManualSeq && !TwoSidesFlipped)
            {
                var lastOp = sec.LastOp;
                if (lastOp != null)
                {
                    var bound = sec.MovingBoundAt1;
                    if (bound.ZMin < -1 && bound.ZMax > thickness + 1)
                    {
                        if (mSections.Count > 1) pt.Add(FTPenalty.EIssue.BulkTableCrash, -2);
                    }
                    else
                    {
                        var desiredSide = bound.ZMin < -1 != sec.IsFlipped;
                        for (int j = 1; j < mSections.Count; j++)
                        {
                            if (mSections[j].IsFlipped != desiredSide) mSections[j] = mSections[j].Clone(true, mSections[j - 1], this);
                        }
                    }
                }
            }

            // On rotary machines, every section but the last that dips below Z −1 adds a table
            // crash penalty.
            if (i < mSections.Count - 1 && mTech.Rotary && mTooler.SeqReq == null && !ManualSeq)
            {
                var lastOp = sec.LastOp;
                if (lastOp != null)
                {
                    if (sec.MovingBoundAt1.ZMin < -1)
                    {
                        pt.Add(FTPenalty.EIssue.BulkTableCrash, -2);
                    }
                }
            }
        }

        NENW = mSections.MaxOrDefault(a => a.NENW);
        // Fills mZBWMounts, which Apply later installs.
        ZBWCompose();

        if (NeedsOverturn) pt.Add(FTPenalty.EIssue.Overturn);
        if (mSections.Any(a => a.MagnetGrip)) pt.Add(FTPenalty.EIssue.MagnetGrip);
        if (!mStrongOrdering)
        {
            // JawNeedsSplitPack also sets the short-span counters read by the next two lines.
            if  (JawNeedsSplitPack()) pt.Add(FTPenalty.EIssue.SplitAndPack);
            for (var c = 0; c < mcWarnShort; c++) pt.Add(FTPenalty.EIssue.WarnSpanShort);
            for (var c = 0; c < mcErrTooShort; c++) pt.Add(FTPenalty.EIssue.ErrSpanTooShort);
        }

        if (!JawCompose(true)) pt.Add(FTPenalty.EIssue.JawCompose);
        for (var c = 0; c < mcErrTooShortForHorn; c++) pt.Add(FTPenalty.EIssue.ErrTooShortForHorn);

        for (var i = 0; i < mSections.Count; i++)
        {
            var skipped = mSections[i].IsSkipped;
            // Every section adds a skip or new-side entry, weighted −(index + 1).
            if (skipped) pt.Add(FTPenalty.EIssue.SkipSide, -(i + 1));
            else pt.Add(FTPenalty.EIssue.NewSide, -(i + 1));
        }

        for (var i = 0; i < mSections.Count; i++)
        {
            var sec = mSections[i];
            for (var j = 0; j < sec.Ops.Length; j++)
            {
                // An op whose end pose has a part in front of Y 0 reaching above 1.5 × the machine
                // open height adds a penalty weighted by the op's index in its section.
                var tooHighFlange = sec.Ops[j].Pose1.Entries.Any(a => a.Bound.YMin >= -0 && a.Bound.ZMax > mTech.FMachine.OpenHeight * 1.5);
                if (tooHighFlange) pt.Add(FTPenalty.EIssue.FlangeTooHigh, j);
            }
        }

        var anyUpBend = false;
        var ops = ValidOps.ToList();
        var anyENW = ops.Any(a => a.UseENWForPrebend);
        if (anyENW)
            foreach (var op in ops)
            {
                if (op.ZBWRequest.Length == 0) continue;
                if  (!op.IsENWPrebendOK()) continue;
                anyUpBend = true;
            }

        // When ENW prebends are used and some op with ZBW requests passes IsENWPrebendOK, the
        // penalty is computed again and that result returned.
        return anyUpBend ? GetPenalty() : pt;
    }

    /// <summary>
    /// Collects distinct outward directions of flexes attached to the base plane, skipping pre- or
    /// post-bent flexes. It also records the flex with the widest trims in mLongFlex. Two
    /// directions count as the same when their cosine is above 0.99999847.
    /// </summary>
    internal List<Vector3> GetUniqueOutDirs()
    {
        double longestWidth = 0;
        var vecs = new List<Vector3>();
        var flexes = mTech.Model.Flexes;
        foreach (var flex in flexes)
        {
            if (flex.IsPreOrPostBent) continue;

            Vector3 cando;
            // A flex whose leeward side is the base points along its socket Y; one carrying the
            // base on its windward side points along the negated Y of its tail frame.
            if (flex.Leeward == Base) cando = flex.Socket.VecY;
            else if (flex.Windward.Contains(Base)) cando = -flex.GetTailCS(1.0).VecY;
            else continue;

            var width = new Bound2(flex.Trims).Width;
            if (width > longestWidth)
            {
                longestWidth = width;
                mLongFlex = flex;
            }

            var open = vecs.Any(a => a.CosineTo(cando) > 0.99999847);
            if (!open) vecs.Add(cando);
        }

        return vecs;
    }

    /// <summary>
    /// Chooses the ENW tool that the most ENW-using ops accept, taking the first tool in machine
    /// order on ties. Scanning stops once a tool suits every op, and the result stays 1 when no
    /// tool suits any.
    /// </summary>
    void AgreeOnENW()
    {
        var mostOp = 1;
        var mostCnt = 0;
        var mach = mTech.FMachine;
        var enws = mach.ENWTools;
        var subset = mSections.Where(a => a.Ops.Any(b => b.UseENW)).SelectMany(a => a.Ops);
        var ops = subset.ToList();
        if (ops.Count == 0) return;
        if (enws.Count == 0) return;

        for (var i = 0; i < enws.Count; i++)
        {
            var inner = ops.Count(a => a.IsJawOK(i + 1, true));
            if (mostCnt >= inner) continue;
            mostCnt = inner;
            mostOp = i + 1;
            if (mostCnt == ops.Count) break;
        }

        NENW = mostOp;
    }

    (Vector3 outDir, double orgAlongVecY) GetOutDirInFlat1(E3Flex flex)
    {
        var flat1 = mTech.FlatPose;
        var slaveFlex = mTooler.GetMasterFlex(flex);
        if (slaveFlex != null) return GetOutDirInFlat1(slaveFlex);

        CoordSystem cs;
        // If the base lies beyond the flex on the windward side, the tail frame at 0 is used with
        // Y negated; otherwise the socket in the leeward plane's frame.
        if (flex.WindwardDescendants.Contains(Base))
        {
            cs = flex.GetTailCS(0) * flat1[flex].XfmToMC;
            cs.VecY = -cs.VecY;
        }
        else
        {
            cs = flex.Socket * flat1[flex.Leeward].XfmToMC;
        }

        var orgLieAt = cs.Org.SnappedLieOn(Point3.Zero, Point3.Zero + cs.VecY);
        return (cs.VecY, orgLieAt);
    }

    /// <summary>
    /// Jaw composition used when JawCompose cannot compose one. Ops needing a split jaw set a
    /// centered split span; the rest are covered with extra 160 and 199 pieces on each side, and
    /// the counts of added pieces are stored as the left and right splits.
    /// </summary>
    void JawComposeLegacy()
    {
        if (JawCompose(false)) return;

        var splitJaw = new List<FTOp>();
        var newJaw = new List<FTOp>();
        var splitSpan = DRange.Empty;
        var foldSpan = DRange.Empty;
        foreach (var op in ValidOps)
        {
            var span = op.FoldSpan;
            foldSpan += span;
            if (!op.NeedsSplitJaw)
            {
                newJaw.Add(op);
                continue;
            }
            splitSpan += span;
            splitJaw.Add(op);
        }

        // Both spans are moved so the split span is centered on 0.
        if (!splitSpan.IsEmpty)
        {
            var dx = splitSpan.Mid;
            splitSpan = splitSpan.Translated(-dx);
            foldSpan = foldSpan.Translated(-dx);
        }

        var mach = mTech.FMachine;

        if (splitJaw.Count == 0)
        {
            var size = foldSpan.Length;
            // With no split ops the jaw just covers the fold span, 50 longer for two-sided
            // extruded parts on a centered jaw.
            if (mach.CenteredJaw && mTech.Model.IsExtrudedF && Sections.Count == 2) size += 50; 
            mTech.JawComposition = mach.GetJawComposition(size).ToArray();
            mTech.LeftSplit = 0;
            mTech.RightSplit = 0;
            return;
        }

        var wantsLeft = splitJaw.Any(a => a.UseLeftHorn);
        var wantsRight = splitJaw.Any(a => a.UseRightHorn);
        var compoLen = (int)(splitSpan.Length + 0.49);
        // A split span under 398 with both horns becomes −199..199, and one under 199 with a
        // single horn becomes −99.5..99.5.
        if (wantsLeft && wantsRight && compoLen < 398) splitSpan = new DRange(-199, 199);
        if (wantsLeft != wantsRight && compoLen < 199) splitSpan = new DRange(-99.5, 99.5);

        foreach (var sec in mSections)
        {
            double xshift = 0;
            if (!sec.Ops.Any(a => splitJaw.Contains(a))) continue;
            var sectionSpan = sec.Ops[0].FoldSpan;
            var wallSpan = new DRange(-99999, 99999);
            var waistSpan = wallSpan;
            foreach (var op in sec.Ops)
            {
                sectionSpan += op.FoldSpan;
                waistSpan *= op.JawWaistline;
                wallSpan *= op.SidewallGap;
            }

            // Left-side need is the largest of: fold overflow past the right end, side wall gap
            // past the left end, and the waistline against the left horn allowance of 50.
            // Right-side need mirrors this. Values are rounded to one decimal.
            var overflow = sectionSpan.Max - splitSpan.Max;
            var dispute = wallSpan.Min - splitSpan.Min;
            var hornL = wantsLeft ? waistSpan.Min - (splitSpan.Min + 50) : -99999;
            var maxL = (Math.Max(Math.Max(overflow, dispute), hornL)).Round(1);
            var void1 = splitSpan.Min - sectionSpan.Min;
            var void2 = splitSpan.Max - wallSpan.Max;
            var hornR = wantsRight ? splitSpan.Max - 50 - waistSpan.Max : -99999;
            var maxR = (Math.Max(Math.Max(void1, void2), hornR)).Round(1);
            if (maxL <= 0 && maxR <= 0)
            {
                //try making jaw bigger
                var spanLen = 0.0;
                var wL = wallSpan.Min - splitSpan.Min - 0.1;
                var wR = splitSpan.Max - wallSpan.Max - 0.1;
                // When both sides fit and a wall gap is at least 205 beyond an end, the split span
                // grows symmetrically to the nearest multiple of 80: a target of 250 becomes 240.
                if (wL.Between(-90000, -205)) spanLen = -splitSpan.Min - wL - 105;
                else if (wR.Between(-90000, -205)) spanLen = splitSpan.Max - wR - 105;
                if (spanLen > 1)
                {
                    spanLen = ((int)spanLen + 40) / 80 * 80;
                    splitSpan = new DRange(-spanLen, spanLen);
                }
            }
            else if (!(maxL > 0 && maxR > 0))
            {
                // When exactly one side needs room, the section moves by that much plus 1 the
                // other way: a left need of 12.3 shifts by −13.3. Its ZBW positions move with it.
                xshift = maxL > 0 ? -maxL - 1 : maxR + 1;
            }

            if (xshift != 0)
            {
                sec.Ops.ForEach(a =>
                {
                    a.XShift += xshift;
                    a.ZBWLeft += xshift;
                    a.ZBWRight += xshift;
                });
            }
        }

        splitJaw.ForEach(a => a.FoldSpan = splitSpan);
        List<int> jaws;
        if (!wantsLeft && !wantsRight)
            jaws = mach.GetJawComposition(splitSpan.Length - 5).ToList();
        else
        {
            // Composed 5 shorter than the split span, or 10 shorter with horns when any section is
            // a tight side squeeze.
            var allClose = mSections.Any(a => a.IsSideTightSqueeze) ? 10d : 5;
            jaws = mach.GetJawComposition(splitSpan.Length - allClose, wantsLeft, wantsRight).ToList();
        }

        var testSpan = splitSpan;
        testSpan.Min -= 5;
        testSpan.Max += 5;
        // If every other op fits the split span widened by 5 on both ends, no extra pieces are
        // added.
        if (newJaw.All(a => testSpan.Contains(a.FoldSpan))) mAllOpsWithSplitJaw = true;

        var fitSpan = splitSpan;
        var left = 0;
        var right = 0;
        if (!mAllOpsWithSplitJaw)
        {
            // One 160 is added on each side, more until the fold span is covered or JawStdPieces
            // of that size are on that side, then one 199 each side if still short.
            jaws.Insert(0, -160);
            fitSpan.Min -= 160;
            left++;

            jaws.Add(160);
            fitSpan.Max += 160;
            right++;
            var stdPieces = mach.JawStdPieces;
            while (fitSpan.Min > foldSpan.Min - 1 && jaws.Count(a => a == -160) < stdPieces)
            {
                jaws.Insert(0, -160);
                fitSpan.Min -= 160;
                left++;
            }

            while (fitSpan.Max < foldSpan.Max + 1 && jaws.Count(a => a == 160) < stdPieces)
            {
                jaws.Add(160);
                fitSpan.Max += 160;
                right++;
            }

            if (fitSpan.Min > foldSpan.Min - 1 && !jaws.Contains(-199))
            {
                jaws.Insert(0, -199);
                fitSpan.Min -= 199;
                left++;
            }

            if (fitSpan.Max < foldSpan.Max + 1 && !jaws.Contains(199))
            {
                jaws.Add(199);
                fitSpan.Max += 199;
                right++;
            }
        }

        mTech.LeftSplit = left;
        mTech.RightSplit = right;
        mTech.JawComposition = jaws.ToArray();
    }

    /// <summary>
    /// Returns whether ops not needing the split jaw stick out past the split span widened by 1. On
    /// the way it counts split ops whose flex overruns the fold span by more than 12.6 (error) or
    /// 7.6 (warning), and adds to the horn counter when both horns are wanted but the waistline
    /// lies inside ±198.
    /// </summary>
    bool JawNeedsSplitPack()
    {
        var splits = new List<FTOp>();
        var others = new List<FTOp>();
        var splitSpan = DRange.Empty;
        var foldSpan = DRange.Empty;
        foreach (var op in ValidOps)
        {
            var span = op.FoldSpan;
            foldSpan += span;
            if (!op.NeedsSplitJaw)
            {
                others.Add(op);
                continue;
            }

            splitSpan += span;
            splits.Add(op);
        }

        if (splits.Count == 0) return false;

        var wantsLeft = splits.Any(a => a.UseLeftHorn);
        var wantsRight = splits.Any(a => a.UseRightHorn);
        var span2 = (int)(splitSpan.Length + 0.49);
        if (wantsLeft && wantsRight && span2 < 398) splitSpan = new DRange(-199, 199);
        if (wantsLeft != wantsRight && span2 < 199) splitSpan = new DRange(-99.5, 99.5);

        mcWarnShort = mcErrTooShort = 0;
        foreach (var op in splits)
        {
            var span3 = op.FoldSpan;
            var span4 = op.FlexSpan;
            if (span4.Min < span3.Min - 12.6 || span4.Max > span3.Max + 12.6) mcErrTooShort++;
            else if (span4.Min < span3.Min - 7.6 || span4.Max > span3.Max + 7.6) mcWarnShort++;
            var span5 = op.JawWaistline;
            if  (wantsLeft && wantsRight && span5.Min > -198 && span5.Max < 198) mcErrTooShortForHorn++;
        }

        splitSpan.Min--;
        splitSpan.Max++;
        var allFit = others.All(a => splitSpan.Contains(a.FoldSpan));
        if (allFit) return false;
        return true;
    }

    /// <summary>
    /// Chooses one jaw length from the sections' horn and wall codes, composes it and fits every
    /// section to it, with one extra ENW length allowed. Returns false for extruded parts, when no
    /// length is found or when a section cannot be fitted. With onlyCheck the tech's jaw and ENW
    /// size are left alone.
    /// </summary>
    bool JawCompose(bool onlyCheck)
    {
        if (mTech.Model.IsExtrudedF) return false;
        var mach = mTech.FMachine;
        var span = 0.0;
        var alt = 0.0;
        var horn = 0;
        var hasENW = mach.ENWTools.Count > 0;
        var subset = mSections.Where(a => a.HornCode == 3).ToList();
        if (subset.Count > 0)
        {
            // A both-horn section over 398 sets the length; otherwise one left-horn and one
            // right-horn section of equal length (within 3) do, with 199 added below 398.
            if (subset[0].FoldSpan.Length > 398)
            {
                span = subset[0].FoldSpan.Length;
                horn = 3;
            }
        }

        if (span == 0)
        {
            var hr1 = mSections.Where(a => a.HornCode == 1).ToList();
            var hr2 = mSections.Where(a => a.HornCode == 2).ToList();
            if (hr1.Count == 1 && hr2.Count == 1)
            {
                if (hr1[0].FoldSpan.Length.EQ(hr2[0].FoldSpan.Length, 3))
                {
                    span = hr1[0].FoldSpan.Length;
                    horn = 3;
                    if  (span < 398) span += 199;
                }
            }

            if (hr1.Count == 1 && hr2.Count == 0)
            {
                span = hr1[0].FoldSpan.Length;
                // A single one-horn section uses both horns once it is over 400.
                horn = span > 400 ? 3 : 1;
            }

            if (hr1.Count == 0 && hr2.Count == 1)
            {
                span = hr2[0].FoldSpan.Length;
                horn = span > 400 ? 3 : 2;
            }
        }

        if (span == 0)
        {
            var both = mSections.Where(a => a.WallCode == 3 && a.HornCode == 0).ToList();
            if (both.Count > 0)
            {
                // Sections walled on both sides use the longest fold when every side wall is at
                // least that long; otherwise the last such section's fold.
                var max = both.Max(a => a.FoldSpan.Length);
                var min = both.Min(a => a.Sidewall.Length);
                if (min >= max - 0.1) span = max;
                else span = both.Final().FoldSpan.Length;
            }
        }

        if (span == 0)
        {
            var neither = mSections.Where(a => a.HornCode == 0 && (a.WallCode == 1 || a.WallCode == 2)).ToList();
            if (neither.Count > 0)
            {
                span = neither.Max(a => a.FoldSpan.Length);
            }
        }

        if (span == 0)
        {
            if (mSections.All(a => a.HornCode == 0 && a.WallCode == 0))
            {
                span = mSections.MaxOrDefault(a => a.FoldSpan.Length + 5);
            }
        }

        if (span < 1) return false;
        var jaws = mach.GetJawComposition(span - 5, (horn & 1) > 0, (horn & 2) > 0).ToArray();
        if (horn == 0)
        {
            // A hornless composition more than 15 short of the length is recomposed with both
            // horns.
            if (jaws.Sum(Math.Abs) < span - 15) jaws = mach.GetJawComposition(span - 1, true, true).ToArray();
        }

        // A double-walled section that neither matches within 5 nor can be adjusted becomes the
        // ENW length, if the machine has ENW tools and none was set yet; a second such length
        // fails.
        foreach (var sec in mSections.Where(a => a.WallCode == 3 && a.HornCode == 0))
        {
            double span2 = sec.FoldSpan.Length;
            if (span2.EQ(span, 5)) continue;
            if (JawCanAdjust(jaws, sec) != null) continue;
            if (span2.EQ(alt, 5)) continue;
            if (alt == 0 & hasENW)
            {
                alt = span2;
            }
            else
            {
                return false;
            }
        }

        if (!onlyCheck)
        {
            mTech.JawComposition = jaws;
            if (alt > 1) mTech.SetENWSize(alt - 5);
        }

        // Only this first fit decides the return value; the re-fit below only updates the
        // sections.
        var success = JawApply(jaws, span, alt, onlyCheck);

        var lJaw = jaws.ToList();
        // Without a left 199 on the main jaw, sections that have one get their extra −160 pieces
        // moved to the front, beyond the main jaw's count. Lefty 1 turns [−199, −160, −160, 100]
        // into [−160, −199, −160, 100].
        if (!lJaw.Contains(-199))
        {
            var lefty = lJaw.Count(a => a == -160);
            foreach (var sec in mSections)
            {
                if (!sec.JawComposition.Contains(-199)) continue;
                var otherJaw = sec.JawComposition.ToList();
                var otherR = otherJaw.Count(a => a == -160);
                for (int i = lefty; i < otherR; i++) otherJaw.Remove(-160);
                for (int i = lefty; i < otherR; i++) otherJaw.Insert(0, -160);
                sec.JawComposition = otherJaw.ToArray();
            }
        }
        if (!lJaw.Contains(199))
        {
            var righty = lJaw.Count(a => a == 160);
            foreach (var sec in mSections)
            {
                if (!sec.JawComposition.Contains(199)) continue;
                var otherJaw = sec.JawComposition.ToList();
                var otherR = otherJaw.Count(a => a == 160);
                for (int i = righty; i < otherR; i++) otherJaw.Remove(160);
                for (int i = righty; i < otherR; i++) otherJaw.Add(160);
                sec.JawComposition = otherJaw.ToArray();
            }
        }

        // When no section has a left 199 either, the main jaw takes as many −160 pieces as the
        // section with the most; the right side is handled the same way below.
        if (!lJaw.Contains(-199))
        {
            var anyL = mSections.Any(a => a.JawComposition.Contains(-199));
            if (!anyL)
            {
                foreach (var sec in mSections)
                {
                    while (sec.JawComposition.Count(a => a == -160) > lJaw.Count(a => a == -160))
                    {
                        lJaw.Insert(0, -160);
                    }
                }
            }
        }

        if (!lJaw.Contains(199))
        {
            var anyR = mSections.Any(a => a.JawComposition.Contains(199));
            if (!anyR)
            {
                foreach (var sec in mSections)
                {
                    while (sec.JawComposition.Count(a => a == 160) > lJaw.Count(a => a == 160))
                    {
                        lJaw.Add(160);
                    }
                }
            }
        }

        if (!lJaw.EQ(jaws))
        {
            jaws = lJaw.ToArray();
            span = lJaw.Sum(Math.Abs);
            if (!onlyCheck) mTech.JawComposition = jaws;
            JawApply(jaws, span, alt, onlyCheck);
        }

        FixBHComposition();

        if (!success)
        {
            Sections.ForEach(a => a.JawComposition = null);
            return false;
        }

        // Where the main jaw lacks a 199 on one side, a longer section containing the main jaw as
        // a run gets the piece just outside that run replaced by ±199.
        void FixBHComposition()
        {
            // -1 means left, 1 means right
            for (var xdirLeftOrRight = -1; xdirLeftOrRight <= 1; xdirLeftOrRight += 2)
            {
                var port = xdirLeftOrRight * 199;
                if (lJaw.Contains(port)) continue;

                foreach (var sec in mSections)
                {
                    if (sec.JawComposition.Contains(port)) continue;
                    if (sec.JawComposition.Sum(Math.Abs) <= lJaw.Sum(Math.Abs)) continue;
                    // queries for the index of the start of the list
                    var testStart = -1;
                    for (var ix = 0; ix < sec.JawComposition.Length - lJaw.Count; ix++)
                    {
                        if (sec.JawComposition.Skip(ix).Take(lJaw.Count).SequenceEqual(lJaw))
                        {
                            testStart = ix;
                            break;
                        }
                    }

                    if (xdirLeftOrRight < 0)
                    {
                        if (testStart > 0 && sec.JawComposition[testStart - 1] != port)
                        {
                            sec.JawComposition[testStart - 1] = port;
                        }
                    }
                    else
                    {
                        if (testStart >= 0 && testStart + lJaw.Count - 1 < sec.JawComposition.Length &&
                            sec.JawComposition[testStart + lJaw.Count] != port)
                            sec.JawComposition[testStart + lJaw.Count] = port;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Finds a jaw for the section by adding or removing outer pieces on each side so its length
    /// lies between fold span − 10 and the side wall length. Returns null when none of the tried
    /// counts fits.
    /// </summary>
    List<int> JawCanAdjust(int[] jaw, FTSection side)
    {
        double jawLen = jaw.Sum(Math.Abs);
        double fSpan = side.FoldSpan.Length;
        double wSpan = side.Sidewall.Length;

        var works = jaw.ToList();
        var pieces = mTech.FMachine.JawStdPieces;
        var L = new List<int>();
        var R = new List<int>();
        // A longer section can add 160 pieces up to JawStdPieces per side, then a 199. A shorter
        // one can drop pieces over 40 from either side, and dropped right pieces are listed
        // negated.
        if (fSpan > jawLen)
        {
            for (int i = jaw.Count(a => a == -160); i < pieces; i++) L.Add(160);
            if (!jaw.Contains(-199)) L.Add(199);
            for (int i = jaw.Count(a => a == 160); i < pieces; i++) R.Add(160);
            if (!jaw.Contains(199)) R.Add(199);
        }
        else
        {
            L.AddRange(jaw.Where(a => a < -40));
            R.AddRange(jaw.Where(a => a > 40).Reverse().Select(a => -a));
        }

        // Adds the first left and right candidates, checks the length and applies them: positive
        // entries add pieces, negative ones remove them. Horn codes then require −199 first and
        // 199 last. The candidate list is only replaced on success.
        bool Check(int left, int right)
        {
            var newLen = jawLen;
            for (int i = 0; i < left; i++)
            {
                if (i >= L.Count) continue;
                newLen += L[i];
            }

            for (int i = 0; i < right; i++)
            {
                if (i >= R.Count) continue;
                newLen += R[i];
            }

            if (!newLen.Between(fSpan - 10, wSpan)) return false;
            var rl = works.ToList();
            for (int i = 0; i < left; i++)
            {
                if (i >= L.Count) continue;
                if  (L[i] < 0) rl.Remove(L[i]);
                else rl.Insert(0, -L[i]);
            }

            for (int i = 0; i < right; i++)
            {
                if (i >= R.Count) continue;
                if  (R[i] < 0) rl.Remove(-R[i]);
                else rl.Add(R[i]);
            }

            if (rl.Count == 0) return false;
            if ((side.HornCode & 1) > 0 && rl[0] != -199) return false;
            if ((side.HornCode & 2) > 0 && rl.Final() != 199) return false;
            works.Clear();
            works.AddRange(rl);
            return true;
        }

        if (Check(0, 0)) return works;

        // Tries balanced counts first, then one side one fewer. Jaw [−160, 100, 160] (420) with
        // fold 700, wall 800 and two standard pieces passes at (1, 1) as [−160, −160, 100, 160,
        // 160] (740).
        for (int i = 1; i < 8; i++)
        {
            if (Check(i, i)) return works;
            if (Check(i-1, i)) return works;
            if (Check(i, i-1)) return works;
        }
        return null;
    }

    /// <summary>
    /// Assigns the jaw to each section and returns whether all fit. Sections fit within −5..+3 of
    /// the jaw length, by adjustment, by a fresh both-horn jaw that later sections then share, or
    /// by ENW within −5..+3 of its length. Unless only checking, sections that need room on one
    /// side are then shifted.
    /// </summary>
    bool JawApply(int[] jawComp, double jawLen, double enwLen, bool onlyCheck)
    {
        var success = true;
        var mach = mTech.FMachine;
        foreach (var sec in mSections)
        {
            sec.JawComposition = jawComp;
            double span2 = sec.FoldSpan.Length;
            if (span2.Between(jawLen - 5, jawLen + 3)) continue;
            var fixJaw = JawCanAdjust(jawComp, sec);
            if (fixJaw != null)
            {
                sec.JawComposition = fixJaw.ToArray();
                continue;
            }

            if  (sec.HornCode == 3 && mach.CenteredJaw && sec != mSections[0])
            {
                jawComp = mach.GetJawComposition(span2 - 5, true, true).ToArray();
                sec.JawComposition = jawComp;
                sec.Ops[0].NeedsNewCore = true;
                continue;
            }

            if (span2.Between(enwLen - 5, enwLen + 3))
            {
                sec.UseENW = true;
                continue;
            }

            success = false;
        }

        if (onlyCheck) return success;
        foreach (var sec in mSections)
        {
            var fSpan = sec.FoldSpan;
            var wais = sec.Waist;
            var sidw = sec.Sidewall;
            var jawS = sec.JawSpan;
            var xplL = !sec.UseENW && mTech.JawComposition[0] == -199;
            var xplR = !sec.UseENW && sec.JawComposition.Final() == 199;

            var fwLeft = fSpan.Max - jawS.Max;
            var flsLeft = sidw.Min - jawS.Min;
            var haCheck = xplL ? wais.Min - (jawS.Min + 50) : -99999;
            var maxLeft = Math.Max(Math.Max(fwLeft, flsLeft), haCheck).Round(1);

            var fwRight = jawS.Min - fSpan.Min;
            var flsRight = jawS.Max - sidw.Max;
            var hbCheck = xplR ? jawS.Max - 50 - wais.Max : -99999;
            var maxRight = Math.Max(Math.Max(fwRight, flsRight), hbCheck).Round(1);

            if (maxLeft <= 0 && maxRight <= 0) continue;//success, no need to adjust
        
            //failure, forget about adjustment here.
            if (maxLeft > 0 && maxRight > 0) continue;
        
            // Moves by the one-sided need plus 1, so a left need of 3.2 gives −4.2. A
            // double-walled section with a negative left need and a positive right need is moved
            // by their average gap instead: −4 and 6 give 5.
            var dist = maxLeft > 0 ? -maxLeft - 1 : maxRight + 1;
            if (maxLeft < 0 && maxRight > 0 && sec.WallCode == 3) dist = (-maxLeft + maxRight)/2;
            if (dist == 0) continue;
            sec.Ops.ForEach(a =>
            {
                a.XShift += dist;
                a.ZBWLeft += dist;
                a.ZBWRight += dist;
            });
        }

        return success;
    }

    /// <summary>
    /// Collects baked skipped ops plus one skipped op per tooler skip flex not in any op yet. The
    /// reason is TooDeep, BendInHole for a flange in a hole, or TooMuchTurn over 200°. Returns null
    /// when there are none.
    /// </summary>
    FoldSection MakeFromSkipped()
    {
        var ops = mSections.SelectMany(a => a.Ops).Where(a => a.IsSkipped).Select(a => a.BakeOp()).ToList();
        var inv = mTooler.SkipFlexes;
        for (var i = 0; i < inv.Length; i++)
        {
            var flex = inv[i];
            if (ops.Any(a => a.Flexes.Contains(flex))) continue;
            if (ValidOps.Any(a => a.Flexes.Contains(flex))) continue;
            var why = FoldOp.ESkipReason.TooDeep;
            if (flex.IsFlangeInHole) why = FoldOp.ESkipReason.BendInHole;
            if (flex.Spine.Angle > 200.D2R()) why = FoldOp.ESkipReason.TooMuchTurn;
            ops.Add(new FoldOp(mTech, new[] {flex}) {IsSkipped = true, SkipReason = why});
        }

        if (ops.Count > 0) return new FoldSection(mTech, ops, mTech.Model.Baseplane);
        return null;
    }

    /// <summary>
    /// Groups the model's flexes into sections by outward direction: flexes that are already
    /// skipped or pre/post-bent are left out. Flexes of one direction are sorted and split into ops
    /// wherever position or grouping changes.
    /// </summary>
    List<FTSection> MakeSections()
    {
        var done = mTooler.SkipFlexes.ToHashSet();
        var sections = new List<FTSection>();
        var sameDirFlexes = new List<Tuple<E3Flex, double>>();
        var flexes = mTech.Model.Flexes.ToList();
        done.AddRange(flexes.Where(a => a.IsPreOrPostBent));

        // Sorts by position along the outward direction, highest first; equal positions put
        // mountain flexes before the others.
        int ACompare(Tuple<E3Flex, double> x, Tuple<E3Flex, double> ap)
        {
            if (ap.Item2.EQ(x.Item2))
            {
                if  (x.Item1.IsMountain != ap.Item1.IsMountain)
                {
                    if  (!x.Item1.IsMountain) return 1;
                    return -1;
                }
            }
            return ap.Item2.CompareTo(x.Item2);
        }

        var bigAngle = 0.0;
        if (mLongFlex == null) GetUniqueOutDirs();
        if (mLongFlex != null)
        {
            var dirAndOrg = GetOutDirInFlat1(mLongFlex);
            var dir = (Vector2)dirAndOrg.outDir;
            // The longest flex's direction becomes the shared angle only when neither component is
            // zero; otherwise it stays 0.
            if (!dir.X.IsZero() && !dir.Y.IsZero()) bigAngle = Math.Atan2(dir.Y, dir.X);
        }

        FTSection fsec = null;
        foreach (var flex in flexes)
        {
            if (!done.Add(flex)) continue;

            var dirAndOrg = GetOutDirInFlat1(flex);
            var outDir = dirAndOrg.outDir;
            var orgAlongVecY = dirAndOrg.orgAlongVecY;
            if (!outDir.Z.IsZero(0.001)) Debug.Suspicious(22);
            sameDirFlexes.Clear();
            sameDirFlexes.Add(Tuple.Create(flex, orgAlongVecY));

            foreach (var flex2 in flexes)
            {
                if (!done.Contains(flex2))
                {
                    var dirAndOrg2 = GetOutDirInFlat1(flex2);
                    var op2 = (Vector3)dirAndOrg2.outDir;
                    var reach2 = dirAndOrg2.orgAlongVecY;
                    if (outDir.CosineTo(op2) < 0.99999847) continue;
                    sameDirFlexes.Add(Tuple.Create(flex2, reach2));
                    done.Add(flex2);
                }
            }

            sameDirFlexes.Sort(ACompare);

            var flipped = false;
            var matched = new List<FTOp>();
            // Neighbors within 0.05 that can group in the flat pose share one op.
            foreach (var allOrNone in sameDirFlexes.Split((a, b) => a.Item2.EQ(b.Item2, 0.05) && a.Item1.CanGroupWith(b.Item1, mTech.FlatPose)))
            {
                matched.Add(new FTOp(mTech, mTooler, Base, allOrNone.Select(a => a.Item1).ToArray(), flipped));
            }

            var newSec = new FTSection(mTooler, Base, (Vector2)outDir, bigAngle, matched.ToArray(), flipped, fsec) {Owner = this};
            sections.Add(newSec);
            fsec = newSec;
        }

        return sections;
    }

    /// <summary>
    /// Reorders in place, each time taking the first side that no remaining side must precede; when
    /// every side is blocked, the first one is taken.
    /// </summary>
    void RearrangeValid(List<FTSection> sides, bool gripperIsBase)
    {
        var shuffled = new List<FTSection>();
        while (sides.Count > 0)
        {
            var canDo = -1;
            for (int i = 0; i < sides.Count; i++)
            {
                var avoid = false;
                for (int j = 0; j < sides.Count; j++)
                {
                    if (i != j && WrongOrder(sides, GripperIsBase, i, j))
                    {
                        avoid = true;
                        break;
                    }
                }

                if (!avoid)
                {
                    canDo = i;
                    break;
                }
            }

            if (canDo == -1) canDo = 0;

            shuffled.Add(sides[canDo]);
            sides.RemoveAt(canDo);
        }

        sides.Clear();
        sides.AddRange(shuffled);
    }

    /// <summary>
    /// Lists UID, base UID, then per section a letter picked from "ENWS" by its direction ('?' for
    /// none), the op count and '*' when flipped, e.g. "[3] Base:#12 E2 N1* W2".
    /// </summary>
    public override string ToString()
    {
        var str = $"[{UID}] Base:#{Base.UID}";
        foreach (var side in mSections)
        {
            str += " ";
            if (side.CardinalDir == -1)
            {
                str += "?";
            }
            else
            {
                str += "ENWS"[side.CardinalDir];
            }

            str += side.Ops.Length;
            if (side.IsFlipped)
            {
                str += "*";
            }
        }

        return str;
    }

    /// <summary>
    /// Pairs are (earlier, later) indices, and the check fails if any later section cannot be done
    /// after its earlier one. Pairs with a missing section are ignored.
    /// </summary>
    public static bool WrongOrder(IList<FTSection> sides, bool gripperIsBase, params int[] pairs)
    {
        for (int i = 0; i <pairs.Length; i+=2)
        {
            var circle = sides[pairs[i]];
            var square = sides[pairs[i+1]];
            if (circle == null) continue;
            if (square == null) continue;
            if (square.CannotBeDoneAfter(circle, gripperIsBase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds ZBW mounts for the requests, longest first. Each request reuses an existing mount
    /// that covers it, or gets a new mount and is then matched again. Uncovered pieces may be at
    /// most 19 long when the request is as long as the carrier, else 9.
    /// </summary>
    void ZBWCompose()
    {
        var subset = ZBWRequests;
        var mach = mTech.FMachine;
        var pool = mach.ZBWBlades.ToList();
        var reserve = mach.ZBWBlades.ToList();
        // Blades named by ops move to the front of the bottom (up-bend) or top list, so new mounts
        // take them first.
        foreach (var op in subset.Select(a => a.Op))
        {
            var usage = op.IsUpBend ? pool : reserve;
            var match = usage.IndexOf(a => a.Name == op.SpecificZBW);
            if (match <= 0) continue;
            var belt = usage[match];
            usage.RemoveAt(match);
            usage.Insert(0, belt);
        }
        if (pool.Count == 0) return;

        var rebond = mach.Rotary;
        var used = new List<ZBWMount>();
        var carriers = mTech.ZBWCarriers;
        foreach (var req in subset)
        {
            var op = req.Op;
            var reqLen = GeoExtensions.Length(req.Spans);
            for (int pass = 0; pass <= 1; pass++)
            {
                var done = false;

                foreach (var mount in used)
                {
                    if  (mount.Spans.Length < req.Spans.Count) continue;
                    var spanLen = GeoExtensions.Length(mount.Spans);
                    var mountLen = carriers[(int)mount.Kind].Length;

                    var center = reqLen >= mountLen ? 19f : 9f;
                    var leftover = new List<DRange>();
                    var ideal = 0.0;

                    var reqSpan = new DRange(req.Spans);
                    var limits = (req.LeftLimit ? 1 : 0) + (req.RightLimit ? 2 : 0);
                    if (mount.IsLeft)
                    {
                        // Left-limit only keeps the mount end 1 past the request start,
                        // right-limit only 1 short of its end, and otherwise the mount is
                        // centered. Left mounts measure from their far end.
                        ideal = limits switch {1=>reqSpan.Min + spanLen + 1, 2=>reqSpan.Max - 1, _=>reqSpan.Mid + spanLen / 2};
                    }
                    else
                    {
                        ideal = limits switch {1=>reqSpan.Min + 1, 2=>reqSpan.Max - spanLen - 1, _=>reqSpan.Mid - spanLen / 2};
                    }

                    if  (mount.IsLeft && mount != null) leftover.AddRange(mount.Spans.Select(a => new DRange(ideal - a.Max, ideal - a.Min)));
                    if  (!mount.IsLeft && mount != null) leftover.AddRange(mount.Spans.Select(a => a.Translated(ideal)));

                    var subtract = new DRange[req.Spans.Count];
                    req.Spans.CopyTo(subtract);
                    var remain = subtract.ToList();
                    foreach (var to in leftover) DRange.Subtract(remain, to);
                    if (remain.Count > 0)
                    {
                        var most = remain.Max(a => a.Length);
                        if (most > center) continue;
                    }

                    if  (req.LeftLimit && req.RightLimit && spanLen > reqLen + 1 && !spanLen.EQ(25)) continue;

                    if  (mount.IsBottom != op.IsUpBend) continue;
                    if (op.SpecificZBW != null && mount.Blade != op.SpecificZBW) continue;
                    if  (req.LeftBlade != null && mount.IsLeft != req.LeftBlade.Value) continue;

                    var sides = (req.LeftLimit ? 1 : 0) + (req.RightLimit ? 2 : 0);
                    if (mount.IsLeft) op.ZBWLeft = ideal;
                    else op.ZBWRight = ideal;
                    req.Assigned = done = true;
                    break;    
                }

                if (done || pass == 1) break;

                var belt0 = op.IsUpBend ? pool : reserve;
                var blade = op.SpecificZBW ?? belt0[0].Name;
                var carrier0 = carriers[op.IsUpBend ? 0 : 2];
                var carrier1 = carriers[op.IsUpBend ? 1 : 3];
                // Twin mounts are used when the request is longer than either carrier and both
                // carriers of the row are installed and forward. Requests longer than both
                // carriers plus 19 get no mount.
                var makeTwins = reqLen > Math.Max(carrier0.Length, carrier1.Length) && carrier0.Installed && carrier1.Installed && carrier0.Forward && carrier1.Forward;

                if (makeTwins)
                {
                    if  (reqLen > carrier0.Length + carrier1.Length + 19) break;
                    var downBend = !op.IsUpBend;
                    var m0 = used.FirstOrDefault(a => (int)a.Kind == (downBend ? 2 : 0));
                    var m1 = used.FirstOrDefault(a => (int)a.Kind == (downBend ? 3 : 1));
                    var span = new DRange(req.Spans);
                    double len;
                    len = 0;
                    if (m0 != null) len = m0.Length;
                    if (m0 == null)
                    {
                        // Without mounts, each twin gets half the request minus 1, and the right
                        // one gets the rest minus 2. So 1000 gives 499 and 499 if the mounts keep
                        // those lengths.
                        if (m1 != null) len = (reqLen - (m1.Length) - 1);
                        else len = (reqLen / 2.0 - 1);
                        used.Add(m0 = new ZBWMount(mTech, blade, downBend ? ZBWMount.EKind.TopLeft : ZBWMount.EKind.BotLeft, len));
                        len = m0.Length;
                    }
                    op.ZBWLeft = span.Min + len + 1;
                    len = 0;
                    if (m1 != null) len = m1.Length;
                    if (m1 == null)
                    {
                        len = (reqLen - (m0.Length) - 2);
                        used.Add(m1 = new ZBWMount(mTech, blade, downBend ? ZBWMount.EKind.TopRight : ZBWMount.EKind.BotRight, len));
                        len = m1.Length;
                    }
                    op.ZBWRight = Math.Max(span.Max - len - 1, op.ZBWLeft - 1);
                    break;
                }

                // The left mount is chosen unless the request wants the right blade; a taken left
                // kind moves on to the right kind, and a taken or missing carrier leads straight
                // to the second pass.
                var kind = op.IsUpBend ? ZBWMount.EKind.BotLeft : ZBWMount.EKind.TopLeft;
                if  (req.LeftBlade == false) kind = op.IsUpBend ? ZBWMount.EKind.BotRight : ZBWMount.EKind.TopRight;
                if (used.Any(a => a.Kind == kind))
                {
                    if (kind == ZBWMount.EKind.BotLeft || kind == ZBWMount.EKind.TopLeft) ++kind;
                    if  (used.Any(a => a.Kind == kind) || !carriers[(int)kind].Installed) continue;
                }

                var spans = req.Spans.ToList();
                // Spans are stored relative to the mount: a right mount measures from the first
                // span's start, a left mount backwards from the last span's end.
                var flip = kind == ZBWMount.EKind.BotRight || kind == ZBWMount.EKind.TopRight;
                var edge = flip ? spans[0].Min : spans.Final().Max;
                if (flip) spans = spans.Select(a => a.Translated(-edge)).ToList();
                else spans = spans.Select(a => new DRange(edge - a.Max, edge - a.Min)).ToList();
                used.Add(new ZBWMount(mTech, blade, kind, spans.ToList()));
            }
        }

        if (used.Count > 0) mZBWMounts = used.ToArray();
    }

    /// <summary>
    /// Gathers every op's ZBW requests, merges neighbouring fully-limited requests of the same op
    /// whose union fits the row's longer carrier, and sorts the result longest first.
    /// </summary>
    List<ZBWRequest> ZBWRequests
    {
        get
        {
            var requests = new List<ZBWRequest>();
            foreach (var op in mSections.SelectMany(a => a.Ops))
            {
                var opRequests = op.ZBWRequest;
                if  (opRequests != null) requests.AddRange(opRequests);
            }

            var mach = mTech.FMachine;
            requests = requests.OrderByDescending(a => a.Op.Index).ThenBy(a => a.Spans[0].Min).ToList();
            var carriers = mTech.ZBWCarriers;
            for (int i = 1; i < requests.Count; i++)
            {
                var prev = requests[i - 1];
                var next = requests[i];

                if (prev.Op != next.Op) continue;
                if (!prev.LeftLimit || !prev.RightLimit) continue;
                if  (!next.LeftLimit | !next.RightLimit) continue;

                var mergedSpan = new DRange(prev.Spans.Concat(next.Spans));
                var kind = prev.Op.IsUpBend ? 0 : 2;
                var maxCarrierLen = Math.Max(carriers[kind].Length, carriers[kind + 1].Length);
                if (mergedSpan.Length > maxCarrierLen) continue;

                // With both carriers of the row installed, requests are merged only if another op
                // on that row also has requests.
                if (carriers[kind].Installed && carriers[kind + 1].Installed)
                {
                    var done = requests.Any(a => a.Op != prev.Op && a.Op.IsUpBend == prev.Op.IsUpBend);
                    if (!done) continue;
                }

                // The merged request keeps the first one's left limit and the second one's right
                // limit.
                requests[i - 1] = new ZBWRequest(prev.Op, prev.LeftLimit, next.RightLimit,
                    prev.Spans.Concat(next.Spans));
                requests.RemoveAt(i);
            }

            requests = requests.OrderByDescending(a => new DRange(a.Spans).Length).ToList();
            return requests;
        }
    }
}
