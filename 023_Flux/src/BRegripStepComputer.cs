/*
 * Builds the ordered robot motion steps for a regrip, in which the gripper lets go of the part at
 * a release pose (PRelease) and takes it again at a retake pose (PRetake). The constructor derives
 * those two poses, the poses before and after them (PPrevious, PNext) and the world bounds of the
 * part's plane entries. GetSteps then runs StartToRelease, then RegripJaw or ReleaseToRetake, then
 * VacuumOnToEnd, in that order. Each appends to the shared Steps list, mostly through Add, which
 * numbers swivel phases in sequence. Steps and mNextSwivel are never reset, so a second GetSteps
 * call appends a second set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    using RouteCS = System.Collections.Generic.List<CoordSystem>;

    internal class BRegripStepComputer : BStepComputer
    {
        /// <summary>
        /// Clearance added on top of the computed lift height in StartToRelease and VacuumOnToEnd;
        /// SwivelDown also uses it as the step size of its lift search.
        /// </summary>
        private const int Margin = 50;
        /// <summary>
        /// Output list that GetSteps returns. Add appends to it, and so do the step ranges taken
        /// from BendOpStepComputer.
        /// </summary>
        private readonly List<IBSimStep> Steps = [];
        /// <summary>
        /// Cell gripper radius. It sets the bubble size in SafePath, the lowest horizontal motion
        /// level in ReleaseToRetakeImp (-GRadius - 100) and the mid-swivel height in SwivelDown.
        /// </summary>
        private readonly double GRadius;
        /// <summary>
        /// Set in the constructor and then replaced by its Released() form, so every later use,
        /// including the final RegripGrip step, sees that form.
        /// </summary>
        public readonly BRobotPose PRetake;
        /// <summary>
        /// One bound per plane entry of the pre-release pose sheet, placed with the release part
        /// transform. It is the source of both FullPartBound and PartBound.
        /// </summary>
        private readonly List<Bound3> EntBounds;
        /// <summary>
        /// Subtracted in SafePath when computing the Y level the tip must reach.
        /// </summary>
        private readonly double TableDY;

        //state ////////////////////////////////////////////////

        private const int TILT = 1;//tilt gripper forward to check PRETAKE for collision

        /// <summary>
        /// Lazy cache: Bound3.Empty means the bound has not been computed yet.
        /// </summary>
        private Bound3 mFullPartBound = Bound3.Empty;
        private Bound3 mPartBound2 = Bound3.Empty;
        /// <summary>
        /// Next phase handed out for a RegripSwivelNext request. Add post-increments it, so
        /// successive swivel steps get RegripSwivel1 and then the following enum values.
        /// </summary>
        private EBPhase mNextSwivel = EBPhase.RegripSwivel1;
        private readonly BendOp Op0;
        private readonly BCRegrip R;
        private readonly BendOp Op;
        private readonly BRobotPose PRelease;
        /// <summary>
        /// PPrevious and PNext are passed by ref to the path planner, which may replace them.
        /// </summary>
        private BRobotPose PPrevious, PNext;

        /// <summary>
        /// Union of every entry bound, computed on first access and then reused.
        /// </summary>
        private Bound3 FullPartBound
        {
            get
            {
                if (mFullPartBound.IsEmpty)
                    mFullPartBound = new(EntBounds);
                return mFullPartBound;
            }
        }
        /// <summary>
        /// Bound of only those entries that touch the region the gripper sweeps. That region is the
        /// union of the gripper bounds at release and retake, inflated by 25, then stretched to
        /// ±99999 on the swivel side. Front opens Y downward, Left opens X downward and Right opens
        /// X upward. Any other side takes the whole space, so every entry counts.
        /// </summary>
        private Bound3 PartBound
        {
            get
            {
                if (mPartBound2.IsEmpty)
                {
                    Bound3 b;
                    var path = (PRelease.GetGripperBound() + PRetake.GetGripperBound());

                    b = path.InflatedL(25d);
                    switch (R.SwivelSide)
                    {
                        case BCRegrip.ESwivel.Front:
                            path = new Bound3(b.XMin, -99999, b.ZMin, b.XMax, b.YMax, b.ZMax);
                            break;
                        case BCRegrip.ESwivel.Left:
                            path = new Bound3(-99999, b.YMin, b.ZMin, b.XMax, b.YMax, b.ZMax);
                            break;
                        case BCRegrip.ESwivel.Right:
                            path = new Bound3(b.XMin, b.YMin, b.ZMin, 99999, b.YMax, b.ZMax);
                            break;
                        default:
                            path = new Bound3(-99999, -99999, -99999, 99999, 99999, 99999);
                            break;
                    }
                    mPartBound2 = new Bound3(EntBounds.Where(a => a.Intersects(path)));
                }
                return mPartBound2;
            }
        }

        /// <summary>
        /// Fixes every pose the step methods need: the previous pose, release, retake and next
        /// pose, plus the entry bounds. It may change the flavor of the regrip passed in.
        /// </summary>
        public BRegripStepComputer(BCRegrip regrip)
        {
            R = regrip;
            // A clamp regrip on the first operation (SeqNo 0) becomes PickupClamp. This changes
            // the caller's object.
            if (regrip.Op.SeqNo == 0 && regrip.Flavor == BCRegrip.EFlavor.Clamp)
                regrip.Flavor = BCRegrip.EFlavor.PickupClamp;

            Op0 = Op = R.Op;
            // Op0 is normally the previous operation. For post-pickup and pre-deposit regrips the
            // release happens within the same operation, so Op0 is Op itself.
            Op0 = Op.PrevOp;
            if (regrip.PostPickup || regrip.PreDeposit)
                Op0 = Op;

            // Both PRelease and PRetake use this part transform, so the part is treated as not
            // moving while the gripper changes its hold.
            var xf = R.PartXfmAtRelease;
            Op.GetMountCS(R.Cell);

            GRadius = R.Cell.GripperRadius;
            TableDY = (R.Cell as BM5000Tech).TableDY;

            #region Phase1: PRELEASE

            // After a bend, the previous pose is Op0's Last-stage pose with its one-pose sheet
            // transform. Otherwise it is the end pose of Op0's last step.
            if (R.AtPostBend)
                PPrevious = new BRobotPose(Op0, EGripStage.Last, 0) { PartXfm = Op0.OnePoseSheet.XfmToMC };
            else
                PPrevious = Op0.Steps.Last().RobotPose(1);
            // Pose index 0 for post-pickup and 1 otherwise. The same index selects the pose sheet
            // for EntBounds below.
            PRelease = new BRobotPose(Op0, EGripStage.Bending, R.PostPickup ? 0 : 1)
            {
                GripperPlane = R.GripperPlaneBefore,
                PartXfm = xf,
            };
            if (R.PostPickup)
            {
                // After pickup the part is still held as the pickup left it, so the gripper plane
                // and hold transform come from the cell's pickup.
                PRelease.GripperPlane = R.Cell.Pickup.GripperPlane;
                PRelease.GripperHoldXfm = R.Cell.Pickup.GripperHoldXfm;
            }
            if (R.AtClamping && R.Cell.Gripper is BProfileGrip)
                PRelease = new BRobotPose(Op0, EGripStage.Last, 0) { GripperPlane = R.GripperPlaneBefore, PartXfm = xf };

            // If Op0 already regrips during its bend, that inner regrip held the part last, so the
            // previous pose and the release hold come from it.
            if (R.Op0.RegripDuringBend)
            {
                var r = R.Op0.NextStage as BCRegrip;
                if (r != null)
                {
                    PPrevious = r.Steps.Last().RobotPose(1);
                    PRelease.GripperPlane = r.GripperPlane;
                    PRelease.GripperHoldXfm = r.GripperHoldXfm;
                }
            }
            var xfm2 = PRelease.PartXfm;
            var POld = Op0.GetPoseSheet(R.PostPickup ? 0 : 1);
            // Uses PartXfm read after all overrides; every branch above keeps it equal to xf.
            EntBounds = POld.PlaneEntries.Select(a => a.Ent.GetBound(a.Xfm * xfm2)).ToList();
            #endregion

            #region Phase2: PRETAKE

            if (regrip.PreDeposit)
            {
                // Pre-deposit retake uses the regrip's own hold at Op's Last stage. The next pose
                // is the cell's overarm pose, marked as holding.
                PRetake = new BRobotPose(Op, EGripStage.Last, 0)
                {
                    GripperHoldXfm = R.GripperHoldXfm,
                    GripperPlane = R.GripperPlane,
                    PartXfm = xf,
                };
                PNext = (R.Cell as BM5000Tech).GetOverarmPose(PRetake, true, true);
                PNext.Holding = true;
            }
            else//not predeposit
            {
                // The retake pose gets sled and rotation values from GetGripperArgs, computed on a
                // plain Bending pose with the same part transform.
                var args = GetGripperArgs(new BRobotPose(Op, EGripStage.Bending, 0) { PartXfm = xf });
                PRetake = new BRobotPose(Op, EGripStage.Bending, 0) { PartXfm = xf, GripperArgs = args };

                PNext = new BRobotPose(Op, EGripStage.Insert, 0) { PartXfm = Op.ZeroPoseSheet.XfmToMC };
                // Insert pose backed off in Y by the part's YMax at zero plus 30 for a hem, 100
                // otherwise. Example: YMax 120 and not a hem gives xshift 220; with
                // BGSpringLoadMove 10 the Y move is -230. VacuumOnToEnd builds SEntry the same
                // way.
                var xshift = Op.BoundAt0.YMax + (Op.IsHem ? 30 : 100);
                var rt = Op.Routing;
                PNext = PNext.Moved(Op.Routing.DXPartInsert, -rt.BGSpringLoadMove - xshift, rt.PartInsertLift);

                // With a fixed-neck jaw gripper, the release arguments are recomputed from Op0's
                // Bending pose with the pre-regrip plane, so the sled side matches that pose.
                if (R.Cell.Gripper is BJawGrip g && g.IsNeckFixed)
                {
                    args = GetGripperArgs(new BRobotPose(Op0, EGripStage.Bending, 1) { GripperPlane = R.GripperPlaneBefore, PartXfm = xf });
                    PRelease.GripperArgs = args;
                }
            }

            // The alternate-gripper flags differ: AltGripper is passed for release and
            // AltGripperAfter for retake.
            BCellUtil.AdjustGripperArgs(PRelease, R.Cell.Gripper, !R.AltGripper);
            BCellUtil.AdjustGripperArgs(PRetake, R.Cell.Gripper, !R.AltGripperAfter);
            PRetake = PRetake.Released();
            #endregion
        }

        /// <summary>
        /// Copies the pose's gripper arguments and, only for a BJawGrip, adjusts the rotation
        /// (index 1) and sled (index 0). Other grippers get an unchanged copy.
        /// </summary>
        private double[] GetGripperArgs(BRobotPose pose)
        {
            var args = pose.GripperArgs.ToArray();
            if (!(R.Cell.Gripper is BJawGrip grip))
                return args;

            // A wrist pointing down in Y mirrors the rotation: 30 becomes ForceRotation(150).
            if (pose.WristVec.Y < -.1)
                args[1] = grip.ForceRotation(180 - args[1]);

            var tip = pose.TipCS;
            // The sign of the tip Y axis along world X picks the sled end. It is negated for a
            // fixed neck with the wrist down.
            var x = tip.VecY.X;
            if (grip.IsNeckFixed && pose.WristDown)
                x = -x;
            // SledLeft and SledRight override the direction test and return at once.
            if (R.SledLeft || R.SledRight)
            {
                args[0] = R.SledLeft ? grip.SledRange.Min : grip.SledRange.Max;
                return args;
            }

            // Within ±0.1 the sled value is left as it was.
            if (x < -.1)
                args[0] = grip.SledRange.Min;
            else if (x > .1)
                args[0] = grip.SledRange.Max;
            return args;
        }

        /// <summary>
        /// The three stages run in this order because each one begins where the previous step
        /// ended, as Add aligns each pose with the last step.
        /// </summary>
        public List<IBSimStep> GetSteps()
        {
            StartToRelease();
            if (R.Cell.UsingJawGripper)
                RegripJaw();
            else
                ReleaseToRetake();
            VacuumOnToEnd();
            return Steps;
        }

        /// <summary>
        /// Jaw-gripper regrip. It opens the jaw, withdraws the tip along its own Y axis until clear
        /// of the part in X, turns wrist and tip direction as needed, then enters the retake pose
        /// from the same kind of withdrawn position.
        /// </summary>
        private void RegripJaw()
        {
            // Sets argument 2 to the open angle on the given pose and returns that same pose.
            BRobotPose OpenJaw(BRobotPose pose)
            {
                pose.GripperArgs = pose.GripperArgs.SetItem(2, BCellTech.JawOpenAngle);
                return pose;
            }
            // Dominant axis of the vector: 0 for +X, 2 for -X, 1 for +Y, 3 for -Y. A tie goes to
            // Y. Even codes are X-aligned, which the (dir & 1) tests below rely on.
            int GetDir(Vector3 vec)
            {
                if (Math.Abs(vec.X) > Math.Abs(vec.Y))
                    return vec.X > 0 ? 0 : 2;
                return vec.Y > 0 ? 1 : 3;
            }

            var list = new List<BRobotPose>();
            var bound = FullPartBound;
            // Release pose opened and backed 5 along the tip Z axis. It is added separately as the
            // RegripRelease step, not through the list.
            var p1 = OpenJaw(PRelease.Released().Moved(PRelease.TipCS.VecZ * -5));
            // Withdrawal distance when the tip Y axis lies along ±X: the distance to the far part
            // edge plus 50. Example: tip X 400, XMin 100, VecY.X 0.9 gives 350. Otherwise 0.
            double dTrim(CoordSystem tip)
            {
                if (tip.VecY.X > .8)
                    return tip.Org.X - bound.XMin + 50;
                else if (tip.VecY.X < -.8)
                    return bound.XMax - tip.Org.X + 50;
                return 0;
            };

            // Withdraws at least 100 even when dTrim returns 0.
            var t1 = Math.Max(dTrim(p1.TipCS), 100d);
            var p2 = p1.Moved(p1.TipCS.VecY * -t1);
            list.Add(p2);

            var p3 = OpenJaw(PRetake.Released().Moved(PRetake.TipCS.VecZ * -5));
            t1 = Math.Max(dTrim(p3.TipCS), 100d);
            var p4 = p3.Moved(p3.TipCS.VecY * -t1);

            var dir1 = GetDir(p2.TipCS.VecY);
            var dir2 = GetDir(p4.TipCS.VecY);

            // A wrist-down mismatch is resolved 500 back in Y by turning 90 and then 180 degrees
            // about X. The sign follows the current wrist-down state.
            if (p2.WristDown != p4.WristDown)
            {
                var vec1 = p2.Moved(0, -500, 0);
                var vec2 = vec1.XRotated(vec1.WristDown ? 90 : -90);
                list.AddM(vec1, vec2);

                var v4 = vec1.XRotated(vec1.WristDown ? 180 : -180);
                // When either end points +Y, an extra forward-kinematics pose carries the retake D
                // axis, and dir1 takes dir2 so no further turn follows.
                if (dir1 == 1 || dir2 == 1)
                {
                    var p = vec2.Clone().WithDAxis(p4.DAxis);
                    p.Kinematic = EKinematic.Forward;
                    v4 = v4.WithDAxis(p4.DAxis);
                    list.Add(p);
                    dir1 = dir2;
                }
                list.Add(v4);
                p2 = v4;
            }
            // Remaining direction change: each X-aligned end gets a pose moved to 50 below the
            // zero pose sheet's YMin and turned ±90 degrees about its wrist vector through the
            // tip.
            if (dir1 != dir2)
            {
                var offset = (R.Op.ZeroPoseSheet.Bound.YMin - 50).RoundN();
                if ((dir1 & 1) == 0)
                {
                    var v5 = p2.Moved(0, offset - p2.TipCS.Org.Y, 0);
                    var a = dir1 == 0 ? Math.PI / 2 : -Math.PI / 2;
                    v5 = v5.Rotated(v5.TipCS.Org, v5.TipCS.Org + v5.WristVec, a);
                    v5.Kinematic = EKinematic.Forward;
                    list.Add(v5);
                }
                if ((dir2 & 1) == 0)
                {
                    var v6 = p4.Moved(0, offset - p4.TipCS.Org.Y, 0);
                    var a = dir2 == 0 ? Math.PI / 2 : -Math.PI / 2;
                    v6 = v6.Rotated(v6.TipCS.Org, v6.TipCS.Org + v6.WristVec, a);
                    v6.Kinematic = EKinematic.Forward;
                    list.Add(v6);
                }
                p4.Kinematic = EKinematic.Forward;
            }
            // The withdrawn retake pose comes before the opened retake pose, so the tip enters
            // along its own Y axis.
            list.Add(p4);
            list.Add(p3);
            Add(EBPhase.RegripRelease, p1, true, 5, 25);
            list.ForEach(a => Add(EBPhase.RegripSwivelNext, a, true, 5, 25));
            // The grip step uses the after-regrip sheet and plane (before = false).
            Add(EBPhase.RegripGrip, PRetake, false, 5, 25);
        }

        /// <summary>Rotate the gripper to vertical so it can pass over or under its neighbors with tip no closer than 50mm to zero part YMin.</summary>
        /// <param name="before">True for PoseSheetBefore, false for PoseSheetAfter.</param>
        private bool RotateGripperVertical(BRobotPose pStart, BRobotPose pEnd, bool before)
        {
            // Target wrist Y: -50 when the wrist is down, else the planner's YFront. ygbound is
            // half the gripper bound diagonal, the reach around the wrist.
            var ypos = pStart.WristDown ? -50 : R.Cell.RPathPlanner.YFront;
            var ygbound = pStart.GetGripperBound().Diagonal / 2;

            var wps = pStart.WristCS.Org;
            var wpe = pEnd.WristCS.Org;

            //already "below"?
            if (wps.Y + ygbound < ypos || wpe.Y + ygbound < ypos)
                return false;

            // With D axes within 15, no vertical turn is attempted and the method returns false
            // without adding steps.
            if (MiscExtensions1.EQ(pStart.DAxis, pEnd.DAxis, 15))
                return false;

            // Grippers with a reach under 500 pass just below the target level. Larger ones go
            // below the whole part. Example: reach 300 gives tmp.Y at most ypos - 350.
            var close = ygbound < 500;
            var tmp = wps.Midpoint(wpe);

            if (close)
                tmp.Y = Math.Min(ypos - ygbound - 50, tmp.Y);
            else
                tmp.Y = FullPartBound.YMin - pStart.GripperHeight - 50;//go below the part
            // Keeps the swivel point at least reach + 50 above the cell floor.
            tmp.Z = Math.Max(tmp.Z, R.Cell.ZFloor + ygbound + 50);

            // Start and end wrists moved to 100 above the swivel point in Y, each keeping its own
            // Z.
            var p5 = pStart.WithWCS(pStart.WristCS.WithOrg(new Point3(tmp.X, tmp.Y + 100, wps.Z)));
            var p6 = pEnd.WithWCS(pEnd.WristCS.WithOrg(new Point3(tmp.X, tmp.Y + 100, wpe.Z)));

            Add(EBPhase.RegripRetract, pStart, before, 5, 25);
            Add(EBPhase.RegripSwivelNext, p5, before, 5, 25);
            if (close)
                Add(EBPhase.RegripSwivelNext, p6.AvoidD180Rotate(p5, R.PoseDuringRegrip), before, 5, 25);
            else
            {
                // Far case: both ends pass through one fixed wrist frame at tmp, keeping their own
                // D axes.
                var wcs = new CoordSystem(tmp, Vector3.XAxis, -Vector3.ZAxis);
                var p7 = p5.WithWCS(wcs).WithDAxis(pStart.DAxis);
                var p8 = pEnd.WithWCS(wcs).WithDAxis(pEnd.DAxis).AvoidD180Rotate(p7, R.PoseDuringRegrip);
                Add(EBPhase.RegripSwivelNext, p7, before, 5, 25);
                Add(EBPhase.RegripSwivelNext, p8, before, 5, 25);

                // p6 is added only when it lies below pEnd in Y, so the path does not rise before
                // the final move.
                var delta = p6.WristCS.Org.Y - pEnd.WristCS.Org.Y;
                if (delta < 0)
                    Add(EBPhase.RegripSwivelNext, p6, before, 5, 25);
            }

            Add(EBPhase.RegripSwivelNext, pEnd, before, 5, 25);
            return true;
        }

        /// <summary>
        /// Moves from release to retake. It takes the planner's route if one exists, else swivels
        /// in place, else, on the other side, follows a computed route through ReleaseToRetakeImp.
        /// </summary>
        private void ReleaseToRetake()
        {
            var route = R.Cell.RPathPlanner.ReleaseToRetake(PRelease.Released(), PRetake, R);
            if (!route.IsBlank())
            {
                Add(EBPhase.RegripRetract, route[0], true, 5, 25);
                for (int i = 1; i < route.Count; i++)
                    Add(EBPhase.RegripSwivelNext, route[i], true, 5, 25);
                // With NoSupport no grip step is added.
                if (!R.NoSupport)
                    Add(EBPhase.RegripGrip, PRetake, false, 1, 0);
                return;
            }

            //case of clear area: swivel in place
            if (!R.OtherSide)
            {
                // Back-off distance along the wrist, used only when RotateGripperVertical
                // declines. It comes from the first regrip station's niche and install heights
                // relative to the release tip, minus 20, or -50 with the wrist down.
                double trimY = -175;
                var rg = R.Cell.RegripStns.FirstOrDefault()?.Item as BRegripStn;
                if (rg != null)
                    trimY = rg.NichePt.Z + rg.InstallPt.Z - PRelease.TipPt.Z - 20;
                if (PRelease.WristDown)
                    trimY = -50;

                //to avoid nearby regrips 
                if (R.AtPostBend)
                {
                    // After a bend: retract 200 in -Y, swivel at that offset, then approach the
                    // retake pose from 25 back along its local Z.
                    Vector3 vtrim = new(0, -200, 0);
                    Add(EBPhase.RegripRetract, PRelease.Released().Moved(vtrim), true, 5, 25);
                    Add(EBPhase.RegripSwivelNext, PRetake.Moved(vtrim).AvoidD180Rotate(PRelease, R.PoseDuringRegrip), true, 5, 25);
                    Add(EBPhase.RegripSwivelNext, PRetake.LocalZMoved(-25), true, 5, 25);
                }
                else
                {
                    Vector3 vtrim = PRelease.WristVec * -50;
                    Vector3 vtrim2 = PRetake.WristVec * -50;
                    var p5 = PRelease.Released().Moved(vtrim);
                    var p6 = PRetake.Moved(vtrim2);
                    if (!RotateGripperVertical(p5, p6, true))
                    {
                        // Example: trimY -175 gives v5 -125, so each end sits 175 back along its
                        // wrist, adding the 50 already applied.
                        var v5 = trimY + 50;
                        // For a near-identical orientation without a station, only a short
                        // back-off from the unshifted poses is used: 10 for BGripperS, else 25.
                        if (MiscExtensions1.EQ(p5.DAxis, p6.DAxis, 1) && p5.WristVec.CosineTo(p6.WristVec) > .9 && !R.UsesStation)
                        {
                            v5 = (R.Cell.Gripper is BGripperS) ? -10 : -25;
                            p5 = PRelease.Released().Moved(PRelease.WristVec * v5);
                            p6 = PRetake.Released().Moved(PRetake.WristVec * v5);
                        }
                        else
                        {
                            p5 = p5.Moved(p5.WristVec * v5);
                            p6 = p6.Moved(p6.WristVec * v5);
                        }
                        Add(EBPhase.RegripRetract, p5, true, 5, 25);
                        Add(EBPhase.RegripSwivelNext, p6.AvoidD180Rotate(PRelease, R.PoseDuringRegrip), true, 5, 25);
                    }
                }
                if (!R.NoSupport)
                    Add(EBPhase.RegripGrip, PRetake, false, 1, 0);
                return;
            }

            int preShift;
            RouteCS path;
            // The route is always built starting from the wrist-down pose. When the release wrist
            // is up, it is built from retake to release and reversed, and the preShift index is
            // mirrored. Example: 8 poses with preShift 3 gives 5.
            if (PRelease.WristDown)
                path = ReleaseToRetakeImp(PRelease, PRetake, false, out preShift);
            else
            {
                var temp = ReleaseToRetakeImp(PRetake, PRelease, true, out preShift);
                path = temp.Reversed().ToList();
                preShift = path.Count - preShift;
            }
            for (int i = 0; i < path.Count; i++)
            {
                // Every route pose is the release pose with only the wrist frame replaced and
                // holding off.
                var p = PRelease.Clone();
                p.Holding = false;
                p.PartXfm = PRelease.PartXfm;
                p.WristCS = path[i];
                // From preShift onward the gripper takes the operation's arguments. BGripperS
                // keeps the retake value in slot 0.
                if (i >= preShift)
                {
                    p.GripperArgs = Op.GripperArgs;
                    if (R.Cell.Gripper is BGripperS)
                        p.GripperArgs = p.GripperArgs.SetItem(0, PRetake.GripperArgs[0]);//preserve suction pressure
                }
                EBPhase phase = EBPhase.RegripSwivelNext;
                int speed = 5;
                int tol = 25;
                bool b4 = true;
                if (i == 0) phase = EBPhase.RegripRetract;
                else if (i == path.Count - 1) { phase = EBPhase.RegripGrip; speed = 1; tol = 0; b4 = false; }
                // With NoSupport the last two route poses are left out.
                if (!R.NoSupport || i < path.Count - 2)
                    Add(phase, p, b4, speed, tol);
            }
        }

        /// <summary>Add steps to move to release pose. Modify pose as necessary</summary>
        private void StartToRelease()
        {
            // At clamping, the pinch steps come from BendOpStepComputer. The release then copies
            // the gripper arguments of the final pinch step, so the next step starts from them.
            if (R.AtClamping)
            {
                if (R.PostPickup)
                    Add(EBPhase.RegripPreSafe1, PRelease.AtHome(false), true, 5, 25);
                Steps.AddRange(new BendOpStepComputer(Op).StartToPinch(R));
                PRelease.GripperArgs = Steps.Final().RobotPose(1).GripperArgs;
            }
            else if (R.AtStation)
            {
                var bound = FullPartBound;
                // Raise the release pose until the tip clears the part bottom, plus Margin.
                // Example: tip Z 300, ZMin 120 gives 180, so the pose is raised by 230. A tip
                // already below ZMin gives 0.
                var safeZ = Math.Max(0, (PRelease.TipPt.Z - bound.ZMin).RoundN());
                var matrix = PRelease.ZMoved(safeZ + Margin);
                if (R.PostPickup)
                {
                    var home = matrix.AtHome(false);
                    Add(EBPhase.RegripPreSafe1, home, true, 5, 25);
                }
                else
                {
                    // The planner may change both PPrevious and the raised pose. A non-empty path
                    // adds this class's own SafePath steps from the previous pose.
                    var path = R.Cell.RPathPlanner.SafePath(ref PPrevious, ref matrix, Op.ZeroPoseSheet, RPathPlanner.EFlags.P2Mutable);
                    if (path.Count != 0)
                        SafePath(PPrevious, matrix, false, EBPhase.RegripPreSafe1, true);
                    else if (matrix.WristVec.EQ(-Vector3.ZAxis))
                        matrix = matrix.XRotated(1);
                    matrix = StationSafe(R.Cell, matrix, R.Op0.RegripStnPos, R.RegripStnPos);
                }
                Add(EBPhase.RegripPreStnIn, matrix, true, 5, 25);
                // Station entry and lowering both use zero tolerance, and the lowering runs at
                // speed 1.
                Add(EBPhase.RegripStnIn, matrix.Clone(), true, 5, 0);
                Add(EBPhase.RegripLowerToStn, PRelease, true, 1, 0);
            }
        }

        /// <returns>End pose</returns>
        private BRobotPose SafePath(BRobotPose p1, BRobotPose p2, bool gripper, EBPhase phase, bool before)
        {
            List<BRobotPose> lPose = [];
            var rot = p1.WristCS.RotationTo(p2.WristCS);
            if (rot.Angle < 20.D2R())
                return null;

            var bRadius = GRadius;
            // When moving the part, the bubble is the larger of the gripper and part radius.
            if (!gripper)
                bRadius = Math.Max(bRadius, p1.GetPartRadius(R.PoseDuringRegrip));
            var limit = (R.Cell as BM5000Tech).RBubbleMax;
            // Y level the tip must reach: minus the bubble and TableDY, rounded.
            var min = (-bRadius - TableDY).RoundN();
            if (bRadius < limit)
            {
                // Both tips already at or below that level means no detour.
                if (p1.TipPt.Y < min && p2.TipPt.Y < min)
                    return null;
                // For a turn about Z, one pose: p2 with its tip moved in Y to the level.
                if (rot.Axis.AlignedTo(Vector3.ZAxis))
                {
                    var pt = p2.TipPt;
                    pt.Y = min;
                    lPose.Add(p2.Moved(pt - p2.TipPt));
                }
                else
                {
                    var good = MiscExtensions1.Along(.475, p1.TipPt, p2.TipPt);
                    good.Y = min;
                    var pt2 = MiscExtensions1.Along(.525, p1.TipPt, p2.TipPt);
                    pt2.Y = min;
                    // Each end is shifted only in Y so its tip sits at the level. A wrist exactly
                    // along ±Z is tilted 1 degree about X.
                    p1 = p1.Moved(0, good.Y - p1.TipPt.Y, 0);
                    p2 = p2.Moved(0, pt2.Y - p2.TipPt.Y, 0);

                    if (p1.WristVec.EQ(Vector3.ZAxis))
                        p1 = p1.XRotated(-1);
                    if (p1.WristVec.EQ(-Vector3.ZAxis))
                        p1 = p1.XRotated(1);
                    lPose.AddM(p1, p2);
                }
            }
            else
            {
                var v1 = p1.WristVec;
                var v2 = p2.WristVec;

                // Angle of each wrist vector in the Y-Z plane. The X rotation by its negative
                // turns each pose before the move.
                var rcone = Math.Atan2(v1.Z, v1.Y);
                var go2 = Math.Atan2(v2.Z, v2.Y);

                var b1 = gripper ? p1.GetGripperBound() : p1.GetPartBound(Op.ZeroPoseSheet);
                var b2 = gripper ? p2.GetGripperBound() : p2.GetPartBound(Op.ZeroPoseSheet);
                // Wrist Y placed 200 beyond the larger reach of either bound past its wrist in Y.
                // The wrist Z is fixed at 700.
                var deltaY = -200 - Math.Max(b1.YMax - p1.WristPt.Y, b2.YMax - p2.WristPt.Y);
                var dz = 700;// safe vertical shift

                var pp1 = p1.Moved(0, deltaY - p1.WristPt.Y, dz - p1.WristPt.Z).XRotated(-rcone.R2D());
                var pp2 = p2.Moved(0, deltaY - p2.WristPt.Y, dz - p2.WristPt.Z).XRotated(-go2.R2D());
                // The raised poses are used only if the D axes differ or the wrists point to
                // opposite sides in Z.
                if (!MiscExtensions1.EQ(pp1.DAxis, pp2.DAxis, .0001) || v1.Z * v2.Z < 0)
                {
                    // If the part reaches past the setup's YMin, it first backs off 20 beyond
                    // that.
                    var deltaX = Op.Setup.Bound.YMin - b1.YMax;
                    if (deltaX < 0)
                        lPose.Add(p1.Moved(0, deltaX - 20, 0));
                    lPose.Add(pp1);
                    // pp2 is skipped when it would repeat pp1 within 10 and with the same D axis.
                    if (!MiscExtensions1.EQ(pp1.DAxis, pp2.DAxis, .0001) || !pp1.TipPt.EQ(pp2.TipPt, 10))
                        lPose.Add(pp2);
                }
            }
            // Each pose is squat-adjusted toward the next, the last one excepted.
            for (int i = 0; i < lPose.Count - 1; i++)
            {
                var p = lPose[i];
                BCellTech.AdjustSquat(ref p, lPose[i + 1]);
                lPose[i] = p;
            }

            for (int i = 0; i < lPose.Count; i++)
            {
                var close = i > 0 ? lPose[i - 1] : p1;
                lPose[i] = lPose[i].AvoidD180Rotate(close, R.PoseDuringRegrip);
                // Phases run in sequence from the given one: phase, phase + 1, and so on.
                Add(phase + i, lPose[i], before, 5, 25);
            }
            return lPose.LastOrDefault();
        }

        /// <summary>
        /// Appends the wrist frames for swinging from p1 to p5 at X xPos, lowered to at most yPos.
        /// Returns the index where the pre-shift part of the route ends; ReleaseToRetake gives the
        /// gripper new arguments from there.
        /// </summary>
        private int SwivelDown(BRobotPose p1, BRobotPose p5, double xPos, double yPos, bool front, RouteCS poses)
        {
            var cross = !MiscExtensions1.EQ(p1.DAxis, p5.DAxis, 1);
            const int M = Margin;
            var PzDeltaM = 10;

            // Y is only lowered, never raised, by Math.Min(0, …). Start and end are tilted by
            // +TILT and -TILT.
            var p6 = p1.MovedXRotated(xPos - p1.WristPt.X, Math.Min(0, yPos - p1.WristPt.Y), 0, TILT);
            var p7 = p5.MovedXRotated(xPos - p5.WristPt.X, Math.Min(0, yPos - p5.WristPt.Y), 0, -TILT);

            poses.Add(p6.WristCS);
            // Front swivel: just the two frames, returning the index of the second.
            if (front)
            {
                poses.Add(p7.WristCS);
                return poses.Count - 1;
            }

            var phalf = p6.WristPt.Midpoint(p7.WristPt);
            // Mid height: the lower of 200 plus the gripper height below zero and half a radius
            // above the end wrist. A crossing swivel keeps the midpoint at least that high;
            // otherwise at most that high.
            var VMid = Math.Min(-200 - p7.GripperHeight, p7.WristPt.Y + GRadius * .5).Round(0);
            if (cross)
            {
                if (VMid > phalf.Y)
                    phalf.Y = VMid;
            }
            else
            {
                if (VMid < phalf.Y)
                    phalf.Y = VMid;
            }

            int midPose;
            // Large crossing grippers and profile grippers use two mid poses, 10 above and 10
            // below the midpoint, turned +88 and -88 degrees. midPose then points at the second.
            bool special = cross && GRadius > 500 || R.Cell.Gripper is BProfileGrip;
            if (special)
            {
                var pp = p6.Moved(phalf - p6.WristPt + new Vector3(0, 0, PzDeltaM)).XRotated(88); poses.Add(pp.WristCS);
                var pp0 = p7.Moved(phalf - p7.WristPt + new Vector3(0, 0, -PzDeltaM)).XRotated(-88);
                midPose = poses.Count;
                poses.Add(pp0.WristCS);//P2 pretake
            }
            else
            {
                // One mid pose turned 88 degrees with the average D axis. midPose points at
                // whatever follows it.
                var pp = p6.Moved(phalf - p6.WristPt).XRotated(88).WithDAxis((p1.DAxis + p5.DAxis) / 2); poses.Add(pp.WristCS);
                midPose = poses.Count;
                // If the straight move down to p7 overtravels and p7 is over 100 lower, lifts of
                // 50 to 500 in steps of 50 are tried. The first clear lift plus 50 more is added.
                // Example: a clear lift of 150 adds a pose at +200.
                if (Overtravel(pp, p7) && p7.WristPt.Z < pp.WristPt.Z - 100)
                {
                    for (int Z = M; Z <= 500; Z += M)
                    {
                        var pp0 = p7.ZMoved(Z);
                        if (!Overtravel(pp, pp0))
                        {
                            poses.Add(pp0.ZMoved(50).WristCS);
                            break;
                        }
                    }
                }
            }
            poses.Add(p7.WristCS);//P2 pretake

            return midPose;
        }

        /// <summary>
        /// Samples the move from p1 to p2 at 5 % steps from 5 % to 95 %, reusing buf. The endpoints
        /// themselves are not tested.
        /// </summary>
        private static bool Overtravel(BRobotPose p1, BRobotPose p2)
        {
            var buf = p1.Clone();
            for (double i = .05; i <= .99; i += .05)
            {
                var p = p1.Interpolate(p2, i, ref buf);
                if (p.AnyOvertravel)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the wrist-frame route from P001, the wrist-down end, to P009. When inverted, the
        /// caller reverses it. Either way the route holds the retake pose but not the release pose.
        /// preShift receives the index where the gripper arguments change.
        /// </summary>
        private RouteCS ReleaseToRetakeImp(BRobotPose P001, BRobotPose P009, bool inverted, out int preShift)
        {
            List<CoordSystem> steps = [];
            // Lowest Y for horizontal motion. With D axes within 15 it comes from the gripper
            // bounds, with their X extent flattened to zero, instead of GRadius.
            var limit = (-GRadius - 100).RoundN();  //bottom of all horizontal motion zones

            bool fullspin = MiscExtensions1.EQ(P001.DAxis, P009.DAxis, 15);
            if (fullspin)
            {
                var b1 = P001.GetGripperBound();
                var b2 = P009.GetGripperBound();
                b1.XMin = b1.XMax = 0;
                b2.XMin = b2.XMax = 0;
                var radius = Math.Max(b1.Diagonal, b2.Diagonal) / 2;
                limit = (-radius - 100).RoundN();
            }

            //is this a case of neck vacuum release between jaws?
            bool squeeze = R.Cell.Gripper is BProfileGrip && !MiscExtensions1.EQ(P001.GripperArgs[0], P009.GripperArgs[0]);

            BRobotPose l, p1, p2, p3;
            l = p1 = p2 = p3 = null;
            // A wrist pointing more than 45 degrees toward +Y leaves by backing 50 in -Y.
            // Otherwise the tool rises to 50 above the swept part top and tilts.
            if (P001.WristVec.Y > .7071)
                l = P001.Released().Moved(0, -50, 0);
            else
            {
                var delta = (PartBound.ZMax + 50 - P001.TipPt.Z).RoundN();
                l = BendCellExtensions.TiltGripper(P001.Released().ZMoved(delta));
                if (R.AtClamping)
                    l = l.Moved(0, -50, 0);
            }

            if (P009.WristVec.Y > .7071)
                p2 = P009.Released().Moved(0, -50, 0);
            else
            {
                // Approach to P009: drop to 50 below the swept part bottom. If the gripper reaches
                // past half the I-axis width plus 20 in Y, it comes through three poses: under the
                // part, backed off by that reach, and just below P009. p1 and p3 stay null
                // otherwise.
                var deltaZ = (P009.TipPt.Z - PartBound.ZMin + 50).RoundN();
                var bt = P009.GetGripperBound();
                var deltaY = bt.YMax + R.Cell.Tech.BMachine.IAxisWidth / 2 + 20;
                if (deltaY > 0)
                {
                    p3 = P009.Released().ZMoved(R.Cell.Gripper is BProfileGrip ? -2 : -10);
                    p1 = p3.Moved(0, -deltaY, 0);
                    p2 = p1.ZMoved(-deltaZ + 10);
                }
                else
                    p2 = P009.Released().ZMoved(-deltaZ);
            }

            //to guard against releases between jaws
            if (inverted)
                AddWristCS(P001, ref steps);

            AddWristCS(l, ref steps);
            if (squeeze)//prevent into-the-wall squeeze
            {
                // Squeeze case: a further 10 back in Y with P009's gripper arguments.
                l = l.Moved(0, -10, 0);
                l.GripperArgs = P009.GripperArgs;
                AddWristCS(l, ref steps);
            }
            if (R.SwivelSide == BCRegrip.ESwivel.Front)
            {
                // Front swivel: X midway, Y at the swept part's YMin, or the motion limit if lower
                // and the D axes differ, minus 25.
                var vX = (l.WristPt.X + p2.WristPt.X) / 2;
                var vY = PartBound.YMin;
                if (!MiscExtensions1.EQ(P001.DAxis, p2.DAxis, 1))
                    vY = Math.Min(vY, limit);
                preShift = SwivelDown(l, p2, vX, vY - 25, true, steps);
            }
            else
            {
                var pl = l.GetGripperBound();
                // Raise the tool so its gripper bound bottom is at 101, then move to the regrip's
                // swivel X.
                if (pl.ZMin < 101)
                {
                    var z = l.ZMoved(101 - pl.ZMin);
                    AddWristCS(z, ref steps);
                    var r = z.WithXAxis(R.SwivelXPos);
                    AddWristCS(r, ref steps);
                    l = r;
                }

                // Station avoidance: the end pose is turned by the niche angle and trimmed 35
                // clear of the niche in Y and Z, at least 50 below the part. The swivel ends there
                // before going to p2.
                var nStn = R.AvoidStationAtSwivel ? R.Cell.RegripStns[0].Item as BRegripStn : null;
                if (nStn != null)
                {
                    var rp = p2.XRotated(-nStn.NicheAngle);
                    var ru = rp.GetGripperBound();
                    var vTrim = new Vector3(0, nStn.NichePt.Y - ru.YMax + nStn.InstallPt.Y - 35, nStn.NichePt.Z - ru.ZMax + nStn.InstallPt.Z - 35);
                    rp = rp.Moved(vTrim.X, vTrim.Y, vTrim.Z);

                    var deltaZ = PartBound.ZMin - 50 - rp.TipPt.Z;
                    if (deltaZ < 0) rp = rp.ZMoved(deltaZ);
                    preShift = SwivelDown(l, rp, R.SwivelXPos, limit, false, steps);
                    AddWristCS(rp, ref steps);
                }
                else
                    preShift = SwivelDown(l, p2, R.SwivelXPos, limit, false, steps);
            }
            // With a squeeze, the argument change is fixed at index 2 when inverted, else 1.
            if (squeeze)
                preShift = inverted ? 2 : 1;
            // Null poses and repeats of the last frame are skipped by AddWristCS.
            AddWristCS(p2, ref steps);
            AddWristCS(p1, ref steps);
            AddWristCS(p3, ref steps);
            if (!inverted)
                AddWristCS(P009, ref steps);

            return steps;
        }

        /// <summary>
        /// After the retake: leave the station and move toward the next insert. At clamping it only
        /// exits the station, and after a bend it hands the finish to BendOpStepComputer.
        /// </summary>
        private void VacuumOnToEnd()
        {
            if (R.AtClamping)
            {
                if (R.UsesStation)
                {
                    var stn = PRetake.Clone();
                    if (R.Op.Routing.Bend == BRouting.EBend.DoubleDown)
                        stn.Holding = true;
                    Add(EBPhase.RegripStnOut, stn, false, 5, 0);
                }
                return;
            }

            if (R.Flavor == BCRegrip.EFlavor.PostBend || R.Flavor == BCRegrip.EFlavor.DepositPostBend)
            {
                var tmp = PRetake.Clone();
                tmp.Holding = true;

                // The holding retake pose is tagged with Op0's sequence number before the bend
                // finish steps are built from it.
                tmp.CGBend = Op0.SeqNo;
                Steps.AddRange(new BendOpStepComputer(Op0).BendToFinish(R, tmp));
                return;
            }

            #region Support station exit
            Bound3 bound = Bound3.Empty;
            var PNew = Op0.GetPoseSheet(R.PostPickup ? 0 : 1);
            var rgStn = R.Cell.RegripStns[0].Item as BRegripStn;
            // Y span of the station pins in world coordinates, inflated by 50. Only plane entries
            // overlapping it count for the lift height. PartBound is the fallback when none do.
            var yworld = new DRange(rgStn.YPins.Select(a => a + rgStn.InstallPt.Y).ToList()).InflatedL(50);
            foreach (var item in PNew.Entries)
            {
                if (item.Ent is E3Plane plane)
                {
                    var b2 = plane.GetBound(item.Xfm * PRelease.PartXfm);
                    if (b2.YSpan.Overlaps(yworld))
                        bound.Union(b2);
                }
            }
            if (bound.IsEmpty)
                bound = PartBound;
            #endregion

            // Lift above the bottom of those entries plus Margin, as in StartToRelease.
            var safeZ = Math.Max(0, (PRetake.TipPt.Z - bound.ZMin).RoundN());
            var docl = R.Op.Routing;
            var temp = PRetake.Clone(); temp.Holding = true;
            temp = temp.ZMoved(safeZ + Margin);
            temp = StationSafe(R.Cell, temp, R.RegripStnPos, R.Op.RegripStnPos);
            Add(EBPhase.RegripLiftOffStn, temp, false, 5, 25);
            temp = temp.Clone();
            // The planner may change the lifted pose (P1Mutable), and the station-out step uses
            // the result with zero tolerance.
            var path2 = R.Cell.RPathPlanner.SafePath(ref temp, ref PNext, Op.ZeroPoseSheet, RPathPlanner.EFlags.P1Mutable);
            Add(EBPhase.RegripStnOut, temp, false, 5, 0);

            // A pre-deposit regrip ends here; its next pose is the overarm pose.
            if (R.PreDeposit)
                return;

            var bz = Op.BoundAt0;
            var xshift = bz.YMax + (Op.IsHem ? 30 : 100);
            var SEntry = new BRobotPose(Op, EGripStage.Insert, 0)
            {
                PartXfm = Op.ZeroPoseSheet.XfmToMC,
            };
            SEntry = SEntry.Moved(docl.DXPartInsert, -docl.BGSpringLoadMove - xshift, docl.PartInsertLift);
            BCellUtil.AdjustGripperArgs(SEntry, R.Cell.Gripper, !R.AltGripper);

            // An empty planner path means the move goes straight to the front of the station.
            if (path2.Count == 0)
                Add(EBPhase.FrontOfStation, SEntry, false, 5, 25);//one step
            else
            {
                var mid = SafePath(temp, PNext, false, EBPhase.RegripPostSafe1, false);
                if (mid != null && mid.WristCS.RotationTo(SEntry.WristCS).Angle < 10.D2R() && mid.WristPt.X.EQ(SEntry.WristPt.X, 1) && mid.WristPt.Z.EQ(SEntry.WristPt.Z, 1) && mid.WristPt.Y < SEntry.WristPt.Y)
                {
                }
                else
                {
                    //OK, move straight to SEntry
                    if (mid != null && BCellTech.AdjustSquat(ref mid, SEntry))
                    {
                        // When squat adjustment changed the last detour pose, the step is replaced
                        // with the adjusted pose under the same phase.
                        var p = Steps.RemoveLast();
                        Add(p.Phase, mid, false, 5, 25);
                    }
                    Add(EBPhase.FrontOfStation, SEntry, false, 5, 25);
                }
            }
        }

        /// <summary>
        /// Every step goes through here. Swivel phases are numbered, and the pose is aligned with
        /// the previous step's end pose on the before or after sheet. The gripper plane, sheet,
        /// speed and tolerance are set on it before wrapping.
        /// </summary>
        private void Add(EBPhase phase, BRobotPose pose, bool before, int speed = 5, int tolerance = 25)
        {
            if (phase == EBPhase.RegripSwivelNext)
                phase = mNextSwivel++;

            var sheet = before ? R.PoseSheetBefore : R.PoseSheetAfter;
            if (Steps.Count > 0)
                pose = pose.AvoidD180Rotate(Steps.Last().RobotPose(1), sheet);
            pose.GripperPlane = before ? R.GripperPlaneBefore : R.GripperPlane;

            pose.Sheet = sheet;
            pose.Speed = speed;
            pose.Tolerance = tolerance;
            Steps.Add(new BSimStepNeo(R, phase, pose));
        }

        /// <summary>Add a pose to a list, if applicable</summary>
        private static void AddWristCS(BRobotPose pose, ref RouteCS steps)
        {
            if (pose != null)
            {
                var ncs = pose.WristCS;
                // Null poses and frames equal to the last stored one are dropped, so repeated
                // positions do not create zero-length moves.
                if (steps.Count == 0 || !ncs.EQ(steps[steps.Count - 1]))
                    steps.Add(ncs);
            }
        }
    }
}
