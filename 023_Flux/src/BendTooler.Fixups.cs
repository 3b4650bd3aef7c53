/*
 * Post-processing passes over the bend technology in mTech that repair laser ACB settings,
 * backgauge placement, tool and op flips, and sheet-support table positions, each changing BendOp
 * or mount state in place. Most passes share one pattern: change a setting, re-run
 * BGPlacer.AutoPlace on the affected op, then check error and warning flags and undo the change
 * when they got worse. ACBLaserFixErrors hands the last laser-active op to SetPrepStratAndParkLCB
 * on LCB-variant machines. The order in which the passes are called is not set in this code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public partial class BendTooler
    {
        /// <summary>
        /// Runs repeated passes over the ops until no learned op has to fall back to Identify, with
        /// at most ops.Count passes, so 5 ops give at most 5 passes. Each pass turns off laser ACB
        /// on failing Identify ops, handles ACB crashes on robotic machines, reconnects or demotes
        /// learned ops, and then sets the last laser user to park.
        /// </summary>
        private void ACBLaserFixErrors()
        {
            List<BendOp> ops = mTech.Ops;

            bool wrongLearn = true;
            for (int k = 0; wrongLearn && k < ops.Count; ++k)
            {
                // Taken at the start of each pass, before the steps below clear modes, so the
                // fix-up further down can still tell which ops were Learned when the pass began.
                HashSet<BendOp> learnedAcb = ops.Where(a => a.ACBMode == EACBMode.Learned)
                    .ToHashSet();

                // Change ops with identify ACB errors to avoid laser use.
                foreach (BendOp op in ops)
                {
                    if (op.ACBSystem == EACBSystem.Laser && op.ACBMode == EACBMode.Identify)
                    {
                        if (op.ErrACBTraceLength || op.ErrACBCrash || op.ErrACBLaserCrash)
                        {
                            op.AvoidLaserACB = true;
                            op.ACB.Mode = EACBMode.None;
                        }
                    }
                }

                if (mTech.Robotic)
                {
                    // Remove laser usage on ops with ACB crashes for bot machines and park the laser used before.
                    foreach (BendOp op in ops)
                    {
                        // Reset for every op, so each crashing op parks only its own nearest
                        // earlier laser user.
                        BendOp lastLaser = null;
                        if ((op.CState & EBCStatus.ACBCrashes) != 0 || (op.State & EBStatus.ACBLaserCrash) != 0)
                        {
                            if ((op.CState & EBCStatus.ACBCrashes) != 0)
                            {
                                op.ACB.PrepSchedule = ACBSettings.EPrepSchedule.Bending;
                            }
                            if ((op.CState & EBCStatus.ACBCrashes) != 0 || (op.State & EBStatus.ACBLaserCrash) != 0)
                            {
                                op.AvoidLaserACB = true;
                                op.ACB.Mode = EACBMode.None;
                                // The nearest earlier op whose laser is active is set to park on
                                // removal, because this op no longer uses the laser.
                                lastLaser = ops.Before(op).LastOrDefault(a => a.ACB.IsLaserActive);
                                if (lastLaser != null)
                                {
                                    lastLaser.ACB.RmvStrategy = ACBSettings.ERmvStrategy.Park;
                                }
                            }
                        }
                    }
                }

                // If no ACB mode issue next pass is not required.
                wrongLearn = false;

                // Fix Learned op setups.
                if (learnedAcb.Count > 0)
                {
                    foreach (BendOp op in ops)
                    {
                        // Only ops that were Learned at the start of the pass and whose mode was
                        // cleared above by a crash or trace error.
                        if (op.ACBMode == EACBMode.None && learnedAcb.Contains(op))
                        {
                            // Takes the first earlier op, not the nearest, that can serve as a
                            // reference bend; its SeqNo becomes the RefBend.
                            BendOp knownOp = ops.Before(op).FirstOrDefault(a => a.CanUseAsRefBendFor(op, true));
                            if (knownOp != null)
                            {
                                op.ACB.RefBend = knownOp.SeqNo;
                                op.ACB.Mode = EACBMode.Learned;
                            }
                            else
                            {
                                // Without a usable reference the op is demoted to Identify, and
                                // the Identify error check runs on it again in the next pass.
                                op.ACB.Mode = EACBMode.Identify;

                                // Continue re-iterating.
                                wrongLearn = true;
                            }
                        }
                    }
                }

                // Last op should park if possible.
                BendOp last = ops.LastOrDefault(a => a.ACB.IsLaserActive);
                if (last == null)
                {
                    // This return leaves the whole method, so when no op has an active laser, no
                    // further pass runs even if wrongLearn was set.
                    return;
                }

                if (mTech.BMachine.HasLCBVariants)
                {
                    SetPrepStratAndParkLCB(last);
                }
                else
                {
                    last.ACB.RmvStrategy = ACBSettings.ERmvStrategy.Park;
                }
            }
        }

        /// <summary>
        /// For laser ops that use both lasers, tries to drop to one laser when the trace penalty is
        /// 2. Front is tried first, then Rear, and the first one with penalty 0 is kept. Otherwise
        /// the original lasers are restored.
        /// </summary>
        private void ACBLaserTurnOffOne()
        {
            // Machines that always run both lasers are left unchanged.
            if (mTech.BMachine.ACBLaser.AlwaysBoth)
            {
                return;
            }

            List<BendOp> validOps = mTech.Ops.Where(a => !a.IsSkipped).ToList();
            foreach (BendOp op in validOps)
            {
                ACBSettings acb = op.ACB;
                if (op.ACBSystem == EACBSystem.Laser)
                {
                    if (!acb.IsLaserActive || acb.IsOneLaserUser)
                    {
                        continue;
                    }

                    int penalty = acb.GetTracePenalty(-1);
                    // Penalties other than 2 leave the op's lasers as they are.
                    if (penalty == 2)
                    {
                        ACBSettings.ELasers orgLasers = acb.Lasers;
                        acb.Lasers = ACBSettings.ELasers.Front;
                        if (acb.GetTracePenalty(-1) != 0)
                        {
                            acb.Lasers = ACBSettings.ELasers.Rear;
                            if (acb.GetTracePenalty(-1) != 0)
                            {
                                acb.Lasers = orgLasers; // Restore.
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One BGPlacer is created lazily and reused for every op flagged with a backgauge/ACB
        /// crash, so none is built when no op is flagged.
        /// </summary>
        private void FixBGACBCrashes()
        {
            BGPlacer bgPlacer = null;
            foreach (BendOp op in mTech.Ops.Where(a => a.ErrBGACBCrash))
            {
                bgPlacer ??= new BGPlacer(mTech);
                bgPlacer.AutoPlace(op);
            }
        }

        /// <summary>
        /// Same lazy single-placer pattern as FixBGACBCrashes, for ops flagged with a backgauge/die
        /// crash.
        /// </summary>
        private void FixBGDieCrashes()
        {
            BGPlacer bgPlacer = null;
            foreach (BendOp op in mTech.Ops.Where(a => a.ErrBGDieCrash))
            {
                bgPlacer ??= new BGPlacer(mTech);
                bgPlacer.AutoPlace(op);
            }
        }

        /// <summary>
        /// Enabled on LCB variants.
        /// </summary>
        private void SetPrepStratAndParkLCB(BendOp lastOp)
        {
            // Use laser during next downstroke if possible.
            void findUserFromPause()
            {
                // The first op after lastOp that can only prep gets Park; After(pauseOp) then
                // covers the later prep-only ops, which all get Park too.
                BendOp pauseOp = mTech.Ops.After(lastOp).FirstOrDefault(a => a.ACB.IsOnlyPrepPossible);
                if (pauseOp != null)
                {
                    pauseOp.ACB.PrepStrategy = ACBSettings.EPrepStrategy.Park;
                    mTech.Ops.After(pauseOp).Where(a => a.ACB.IsOnlyPrepPossible)
                        .ForEach(a => a.ACB.PrepStrategy = ACBSettings.EPrepStrategy.Park);
                }
                else
                {
                    // Alway park if not used in future.
                    lastOp.ACB.RmvStrategy = ACBSettings.ERmvStrategy.Park;
                }
            }

            findUserFromPause();

            // Despite its name, this is the first laser-active op in the list; prep-only ops
            // before it get Park.
            BendOp lastLaser = mTech.Ops.FirstOrDefault(a => a.ACB.IsLaserActive);
            if (lastLaser != null)
            {
                // Remove usage in steps already passed.
                mTech.Ops.Before(lastLaser).Where(a => a.ACB.IsOnlyPrepPossible)
                    .ForEach(a => a.ACB.PrepStrategy = ACBSettings.EPrepStrategy.Park);
            }

            // The full list is used when there is no laser op or the first laser op is lastOp;
            // otherwise only the ops after that first laser op. Example: A laser, B prep-only, C
            // laser and last gives next = [B, C], so B gets Custom.
            List<BendOp> next = (lastLaser == null || lastLaser == lastOp)
                ? mTech.Ops
                : mTech.Ops.After(lastLaser).ToList();

            if (next.Any())
            {
                // Prep in the remaining steps before the last op.
                next.Before(lastOp)
                    .Where(a => a.ACB.IsOnlyPrepPossible)
                    .ForEach(a => a.ACB.PrepStrategy = ACBSettings.EPrepStrategy.Custom);
            }
        }

        private void AvoidClampTangentBGs()
        {
            // Runs only when the first gauge has at least one finger surface definition.
            bool doesClampBG = !mTech.BMachine.Gauges[0].Surfaces.OfType<FingerBGSurfDef>().None();
            if (!doesClampBG)
            {
                return;
            }

            foreach (BendOp op in mTech.Ops)
            {
                BGPos[] bgs = op.Gauges;
                // Only non-skipped ops with exactly two gauges, both engaged and both clamping,
                // are considered.
                if (op.IsSkipped || bgs.Length != 2 || !bgs[0].IsEngaged || !bgs[0].IsClamp || !bgs[1].IsEngaged ||
                    !bgs[1].IsClamp)
                {
                    continue;
                }

                // First check if it is an issue at all.
                BGPlacer bgPlacer = new(mTech) { AllowClampTangent = false };
                // Re-places with clamp-tangent placement disallowed to see whether two engaged
                // gauges are still possible.
                bgPlacer.AutoPlace(op);

                // When fewer than two gauges end up engaged, or the result is flagged unstable,
                // the op is placed again with a default BGPlacer.
                bool engagedOne = op.Gauges.Count(a => a.IsEngaged) < 2 || op.WarnUnstableBG;
                if (engagedOne)
                {
                    bgPlacer = new(mTech);
                    bgPlacer.AutoPlace(op);
                }
            }
        }

        private void PlaceQuadrantBGs()
        {
            BGPlacer bgPlacer = null;
            foreach (BendOp op in mTech.ValidOps.Where(a => a.ErrBGMissing))
            {
                bgPlacer ??= new BGPlacer(mTech) { AllowQuadrant = true };
                bgPlacer.AutoPlace(op);
            }
        }

        private void ApplyUProfileRules()
        {
            // Runs only when the machine has no bend cell.
            if (mTech.BMachine.ECell != Sheaf.EBendCell.None)
            {
                return;
            }

            // Only for small jobs.
            if (mTech.Model.Bound.Diagonal > 1000 ||
                mTech.Setups.Count != 1 ||
                Ops.Count > 4)
            {
                return;
            }

            // Check for 1 punch only.
            List<BendMount> punches = mTech.Setups[0].Mounts.Where(a => a.Tool is BPunch).ToList();
            if (!mTech.BMachine.CanAutoFlipTool ||
                Ops.Any(a => a.ErrPunchCrash))
            {
                return;
            }

            if (punches.Count != 1)
            {
                return;
            }

            BendMount punch = punches[0];
            // Hem punches, punches that are already flipped and RShaft-flavored punches are left
            // alone.
            if (punch.Tool.IsHemPunch || punch.IsFlipped || punch.Tool.SplFlavor == BTool.ESplFlavor.RShaft)
            {
                return;
            }

            // Try to move backstops after 1st up to other side of punch, if the gauge surf is not touched and no crashes.
            foreach (BendOp op in Ops.Skip(1))
            {
                if (op.IsBumping)
                {
                    continue;
                }

                // First check if it is an issue at all.
                if (op.Gauges.None(a => a.IsOnFlex))
                {
                    continue;
                }

                op.IsFlipped = !op.IsFlipped;
                if (punch.Tool.CanFlip)
                {
                    // The punch mount is shared by every op, so flipping it here affects the whole
                    // job; this is why the punch crash check below looks at all ops.
                    punch.IsFlipped = true;
                }

                BGPlacer bgPlacer = new(mTech);
                bgPlacer.AutoPlace(op);

                // Reverts the op and punch flip when gauge placement becomes unstable, poorly
                // placed or tips back.
                if (op.WarnUnstableBG || !op.IsBGWellPlaced || op.WarnTippingBack || op.WarnUnstableBG ||
                    op.ErrUnstableBG)
                {
                    op.IsFlipped = !op.IsFlipped;
                    if (punch.Tool.CanFlip)
                    {
                        punch.IsFlipped = false;
                    }

                    bgPlacer = new BGPlacer(mTech);
                    bgPlacer.AutoPlace(op);
                    continue;
                }

                // Also reverts when a gauge still lands on flex after the flip, because then the
                // flip gained nothing.
                if (op.Gauges.Any(a => a.IsOnFlex))
                {
                    op.IsFlipped = !op.IsFlipped;
                    if (punch.Tool.CanFlip)
                    {
                        punch.IsFlipped = false;
                    }

                    bgPlacer = new BGPlacer(mTech);
                    bgPlacer.AutoPlace(op);
                    continue;
                }

                if (Ops.Any(a => a.ErrPunchCrash))
                {
                    op.IsFlipped = !op.IsFlipped;
                    if (punch.Tool.CanFlip)
                    {
                        punch.IsFlipped = false;
                    }

                    bgPlacer = new BGPlacer(mTech);
                    bgPlacer.AutoPlace(op);
                    continue;
                }

                // The flip is kept, and the punch stays flipped for all ops, so later ops are not
                // tried.
                break;
            }
        }

        /// <summary>
        /// On machines with punch clamps, toggles the flip of each op with a clamp crash and
        /// re-places its gauges, reverting when the flip penalty rose or the clamp crash remains.
        /// Example: PenaltyForFlipOp 3 before and 5 after means revert.
        /// </summary>
        private void AvoidClampCrash()
        {
            if (!mTech.BMachine.HasPunchClamps)
            {
                return;
            }

            BGPlacer bgPlacer = null;
            foreach (BendOp op in Ops)
            {
                if (!op.ErrClampCrash)
                {
                    continue;
                }

                int org = op.PenaltyForFlipOp;
                op.IsFlipped = !op.IsFlipped;

                bgPlacer ??= new BGPlacer(mTech);
                bgPlacer.AutoPlace(op);

                // Restore if this made more crashes.
                if (org < op.PenaltyForFlipOp || op.ErrClampCrash)
                {
                    op.IsFlipped = !op.IsFlipped;
                    // The gauges are placed again after the revert so that they match the restored
                    // flip.
                    bgPlacer.AutoPlace(op);
                }
            }
        }

        /// <summary>
        /// Flips gooseneck punches unless that adds errors or tipping warnings.
        /// </summary>
        private void FlipGooseneckPunches()
        {
            if (!mTech.BMachine.CanAutoFlipTool)
            {
                return;
            }

            List<BendMount> punches = mTech.Setups.SelectMany(a => a.Mounts)
                .Where(a => !a.IsFlipped && a.Tool is BPunch f && f.Group.EqualsIC("Gooseneck")).ToList();
            if (punches.Count == 0)
            {
                return;
            }

            BendMount punch0 = punches[0];
            Bound2 pbnd = new(punch0.Tool.Shape);
            // Uses only the first punch's shape. Example: XMin -30 and XMax 40 give yFront =
            // -max(30, 40) - 100 = -140.
            double yFront = -Math.Max(-pbnd.XMin, pbnd.XMax) - 100;

            // Only strippers far back.
            if (Ops.None(a => a.BoundAt1.YMin > yFront))
            {
                return;
            }

            int errLast = Ops.Sum(a => a.ErrorCount);
            int warnLast = Ops.Count(a => a.WarnTippingBack);

            // All matching punches are flipped together, and the totals are read again without any
            // gauge re-placement.
            punches.ForEach(a => a.IsFlipped = true);
            int errCnt = Ops.Sum(a => a.ErrorCount);
            int warnCnt = Ops.Count(a => a.WarnTippingBack);
            // All punches are reverted as a group if either the total error count or the number of
            // tipping-back warnings increased.
            if (errCnt > errLast || warnCnt > warnLast)
            {
                punches.ForEach(a => a.IsFlipped = false);
            }
        }

        private void ParkBGIfNeeded()
        {
            foreach (BendOp op in mTech.Ops)
            {
                // Any op with a nonzero support pin height has its gauges put to rest.
                if (!op.SupportPinHeight.IsZero())
                {
                    op.RestGauges();
                }
            }
        }

        private void SetupBendAid()
        {
            // Each op places its own bend aids through its BAPlacer.
            if (mTech.BMachine.HasBendAids)
            {
                foreach (BendOp op in mTech.Ops)
                {
                    op.BAPlacer.DoPlace();
                }
            }

            if (mTech.BMachine.HasSSTable)
            {
                BendMachine.SSTableConfig config = mTech.BMachine.SSConfig;

                // Selects ops whose lowest fore Z drops by at least 10 between state 0 and state 1
                // and whose fore Y extent, in either state, comes within 10 of the table's YMin.
                // Example: ZMin 50 and then 35 is not a re-rise, because 35 > 40.
                static bool isReRiseOp(BendOp op, BendMachine.SSTableConfig config)
                {
                    if (op.IsSkipped)
                    {
                        return false;
                    }

                    if (op.ForeBoundAt1.ZMin > op.ForeBoundAt0.ZMin - 10)
                    {
                        return false;
                    }

                    if (op.ForeBoundAt0.YMax + 10 < config.TBound.YMin &&
                        op.ForeBoundAt1.YMax + 10 < config.TBound.YMin)
                    {
                        return false;
                    }

                    return true;
                }

                // Selects ops whose fore ZMin reaches ZStroke.Min in either state under the same
                // Y-reach test. Unlike the re-rise check, skipped ops are not excluded.
                static bool isNoRiseOp(BendOp op, BendMachine.SSTableConfig config)
                {
                    if (op.ForeBoundAt0.ZMin > config.ZStroke.Min &&
                        op.ForeBoundAt1.ZMin > config.ZStroke.Min)
                    {
                        return false;
                    }

                    if (op.ForeBoundAt0.YMax + 10 < config.TBound.YMin &&
                        op.ForeBoundAt1.YMax + 10 < config.TBound.YMin)
                    {
                        return false;
                    }

                    return true;
                }

                // One table Y is chosen for the whole job: YStroke.Max if any op qualifies under
                // either test, otherwise YStroke.Min.
                double y = mTech.Ops.Any(a => isReRiseOp(a, config) || isNoRiseOp(a, config))
                    ? config.YStroke.Max
                    : config.YStroke.Min;
                mTech.Ops.ForEach(a => { ApplyTableY(a, config, y); });
                return;

                // Declared after the return; local functions can be called from anywhere in their
                // enclosing block.
                static void ApplyTableY(BendOp op, BendMachine.SSTableConfig config, double y)
                {
                    double gap = op.GetSSTableZ(y);
                    op.SSTablePos = Geo.P3(0, y, gap);
                    // The sheet counts as supported unless the table Z is within 0.1 of the stroke
                    // minimum.
                    op.IsSheetSupported = !gap.EQ(config.ZStroke.Min, 0.1);

                    // Re-place gauges when they crash with the table.
                    if (op.ErrSSBGCrash)
                    {
                        // Gauge X values are saved before re-placing so that they can be put back
                        // on machines with manual X.
                        double[] xvals = op.Gauges.Select(a => a.Vec.X).ToArray();

                        // Place BGs as BGPlacer would standalone.
                        BGPlacer bgPlacer = new(op.Tech) { IgnoreDieSafetyY = true };
                        bgPlacer.AutoPlace(op);

                        // If any gauge ends up on a nonzero surface, the table drops to
                        // ZStroke.Min and the sheet is marked as unsupported.
                        if (op.Gauges.Any(a => a.NSurface != 0))
                        {
                            op.IsSheetSupported = false;
                            op.SSTablePos = Geo.P3(0, y, config.ZStroke.Min);
                            return;
                        }

                        if (op.Owner.BMachine.BGXManual)
                        {
                            int i = 0;
                            foreach (BGPos pos in op.Gauges)
                            {
                                // Restores each saved X relative to MappingPt.X and sets Z to 0.1
                                // above the table gap minus the die height, keeping the pullback,
                                // engagement, tangent and poorness values.
                                pos.Set(Geo.V3(xvals[i++] - op.MappingPt.X, pos.Vec.Y, gap - op.DieHeight + 0.1),
                                    -2, pos.Pullback, pos.IsEngaged, pos.IsTangent, pos.Poorness);
                            }
                        }
                    }
                }
            }
        }
    }
}
