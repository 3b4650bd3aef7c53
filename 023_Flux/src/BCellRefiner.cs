using Flux.Hula;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Xml.Linq;

namespace Flux;

internal class BCellRefiner
{
    private BCellTech mCell;
    private BendTech mTech;
    private List<BendOp> mAffected;

    public BCellRefiner(BCellTech cell, List<BendOp> affected = null)
    {
        mCell = cell; mTech = cell.Tech;
        mAffected = affected ?? cell.Tech.Ops;
    }

    public void DoRefine(bool incremental)
    {
        IncreaseRamOpening();
        SetInsertPartFirst();
        AdjustBGStrategy();
        RotateGripper180();

        // Heading search is left out in incremental mode, along with the pallet moves below.
        if (!incremental)
            SetBestJawHeading();

        ReseatBGs();
        ExtractJawSideways();
        FlipPickupIfNeeded();

        if (!incremental)
        {
            TrySlideInsteadOfBump();
            TryOutLeftForFlat();
            TryStdExtractForHem(); //prevents hem crash when jaw is skewed at extraction
            FixGripperDieCrash();
            AlignPickupOnPallet();
            MovePickupPallets();
            MoveDepositPallets();
        }

        // Regrips are refined after the pallets move because their poses depend on the pickup and
        // deposit.
        DoRefineRegrips(adjustGripperXfm: true);

        if (!incremental)
            MovePalletsApart();

        if (mCell.UsingJawGripper)
        {
            AddJawRegrips();

            if (!incremental)
                FlipOpIfJawInsideMachine();
        }

        //if cup leaks (or poorly holds, or holds damages the part) change the gripper holding point
        BCPickup pickup = mCell.Pickup;
        if (!incremental && !mCell.UsingJawGripper && pickup.ErrCupLeaking)
        {
            var grip = (mCell.Gripper as BCupGrip);
            //try a forward location first and a backward location second
            var xfm = grip.PlaceUsingNFP(mCell, pickup, 7, false) ??
                      grip.PlaceUsingNFP(mCell, pickup, 2, false);
            if (xfm != null)
                pickup.GripperHoldXfm = xfm;
        }

        ReduceDepositStack();

        if (!incremental)
        {
            RetractDispenserPins();
            NudgeToSettleDeposit();
            if (mCell.DepositExpert.PitchForGentlerDrop())
                MoveDepositPallets();
            TryBoxNestedStacking();
            MoveDepositPalletsToAvoidCollision();
        }

        SetPickupSledPosition();
        AvoidPickupFromUnderneath();
        RotateGripperS();
    }

    void AddJawRegrips()
    {
        var env = EBCStatus.RobotPart | EBCStatus.RobotFrame | EBCStatus.RobotTable | EBCStatus.RobotRam |
                  EBCStatus.RobotPunch | EBCStatus.RobotDie | EBCStatus.RobotCell | EBCStatus.RobotDispenser |
                  EBCStatus.RobotACBLaser | EBCStatus.GripperPart | EBCStatus.GripperFrame | EBCStatus.GripperTable |
                  EBCStatus.GripperRam | EBCStatus.GripperPunch | EBCStatus.GripperDie | EBCStatus.GripperCell |
                  EBCStatus.GripperFloor | EBCStatus.GripperRobot | EBCStatus.GripperDispenser | EBCStatus.GripperACBLaser |
                  EBCStatus.GripperDepositSim | EBCStatus.RobotRegrip | EBCStatus.GripperRegrip | EBCStatus.GripperFormCrash;

        // Iterates a copy because AddRegrip inserts new stages into the op list.
        foreach (BendOp op in mTech.Ops.ToList())
        {
            if ((op.CState & env) != 0 && op.PrevStage is BendOp)
            {
                var rp = mCell.AddRegrip(op);
                // If the new regrip did not clear the errors, its hold is copied from the previous
                // op and it is removed; the method then stops at the first failure.
                if ((op.CState & env) != 0) //still having trouble
                {
                    rp.GripperHoldXfm = rp.Op0.GripperHoldXfm;
                    mCell.Regrips.Remove(rp);
                    return;
                }
            }
        }
    }

    void AvoidPickupFromUnderneath()
    {
        if (mCell.UsingJawGripper)
            return;
        var pose = mCell.Pickup.GetStep(EBPhase.PickContact).RobotPose(1);
        if (pose.WristDown) //not from underneath
            return;
        mCell.Pickup.GripOtherSide();
    }

    //Various changes to fix part handling on the regrip station or jaw neck
    public void DoRefineRegrips(bool adjustGripperXfm = true)
    {
        SwitchClampToStation();
        JawRegripSetMethodAndHeading();
        if (adjustGripperXfm)
            FlipRegripSide();
        FlipPartOnRegripStation();
        MoveRegripStationsIn();
        PullRegripPartBack();
        PushRegripPartForward();
        PullRegripPartBack2();
        ShiftRegripPartInY();
        RegripSwivelToSide();
        RegripAlignToStation();
        RegripShiftOffTools();

        mCell.Regrips.ForEach(a => a.Refined = true);
    }

    void FlipRegripSide()
    {
        if (mCell.UsingJawGripper)
            return;

        //try flipping over the gripper; may solve inter-regrip collisions
        foreach (var rp in mCell.Regrips.Where(a => !a.Refined && !a.AtPostBend && !a.PreDeposit))
        {
            if (rp.Op.CheckOrAdjustGripper(false)) 
                rp.GripperHoldXfm = rp.Op.GripperHoldXfm;
        }
    }

    //This allows Jaw Gripper jaw to close safely in the machine
    void FlipOpIfJawInsideMachine()
    {
        if (!mCell.UsingJawGripper)
            return;

        foreach (var op in mTech.Ops)
        {
            // A wrist Y above 50 at the start of bending means the jaw closes inside the machine;
            // the flip is undone if it raises the error count.
            var tipY = op[EBPhase.Bending].RobotPose(0).WristPt.Y; //jaw tip position at close start
            if (tipY > 50)
            {
                int w = op.ErrorCount;
                op.DoFlipEx();
                if (op.ErrorCount > w)
                    op.DoFlipEx();
            }
        }
    }

    //Ensure the blank is at the pallet center (not its Floor center) during pickup
    void AlignPickupOnPallet()
    {
        if (!mAffected.Contains(mTech.Ops[0]))
            return;

        var pick = mCell.Pickup;
        var shelf = pick.Shelf;
        if (shelf.Item is not BPallet pal1)
            return;

        //position relative to Floor center
        Bound2 currentB = (Bound2)pick[EBPhase.PickContact].RobotPose(1).GetPartBound(mTech.Ops[0].ZeroPoseSheet);
        //position relative to shelf/pallet/world orientation - center on pallet floor
        Bound2 floorB = pal1.Floor;
        var worldB = (Bound2)new Bound3(new Bound3(floorB.XMin, floorB.YMin, 0, floorB.XMax, floorB.YMax, 0)
                .Hull.Select(a => a * shelf.Xfm));
        
        if (worldB.Contains(currentB)) //if contained no need to move it
            return;

        // Only moves when the part is off the pallet floor centre by more than 50 in X or Y;
        // offsets are rounded before being applied along the pickup's adjust axes.
        Vector2 diff = worldB.Midpoint - currentB.Midpoint;
        if (!diff.X.IsZero(50) || !diff.Y.IsZero(50))
        {
            Vector3 offset = pick.GetPartAdjustDir(Vector3.XAxis) * (double)diff.X.RoundN() +
                             pick.GetPartAdjustDir(Vector3.YAxis) * (double)diff.Y.RoundN();
            pick.PartRestXfm *= Matrix3.Translation(offset);
        }
    }

    //If the pick, form and deposit are in the same setup, the form stage may need
    //to be inserted before the bend gauges.

    void AdjustBGStrategy()
    {
        foreach (var op in mAffected)
        {
            if (op.InsertBeforeBG)
            {
                if (op.ErrBGMissing) //if BGs now behind scrap chute or skeleton
                    op.SetInsertBeforeBG(false, false);
            }
            else
            {
                bool toInsert = false;
                if (op.ErrDieCrash)
                {
                    var e1 = op.GetCrashPhase(EBStatus.DieCrash).Item1;
                    if (e1 == EBPhase.DownMute || e1 == EBPhase.LowerToDie)
                        toInsert = true;
                }
                if (!toInsert && op.ErrBGCrash) //see if the Form part is too big
                {
                    BendOp prevOp = op.PrevOp;
                    bool forceField = false;
                    for (int i = 0; i < op.Gauges.Length; i++)
                    {
                        Vector3 pos = op.Gauges[i].Vec;
                        Vector3 prevPos = prevOp.Gauges[i].Vec;
                        // A gauge more than 10 further forward than on the previous op means the
                        // formed part is pushing into the gauges.
                        if (pos.Y < prevPos.Y - 10)
                            forceField = true;
                    }
                    if (forceField && op.GetCrashPhase(EBStatus.BGCrash).Item1 == EBPhase.DoingNothing)
                        toInsert = true;
                }
                if (!toInsert && op.ErrBGPunchCrash) //maybe punch collars are in the way of a reversed jaw
                    toInsert = true;
                if (toInsert)
                    op.SetInsertBeforeBG(true, true);
            }
        }

        foreach (var op in mTech.Ops)
        {
            if (!op.IsLastOp && op.NextOp.InsertBeforeBG && op.Routing.Out != BRouting.EOut.BumpBackward)
            {
                // Gauges of the op before an insert-first op are pulled back to 50 past the next
                // op's fore bound so the inserted part clears them.
                op.RetractGaugesTo(op.NextOp.ForeBoundAt0.YMax + 50f);
                if (!op.NextOp.IsBGWellPlaced)
                    op.NextOp.DoPositionGauges();
            }
        }

    }

    void FlipPickupIfNeeded()
    {
        if (!mCell.UsingJawGripper && mCell.Settings.PickupGEOSide)
            if (new PickupExpert(mCell).BlankFlipped ^ mTech.Model.MirrorAfterUnfold)
                mCell.Pickup.PartFlipped = true;
    }

    //Where consecutive ops share a grip source and adjust the same way, move the shared grip
    //a little along that direction until no op has a gripper-die crash.

    void FixGripperDieCrash()
    {
        var nonSharedCupXfms = new List<BendOp>();
        foreach (var s in mTech.Stages)
        {
            if (s is BendOp op)
                nonSharedCupXfms.Add(op);
            else if (nonSharedCupXfms.Count > 0)
            {
                IGripSource gripSource = nonSharedCupXfms[0].GripSource;
                List<Vector3> adjusts = nonSharedCupXfms.Select(a => a[EBPhase.Bending].RobotPose(0).GetGripperAdjustDir(-Vector3.YAxis)).ToList();

                // The shared grip is moved only when every op adjusts in nearly the same direction
                // (cosine above 0.9) and at least one has a gripper-die crash.
                if (adjusts.All(a => a.CosineTo(adjusts[0]) > 0.9 && nonSharedCupXfms.Any(b => b.ErrGripperDieCrash)))
                {
                    Matrix3 initXfm = gripSource.GripperHoldXfm;
                    bool fixed_ = false;
                    // Tries 5, 10, ... 25 along the common direction and keeps the first that
                    // clears all crashes; otherwise the original hold is restored.
                    for (int i = 5; i <= 25; i += 5) //find how far to adjust
                    {
                        gripSource.GripperHoldXfm = initXfm * Matrix3.Translation(adjusts[0] * (double)i);
                        if (nonSharedCupXfms.None(a => a.ErrGripperDieCrash))
                        {
                            fixed_ = true;
                            break;
                        }
                    }
                    if (!fixed_)
                        gripSource.GripperHoldXfm = initXfm;
                }
                // A non-op stage ends the run of ops sharing one grip source, so the group is
                // reset; ops after the last non-op stage are never processed.
                nonSharedCupXfms.Clear();
            }
        }
    }

    void FlipPartOnRegripStation()
    {
        if (mCell.Gripper is not BCupGrip grip || !grip.IsOffset)
            return;

        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.UsesStation && !rp.OtherSide && !rp.Refined)
            {
                if (rp.ErrRobotRegrip || rp.ErrGripperRegrip)
                    rp.PartOnStnFlipped = 1 - rp.PartOnStnFlipped;
            }
        }
    }

    void JawRegripSetMethodAndHeading()
    {
        if (mCell.Gripper is not BJawGrip grip)
            return;

        foreach (BCRegrip rp in mCell.Regrips.Where(a => !a.Refined && a.AtClamping))
        {
            if ((rp.CState & EBCStatus.GripperCrashes) != 0) //jaw too wide for station
            {
                if (!grip.IsNeckFixed)
                    rp.Flavor = BCRegrip.EFlavor.PostBend;
                mCell.Redraw();
            }
        }

        foreach (BCRegrip rp in mCell.Regrips.Where(a => !a.Refined))
        {
            int maxHappyStages = 0;
            Matrix3 bestXfm = null;
            E3Plane plane = null;

            // Up to four headings are tried per regrip; the one letting the longest run of
            // error-free stages after it is kept, stopping early when all pass.
            for (int i = 0; i < 4; i++)
            {
                List<IBSimStage> stages = mTech.Stages.After(rp).Prepend(rp).ToList();
                int stopper = stages.TakeWhile(a => a.ErrorCount(true) == 0).Count();
                if (stopper > maxHappyStages)
                {
                    maxHappyStages = stopper;
                    Matrix3 tempXfm = rp.GripperHoldXfm;
                    E3Plane tempPlane = rp.GripperPlane;
                    bestXfm = tempXfm;
                    plane = tempPlane;
                    if (stopper == stages.Count)
                        break;
                }

                mCell.DispenserExpert.NextHeading(rp); //after Bend dispener headings are compatible

                if (!grip.IsNeckFixed)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        if (rp.ErrGripperPart)
                        {
                            CoordSystem csPick2 = rp.GripperHoldXfm.ToCS();
                            // Turning the hold half a turn about its Y axis and dropping it by the
                            // sheet thickness puts the jaw on the other face of the part.
                            csPick2 *= Matrix3.Rotation(csPick2.Org, csPick2.VecY, Math.PI);
                            csPick2 += Vector3.ZAxis * -mTech.Thickness;
                            rp.GripperHoldXfm = Matrix3.To(ref csPick2);
                        }
                    }
                }
            }

            if (grip.IsNeckFixed)
            {
                List<IBSimStage> stages2 = mTech.Stages.After(rp).Prepend(rp).ToList();
                int stopper2 = stages2.TakeWhile(a => a.ErrorCount(true) == 0).Count();
                // With a fixed neck the jaw is flipped only when at most the regrip itself passes,
                // and flipped back if that did not extend the good run.
                if (stopper2 <= 1) //if the neck is fixed then only try this if it helps things
                {
                    mCell.DispenserExpert.FlipJaw(rp);
                    stages2 = mTech.Stages.After(rp).Prepend(rp).ToList();
                    stopper2 = stages2.TakeWhile(a => a.ErrorCount(true) == 0).Count();
                    if (stopper2 <= 1)
                        mCell.DispenserExpert.FlipJaw(rp);
                }
            }

            if (bestXfm != null)
            {
                rp.GripperHoldXfm = bestXfm;
                rp.GripperPlane = plane;
            }
        }
    }

    void MoveDepositPallets()
    {
        //If it's in the model file leave it alone
        if (mCell.Deposits.Any(a => a.Shelf.IsFromConfig))
            return;

        //M5000 mixes pallets and baskets - deposit can have different Y value
        if (mCell is BM5000Tech m5k)
        {
            double y = m5k.ElbowMinY;
            foreach (var dep in mCell.Deposits)
            {
                //M5000 injects parts from front only - whether dedicated
                //or alternating.  For alternating on some setups, one part's
                //deposit will end up deeper in the machine and crashes
                //head on into the rail at end of the injection move.

                if (dep.WarnDepositNearRail)
                {
                    // Brings the deposit bound to 10 short of the elbow's minimum Y; dy is
                    // negative when the deposit reaches past it.
                    double dy = (y - dep.DepositBound.YMax - 10).RoundN();
                    dep.Shelf.Xfm *= Matrix3.Translation(0, dy, 0);
                    dep.Shelf.ShiftToAvoidCollision();
                }
            }
        }

        foreach (BCDeposit dep in mCell.Deposits.Where(a => a.Shelf.IsSouth && a.RobotStrokeError()))
        {
            //if it's a basket then changing yaw doesn't help
            if (!mCell.DPlan.IsBasket)
            {
                BRobotPose pose = dep[EBPhase.DropRelease].RobotPose(1);
                int i = mCell.Deposits.IndexOf(dep);
                if ((pose.TipPt - pose.WristPt).Y > 100)  //tip side is head on so try changing yaw
                {
                    BDepositPlan plan = mCell.DPlan;
                    // Adds half a turn to the yaw, working in radians and normalising so the
                    // stored degrees stay in range.
                    plan.Parts[i].DYaw = (plan.Parts[i].DYaw.D2R() + Math.PI).NormalizeAngle().R2D();
                    mCell.DepositExpert.Recompute(@"Yaw");
                }
            }
        }

        foreach (BCDeposit dep in mCell.Deposits.Where(a => a.Shelf.IsSouth && a.RobotStrokeError()))
        {
            Matrix3 xfm = dep.Shelf.Xfm;

            void Adjust(double dy) { dep.Shelf.Xfm = xfm * Matrix3.Translation(0, -dy, 0); }

            //if ok with more space then keep it that way to spread heat and open access
            for (int i = 1; i < 20; i++)
            {
                Adjust(i * 50);
                if (!dep.RobotStrokeError())
                {
                    Adjust(i * 50 + 25);
                    dep.Shelf.ShiftToAvoidCollision(); //shouln't do anything, but just in case
                    // This returns from the whole method, so later failing deposits are not
                    // adjusted.
                    return;
                }
            }
            // No step cleared the stroke error, so the pallet goes back to its start.
            Adjust(0);
        }
    }

    //Fix GripperRobot collisions (on Y axis) that may arise after MoveDepositPallets, or others
    void MoveDepositPalletsToAvoidCollision()
    {
        //If it's in the model file leave it alone
        if (mCell.Deposits.Any(a => a.Shelf.IsFromConfig))
            return;

        mCell.Deposits.Where(a => a.ErrGripperRobot).ForEach(a => a.Shelf.AvoidRobotGripperCollision());
    }

    //Adjust pickup & deposit pallet X position so they don't overlap
    void MovePalletsApart()
    {
        // Pallets from the configuration are never moved, so a fixed pallet can leave only half
        // the gap.
        void Adjust(BCComponent comp, int dx) { if (!comp.IsFromConfig) comp.Xfm *= Matrix3.Translation(dx, 0, 0); }

        if (mCell.UsingJawGripper)
            return;

        try
        {
            var ops = mTech.Ops;
            Bound3 pickBound = mCell.Pickup[EBPhase.PickSeparate].RobotPose(0).GetPartBound(ops[0].ZeroPoseSheet);
            Bound3 depoBound = mCell.Deposits[0][EBPhase.DropRelease].RobotPose(1).GetPartBound(ops.Last().OnePoseSheet);
            BCComponent pickPal = mCell.Pickup.Shelf, depoPal = mCell.Deposits[0].Shelf;
            if (pickPal.IsSouth != depoPal.IsSouth)
                return;
            if (pickBound.Midpoint.X < depoBound.Midpoint.X)
            {
                // Half of the overlap plus a 50 gap is moved on each pallet in opposite
                // directions, e.g. an overlap of 30 gives (30 + 50) / 2 = 40 each.
                int d5 = ((pickBound.XMax - depoBound.XMin + 50) / 2).RoundN();
                if (d5 > 0)
                {
                    Adjust(pickPal, -d5); 
                    Adjust(depoPal, d5);
                }
            }
            else
            {
                int d5 = ((depoBound.XMax - pickBound.XMin + 50) / 2).RoundN();
                if (d5 > 0)
                {
                    Adjust(depoPal, -d5); 
                    Adjust(pickPal, d5);
                }
            }
        }
        catch
        {
        }
    }

    void MovePickupPallets()
    {
        //If it's in the model file leave it alone
        var pick = mCell.Pickup;
        if (pick.Shelf.Item.IsImmovable || !pick.Shelf.IsSouth || !pick.ErrRobotStroke)
            return;

        Matrix3 xfm = pick.Shelf.Xfm;

        void Adjust(double dy) { pick.Shelf.Xfm = xfm * Matrix3.Translation(0, -dy, 0); }

        //try to keep just a bit of space to avoid putting the pallet back in exactly the same position
        for (int i = 1; i < 20; i++)
        {
            Adjust(i * 50);
            if (!pick.ErrRobotStroke)
            {
                Adjust(i * 50 + 25);
                pick.Shelf.ShiftToAvoidCollision(); //shouln't do anything, but just in case
                return;
            }
        }
        // No step cleared the stroke error, so the pallet returns to where it was.
        Adjust(0);
    }

    void IncreaseRamOpening()
    {
        foreach (var op in mAffected)
        {
            var routing = op.Routing;
            if (routing.Out is var oo && (oo == BRouting.EOut.BumpForward || oo == BRouting.EOut.BumpBackward))
            {
                double l = 0;
                var next = op.NextOp;
                if (next != null)
                {
                    var pose = next[EBPhase.PartInsert];
                    if (pose != null)
                    {
                        Point2 tool, base00, pt;
                        for (double f = 0; f <= 1; f += 0.1)
                        {
                            var frame = pose.RobotPose(f);
                            CoordSystem cs = frame.TipCS;
                            // The tool's Z direction is projected into the Y-Z plane so the line
                            // behind the tool can be crossed with the vertical Y = 0 axis.
                            double atan = Math.Atan2(cs.VecZ.Z, cs.VecZ.Y);
                            tool = new Point2(cs.Org.Y, cs.Org.Z);
                            base00 = tool.RadialMove(1000, atan - Math.PI / 2);
                            // The highest crossing over the insert motion, sampled in tenths, plus
                            // 25 clearance less the die height gives the ram opening needed.
                            if (Geo.LineXLine(tool, base00, Point2.Zero, Geo.P2(0, 100), out pt))
                                l = Math.Max(l, pt.Y);
                        }
                        l = l + 25 - op.DieHeight;
                        // The opening is capped 10 below the machine's open height after punch and
                        // die, and only ever raised.
                        l = Math.Min(l, mTech.BMachine.OpenHeight - 10 - op.PunchHeight - op.DieHeight);
                        if (l > routing.RamOpening)
                            op.Routing.RamOpening = l.RoundN();
                    }
                }
            }
        }
    }

    public void MoveRegripStationsIn()
    {
        foreach (var rp in mCell.Regrips.Where(a => a.Stations == BCRegrip.EStations.Both && !a.Refined))
        {
            foreach (var phase in new[] { EBPhase.RegripLowerToStn, EBPhase.RegripGrip })
            {
                var step = rp[phase];
                if (step != null)
                {
                    var pose = step.RobotPose(0);
                    if (!pose.WristDown || !rp.OtherSide) //should be limited by middle station for other-side fingers
                    {
                        //clamp the regrip stations in as far as they'll go (make sure the finger closes first)
                        BCComponent bcS0 = mCell.RegripStns[0];
                        var rs0 = (BRegripStn)bcS0.Item;
                        double radS = BSuctionCup.SafeGet(bcS0.CupTypes[0]).Radius;
                        double margin = rs0.ArmStroke.Min;
                        // Each station target sits the arm stroke minimum inward, less the cup
                        // radius and 5 clearance.
                        double wantX0 = rp.RegripStnPos[0] + margin - radS - 5;
                        double wantX1 = rp.RegripStnPos[1] - margin + radS + 5;
                        Bound3 bound = pose.GetGripperBound();
                        // Uses the wider side of the gripper bound so neither station is driven
                        // into the gripper.
                        double mx = Math.Max(bound.XMax, -bound.XMin); //prevent flying in
                        if (mx < wantX1 && mx < -wantX0)
                        {
                            var rsList = rp.RegripStnPos.ToArray();
                            float x0 = ((wantX0 - mx) / 2 - margin).RoundN();
                            float x1 = ((wantX1 + mx) / 2 + margin).RoundN();
                            rp.RegripStnPos = ImmutableArray.Create(x0, x1);
                            bool err = rp.ErrRobotRegrip;
                            if (!pose.WristDown) //we should put only robot crashes in here
                                err |= rp.ErrPartRegrip;
                            if (err)
                                rp.RegripStnPos = rsList.ToIArray(); //back out if a crash seems to be caused by moving in
                        }
                    }
                    if (pose.WristDown && !rp.OtherSide && rp.ErrPartRegrip)
                    {
                        var xList = rp.RegripStnPos.ToArray();
                        // Stations more than 990 apart are each brought in by 50 to ease a part
                        // crash.
                        if (xList[1] - xList[0] > 990)
                        {
                            xList[0] += 50;
                            xList[1] -= 50;
                            rp.RegripStnPos = xList.ToIArray();
                        }
                    }
                }
            }
        }
    }

    public void NudgeToSettleDeposit()
    {
        var plan = mCell.DPlan;
        if (plan.Pattern != EBDeposit.Basket || plan.Stable)
            return;

        var part = plan.Parts[0];
        part.Stagger = mCell.DepositExpert.NudgeToSettle(part.RestCS, part.RestCS);
    }

    void PushRegripPartForward()
    {
        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.UsesStation && !rp.OtherSide && rp.ErrRobotStroke)
            {
                var pose = rp[EBPhase.RegripGrip].RobotPose(1);
                // Only a wrist-up grip at or forward of Y -700 is pushed forward, in steps of 20
                // to 100, with 10 extra once clear.
                if (!pose.WristDown && !(pose.WristPt.Y > -700))
                {
                    Point3 v1 = rp.PartOnStnCenter;
                    for (int i = 20; i <= 100; i += 20)
                    {
                        rp.PartOnStnCenter = v1.Move(0, i, 0);
                        if (!rp.ErrRobotStroke)
                        {
                            rp.PartOnStnCenter = v1.Move(0, i + 10, 0);
                            break;
                        }
                    }
                }
            }
        }
    }

    //Move the regrip station blanks in -Y so the robot doesn't reach so far out underneath.

    void PullRegripPartBack()
    {
        if (mCell.Settings.EBCell != Sheaf.EBendCell.BM150)
            return;

        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.ErrRobotRegrip)
            {
                Point3 v1 = rp.PartOnStnCenter;
                int i = 0;
                for (int j = -20; j >= -120; j -= 20)
                {
                    rp.PartOnStnCenter = v1.Move(0, j, 0);
                    if (!rp.ErrRobotRegrip)
                    {
                        // Moves 20 past the first clearing offset for margin; if none clears, the
                        // blank is left where it started.
                        i = j - 20;
                        break;
                    }
                }
                rp.PartOnStnCenter = v1.Move(0, i, 0);
            }
        }
    }

    //Move the regrip station blanks in -Y so the table doesn't crash

    void PullRegripPartBack2()
    {
        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.ErrGripperTable)
            {
                Point3 v1 = rp.PartOnStnCenter;
                int i = 0;
                for (int j = -20; j >= -160; j -= 20)
                {
                    rp.PartOnStnCenter = v1.Move(0, j, 0);
                    if (!rp.ErrGripperTable)
                    {
                        // Moves 20 past the first clearing offset for margin; if none clears, the
                        // blank is left where it started.
                        i = j - 20;
                        break;
                    }
                }
                rp.PartOnStnCenter = v1.Move(0, i, 0);
            }
        }
    }

    //Some parts are too tall.  Whilst this is a sign of a poor setup, when tryng a new design it can really help
    //get things over the line for an initial version, and the deposit sim deterimines whether it will be OK.

    void ReduceDepositStack()
    {
        var stackQty = mCell.DPlan.Qty;

        if (stackQty.Z < 2)
            return;
        if (mCell.Deposits.All(a => (a.CRawState & EBCStatus.RobotStroke) == 0))
            return;
        // Stacks whose top already sits below Z -200 are not reduced.
        if (mCell.Deposits.Final().DepositBound.ZMax < -200)
            return;

        // Only one layer is removed per call.
        mCell.DPlan.Qty = new NPoint3(stackQty.X, stackQty.Y, stackQty.Z - 1);
        mCell.DepositExpert.Recompute(@"Qty");
    }

    void RetractDispenserPins()
    {
        if (!mCell.UsingJawGripper || !mCell.Pickup.ErrGripperDispenser)
            return;
        mCell.DispenserExpert.RetractTwoPins();
    }

    void RegripAlignToStation()
    {
        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.PreDeposit || rp.PostPickup || !rp.AtStation || rp.Refined)
                continue;

            double x1 = rp.Op0.BoundAt0.Midpoint.X;
            double x2 = rp.Op.BoundAt0.Midpoint.X;
            // Skips blanks centred within 100 of the middle or on opposite sides, where a midpoint
            // would land between them.
            if (x1.IsZero(100) || x2.IsZero(100) || x1 * x2 < 0)
                continue;

            rp.ShiftX(((x1 + x2) / 2.0).RoundN()); //center it over the two blanks
        }
    }

    void RegripShiftOffTools()
    {
        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.Refined || !rp.AtStation || (rp.State & (EBStatus.PunchCrash | EBStatus.DieCrash)) == 0)
                continue;

            Bound3 b1 = rp.Op0.ZeroPoseSheet.GetBound(rp[EBPhase.RegripGrip].RobotPose(1).PartXfm);
            Bound3 tools6 = rp.Op0.Setup.Bound;

            for (int i = 0; i < 2; i++)
            {
                int way = i;
                if (rp.Op.BoundAt0.Midpoint.X < -100)
                    way = 1 - way;

                // Shifts the part clear of the tool setup by 50 on one side, then the other; a
                // blank mostly left of -100 tries the minus side first.
                double x = (way == 0
                             ? tools6.XMax - b1.XMin + 50  //+50 against being too close to punch collar
                             : tools6.XMin - b1.XMax - 50)
                             .RoundN();

                if (rp.ShiftX(x)) //try just x first, then the other side
                    break;
            }
        }
    }

    public void RegripSwivelToSide()
    {
        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.SwivelSide != BCRegrip.ESwivel.Front || rp.Refined)
                continue;

            if (rp.ErrRobotStroke || rp.ErrGripperPart || rp.ErrGripperRegrip)
            {
                rp.SwivelSide = BCRegrip.ESwivel.NotFront;
                // The side swivel is kept only if it clears all three errors; otherwise the front
                // swivel is restored.
                if (rp.ErrRobotStroke || rp.ErrGripperPart || rp.ErrGripperRegrip)
                    rp.SwivelSide = BCRegrip.ESwivel.Front;
            }
        }
    }

    void ReseatBGs()
    {
        //Every once in a while the gauges move off the part visibly, but the bug is rare and hard to fix - this reseats.
        foreach (BendOp op in mAffected.Where(a => a.ErrBGMissing))
        {
            bool ins = op.InsertBeforeBG;
            // Toggling the insert setting and back forces the gauges to be recomputed before
            // repositioning.
            op.SetInsertBeforeBG(!ins, op.BGSideThenFront);
            op.SetInsertBeforeBG(ins, op.BGSideThenFront);
            op.DoPositionGauges();
        }
    }

    void SwitchClampToStation()
    {
        //Check whether end over plate clamp non-existent at middle station caused regrip part table crash
        foreach (BCRegrip rp in mCell.Regrips.Where(a => !a.Refined && a.AtPostBend))
        {
            if (rp.ErrRobotTable || rp.ErrGripperTable)
                rp.Flavor = BCRegrip.EFlavor.Station;
        }
    }

    //Jaw gripper extracts side-to-side when the rest metal making total length is greater than that of 
    //the jaws and both hands at that rest position.  It's possible the blank is extracted along -X then
    //placed on the opposite side (bump carry) to continue on +X, so this routinely happens.

    void ExtractJawSideways()
    {
        if (!mCell.UsingJawGripper || !mTech.Model.IsExtrudedF)
            return;
        
        foreach (BendOp op in mAffected)
        {
            if (op.Routing.Out == BRouting.EOut.Slide)
            {
                var pose = op[EBPhase.Bending].RobotPose(0);
                double x0 = pose.WristCS.Org.X - pose.TipCS.Org.X;
                int ns = op.NStation;
                int nb = op.Setup.StationGroups.Count;
                // The x0 test chooses the exit that leads away from the wrist on the end station;
                // middle stations keep slide but still get the ram and lowering settings.
                if (ns == 0 && x0 < 1)
                    op.Routing.Out = BRouting.EOut.OutLeft;
                else if (ns == nb - 1 && x0 > -1)
                    op.Routing.Out = BRouting.EOut.OutRight;
                op.Routing.TravelWithRam = true;
                op.Routing.OutLower = 2f;
            }
        }
    }

    void SetInsertPartFirst()
    {
        foreach (var op in mTech.Ops.Where(a => a.ErrPunchCrash && !a.InsertBeforeBG))
        {
            var phasePlus = mTech.Crasher.GetCrashPhase(op, EBStatus.PunchCrash);
            if (phasePlus.Item1 == EBPhase.GoToPassingRam || phasePlus.Item1 == EBPhase.GoingToPass)
            {
                int erA = op.ErrorCount;
                bool prevSideThenFront = op.BGSideThenFront;
                // The insert-first setting is kept only if it lowers the error count; otherwise
                // the previous gauge order is restored.
                op.SetInsertBeforeBG(true, true);
                if (op.ErrorCount >= erA)
                {
                    op.BGSideThenFront = prevSideThenFront;
                    op.SetInsertBeforeBG(false, false);
                }
            }
        }
    }

    void SetBestJawHeading()
    {
        if (mCell.Gripper is not BJawGrip jaw)
            return;

        //pick the heading (and jaw heading) that gets the most stages or none - otherwise we don't know if it's happy
        int maxHappy = 0;
        int n3 = 0;
        int jawDir = 0;
        bool allHappy = false;

        BCPickup pickup = mCell.Pickup;
        for (int j = 0; j < 4; j++)
        {
            for (int k = 0; k < 2; k++)
            {
                if (pickup.ErrRobotStroke || pickup.ErrRobotDispenser)     //too short a pick
                {
                    if (pickup.Shelf.IsSouth && !pickup.SledLeft)         //OK to match deposit
                    {
                        pickup.SledLeft = true;
                        pickup.Dirty();
                    }
                    if (!pickup.Shelf.IsSouth && !pickup.SledRight)
                    {
                        pickup.SledRight = true;
                        pickup.Dirty();
                    }
                }

                // Regrips are left out so they do not decide the heading score.
                List<IBSimStage> stages = mTech.Stages.Except(x => x is BCRegrip).ToList();

                int stopper = stages.TakeWhile(a => a.ErrorCount(true) == 0).Count();
                if (stopper == stages.Count)
                {
                    allHappy = true;
                    break;
                }

                if (stopper > maxHappy)
                {
                    maxHappy = stopper;
                    n3 = j;
                    jawDir = k;
                }
                if (jaw.IsNeckFixed) //cannot change jaw heading - may be symmetric
                    break;
                mCell.DispenserExpert.FlipJaw(pickup);
            }

            if (allHappy || jaw.IsNeckFixed)
                break;
            mCell.DispenserExpert.NextHeading(pickup);
        }

        if (!allHappy)
        {
            // The loop leaves the pickup back at its starting heading, so the best is reached by
            // stepping n3 headings again.
            for (int k = 0; k < n3; k++)
                mCell.DispenserExpert.NextHeading(pickup);
            if (jawDir == 1)
                mCell.DispenserExpert.FlipJaw(pickup);
        }

        //If the jaw dispenser adjust doesn't cure GripperDispenser due to mechanical interference it's an unfixable setup.
        BCComponent jawDis = mCell.Components.First(a => a.Item is BDispenser);
        double[] jawDisArgs = jawDis.Args.ToArray();
        for (int i = 0; i < 4; i++)
        {
            if (!pickup.ErrGripperDispenser)
                break;
            // Argument slots 5 to 8 are cleared one at a time and kept cleared only if that cures
            // the gripper-dispenser error.
            double a4 = jawDisArgs[5 + i];
            jawDisArgs[5 + i] = 0;
            jawDis.Args = jawDisArgs;
            if (!pickup.ErrGripperDispenser)
                break;
            jawDisArgs[5 + i] = a4;
            jawDis.Args = jawDisArgs;
        }
    }

    //Gripper-S rotated 180 just when failing to fix robot crashes generated from the middle station
    //onwards, or pickup/deposit stages.

    public void RotateGripperS()
    {
        if (mCell.Gripper is not BGripperS)
            return;

        foreach (BendOp op in mAffected)
        {
            var gr = op[EBPhase.Bending].RobotPose(0);
            if ((gr.TipPt - gr.WristPt).Y < -10) //if tip is in -Y, move it wrist +Y to avoid head on collision
                op.GripperSTurn = !op.GripperSTurn;
        }

        if (mCell.Pickup.ErrRobotStroke)
            mCell.Pickup.AltGripper = !mCell.Pickup.AltGripper;

        foreach (BCDeposit dep in mCell.Deposits)
        {
            if (dep.ErrRobotStroke)
                dep.AltGripper = !dep.AltGripper;
        }

        foreach (BCRegrip rp in mCell.Regrips)
        {
            int er = rp.ErrorCount(true);
            bool rotatedAft = false;
            if (rp.ErrRobotStroke)
            {
                rp.AltGripper = !rp.AltGripper;
                if (rp.ErrRobotStroke)
                {
                    rp.AltGripperAfter = !rp.AltGripperAfter;
                    rotatedAft = true;
                }
                // The rotations are undone if stroke still fails or the regrip now has more errors
                // than before.
                if (rp.ErrRobotStroke || er < rp.ErrorCount(true))
                {
                    rp.AltGripper = !rp.AltGripper;
                    if (rotatedAft) rp.AltGripperAfter = !rp.AltGripperAfter;
                }
            }
        }
    }

    void RotateGripper180()
    {
        if (mCell.Gripper is not BCupGrip grip)
            return;

        if (!mAffected.Contains(mTech.Ops[0]))
            return;

        var midpt = (Point2)grip.FPBound.Midpoint;
        // Returns unless the footprint midpoint lies near one axis (within 10) while being clearly
        // off the origin along the other (beyond 50), i.e. only an offset gripper that can be
        // reversed.
        if ((!midpt.X.IsZero(10) || midpt.Y.IsZero(50)) &&
            (!midpt.Y.IsZero(10) || midpt.X.IsZero(50)))  //only when gripper is made for reversing
            return;

        //checking is by axis *crossing* so overtravel just past straight +Y won't work.
        foreach (IGrouping<IGripSource, BendOp> group in mTech.Ops.GroupBy(a => a.GripSource).ToList())
        {
            bool found = false;
            foreach (BendOp op in group)
            {
                BRobotPose gr = op[EBPhase.Bending].RobotPose(1);
                // Only an overtravel with the tip at least 25 behind the wrist in Y counts,
                // because checking is by axis crossing and overtravel just past +Y would not be
                // cured.
                if (gr.AnyOvertravel && gr.TipPt.Y < gr.WristPt.Y - 25)
                {
                    found = true;
                    break;
                }
            }
            if (found)
            {
                // The rotation is about the gripper's own Z axis through its origin, so all ops
                // sharing this grip source turn together.
                CoordSystem csGr = group.Key.GripperHoldXfm.ToCS();
                csGr *= Matrix3.Rotation(csGr.Org, csGr.Org + csGr.VecZ, Math.PI);
                group.Key.GripperHoldXfm = Matrix3.To(ref csGr);
            }
        }
    }

    public void SetPickupSledPosition()
    {
        if (mCell.UsingJawGripper)
        {
            if (mCell.Pickup is BCPickup pick && pick.ErrRobotStroke)
            {
                //if it errors at the far end (like at the machine) move the sled back
                if (pick.SledLeft)
                    pick.SledRight = true;
                else if (pick.SledRight)
                    pick.SledLeft = true;
                else
                {
                    //if it errors at beyond pick contact try to fix it - this works with verticals from the side
                    var pose = pick.Steps[2].RobotPose(1);
                    // With no sled side set, the sign of the first gripper argument at step 2
                    // chooses which side to move.
                    if (pose.GripperArgs[0] < 0)
                        pick.SledRight = true;
                    else
                        pick.SledLeft = true;
                }
                pick.Dirty(EBDirty.Steps | EBDirty.Crashes);
                mTech.Ops[0].Dirty(EBDirty.Steps | EBDirty.Crashes);
            }
        }
    }

    void ShiftRegripPartInY()
    {
        foreach (BCRegrip rp in mCell.Regrips)
        {
            if (rp.AtStation && rp.ErrPartRegrip)
            {
                var v2 = rp.PartOnStnCenter;
                if (!v2.IsNil)
                {
                    // Tries offsets from 25 to 100 alternately behind and ahead; if none clears,
                    // the centre is restored.
                    foreach (int d5 in new[] { -25, 25, -50, 50, -75, 75, -100, 100 })
                    {
                        rp.PartOnStnCenter = v2 + Geo.V3(0, d5, 0);
                        if (!rp.ErrPartRegrip)
                            break;
                    }
                    if (rp.ErrPartRegrip)
                        rp.PartOnStnCenter = v2;
                }
            }
        }
    }

    void TrySlideInsteadOfBump()
    {
        foreach (BendOp op in mTech.Ops)
        {
            if (op.ErrPunchCrash && op.Routing.Out is var e2 && (e2 == BRouting.EOut.BumpForward || e2 == BRouting.EOut.BumpBackward || e2 == BRouting.EOut.HugBump))
            {
                if (mTech.Crasher.GetCrashPhase(op, EBStatus.PunchCrash).Item1 is EBPhase c4 && (c4 == EBPhase.GoingDownInBump || c4 == EBPhase.GoingDownInHug))
                {
                    op.Routing.Out = BRouting.EOut._GenericSlide;
                }
            }
        }
    }

    void TryStdExtractForHem()
    {
        foreach (BendOp op in mTech.Ops)
        {
            if (op.IsHemPrebend && op.Routing.Out == BRouting.EOut.Slide && op.ErrDieCrash)
            {
                int err2 = op.ErrorCount;
                op.Routing.Out = BRouting.EOut._GenericNormal;
                // The standard exit is kept only if it lowers the error count.
                if (op.ErrorCount >= err2)
                    op.Routing.Out = BRouting.EOut.Slide;
            }
        }
    }

    void TryOutLeftForFlat()
    {
        foreach (BendOp op in mTech.Ops)
        {
            if (op.IsFlatBend && op.Routing.Out == BRouting.EOut.TallFlange && op.ErrPunchCrash)
            {
                int err = op.ErrorCount;
                op.Routing.Out = BRouting.EOut.OutLeft;
                // The left exit is kept only if it lowers the error count.
                if (op.ErrorCount >= err)
                    op.Routing.Out = BRouting.EOut.TallFlange;
            }
        }
    }

    //If the design can be split internally, at the flanges against which the flexes
    //radiate, then we can stack them flex to flex.  If the part is a box we can then 
    //deposit the second part in the hidden space of the top part (NestedStacking).

    void TryBoxNestedStacking() //Must call before collision with robot check
    {
        BDepositPlan bd1 = mCell.DPlan;
        BDepositPlan dplan;
        BDepositPlan.Part part = mCell.DPlan.Parts[0];
        dplan = bd1;
        var cupGrip = mCell.Gripper as BCupGrip;
        if (cupGrip == null || cupGrip is BProfileGrip)
            return;

        if (!dplan.IsSimple || part.UseRegrip) //We can't detect collisions at all orientations, so can't use automatically
            return;                        //- user has to enable this via custom! ("Recommend", here)
        if (dplan.Stable && !part.Stagger.IsZero)
            return;

        Model3 m5 = mCell.Tech.Model;
        Bound3 bd2 = m5.FoldedCrashMesh.Bound;
        DRange b3 = bd2.ZSpan;
        // A folded mesh that reaches both below the sheet and above its thickness has flanges on
        // both sides, so it cannot nest and is skipped.
        if (b3.Min < -0.1 && b3.Max > mTech.Thickness + 0.1)
            return;

        HashSet<int> hashSet = new HashSet<int>();
        E3Plane baseplane = m5.Baseplane;
        if (mCell.Pickup.GripperPlane != baseplane)
            return;

        int flexCount = m5.Entities.Count(a => a is E3Flex);
        int baseFlexCount = 0;
        foreach (E3Flex flex in baseplane.Flexes)
        {
            //Take any Z bend fed out from the baseplane
            if (!flex.Spine.Angle.EQ(Math.PI / 2, 0.08))
                return;

            Vector3 vecY = flex.Socket.VecY * baseplane.InvXfm;
            // Adding 360 keeps the degrees positive so the integer quadrant maths below never sees
            // a negative value, e.g. -90 becomes 270.
            int d = (int)(Math.Atan2(vecY.Y, vecY.X).R2D() + 360);
            // Rounds the socket direction to the nearest quarter turn: 270 + 45 = 315, / 90 = 3,
            // so quadrant 3; 350 + 45 = 395 gives 4, % 4 wraps to 0.
            int item = ((d + 45) / 90 % 4);
            hashSet.Add(item);
            baseFlexCount++;
        }
        bool isMachXml = mCell.Tech.Owner.Info.Dict.ContainsKey("BoxNestStacking");
        if (!isMachXml)
        {
            if (hashSet.Count >= 4)
                return;

            if (dplan.Stable && (flexCount > baseFlexCount || hashSet.Count == 1))
                return;
        }

        CoordSystem pickCs = mCell.DepositExpert.ComputeDropCS(false, null);
        var prevStagger = part.Stagger;
        part.Stagger = Vector2.Zero;
        part.UseRegrip = true;
        var regrip = mCell.Regrips.FirstOrDefault(a => a.PreDeposit);
        // Without the config key, a regrip already showing any status in this fixed mask aborts
        // nested stacking; with the key the mask is OK, so only a missing regrip aborts.
        var ers = isMachXml ? EBCStatus.OK : (EBCStatus)0x600101UL;
        if (regrip == null || (regrip.CState & ers) != 0)
        {
            part.UseRegrip = false;
            return;
        }

        var dirs = new[]
        {
            new Vector2(0, 1), new Vector2(0, -1), new Vector2(1, 0), new Vector2(-1, 0), //CCW from bottom
            new Vector2(1, 1), new Vector2(-1, 1), new Vector2(-1, -1), new Vector2(1, -1), //CCW from Bottom-left
        };

        BDepositPlan.Part minPart = null;
        double minTouchZ = double.MaxValue;
        // Only 180 and 360 degrees about X are tried, flipped first, so the smaller movement wins
        // a tie on touch height.
        for (int c3 = 180; c3 <= 360; c3 += 180) //smaller movement preferred so top part is closer
        {
            foreach (var d3 in dirs) //sim a few directions to stack either under or over the first part
            {
                CoordSystem cs = pickCs * Matrix3.Rotation(EAxis.XAxis, c3.D2R());
                // Each stagger is three sheet thicknesses along the direction, so the diagonal
                // entries move further, by a factor of about 1.41.
                Vector2 d4 = d3 * (mTech.Thickness * 3);
                var unstaggered = new BDepositPlan.Part(dplan, cs, -1) { Stagger = d4, UseRegrip = false };
                dplan.SecondPart = unstaggered;
                // The first part's stagger is pulled back by the second's so the pair stays
                // centred; the trial second part is cleared after each direction, leaving only the
                // lowest stable touch Z.
                dplan.FirstPart.Stagger -= unstaggered.Stagger;
                if (dplan.Stable && dplan.VTouch.Z < minTouchZ)
                {
                    minTouchZ = dplan.VTouch.Z;
                    minPart = unstaggered;
                }
                dplan.SecondPart = null;
            }
        }

        if (minPart != null)
        {
            dplan.SecondPart = minPart;
            dplan.FirstPart.Stagger -= minPart.Stagger;
            dplan.BuildDeposits();
            // A new second part changes the deposit footprint, so pallet positions are rechecked
            // for stroke.
            MoveDepositPallets();
        }
        else
        {
            // No direction gave a stable stack, so the regrip flag set for the trial is undone.
            part.UseRegrip = false;
        }
    }
}
