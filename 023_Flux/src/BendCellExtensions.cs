/*
 * Extension helpers for bend-cell simulation: checks over a stage's robot steps (D-axis flips,
 * waypoint eligibility, error and warning counts), pose and gripper geometry (regrip station
 * positions, tilting out of overtravel, moving the grip onto a coplanar face), step-list editing,
 * and Lux drawing of cups, plane markers and camera boxes. The methods do not call each other in a
 * required order. Their only shared state is the fixed-phase set read by CanWaypoint and the
 * timestamp that throttles NormalizeGripPlane. Drawing methods set Lux.Color and put it back to
 * black when they finish.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Flux;

public static class BendCellExtensions {
    /// <summary>
    /// CanWaypoint rejects the phases listed here and accepts every other phase.
    /// </summary>
    private static readonly HashSet<EBPhase> sFixed = [
        EBPhase.PickContact,
        EBPhase.PickImage1,
        EBPhase.PickImage2,
        EBPhase.PickImage3,
        EBPhase.PickImage4,
        EBPhase.PickLBDeposit1,
        EBPhase.PickLBContact,
        EBPhase.JawContact,
        EBPhase.DownPinch,
        EBPhase.GaugeRetract,
        EBPhase.OverBending,
        EBPhase.Decompress,
        EBPhase.PressHold,
        EBPhase.SepContact,
        EBPhase.RegripLowerToStn,
        EBPhase.RegripGrip,
        EBPhase.DropRelease,
        ];
    /// <summary>
    /// Time of the last successful NormalizeGripPlane. It is static, so one success holds off every
    /// grip source for 0.1 s. The 1900 start value lets the first call through.
    /// </summary>
    private static DateTime sLastNormalize = new DateTime(1900, 1, 1);

    /// <summary>
    /// Reports whether any step turns the D axis by about 180 degrees from the step before it,
    /// unless the pose is symmetric under that turn or the phase is excused. It returns false for
    /// jaw grippers, and when steps of this stage or the previous one are not computed yet.
    /// </summary>
    public static bool AnyD180Rotate(this IBSimStage stage) {
        double lastA = 0;
        if( stage.Tech.Cell.UsingJawGripper ) {
            return false;
        }
        if( !stage.StepsComputed ) {
            return false;
        }
        var prev = stage.Tech.GetPrevSimStage(stage);
        if( prev != null ) {
            if( !prev.StepsComputed ) {
                return false;
            }
            // Seeds the comparison with the previous stage's last D angle, so a flip across the
            // stage boundary is caught. With no previous stage the seed stays 0, so a first step
            // at 180 counts as a flip.
            lastA = prev.Steps[^1].RobotPose().DAxis;
        }

        foreach( var step in stage.Steps ) {
            var pose = step.RobotPose();
            var a = pose.DAxis;
            // The test allows 0.5 degrees either way: a move from 10 to 190.4 gives 180.4 and
            // counts, while a move from 10 to 191 gives 181 and does not.
            if( (Math.Abs(lastA - a)).EQ(180, 0.5)
                && !pose.D180Symmetry && !D180RotateOK(stage, step) ) {
                return true;
            }
            lastA = a;
        }
        return false;

        // Phases where a half turn is accepted. Some are accepted outright; others only for a
        // regrip stage that is before deposit or after pickup, or for a forward-kinematic pose.
        bool D180RotateOK(IBSimStage stage, IBSimStep step) {
            switch( step.Phase ) {
                case EBPhase.PickImage1:
                case EBPhase.PickSecure:
                case EBPhase.JawSecure:
                case EBPhase.SepSecure1:
                    return true;
                // DropAloftFore is excused in every stage except one whose NavTag is "D1".
                case EBPhase.DropAloftFore when stage.NavTag != "D1":
                    return true;
            }
            if( step.Phase == EBPhase.RegripPreSafe1 && stage is BCRegrip { PreDeposit: true } ) {
                return true;
            }
            if( step.Phase == EBPhase.RegripPreSafe1 && stage is BCRegrip { PostPickup: true } ) {
                return true;
            }
            if( step.Phase == EBPhase.PreBendSafe && stage.NavTag == "1" && step.RobotPose().Kinematic == EKinematic.Forward ) {
                return true;
            }
            if( step.Phase == EBPhase.DropAloftAft && step.RobotPose().Kinematic == EKinematic.Forward ) {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Gives the left and right regrip station positions for this step. It takes one pair for the
    /// preceding step (the previous stage's final step when this is the stage's first) and one for
    /// this step, then blends each side with lie through Along.
    /// </summary>
    public static ImmutableArray<float> RegripStnPos(this IBSimStep step, IBSimStage stage, double lie = 1) {
        (float l, float r) GetRGStnPos(BWaypoint wp, IBSimStep st) {
            var fl = float.NaN;
            var fr = float.NaN;
            // While the phase holds the regrip part, a waypoint is ignored and the step's own
            // stored position is used.
            if( st.Phase.HoldingRegripPart(stage) ) {
                wp = null;
            }
            if( wp != null ) {
                fl = wp.RegripL;
                fr = wp.RegripR;
            }
            // A waypoint value of NaN means the waypoint does not set that side, so the step's
            // stored position is used for it.
            if( fl.IsNaN() ) {
                fl = st.RegripStnPos[0];
            }
            if( fr.IsNaN() ) {
                fr = st.RegripStnPos[1];
            }
            return (fl, fr);
        }
        stage.Waypoints.TryGetValue(step.Phase, out var wpOut);
        var ix = stage.Steps.IndexOf(step);
        BWaypoint wpIn;
        IBSimStep stOut;
        if( ix > 0 ) {
            stOut = stage.Steps[ix - 1];
            stage.Waypoints.TryGetValue(stOut.Phase, out wpIn);
        } else {
            ix = stage.Tech.Stages.IndexOf(stage);
            if( ix > 0 ) {
                var prev = stage.Tech.Stages[ix - 1];
                stOut = prev.Steps.Final();
                prev.Waypoints.TryGetValue(stOut.Phase, out wpIn);
            } else {
                // For the first step of the first stage both ends are this step, so the blend
                // works from one position pair.
                stOut = step;
                wpIn = wpOut;
            }
        }
        var (locLout, locRout) = GetRGStnPos(wpIn, stOut);
        var (locLin, locRin) = GetRGStnPos(wpOut, step);
        var locLfinal = lie.Along(locLout, locLin);
        var locRfinal = lie.Along(locRout, locRin);
        return [locLfinal, locRfinal];
    }

    /// <summary>
    /// Picks the one of four unit shifts (+X, +Y, -X, -Y in the gripper hold frame) whose resulting
    /// wrist movement points most nearly along worldShift, judged by cosine. On a tie the earlier
    /// candidate wins, because the comparison is strict.
    /// </summary>
    public static Vector3 GetGripperAdjustDir(this BRobotPose rpose, Vector3 worldShift) {
        Matrix3 GetWristXfm(BRobotPose rp, Matrix3 gripperXfm) {
            return rp.GripperPlane == null
                ? rp.TipToWrist * gripperXfm * rp.Cell.Tech.Model.ToHandleCS * rp.PartXfm
                : rp.TipToWrist * gripperXfm * rp.GripperPlane.ToHandleCS * rp.Sheet[rp.GripperPlane].Xfm * rp.PartXfm;
        }
        var gripperXfm = rpose.GripperHoldXfm;
        var gxfm = gripperXfm;
        var withPt = rpose.WristPt;
        // With no part held, the wrist transform is built from an identity grip, and the reference
        // wrist point is taken from that same transform so the shifts are measured consistently.
        if( !rpose.Holding ) {
            gxfm = Matrix3.Identity;
            withPt = Point3.Zero * GetWristXfm(rpose, gxfm);
        }
        var adjustment = Vector3.XAxis;
        // Starts below any possible cosine so the first candidate is always taken.
        var bestCosine = -2.0;
        foreach( var delta in new[] { Vector3.XAxis, Vector3.YAxis, -Vector3.XAxis, -Vector3.YAxis } ) {
            var testXfm = gxfm * Matrix3.Translation(delta);
            var wristXfm = GetWristXfm(rpose, testXfm);
            var wristShift = Point3.Zero * wristXfm - withPt;
            var cos = wristShift.CosineTo(worldShift);
            if( cos > bestCosine ) {
                bestCosine = cos;
                adjustment = delta;
            }
        }
        return adjustment;
    }

    /// <summary>
    /// Tilts a pose that is in overtravel about X, trying 1 to 30 degrees. The tilt goes positive
    /// for wrist down and negative otherwise. If no angle clears the overtravel, the pose is
    /// returned unchanged.
    /// </summary>
    public static BRobotPose TiltGripper(this BRobotPose pose) {
        if( !pose.AnyOvertravel ) {
            return pose;
        }
        var dir = pose.WristDown ? 1 : -1;
        var origBound = pose.GetGripperBound();
        for( var amt = 1; amt <= 30; amt++ ) {
            if( !Tilted(amt * dir).AnyOvertravel ) {
                // Three extra degrees of margin are added: if 5 degrees is the first tilt to
                // clear, the pose is tilted 8 degrees.
                return Tilted((amt + 3) * dir);
            }
        }

        return pose;

        // After rotating, moves the pose so the gripper bound's YMax and ZMin (ZMax when the wrist
        // is up) stay where they were before the tilt.
        BRobotPose Tilted(int degrees) {
            var res = pose.XRotated(degrees);
            var resBound = res.GetGripperBound();
            var yDelta = origBound.YMax - resBound.YMax;
            var zDelta = origBound.ZMin - resBound.ZMin;
            if( pose.WristUp ) {
                zDelta = origBound.ZMax - resBound.ZMax;
            }
            res = res.Moved(0, yDelta, zDelta);
            return res;
        }
    }

    public static bool CanWaypoint(this IBSimStep step) {
        // A Bending step may take a waypoint only when its operation regrips during the bend;
        // every other step follows its phase.
        return step.Phase == EBPhase.Bending ? step.Op.RegripDuringBend : step.Phase.CanWaypoint();
    }

    public static bool CanWaypoint(this EBPhase phase) {
        return !sFixed.Contains(phase);
    }

    /// <summary>
    /// In testing mode, appends the step's phase after the first ';' of the code line. For example,
    /// "A; B" in phase Bending becomes "A; | Bending B". With no ';' the index is -1, so the phase
    /// text is placed at the start.
    /// </summary>
    public static string CommentCode(this IBSimStep step, string code) {
        if( BA.Testing ) {
            var ix = code.IndexOf(';');
            code = code[..(ix + 1)] + $" | {step.Phase}" + code[(ix + 1)..];
        }
        return code;
    }

    public static void DrawPlaneMarker(this BendTech tech, E3Plane plane) {
        if( plane != null ) {
            Lux.Color = Color32.Blue;
            var lie = tech.Frame.Lie;
            var step = tech.SimStep;
            var pose = step.RobotPose(lie);
            var xfm = pose.Sheet[plane].Xfm * pose.PartXfm;
            var cs = plane.HandleCS * xfm;
            var ray = Lux.GetRay();
            // When the plane's Z axis opposes the view ray, the marker moves by the thickness
            // along Z and its X is negated, so it shows on the other face of the sheet.
            if( cs.VecZ.Opposing(ray.End - ray.Start) ) {
                cs.Org += cs.VecZ * tech.Thickness;
                cs.VecX = -cs.VecX;
            }
            var (w, h) = plane.TrueShape[0].Bound.Size;
            // Marker size is a ninth of the plane's smaller side, capped at 20: a 90 by 300
            // outline gives 10.
            Lux.DrawMarker(EMarker2D.Flower122, cs, Math.Min(20, Math.Min(w, h) / 9));
            Lux.Color = Color32.Black;
        }
    }

    public static void DrawGripperRings(this BendTech tech) {
        var cell = tech.Cell;
        if( cell.Gripper is not BCupGrip gripper ) {
            return;
        }
        var pts = new List<Point3>();
        var pose = tech.SimStep.RobotPose(tech.Frame.Lie);

        var wcs = pose.WristCS;
        var zThick = tech.Thickness;

        // Die height used for the cup test below; stages that are not bend operations use 100.
        var dieZ = 100.0;
        if( tech.SimStage is BendOp bend ) {
            dieZ = bend.DieHeight;
        }

        var cfg = (BCupGripConfig)cell.Pickup.GripConfig;
        var cupHeight = BSuctionCup.Get(cfg.CupType[0])?.Height ?? gripper.Cup.Height;

        using( new LuxNoHLR() ) {
            // Cups are always drawn for a flexi gripper. Other cup grippers show them only with
            // the wrist up and the wrist origin within 1 of the die height less the cup height and
            // ZCup.
            if( gripper is BFlexiGripper
               || (pose.WristUp && (wcs.Org.Z).EQ(dieZ - cupHeight - gripper.ZCup, 1)) ) {
                // Draw Cup positions
                Lux.Color = Color32.DarkGreen;
                var cupPos = gripper.GetCupPos(tech.SimStep.RobotPose().GripperArgs.ToArray());
                for( var i = 0; i < cupPos.Length; i++ ) {
                    var tp = cupPos[i];
                    var p = tp;
                    var type = cfg.CupType[i];
                    var cup = BSuctionCup.Get(type) ?? gripper.Cup;
                    // Each cup sits at its X/Y offset in the wrist frame, lifted along the wrist Z
                    // by the cup height, ZCup and sheet thickness.
                    var ppt = wcs.Org + wcs.VecX * p.X + wcs.VecY * p.Y + wcs.VecZ * (cupHeight + gripper.ZCup + zThick);
                    Lux.DrawPline(cup.FootprintP, new CoordSystem(ppt, wcs.VecX, wcs.VecY));
                    pts.Add(ppt);
                }
                Lux.Draw(EDraw.X, pts);
                pts.Clear();
            }

            if( tech.SimStage is BCRegrip regrip ) {
                // Draw RG
                Lux.Color = Color32.DarkBlue;
                var leaks = regrip.RGLeaking;
                // The leak flags run across all stations' pins in drawing order, so this index
                // keeps counting over stations. Pins past the end of the array are treated as not
                // leaking.
                var leakix = 0;
                foreach( var item in cell.RegripStns ) {
                    var cup = BSuctionCup.SafeGet(item.CupTypes[0]);
                    var args = item.Args;
                    var stn = (BRegripStn)item.Item;
                    var cupRadius = cup.Radius;
                    var cupPline = cup.FootprintP;
                    var pos = stn.GetZTop(item);
                    var testPos = tech.SimStep.RegripStnPos(tech.SimStage, tech.Frame.Lie);
                    if( !testPos.IsDefaultOrEmpty ) {
                        var loc = testPos[stn.Right ? 1 : 0];
                        for( var ix = 0; ix < stn.YPins.Length; ix++ ) {
                            var p = stn.GetArmPos(args, ix);
                            if( !p.IsNil ) {
                                var ccs = new CoordSystem(Geo.P3(p.X + loc, p.Y, pos + zThick));
                                Lux.DrawPline(cupPline, ccs);
                                var leaked = leakix < leaks.Length && leaks[leakix];
                                if( leaked ) {
                                    var o = ccs.Org;
                                    // Dividing the radius by about the square root of 2 keeps the
                                    // ends of the leak cross on the cup's circle.
                                    var dim = cupRadius / 1.414;
                                    Lux.Draw(EDraw.Line, [
                                        new Point3(o.X - dim, o.Y - dim, o.Z), new Point3(o.X + dim, o.Y + dim, o.Z),
                                        new Point3(o.X - dim, o.Y + dim, o.Z), new Point3(o.X + dim, o.Y - dim, o.Z),
                                    ]);
                                }
                                pts.Add(ccs.Org);
                                leakix++;
                            }
                        }
                    }
                }
                Lux.Draw(EDraw.X, pts);
                pts.Clear();
            }
        }
        Lux.Color = Color32.Black;
    }

    public static void DrawCameraPos(this IImageRecogSrc src, int index, bool forReport) {
        var recogs = src.Recogs;
        // For a report the part stands at the origin, raised 5 thicknesses in Z; otherwise it uses
        // the imaging transform.
        var mat = forReport ? Matrix3.Identity * Matrix3.Translation(0, 0, 5.0 * src.Thickness) : src.ImagingPartXfm;
        var cs = CoordSystem.World;
        var lensPoint = cs + (Vector3)(Point3)src.Images[index].Focus;
        var highRecPoint = cs + (Vector3)(Point3)src.Images[index].HRPoint;
        cs = cs * mat;
        lensPoint = lensPoint * mat;
        highRecPoint = highRecPoint * mat;

        Lux.Color = Color32.Blue;
        if( !forReport ) {
            Lux.DrawMarker(EMarker2D.Cross122, cs, 20);
            Lux.Draw(EDraw.Polyline, new[] { cs.Org, lensPoint.Org, highRecPoint.Org });
        }

        Lux.Color = Color32.Blue;
        // Box around screen area
        var size = src.ImagingSize;
        // Moving the lens point back by the imaging area's midpoint and then adding its min and
        // max places the box's centre on the lens point.
        var pts = lensPoint.Org.Move(-size.Midpoint.X, -size.Midpoint.Y, 0);
        Point3[] box = Geo.P3([
            pts.X + size.XMin, pts.Y + size.YMin, pts.Z,
            pts.X + size.XMax, pts.Y + size.YMin, pts.Z,
            pts.X + size.XMax, pts.Y + size.YMax, pts.Z,
            pts.X + size.XMin, pts.Y + size.YMax, pts.Z,
        ]);
        Lux.Draw(EDraw.Loop, box);

        // Corners
        Lux.Draw(EDraw.Polyline, new[] { box[0].Move(10, -20, 0), box[0].Move(-20, -20, 0), box[0].Move(-20, 10, 0) });
        Lux.Draw(EDraw.Polyline, new[] { box[1].Move(-10, -20, 0), box[1].Move(20, -20, 0), box[1].Move(20, 10, 0) });
        Lux.Draw(EDraw.Polyline, new[] { box[2].Move(-10, 20, 0), box[2].Move(20, 20, 0), box[2].Move(20, -10, 0) });
        Lux.Draw(EDraw.Polyline, new[] { box[3].Move(10, 20, 0), box[3].Move(-20, 20, 0), box[3].Move(-20, -10, 0) });

        // High rec position
        var hrPos = highRecPoint.Org;
        Lux.Draw(EDraw.Line, [
            hrPos.Move(-5, 0, 0), hrPos.Move(5, 0, 0),
            hrPos.Move(0, -5, 0), hrPos.Move(0, 5, 0),
        ]);

        // Lens positions
        Lux.DrawMarker(EMarker2D.Origin122, lensPoint, 5);
        if( !forReport ) {
            Lux.DrawMarker(EMarker2D.Origin122, highRecPoint, 4);
            Lux.DrawMarker(EMarker2D.Origin122, highRecPoint, 3);
        }

        Lux.Color = Color32.Black;
    }

    /// <summary>
    /// Returns the stage that supplies the grip, or null for a non-robotic tech or a stage not in
    /// the list. It searches back from this stage and takes the first stage that is a grip source.
    /// It also accepts an earlier bend whose embedded regrip is set.
    /// </summary>
    public static IGripSource GetGripSource(this IBSimStage stage, EBPhase phase = EBPhase.Nil) {
        var btech = stage.Tech;
        if( !btech.Robotic ) {
            return null;
        }
        var stages = btech.Stages;
        var stageIx = stages.IndexOf(stage);
        if( stageIx == -1 ) {
            return null;
        }

        // A phase at or after the regrip grip inside this bend means the embedded regrip already
        // holds the part.
        if( phase != EBPhase.Nil && stage is BendOp { EmbedRegrip: { } rg } bop
            && phase.IsOrAfterRegripGrip(stage) ) {
            return rg;
        }

        for( var ix = stageIx; ix >= 0; ix-- ) {
            if( stages[ix] is IGripSource gs ) {
                return gs;
            }
            // Only bends before this stage count here; this stage's own embedded regrip is used
            // only by the phase check above.
            if( ix < stageIx && stages[ix] is BendOp { EmbedRegrip: { } rg2 } ) {
                return rg2;
            }
        }

        return null;
    }

    /// <summary>
    /// Masking copies the stage's current error bits into the suppression masks; unmasking clears
    /// both masks. Each loop stops once no error bits remain and runs at most ten passes.
    /// </summary>
    public static void MaskErrors(this IBSimStage stage, bool mask) {
        if( mask ) {
            stage.Suppressed = EBStatus.OK;
            stage.CSuppressed = EBCStatus.OK;
            for( var i = 0; i < 10; i++ ) {
                var remain = stage.State & EBStatus.AllErrors;
                if( remain is 0 ) {
                    break;
                }
                stage.Suppressed |= remain;
            }
            for( var i = 0; i < 10; i++ ) {
                var remainC = stage.CState & EBCStatus.AllErrors;
                if( remainC is 0 ) {
                    break;
                }
                stage.CSuppressed |= remainC;
            }
        } else {
            stage.Suppressed = EBStatus.OK;
            stage.CSuppressed = EBCStatus.OK;
        }
    }

    /// <summary>
    /// Counts the set error bits in State and CState. With ignoreUnfixable, State is first
    /// restricted to the listed flags and CState to a fixed bit mask.
    /// </summary>
    public static int ErrorCount(this IBSimStage stage, bool ignoreUnfixable = false) {
        var state = stage.State;
        var cstate = stage.CState;
        if( ignoreUnfixable ) {
            state &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess
                | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchExcess | EBStatus.PunchOverhang
                | EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.HoleNearFlex | EBStatus.DieProcess | EBStatus.DieExcess
                | EBStatus.NoHemmingBar | EBStatus.DieOverhang
                | EBStatus.RamCrash | EBStatus.BedCrash | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort
                | EBStatus.BendGuardCrash | EBStatus.FloorCrash | EBStatus.FrameCrash
                | EBStatus.BGMissing | EBStatus.BGCrash | EBStatus.BGCrashAtPinch | EBStatus.BGSingle | EBStatus.BGPunchCrash
                | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.BGCrashTransition
                | EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash
                | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.BGACBCrash
                | EBStatus.ACBCrash | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBOneLaserUsed
                | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap
                | EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash
                ;
            cstate &= (EBCStatus)18446457788352692223ul;
        }
        return ((ulong)state & 227428515767630847ul).BitCount() + ((ulong)cstate & 22489326277361599ul).BitCount();
    }

    public static bool TwoParts(this EBDeposit pattern) {
        return pattern is EBDeposit.TR_L or EBDeposit.TL_R or EBDeposit.CL_R or EBDeposit.CR_L;
    }

    public static bool IsBumping(this BRouting routing) {
        return routing.Out is BRouting.EOut.BumpForward or BRouting.EOut.BumpBackward or BRouting.EOut.HugBump;
    }

    /// <summary>
    /// Inserts a custom step after each step whose phase anchors a waypoint with a nonzero Delta.
    /// It returns false, leaving the list untouched, when there are no waypoints or none has a
    /// nonzero Delta.
    /// </summary>
    public static bool InsertCustom(this List<IBSimStep> steps, IBSimStage stage, Dictionary<EBPhase, BWaypoint> waypoints) {
        if( waypoints == null || !waypoints.Any(a => a.Value.Delta != 0) ) {
            return false;
        }
        // Walking from the end means insertions land after the current index, so steps not yet
        // visited keep their positions.
        for( var ix = steps.Count - 1; ix >= 0; ix-- ) {
            var step = steps[ix];
            // Each custom step goes in at ix + 1, in front of the one inserted before it. Ordering
            // by descending Delta therefore leaves them in ascending order: deltas 2 and 1 end up
            // as 1 then 2.
            var customs = waypoints.Values.Where(a => a.Anchor == step.Phase && a.Delta != 0).OrderBy(a => -a.Delta).ToList();
            if( customs.Count > 0 ) {
                foreach( var cust in customs ) {
                    steps.Insert(ix + 1, new BCustomSimStep(stage, step, cust));
                }
            }
        }
        // Indices have shifted, so every step re-links its previous step.
        steps.ForEach(a => a.ResetPrev());
        return true;
    }

    /// <summary>
    /// True only when every bit of mask is set; an empty mask is always true.
    /// </summary>
    public static bool Has(this EBCStatus flags, EBCStatus mask) {
        return (flags & mask) == mask;
    }

    /// <summary>
    /// Moves the grip onto another face of the sheet when that face is coplanar with the current
    /// grip face and contains the tool tip. The hold transform is adjusted so the grip stays put.
    /// Calls within 0.1 s of the last success do nothing.
    /// </summary>
    public static bool NormalizeGripPlane(this IGripSource source, BRobotPose pose) {
        if( DateTime.Now < sLastNormalize + TimeSpan.FromSeconds(0.1) ) {
            return false;
        }
        var sheet = pose.Sheet;
        var oldPlane = source.GripperPlane;
        var oldxfm = source.GripperHoldXfm;
        var planeDef = oldPlane.GetMidPlaneDef(sheet[oldPlane].Xfm);
        var partCS = Matrix3.From(pose.TipCS);

        E3Plane newPlane = null;
        foreach( var ent in sheet.Entries ) {
            if( ent.Ent is E3Plane plane ) {
                var dist = plane.GetMidPlaneDef(ent.Xfm);
                // Coplanar here means normals parallel or opposed within a cosine of 0.0001, and
                // mid-planes less than 0.01 apart.
                if( Math.Abs(dist.Normal.CosineToAlreadyNormalized(planeDef.Normal)).EQ(1, 0.0001)
                   && planeDef.Dist(dist.Snap(Point3.Zero)).IsZero(0.01) ) {
                    var pline =
                        (plane.TrueShape[0].DiscretizeP(0.2) * (plane.Xfm * ent.Xfm * pose.PartXfm * partCS)).Close().EnsureCCW();
                    // The face outline is mapped into the tip frame, so testing for the 2D origin
                    // asks whether the tip lies on that face.
                    if( pline.QContains(Point2.Zero) ) {
                        newPlane = plane;
                        break;
                    }
                }
            }
        }

        if( newPlane != null && newPlane != oldPlane ) {
            // Undoes the old face's handle and entry transforms and applies the inverses for the
            // new face, so the grip keeps the same place and orientation.
            var newxfm = oldxfm * oldPlane.ToHandleCS * sheet[oldPlane].Xfm
                * sheet[newPlane].Xfm.GetInverse() * newPlane.ToHandleCS.GetInverse();
            source.GripperPlane = newPlane;
            source.GripperHoldXfm = newxfm;
            sLastNormalize = DateTime.Now;
            return true;
        }
        return false;
    }

    public static int WarningCount(this IBSimStage stage) {
        // Counts the set bits of State and CState that fall under fixed warning masks.
        return ((ulong)stage.State & 18217063723764286464ul).BitCount() + ((ulong)stage.CState & 256733850082738176ul).BitCount();
    }

    public static bool IsIKBroken(this BRobotPose pose) {
        // A pose whose second, third and fourth axes are all zero is reported as a broken
        // inverse-kinematics result.
        return pose.Axes.Skip(1).Take(3).All(a => a.IsZero());
    }
}
