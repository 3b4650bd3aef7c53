
/*
 * Plans robot waypoint lists for a bending cell: moves from a safe pose to the next bend stage,
 * retreats for a retake, and full simulation step lists for regripping during a bend. The
 * constructor fixes three limits from the cell: the floor Z, a front Y taken from table or
 * die-rail vertices, and a die-front Y. The planners build lists of BRobotPose values by
 * retracting along the local Z, shifting along world axes and checking swept bounds against those
 * limits. Several of them return null for cases they do not handle. ComputeRetractToClearFence
 * supplies retract and sideways distances to the regrip planners, while GetBound and Overtravel
 * sample interpolated poses between two endpoints.
 */
namespace Flux;

public class RPathPlanner {

    readonly BCellTech mCell;
    readonly double mZFloor;            //material cant go below 

    readonly double mYDieFront;         //front front of die rail and tabletops and gauge plane etc
    readonly double mYFront;            //front of gripper jaws and tip sensors etc

    public RPathPlanner(BCellTech cell) {
        mCell = cell;
        var tech = mCell.Tech;
        mZFloor = mCell.ZFloor;
        var crasher = tech.Crasher.Table ?? tech.Crasher.DieRail;
        // Smallest Y among the crasher vertices lying above Z = -600; the table is used when
        // present, otherwise the die rail.
        mYFront = crasher.Verts.Where(a => a.Z > -600).Min(a => a.Y);
        // Die-rail minimum Y minus 5.
        mYDieFront = tech.Crasher.DieRail.Verts.Min(a => a.Y - 5);
    }

    /// <summary>
    /// From safe stance away from die to before other bend stage.
    /// </summary>
    public List<BRobotPose> AddPostSafe(BendOp op, BRobotPose pose0) {
        // Jaw and profile grippers get no path.
        var peek = mCell.Gripper;
        if (peek is BJawGrip or BProfileGrip) return null;

        // Only applies when the next stage is also a bend operation.
        if (op.NextStage is not BendOp op2) return null;
        var sheet = op.OnePoseSheet;
        var pose1 = op2.RPFrontOfStation;

        var cs0 = pose0.WristCS;
        var cs1 = pose1.WristCS;
        // Continue only when the wrist rotation between the two poses is about the X axis, or is
        // smaller than 5 degrees.
        var aa = cs0.RotationTo(cs1).Axis;
        var an = cs0.RotationTo(cs1).Angle;
        var ok = aa.AlignedTo(Vector3.XAxis);
        ok = ok || an < IntExtensions.D2R(5);
        if (!ok) return null;

        var list = new List<BRobotPose>();

        // Shifts pose0 in Y so the part's maximum Y ends up 20 below YFront, e.g. YFront 0 and
        // YMax 30 give dy = -50.
        var dy = YFront - pose0.GetPartBound(sheet).YMax - 20;
        pose0 = pose0.Moved(0, dy, 0);
        var sweepBound = GetBound(pose0, pose1, sheet);
        // If the swept bound pokes past YFront, both endpoints move back by that excess, e.g. shd
        // = -12 moves each pose -12 in Y.
        var shd = YFront - sweepBound.YMax;
        if (shd < 0) {  //may exceed YFront
            pose0 = pose0.Moved(0, shd, 0);
            pose1 = pose1.Moved(0, shd, 0);
        }

        // The pair is returned only when no sampled intermediate pose overtravels; otherwise null.
        if (!Overtravel(pose0, pose1)) {
            list.Add(pose0);
            list.Add(pose1);
            return list;
        }

        return null;
    }

    /// <summary>
    /// Move to safe spot for retake.
    /// Does not support Jaw.
    /// </summary>
    public List<BRobotPose> ReleaseToRetake(BRobotPose p1, BRobotPose p2, BCRegrip rg) {
        // Jaw grippers are not handled.
        if (rg.Cell.UsingJawGripper) return null;

        // True when the wrist vector is within 45 degrees of +Y.
        var v1 = p1.WristVec.Y > 0.7071;
        var v2 = p2.WristVec.Y > 0.7071;
        // The sideways routes need regrip version 14 or later, neither wrist along +Y, the same
        // wrist-down state, a regrip station and a left or right swivel.
        var lo = rg.Version >= 14
            && !v1 && !v2
            && p1.WristDown == p2.WristDown 
            && rg.UsesStation
            && rg.SwivelSide.In(BCRegrip.ESwivel.Left, BCRegrip.ESwivel.Right);
        if (lo) {
            return p1.WristDown ? R2RAboveSideways(p1, p2, rg) : R2RBelowSideways(p1, p2, rg);
        }

        // The corner route below needs exactly one of the two poses pointing along +Y.
        if (v1 == v2) return null;
        if (rg.OtherSide && rg.SwivelSide != BCRegrip.ESwivel.None) return null;

        var list = new List<BRobotPose>();

        // Both poses back off 50 along their local Z first.
        p1 = p1.LocalZMoved(-50);
        p2 = p2.LocalZMoved(-50);
        var tp1 = p1.TipPt;
        var tp2 = p2.TipPt;
        var mid = tp1.Midpoint(tp2);
        // The corner keeps the X midpoint but takes Y from the +Y-facing tip and Z from the other,
        // e.g. v1 true, tp1 (0,100,200), tp2 (40,-50,600) give mid (20,100,600).
        if (v1) {
            mid.Y = tp1.Y;
            mid.Z = tp2.Z;
        } else {
            mid.Y = tp2.Y;
            mid.Z = tp1.Z;
        }

        var sp1 = p1.Clone();
        // Intermediate tips sit at parameter 0.9 along tp1→mid and 0.1 along mid→tp2, near the
        // corner on each side.
        sp1.TipPt = MiscExtensions1.Along(0.9, tp1, mid);
        var sp2 = p2.Clone();
        sp2.TipPt = MiscExtensions1.Along(0.1, mid, tp2);

        list.AddM(p1, sp1, sp2, p2);
        return list;
    }

    [Flags]
    public enum EFlags { P1Mutable = 1, P2Mutable = 2, }

    public double YFront => mYFront;

    public List<BRobotPose> SafePath(ref BRobotPose p1, ref BRobotPose p2, PoseSheet sheet, EFlags flags) {
        var list = new List<BRobotPose>();

        // Rotations under 20 degrees need no extra waypoints and leave both poses untouched.
        var deg = p1.WristCS.RotationTo(p2.WristCS).Angle.R2D().RoundN();
        if (deg < 20) return list;

        var bound = GetBound(p1, p2, sheet);
        // When the swept bound stays above the floor and within 10 of YFront, only the endpoints
        // are adjusted (through ref) and no waypoints are added; otherwise the list holds just p1.
        if (bound.ZMin > mZFloor && bound.YMax < mYFront + 10) {
            FixStartAndEnd(ref p1, ref p2, sheet, flags);
            return list;
        }

        list.Add(p1);
        return list;
    }

    public List<IBSimStep> GetRegripDuringBendSteps(BCRegrip regrip) {
        // Jaw grippers use a separate planner.
        if (mCell.UsingJawGripper) return GetRegripAtBendingJawSteps(regrip);

        var list = new List<IBSimStep>();
        var op = regrip.Op;
        var swivelSide = regrip.SwivelSide;
        #region local
        void Add1(EBPhase phase, BRobotPose pose) {
            list.Add(new BSimStepNeo(op, phase, pose));
        }
        #endregion
        var rp1 = op.GetRobotPoseAtLie(0, null, true);   //initial pose
        var rp2 = op.GetRobotPoseAtLie(1, null, true);   //final pose
        // A wrist flip between up and down is passed as the avoidRobot flag, which widens a
        // left-swivel sideways move.
        var lo = rp1.WristDown != rp2.WristDown; //tip shouldn't miss the fence

        var (mr1, mg1) = ComputeRetractToClearFence(rp1, op.ZeroPoseSheet, swivelSide, lo);
        var (mr2, mg2) = ComputeRetractToClearFence(rp2.Released(), op.OnePoseSheet, swivelSide, lo);


        #region case1 - both wrist up and no gripper swap
        // Simple case: a 5 retract, an X move by the wrist X difference that avoids a 180-degree
        // D-axis turn, then a retract-and-grip at the final pose.
        if (rp1.WristUp && rp2.WristUp && regrip.GripperPlane == regrip.GripperPlaneBefore) {
            var start = rp1.Released().LocalZMoved(-5);
            Add1(EBPhase.RegripRetract, start);
            var s0 = start.XMoved(rp2.WristPt.X - rp1.WristPt.X).AvoidD180Rotate(start, null);
            Add1(EBPhase.Bending, s0);
            s0.PartXfm = rp2.PartXfm;
            var s1 = rp2.Released().GripperSane(true);
            var s2 = s1.LocalZMoved(-mr2);
            Add1(EBPhase.RegripSwivel1, s2);
            Add1(EBPhase.RegripGrip, s1);
        } else {
        #endregion
            #region ...case2 - all other cases
            // Sideways direction of the swivel: left is -X, right is +X, and anything else backs
            // off along -Y.
            var q = swivelSide switch {
                BCRegrip.ESwivel.Left => -Vector3.XAxis,
                BCRegrip.ESwivel.Right => Vector3.XAxis,
                _ => -Vector3.YAxis
            };

            //fixtip - wrist
            var list1 = RetractAvoidingDie(rp1.Released(), mr1);
            // The first retract pose is the retract phase, and later ones take RegripWait+0, +1
            // and so on.
            Add1(EBPhase.RegripRetract, list1[0]);
            for (var i = 1; i < list1.Count; i++) {
                Add1(EBPhase.RegripWait + i - 1, list1[i]);
            }
            // The last retract pose shifted sideways by mg1; it takes the next wait phase.
            var t0 = list1[^1].Moved(q * mg1);
            Add1(EBPhase.RegripWait + list1.Count - 1, t0);
            // First approach pose for the final grip, shifted by mg2 and kept from a 180-degree
            // D-axis turn relative to t0.
            var t1 = ApproachAvoidingDie(rp2.Released(), mr2)[0]
                .Moved(q * mg2)
                .AvoidD180Rotate(t0, null);
            Add1(EBPhase.Bending, t1);
            var t2 = rp2.Released().GripperSane(true);
            var list2 = ApproachAvoidingDie(t2, mr2);
            // len1 keeps the phase numbers consecutive: with 3 retract poses the phases run
            // Retract, Wait+0, Wait+1, t0 at Wait+2, and the approach starts at Wait+3.
            var len1 = RetractAvoidingDie(rp1.Released(), mr1).Count;   //retract used as approach too
            for (var i = 0; i < list2.Count; i++) {
                Add1(EBPhase.RegripWait + len1 + i, list2[i]);
            }
            Add1(EBPhase.RegripGrip, t2);
            #endregion
        }

        // The remaining steps finish the bend from the regripped final pose.
        list.AddRange(new BendOpStepComputer(op).BendToFinish(regrip, rp2.GripperSane(true)));

        return list;
    }

    List<BRobotPose> ApproachAvoidingDie(BRobotPose pose, double dist) {
        // Retract waypoints reversed, so the path ends at the given pose.
        var list = RetractAvoidingDie(pose, dist);
        list.Reverse();
        return list;
    }

    void FixStartAndEnd(ref BRobotPose p1, ref BRobotPose p2, PoseSheet sheet, EFlags flags) {
        //dgrs fix
        bool w1 = (flags & EFlags.P1Mutable) != 0;
        bool w2 = (flags & EFlags.P2Mutable) != 0;

        var cs = p1.WristCS;
        var wv = cs.VecZ;
        // For nearly opposite wrist Z axes (over 179.5 degrees), one pose is turned by ±1 about X,
        // p2 in preference to p1, so the interpolation has a definite direction.
        var ang = wv.AngleTo(p2.WristCS.VecZ).R2D().Abs();
        if (ang > 179.5) {
            if (w2) p2 = p2.XRotated(p2.WristDown ? 1 : -1);
            else if (w1) p1 = p1.XRotated(p1.WristDown ? 1 : -1);
        }

        #region local int GetDAxisAdjust(BRobotPose p1, BRobotPose p2) {
        // Acts only when the D axes differ by 180 within 0.5. It compares the gripper (plus part)
        // extents on each side of the wrist: when X and Y are both balanced within 25, pb is
        // marked D180-symmetric. Otherwise the sign comes from the larger X side XOR
        // WristDownOrAft, e.g. wrist X 0 with XMin -100 and XMax 300 gives xp > xn.
        int GetDAxisAdjust(BRobotPose pa, BRobotPose pb, PoseSheet i) {
            var dd = (pa.DAxis - pb.DAxis).Abs().EQ(180.0, 0.5);
            if (!dd) return 0;

            var gb = pa.GetGripperBound();
            if (i != null) gb.Union(pa.GetPartBound(i));
            var x = pa.WristPt.X;
            double xn = x - gb.XMin;
            double xp = gb.XMax - x;
            var y = pa.WristPt.Y;
            double yn = y - gb.YMin;
            double yp = gb.YMax - y;
            var ex = xp.EQ(xn, 25);
            var ey = yp.EQ(yn, 25);
            if (ex && ey) {
                pb.D180Symmetry = true;
                return 0;
            }
            var r = xp > xn ^ pa.WristDownOrAft;
            return r ? 1 : -1;
        }
        #endregion
        // A nonzero k adds to p2's D axis, or subtracts from p1's when only p1 may change.
        var k = GetDAxisAdjust(p1, p2, sheet);
        if (k != 0) {
            if ((flags & EFlags.P2Mutable) != 0) {
                p2 = p2.WithDAxis(p2.DAxis + k);
            } else if ((flags & EFlags.P1Mutable) != 0) {
                p1 = p1.WithDAxis(p1.DAxis - k);
            }
        }
    }
    Bound3 GetBound(BRobotPose p1, BRobotPose p2, PoseSheet sheet) {
        var deg = p1.WristCS.RotationTo(p2.WristCS).Angle.R2D().RoundN();
        var pose = p1.Clone();
        var bound = Bound3.Empty;
        // Roughly one sample per 20 degrees and at least one, e.g. 90 degrees gives 5; samples
        // start at i = 1, so p1 itself is not sampled.
        var divs = Math.Max((deg + 10) / 20, 1);
        for (var i = 1; i <= divs; i++) {
            var p = p1.Interpolate(p2, (double)i / divs, ref pose);
            bound.Union(p.GetGripperBound());
            if (sheet != null) {
                bound.Union(p.GetPartBound(sheet));
            }
        }
        return bound;
    }

    public List<IBSimStep> GetRegripAtBendingJawSteps(BCRegrip regrip) {
        var list = new List<IBSimStep>();
        var op = regrip.Op;
        // Mount frame used by every Add1 step; Add2 steps do not use it.
        var csMount = regrip.Op.GetMountCS(mCell);
        var steps = list;

        #region shared
        void Add1(EBPhase phase, BRobotPose pose) {
            steps.Add(BendOpStep.Make(regrip, op, phase, op.Waypoints, pose, csMount));
        }
        void Add2(EBPhase phase, BRobotPose pose) {
            steps.Add(new BSimStepNeo(regrip.Op, phase, pose));
        }
        // Dominant horizontal direction: 0 = +X, 2 = -X, 1 = +Y, 3 = -Y, with ties going to Y.
        int GetDir(Vector3 vec) {
            if (Math.Abs(vec.X) > Math.Abs(vec.Y)) return vec.X > 0 ? 0 : 2;
            return vec.Y > 0 ? 1 : 3;
        }
        BRobotPose OpenJaw(BRobotPose pose) {
            // Sets the third gripper argument to the jaw open angle on the given pose and returns
            // that pose.
            pose.GripperArgs = LinqExtensions.SetItem(pose.GripperArgs, 2, BCellTech.JawOpenAngle);
            return pose;
        }
        #endregion

        var rpZero = op.GetRobotPoseAtLie(0, null, false);
        var rpOne = op.GetRobotPoseAtLie(1, null, false);

        //these used to be before regrip too
        var part0Bound = rpZero.GetPartBound(op.ZeroPoseSheet);
        part0Bound.Union(rpOne.GetPartBound(op.OnePoseSheet));

        // Distance along the tip's Y axis needed to clear the part edge by 50 horizontally. rat is
        // 1 over the horizontal length of VecY, e.g. VecY (0.6,0,0.8), tip X 200 and XMin 0 give
        // 250/0.6 ≈ 417. A tip Y axis facing -Y returns 0.
        double GetRetractDist(CoordSystem tip) {
            var to = new Vector2(tip.VecY.X, tip.VecY.Y);
            var ton = to.Normalized();
            var rat = ton.Length / to.Length;
            if (ton.X > 0.8) {
                return rat * (tip.Org.X - part0Bound.XMin + 50);
            }
            if (ton.X < -0.8) {
                return rat * (part0Bound.XMax - tip.Org.X + 50);
            }
            if (ton.Y > 0.8) {
                return rat * (tip.Org.Y - part0Bound.YMin + 50);
            }
            return 0;
        }
        (BRobotPose open, BRobotPose back) OpenAndBack(BRobotPose p0) {
            //open gripper and retract
            var openA = OpenJaw(p0.Released().Moved(p0.TipCS.VecZ * -5));
            // Open 5 back along the tip Z, then retract along the tip -Y by at least 100.
            var retractDistA = Math.Max(GetRetractDist(openA.TipCS), 100);
            var backA = openA.Moved(openA.TipCS.VecY * -retractDistA);
            // When the gripper args change between start and end, the retracted tip is pulled back
            // to Y = -120 if it lies above about -119.
            if (!rpOne.GripperArgs.EQ(rpZero.GripperArgs) && backA.TipPt.Y > -120 + 1) {
                backA = backA.Moved(0, -120 - backA.TipPt.Y);
            }
            return (openA, backA);
        }
        var itinerary = new List<BRobotPose>();

        //retract
        var (openZ, backZ) = OpenAndBack(rpZero);
        var (openO, backO) = OpenAndBack(rpOne);

        itinerary.Add(backZ);
        var dir1 = GetDir(backZ.TipCS.VecY);
        var dir2 = GetDir(backO.TipCS.VecY);

        // Wrist flip: back off 500 in Y, then rotate 90 and 180 about X.
        if (backZ.WristDown != backO.WristDown) {
            var pm = backZ.Moved(0, -500);
            var p5 = pm.XRotated(pm.WristDown ? 90 : -90);
            itinerary.AddM(pm, p5);
            var p8 = pm.XRotated(pm.WristDown ? 180 : -180);
            // If either direction is +Y, a forward-kinematic pose already at the final D axis is
            // inserted, so the directions count as matched.
            if (dir1 == 1 || dir2 == 1) {
                var p9 = p5.Clone().WithDAxis(backO.DAxis);
                p9.Kinematic = EKinematic.Forward;
                p8 = p8.WithDAxis(backO.DAxis);   //~d180 //arrive at the same axis, no need to swivel again
                itinerary.Add(p9);
                dir1 = dir2;
            }
            itinerary.Add(p8);
            backZ = p8;
        }
        if (dir1 != dir2) {
            // Turn positions put the tip 50 below the combined part's minimum Y, rounded.
            var y = (part0Bound.YMin - 50).RoundN();
            // X-facing directions are turned 90 degrees about the wrist vector through the tip,
            // undone at the start and applied before the end.
            if (dir1.IsEven()) {
                //need to un rotate
                var p6 = backZ.Moved(0, y - backZ.TipCS.Org.Y);   //put tip on y
                var am = 90.0.D2R() * (dir1 == 0 ? 1 : -1);
                p6 = p6.Rotated(p6.TipCS.Org, p6.TipCS.Org + p6.WristVec, am);
                p6.Kinematic = EKinematic.Forward;
                itinerary.Add(p6);
            }
            if (dir2.IsEven()) {
                //need to pre rotate
                var p7 = backO.Moved(0, y - backO.TipCS.Org.Y);   //put tip on y
                var am = 90.0.D2R() * (dir2 == 0 ? 1 : -1);  //(0 = +x, 1 = -y, back up to y)
                p7 = p7.Rotated(p7.TipCS.Org, p7.TipCS.Org + p7.WristVec, am);
                p7.Kinematic = EKinematic.Forward;
                itinerary.Add(p7);
            }
            backO.Kinematic = EKinematic.Forward;
        }
        itinerary.Add(backO);
        itinerary.Add(openO);
        // Phases: openZ is the retract, itinerary[0] the first swivel and itinerary[1] bending;
        // items from index 2 use RegripWait+3 upward, and the itinerary always has at least three
        // items.
        Add1(EBPhase.RegripRetract, openZ);
        Add1(EBPhase.RegripSwivel1, itinerary[0]);
        Add1(EBPhase.Bending, itinerary[1]);
        for (var i = 2; i < itinerary.Count; i++) {
            Add2(EBPhase.RegripWait + i + 1, itinerary[i]);
        }
        Add2(EBPhase.RegripGrip, rpOne.Released());

        steps.AddRange(new BendOpStepComputer(op).BendToFinish(regrip, rpOne));

        return list;
    }

    List<BRobotPose> R2RAboveSideways(BRobotPose p1, BRobotPose p2, BCRegrip rg) {
        var list = new List<BRobotPose>();

        var niche = rg.SwivelXPos; //no longer a niche but still
        var sheet = rg.PoseDuringRegrip;

        var lo = p1.WristDown != p2.WristDown;  //tip shouldn't miss the fence
        var (dr1, dx1) = ComputeRetractToClearFence(p1, sheet, rg.SwivelSide, lo); //just 1
        var (dr2, dx2) = ComputeRetractToClearFence(p2, sheet, rg.SwivelSide, lo); //just 1

        // The sideways move must reach at least the swivel X position from the wrist.
        dx1 = Math.Max(dx1, Math.Abs(niche - p1.WristPt.X));
        dx2 = Math.Max(dx2, Math.Abs(niche - p2.WristPt.X));

        // A lift is needed when either wrist is within GripperRadius+100 below Y = 0, unless the D
        // axes are within about 25.8 degrees (cosine above 0.9).
        var safe = mCell.GripperRadius + 100;
        var needlift = p1.WristPt.Y > -safe || p2.WristPt.Y > -safe;

        var sameangle = Math.Cos((p1.DAxis - p2.DAxis).D2R()) > 0.9;
        if (sameangle) needlift = false;

        //above wrist
        var dir = rg.SwivelSide switch {
            BCRegrip.ESwivel.Left => -Vector3.XAxis,
            _ => Vector3.XAxis
                };
        // u is the retract along local Z with the gripper tilted, and v is u shifted sideways.
        var u1 = BendCellExtensions.TiltGripper(p1.LocalZMoved(-dr1));
        var v1 = u1.Moved(dir * dx1);
        var u2 = BendCellExtensions.TiltGripper(p2.LocalZMoved(-dr2));
        var v2 = u2.Moved(dir * dx2);

        if (needlift) {
            //strategy: stay above wrist height so no die collision
            var pt2 = v1.WristPt.Midpoint(v2.WristPt);
            pt2.Y = YFront - u1.GripperHeight - 100;    //don't collide w die table
            pt2.Z = Math.Max(pt2.Z, mCell.ZFloor + safe);
            var cs2 = new CoordSystem(pt2, Vector3.XAxis, -Vector3.ZAxis);
            var w1 = v1.WithWCS(cs2).WithDAxis(v1.DAxis);
            var w2 = v2.WithWCS(cs2).WithDAxis(v2.DAxis).AvoidD180Rotate(w1, sheet);
            list.AddM(u1, v1, w1, w2, v2, u2);
        } else {
            //strategy: go straight back to niche, avoid collision from top
            list.AddM(u1, v1, v2, u2);
        }
        return list;
    }

    List<BRobotPose> R2RBelowSideways(BRobotPose p1, BRobotPose p2, BCRegrip rg) {
        var list = new List<BRobotPose>();

        var niche = rg.SwivelXPos;
        var sheet = rg.PoseDuringRegrip;

        var lo = p1.WristDown != p2.WristDown;  //tip shouldn't miss the fence
        var (dr1, dx1) = ComputeRetractToClearFence(p1, sheet, rg.SwivelSide, lo); //just 1
        var (dr2, dx2) = ComputeRetractToClearFence(p2, sheet, rg.SwivelSide, lo); //just 1

        dx1 = Math.Max(dx1, Math.Abs(niche - p1.WristPt.X));
        dx2 = Math.Max(dx2, Math.Abs(niche - p2.WristPt.X));

        var safe = mCell.GripperRadius + 100;
        var needlift = p1.WristPt.Y > -safe || p2.WristPt.Y > -safe;

        var sameangle = Math.Cos((p1.DAxis - p2.DAxis).D2R()) > 0.9;
        if (sameangle) needlift = false;

        //below wrist
        var dir = rg.SwivelSide switch {
            BCRegrip.ESwivel.Left => -Vector3.XAxis,
            _ => Vector3.XAxis
        };
        var u1 = BendCellExtensions.TiltGripper(p1.LocalZMoved(-dr1));
        // Each retracted pose first drops into the regrip-station niche before moving sideways;
        // the return mirrors this.
        var f1 = GetRGStnNichePoint(u1);
        var v1 = f1.Moved(dir * dx1);
        var u2 = BendCellExtensions.TiltGripper(p2.LocalZMoved(-dr2));
        var f2 = GetRGStnNichePoint(u2);
        var v2 = f2.Moved(dir * dx2);

        if (needlift) {
            //strategy: stay above wrist height so no die collision
            var pt2 = v1.WristPt.Midpoint(v2.WristPt);
            pt2.Y = YFront - u1.GripperHeight - 100;    //don't collide w die table
            pt2.Z = Math.Max(pt2.Z, mCell.ZFloor + safe);
            var cs2 = new CoordSystem(pt2, Vector3.XAxis, -Vector3.ZAxis);
            var w1 = v1.WithWCS(cs2).WithDAxis(v1.DAxis);
            var w2 = v2.WithWCS(cs2).WithDAxis(v2.DAxis).AvoidD180Rotate(w1, sheet);
            list.AddM(u1, f1, v1, w1, w2, v2, f2, u2);
        } else {
            //strategy: go straight back to niche, avoid collision from top
            list.AddM(u1, f1, v1, v2, f2, u2);
        }
        return list;
    }

    BRobotPose GetRGStnNichePoint(BRobotPose pose) {
        // Uses the first regrip station only.
        var stn = (BRegripStn)mCell.RegripStns[0].Item;
        var pb = pose.GetGripperBound();
        // Moves only toward -Y and -Z so the gripper bound stays 35 inside niche plus install
        // point, e.g. niche Y 100, install Y 0 and YMax 200 give dy = -135.
        var dy = Math.Min(0, stn.NichePt.Y - pb.YMax + stn.InstallPt.Y - 35);
        var dz = Math.Min(0, stn.NichePt.Z - pb.ZMax + stn.InstallPt.Z - 35);
        return pose.Moved(0, dy, dz);
    }

    List<BRobotPose> RetractAvoidingDie(BRobotPose pose, double dist) {
        var list = new List<BRobotPose>();
        var rg = pose.GetGripperBound();
        // A single tilted retract is used when the gripper is already 5 clear of the die front,
        // or, for non-profile grippers, when dist is under 5 or the wrist is more than about 25.8
        // degrees from +Z.
        if ((mCell.Gripper is not BProfileGrip
            && (dist < 5 || pose.WristVec.CosineTo(Vector3.ZAxis) < 0.9))
            || rg.YMax + 5 < mYDieFront) {
            list.Add(BendCellExtensions.TiltGripper(pose.LocalZMoved(-dist)));
        } else {
            // Otherwise the retract takes three steps: back 5, move in Y to 10 behind the die
            // front, then the rest of dist along local Z, which still totals dist.
            var ptd = pose.LocalZMoved(-5);  //large angle and den't affect 'dist'
            list.Add(ptd);
            ptd = ptd.Moved(0, mYDieFront - rg.YMax - 10);
            list.Add(ptd);
            ptd = ptd.LocalZMoved(-dist + 5);
            list.Add(ptd);
        }
        return list;
    }

    (double rt, double dx) ComputeRetractToClearFence(BRobotPose pose, PoseSheet sheet, BCRegrip.ESwivel dir, bool avoidRobot) {
        double dr = 0;
        var pb = pose.GetGripperBound();
        // The plane through the tip with normal -WristVec measures how far part points stand out
        // along the retract direction.
        var plane = new PlaneDef(pose.TipCS.Org, -pose.WristVec);
        sheet = sheet.WithPartXfm(pose.PartXfm);
        foreach (var entry in sheet.PlaneEntries) {      //need to just do niche
            var b = entry.Bound;
            // Plane entries lying wholly past the gripper on the swivel side are skipped; the
            // others raise dr to their farthest outer point.
            var skip = dir switch {
                BCRegrip.ESwivel.Left => b.XMin > pb.XMax,
                BCRegrip.ESwivel.Right => b.XMax < pb.XMin,
                _ => b.YMin > pb.YMax,
            };
            if (!skip) {
                dr = Math.Max(dr, entry.OuterPoints.Max(a => plane.SignedDist(a)));
            }
        }

        var part = sheet.Bound;
        // Clearance past the part on the swivel side plus 100, e.g. left with gripper XMax 300 and
        // part XMin -200 gives 600.
        double dx = dir switch {   //arrive at horizontal position if moving L or R, else move only in Y
            BCRegrip.ESwivel.Left => (float)(pb.XMax - part.XMin),
            BCRegrip.ESwivel.Right => (float)(part.XMax - pb.XMin),
            _ => (float)(pb.YMax - part.YMin),
        };
        dx += 100;
        // On a left swivel with avoidRobot set, the wrist must end at least 600 past the part's
        // minimum X.
        if (avoidRobot && dir is BCRegrip.ESwivel.Left) {
            dx = Math.Max(dx, pose.WristPt.X - part.XMin + 600);
        }
        // The retract gets an extra margin of 50 with the wrist down, otherwise 100.
        return ((dr + (pose.WristDown ? 50 : 100)).RoundN(), dx.RoundN());
    }

    static bool Overtravel(BRobotPose p1, BRobotPose p2) {
        var deg = p1.WristCS.RotationTo(p2.WristCS).Angle.R2D().RoundN();
        var pose = p1.Clone();
        // About one check per 6 degrees with at least two, e.g. 33 degrees gives 6; it stops at
        // the first overtravel found.
        var divs = Math.Max((deg + 3) / 6, 2);
        for (var i = 1; i <= divs; i++) {
            var p = p1.Interpolate(p2, (double)i / divs, ref pose);
            if (p.AnyOvertravel) return true;
        }
        return false;
    }
}
