/*
 * Computes the error and warning flags of one bend operation for the press brake, the tooling, the
 * backgauge, the robot gripper and the sheet geometry. Most checks are lazily cached: a property
 * tests the flag's validity bit in mValid, computes the result only when that bit is clear, stores
 * it with Set and reads it back with IsSet. Crash flags are filled by CrashTest, which runs
 * RunCrashTests for the requested EBStatus bits. Some properties read others only to fill shared
 * flags, so their results depend on that evaluation order. Skipped operations report false for
 * most checks.
 */
using static Flux.MathNames;
using System;
using System.Collections.Generic;
using Flux.Hula;
using System.Linq;
using static Flux.BendOp;
using static Flux.DoubleExtensions;
using static Flux.IntExtensions;
using static System.Linq.ImmutableArrayExtensions;
using System.Collections.Immutable;

namespace Flux
{
    public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
    {
        /// <summary>
        /// Only robotic cells run this crash test; on other machines the property is false and no
        /// test runs.
        /// </summary>
        public bool ErrRobotACBLaserCrash => Owner.Robotic && CrashTest(EBCStatus.RobotACBLaser);

        public bool ErrGripperACBLaserCrash => Owner.Robotic && CrashTest(EBCStatus.GripperACBLaser);

        public bool ErrRobotStroke => Owner.Robotic && CrashTest(EBCStatus.RobotStroke);
        /// <summary>
        /// Unlike the other crash properties, this one answers false before testing when the
        /// operation is skipped, has no ACB (mACB is null), or its first phase entry is positive.
        /// </summary>
        public bool ErrACBCrash
        {
            get
            {
                if (IsSkipped || mACB == null || mPhases[0] > 0)
                {
                    // Marking the flag valid while clearing its bit below makes later reads and
                    // crash runs see a settled "no ACB crash" result instead of recomputing it.
                    mValid|= EBStatus.ACBCrash;
                    // The mask lists every status bit except ACBCrash, so the AND keeps all other
                    // stored results and clears only the ACBCrash bit.
                    mStat &= (EBStatus.PunchMissing
                    | EBStatus.PunchCrash
                    | EBStatus.PunchSpan
                    | EBStatus.PunchDieCrash
                    | EBStatus.PunchProcess
                    | EBStatus.SensorOnEdge
                    | EBStatus.SensorsTooClose
                    | EBStatus.PunchOverload
                    | EBStatus.PunchExcess
                    | EBStatus.PunchOverhang
                    | EBStatus.DieMissing
                    | EBStatus.DieCrash
                    | EBStatus.DieSpan
                    | EBStatus.FlangeTooNarrow
                    | EBStatus.HoleNearFlex
                    | EBStatus.DieProcess
                    | EBStatus.DieOverload
                    | EBStatus.DieExcess
                    | EBStatus.NoHemmingBar
                    | EBStatus.DieOverhang
                    | EBStatus.RamCrash
                    | EBStatus.BedCrash
                    | EBStatus.BendTooLong
                    | EBStatus.BendTooAcute
                    | EBStatus.ToolTooShort
                    | EBStatus.MCOverload
                    | EBStatus.BendGuardCrash
                    | EBStatus.FloorCrash
                    | EBStatus.FrameCrash
                    | EBStatus.BGMissing
                    | EBStatus.BGCrash
                    | EBStatus.BGCrashAtPinch
                    | EBStatus.BGSingle
                    | EBStatus.BGPunchCrash
                    | EBStatus.BGDieCrash
                    | EBStatus.BGDieWingCrash
                    | EBStatus.BGStroke
                    | EBStatus.BGPoor
                    | EBStatus.BGVeryPoor
                    | EBStatus.BGCrashTransition
                    | EBStatus.Skipped
                    | EBStatus.OverbendCrash
                    | EBStatus.TippingBack
                    | EBStatus.Fractured
                    | EBStatus.SelfCrash
                    | EBStatus.NoACB
                    | EBStatus.ACBFlange
                    | EBStatus.ACBOffRange
                    | EBStatus.ACBHole
                    | EBStatus.ACBReference
                    | EBStatus.BGACBCrash
                    | EBStatus.ACBLaserCrash
                    | EBStatus.ACBLengthLow
                    | EBStatus.ACBLengthVeryLow
                    | EBStatus.ACBOneLaserUsed
                    | EBStatus.ClampCrash
                    | EBStatus.ToolNotClamped
                    | EBStatus.AdapterGap
                    | EBStatus.BACrash
                    | EBStatus.BAMissing
                    | EBStatus.BAPoor
                    | EBStatus.SSCrash
                    | EBStatus.SSBGCrash);
                    return false;
                }

                // For the normal case the ACB crash is computed by the shared crash runner.
                return CrashTest(EBStatus.ACBCrash); 
            }
        }
        public bool ErrBedCrash => CrashTest(EBStatus.BedCrash);

        /// <summary>
        /// The full backgauge test runs at every lie. Its result also fills BGCrashTransition,
        /// which ErrBGCrashTransition relies on.
        /// </summary>
        public bool ErrBGCrash
        {
            get
            {
                if (IsSkipped) return false;
                // Recomputation is gated by the validity of OldCrash rather than BGCrash, so the
                // backgauge test reruns only while that bit is invalid.
                if (!IsValid(EBStatus.OldCrash))
                {
                    CrashTestAtEveryLie(BendOp.ECrashTest.BG);
                }
                return IsSet(EBStatus.BGCrash);
            }
        }
        /// <summary>
        /// Has no test of its own. Reading ErrBGCrash first makes sure the backgauge lie test has
        /// run and set or cleared the transition bit.
        /// </summary>
        public bool ErrBGCrashTransition
        {
            get
            {
                _ = ErrBGCrash;
                return IsSet(EBStatus.BGCrashTransition);
            }
        }

        public bool ErrBGDieCrash => CrashTest(EBStatus.BGDieCrash);

        public bool ErrBGACBCrash => CrashTest(EBStatus.BGACBCrash);
        /// <summary>
        /// Combines backgauge, backgauge-tool, ACB and swivel-unit crash results. Each underlying
        /// test is triggered first, so the final reads see current values.
        /// </summary>
        public bool ErrBGorBGToolCrash
        {
            get
            {
                if (IsSkipped) return false;
                if (!IsValid(EBStatus.BGCrash))
                {
                    // Recomputation here is gated by the BGCrash validity bit, unlike ErrBGCrash,
                    // which checks OldCrash.
                    CrashTestAtEveryLie(BendOp.ECrashTest.BG);
                }
                // The return values of these two calls are ignored. They run only to fill the
                // status bits read on the next line.
                CrashTest(EBStatus.BGPunchCrash | EBStatus.BGDieCrash | EBStatus.BGACBCrash);
                CrashTest(EBCStatus.BGSwivelUnit);
                return IsSet(EBStatus.BGCrash | EBStatus.BGPunchCrash | EBStatus.BGDieCrash | EBStatus.BGACBCrash)
                     || IsSet(EBCStatus.BGSwivelUnit);
            }
        }
        /// <summary>
        /// Only coining bends can raise this. It is set when any die mount that overlaps a bend
        /// span, after the spans are shifted by MappingPt.X, carries a tool that is not a coining
        /// tool.
        /// </summary>
        public bool ErrDieProcess
        {
            get
            {
                if (IsSkipped)
                {
                    return false;
                }
                if ((mValid&EBStatus.DieProcess)==0)
                {
                    bool wrap = false;
                    if (IsCoining)
                    {
                        // The bend spans are moved by MappingPt.X into the same frame as the mount
                        // XSpan values before the overlap test.
                        List<DRange> spans = XSpans.Select(a => a.Translated(MappingPt.X)).ToList();
                        foreach (BendMount mount in DieMounts)
                        {
                            if (spans.Any(a => a.Overlaps(mount.XSpan)))
                            {
                                if (!mount.Tool.IsCoining) wrap = true;
                            }
                        }
                    }

                    Set(EBStatus.DieProcess, wrap);
                }
                return IsSet(EBStatus.DieProcess);
            }
        }

        /// <summary>
        /// Warns when any die mount, or any adapter mount that Setup lists for it, reports
        /// HasExcess. The mount itself is appended after its adapters, so both are checked.
        /// </summary>
        public bool WarnDieExcess
        {
            get
            {
                if (IsSkipped)
                {
                    return false;
                }
                if ((mValid&EBStatus.DieExcess)==0)
                {
                    bool warn = DieMounts.SelectMany(a => Setup.GetAdapterMounts(a).Concat(a)).Any(a => a.HasExcess);
                    Set(EBStatus.DieExcess, warn);
                }
                return IsSet(EBStatus.DieExcess);
            }
        }

        /// <summary>
        /// This is the punch-side twin of WarnDieExcess, checking punch mounts and their adapter
        /// mounts for HasExcess.
        /// </summary>
        public bool WarnPunchExcess
        {
            get
            {
                if (IsSkipped)
                {
                    return false;
                }
                if ((mValid & EBStatus.PunchExcess) == 0)
                {
                    bool warn = PunchMounts.SelectMany(a => Setup.GetAdapterMounts(a).Concat(a)).Any(a => a.HasExcess);
                    Set(EBStatus.PunchExcess, warn);
                }
                return IsSet(EBStatus.PunchExcess);
            }
        }
        /// <summary>
        /// Warns when a suction cup, at the start of the bending phase, comes within 5.1 of the die
        /// face along Y. Only robotic, non-skipped operations whose wrist Z axis has a positive Z
        /// component are checked.
        /// </summary>
        public bool WarnGripperNearDie
        {
            get
            {
                if (IsSkipped || !Owner.Robotic)
                {
                    return false;
                }
                if (!IsValid(EBCStatus.GripperNearDie))
                {
                    bool warn = false;
                    CoordSystem csWrist = this[EBPhase.Bending].RobotPose(0).WristCS;
                    if (csWrist.VecZ.Z > 0)
                    {
                        BCupGrip gripper = Owner.Cell.Gripper as BCupGrip;
                        if (gripper != null)
                        {
                            // The die face starts at 0 and only moves down through Math.Min, so it
                            // never ends above 0. With no die mounts, 0 is the face used.
                            double dieFaceY = 0;
                            BCupGripConfig config = (BCupGripConfig)GripSource?.GripConfig;
                            foreach (BendMount mount in DieMounts)
                            {
                                Bound2 bound = new Bound2(mount.Tool.Shape);
                                // A flipped die is measured from the negated maximum X of its
                                // profile bound, and an unflipped one from the minimum X. Both are
                                // added to the mount's Y.
                                double y = mount.MountPt.Y + (mount.IsFlipped ? -bound.XMax : bound.XMin);
                                dieFaceY = Math.Min(dieFaceY, y);
                            }
                            Point2[] positions = gripper.GetCupPos(GripperArgs.ToArray());
                            for (int i = 0; i < positions.Length; i++)
                            {
                                // Every cup defaults to the gripper's first cup type. A config
                                // that covers index i can switch the type per cup, or skip the cup
                                // entirely when its CupState is 2.
                                string cupTypeName = gripper.CupType[0];
                                if (config != null && i < config.CupType.Length)
                                {
                                    if (config.CupState[i] == 2)
                                    {
                                        continue;
                                    }
                                    cupTypeName = config.CupType[i];
                                }
                                Point2 pos = positions[i];
                                Point3 cupPos = csWrist.Org + csWrist.VecX * pos.X + csWrist.VecY * pos.Y;
                                // The cup centre is moved by the radius of its cup type, so the
                                // test uses the edge of the cup. For example, with a die face at
                                // -20, a centre at -16 and a radius of 3 the edge is at -13, which
                                // is above -25.1, so the warning is set.
                                cupPos.Y += BSuctionCup.SafeGet(cupTypeName).Radius;
                                if (cupPos.Y > dieFaceY - 5.1)
                                {
                                    warn = true;
                                    break;
                                }
                            }
                        }
                    }
                    Set(EBCStatus.GripperNearDie, warn);
                }
                return IsSet(EBCStatus.GripperNearDie);
            }
        }
        /// <summary>
        /// Short-circuits: the crash test for robot-near-table runs only for non-skipped robotic
        /// operations on machines that have an ACB laser.
        /// </summary>
        public bool WarnRobotNearTable => !IsSkipped && Owner.Robotic && Owner.BMachine.HasACBLaser && CrashTest(EBCStatus.RobotNearTable);

        /// <summary>
        /// The overload check applies only to bend kinds listed in sToolOverloadChecks. It is an
        /// error when the linear force exceeds the die's maximum load. Skipped or unlisted
        /// operations cache false.
        /// </summary>
        public bool ErrDieOverload
        {
            get
            {
                if (!IsValid(EBStatus.DieOverload))
                {
                    bool err = false;
                    if (!IsSkipped && sToolOverloadChecks.Contains(mKind)) err = DieMaxLoad < LinearForce;
                    Set(EBStatus.DieOverload, err);
                }
                return IsSet(EBStatus.DieOverload);
            }
        }
        public bool ErrBGPunchCrash => CrashTest(EBStatus.BGPunchCrash);

        public bool ErrDieCrash => CrashTest(EBStatus.DieCrash);
        /// <summary>
        /// Errors when part of the bend line is left uncovered by dies for longer than the allowed
        /// overhang. Half-tandem setups never report it.
        /// </summary>
        public bool ErrDieSpan
        {
            get
            {
                if (IsSkipped) return false;
                if ((mValid & EBStatus.DieSpan) == 0)
                {
                    // The allowed gap is BendToolShorterBy, with a floor of 2.5, plus a tiny
                    // epsilon. For BendToolShorterBy 1 the limit is 2.5, so a 3-long uncovered
                    // stretch errors and a 2.5-long one does not.
                    double overhang = Math.Max(Settings.BendToolShorterBy, 2.5) + 1e-6;
                    List<DRange> spans = UnmergedXSpans.Select(a => a.Translated(MappingPt.X)).ToList();
                    // DRange.Subtract removes each die's span from the list in place, leaving only
                    // the stretches of the bend that no die covers.
                    foreach (BendMount mount in DieMounts) DRange.Subtract(spans, mount.XSpan);
                    bool err = spans.Any(a => a.Length > overhang) && !Owner.IsHalfTandem;
                    Set(EBStatus.DieSpan, err);
                }
                return IsSet(EBStatus.DieSpan);
            }
        }

        public bool ErrDieOrBedCrash => CrashTest(EBStatus.DieCrash | EBStatus.BedCrash);

        /// <summary>
        /// The result is cached even when skipped. The rotation is tested only for robotic tech,
        /// through AnyD180Rotate.
        /// </summary>
        public bool ErrD180Rotate
        {
            get
            {
                if (!IsValid(EBCStatus.D180Rotate))
                {
                    Set(EBCStatus.D180Rotate, !IsSkipped && Tech.Robotic && this.AnyD180Rotate());
                }
                return IsSet(EBCStatus.D180Rotate);
            }
        }
        /// <summary>
        /// Flags an impossible inverse-kinematics case for robotic operations. The grip plane, or
        /// the model baseplane when no grip source exists, must have a thickness vector with zero X
        /// once it is mapped into machine coordinates by the zero pose sheet.
        /// </summary>
        public bool ErrImpossibleIK
        {
            get
            {
                if (!IsValid(EBCStatus.ImpossibleIK))
                {
                    bool err = false;
                    if (!IsSkipped && Owner.Robotic)
                    {
                        E3Plane plane = GripSource?.GripperPlane ?? Owner.Model.Baseplane;
                        // The zero test uses a tolerance of 1/10000. An X component of 0.0002
                        // therefore counts as an error.
                        err = !(plane.ThickVector * ZeroPoseSheet[plane].XfmToMC).X.IsZero(1/10000.0);
                    }
                    Set(EBCStatus.ImpossibleIK, err);
                }
                return IsSet(EBCStatus.ImpossibleIK);
            }
        }
        /// <summary>
        /// Shared path for crash flags: it runs the crash tests for the given EBStatus bits, passes
        /// EBCStatus.OK for the other flag family, and reads the requested bits back. Skipped
        /// operations return false without testing.
        /// </summary>
        private bool CrashTest(EBStatus eb)
        {
            if (IsSkipped) return false;
            RunCrashTests(eb, EBCStatus.OK);
            return IsSet(eb);
        }

        public bool ErrFloorCrash => CrashTest(EBStatus.FloorCrash);

        /// <summary>
        /// Detects a bend whose flexes do not lie on one straight line in the zero pose. Only
        /// multi-flex, non-Z, single-sheet operations within the owner's operation count are
        /// tested.
        /// </summary>
        public bool ErrFractured
        {
            get
            {
                if (IsSkipped) return false;
                if (!IsValid(EBStatus.Fractured))
                {
                    // The mask leaves out only Fractured, so this clears the Fractured bit and
                    // keeps every other cached result before the recomputation.
                    mStat &= (EBStatus.PunchMissing |
                    EBStatus.PunchCrash |
                    EBStatus.PunchSpan |
                    EBStatus.PunchDieCrash |
                    EBStatus.PunchProcess |
                    EBStatus.SensorOnEdge |
                    EBStatus.SensorsTooClose |
                    EBStatus.PunchOverload |
                    EBStatus.PunchExcess |
                    EBStatus.PunchOverhang |
                    EBStatus.DieMissing |
                    EBStatus.DieCrash |
                    EBStatus.DieSpan |
                    EBStatus.FlangeTooNarrow |
                    EBStatus.HoleNearFlex |
                    EBStatus.DieProcess |
                    EBStatus.DieOverload |
                    EBStatus.DieExcess |
                    EBStatus.NoHemmingBar |
                    EBStatus.DieOverhang |
                    EBStatus.RamCrash |
                    EBStatus.BedCrash |
                    EBStatus.BendTooLong |
                    EBStatus.BendTooAcute |
                    EBStatus.ToolTooShort |
                    EBStatus.MCOverload |
                    EBStatus.BendGuardCrash |
                    EBStatus.FloorCrash |
                    EBStatus.FrameCrash |
                    EBStatus.BGMissing |
                    EBStatus.BGCrash |
                    EBStatus.BGCrashAtPinch |
                    EBStatus.BGSingle |
                    EBStatus.BGPunchCrash |
                    EBStatus.BGDieCrash |
                    EBStatus.BGDieWingCrash |
                    EBStatus.BGStroke |
                    EBStatus.BGPoor |
                    EBStatus.BGVeryPoor |
                    EBStatus.BGCrashTransition |
                    EBStatus.Skipped |
                    EBStatus.OverbendCrash |
                    EBStatus.TippingBack |
                    EBStatus.SelfCrash |
                    EBStatus.NoACB |
                    EBStatus.ACBFlange |
                    EBStatus.ACBOffRange |
                    EBStatus.ACBHole |
                    EBStatus.ACBReference |
                    EBStatus.BGACBCrash |
                    EBStatus.ACBCrash |
                    EBStatus.ACBLaserCrash |
                    EBStatus.ACBLengthLow |
                    EBStatus.ACBLengthVeryLow |
                    EBStatus.ACBOneLaserUsed |
                    EBStatus.ClampCrash |
                    EBStatus.ToolNotClamped |
                    EBStatus.AdapterGap |
                    EBStatus.BACrash |
                    EBStatus.BAMissing |
                    EBStatus.BAPoor |
                    EBStatus.SSCrash |
                    EBStatus.SSBGCrash);
                    // The flag is marked valid before the geometry check. The early returns below
                    // still leave a valid, set bit behind.
                    mValid |= EBStatus.Fractured;
                    if (Flexes.Length>1&&!IsZBend&&!IsDoubleSheet&&SeqNo<Owner.Ops.Count)
                    {
                        PoseSheet sheet = ZeroPoseSheet;
                        E3Flex flex1 = Flexes[0];
                        // The first flex defines the reference line. Its socket origin and X axis
                        // are mapped to machine coordinates through the transform of its leeward
                        // side in the zero pose.
                        Matrix3 mtx1 = sheet[flex1.Leeward].XfmToMC;
                        Vector3 lineDir = flex1.Socket.VecX * mtx1;
                        Point3 linePt = flex1.Socket.Org * mtx1;
                        for (int i = 1; i < Flexes.Length; i++)
                        {
                            E3Flex flex = Flexes[i];
                            Matrix3 mtx = sheet[flex.Leeward].XfmToMC;
                            // Any flex whose socket direction is not within a cosine of 0.9999 of
                            // the reference line, in either sense, is not collinear. The operation
                            // is then fractured.
                            if (Math.Abs((flex.Socket.VecX * mtx).CosineTo(lineDir)) < 0.9999)
                            {
                                mStat |= EBStatus.Fractured;
                                return true;
                            }
                            if (!flex.IsDoubleSheet)
                            {
                                Point3 linePt2 = flex.Socket.Org * mtx;
                                // A parallel flex must also be offset from the line. It counts as
                                // fractured only when both its socket origin and its tail origin
                                // at the current flex lie are more than 0.1 from the reference
                                // line.
                                if (linePt2.DistToLine(linePt, linePt + lineDir) > 0.1)
                                {
                                    if ((flex.GetTailCS(sheet[flex].FlexLie).Org * sheet[flex].XfmToMC).DistToLine(linePt, linePt + lineDir) > 0.1)
                                    {
                                        mStat |= EBStatus.Fractured;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                return IsSet(EBStatus.Fractured);
            }
        }
        /// <summary>
        /// The value is computed inside ErrFlangeTooNarrow, which sets both flags together. Reading
        /// that property first makes sure the HoleNearFlex bit is current.
        /// </summary>
        public bool WarnHoleNearFlex
        {
            get
            {
                _ = ErrFlangeTooNarrow;
                return IsSet(EBStatus.HoleNearFlex);
            }
        }
        /// <summary>
        /// Not cached. It warns on a hem with a nonzero IAxisPosition when no die mount carries a
        /// hem-block or I0 hem-die tool.
        /// </summary>
        public bool WarnNoHemmingBar => IsHem && !IAxisPosition.IsZero() && !DieMounts.Any(a => a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock || a.Tool.SplFlavor == BTool.ESplFlavor.I0HemDie);

        public bool ErrFlangeTooNarrow
        {
            
            get
            {
                // Both flags are recomputed whenever either one is invalid, because one geometric
                // pass produces both.
                if (!IsValid(EBStatus.FlangeTooNarrow)||!IsValid(EBStatus.HoleNearFlex))
                {
                    bool err = false;
                    bool wrap = false;
                    // Hems, Z bends, prebent operations, form bends and operations with no used
                    // die keep both flags false.
                    if (!IsHem&&!IsZBend)
                    {
                        BDie die = UsedDie;
                        if (die != null&&Prebend==null && !IsFormBend)
                        {
                            // The plain V-based limits are half the die's tangent V width plus or
                            // minus 0.1. For example, a V width of 16 gives 8.1 for the flange
                            // check and 7.9 for the hole check.
                            double r1 = die.VWidthTangent / 2 + 0.1;
                            double r2 = die.VWidthTangent / 2 - 0.1;
                            // next, a geometry detection to compute the flat requirement assuming intermediate gravity bending
                            double thick = Owner.Thickness;
                            double rBbd = Radius + thick;
                            // Bend target depth at phase 1 of the one-pose sheet. The sheet's
                            // inner contact point sits one thickness below it.
                            double z = GetBendTarget(1, OnePoseSheet, out _, false);
                            Point2 pInt = Geo.P2(0, z - thick);
                            Point2 pC1 = pInt.MoveY(rBbd);
                            // pB1 is where the bend's outer arc, of radius Radius plus thickness,
                            // leaves at half the internal angle. pA1 is the matching tangent point
                            // on the die shoulder radius, with the shoulder mirrored to the
                            // negative X side.
                            Point2 pB1 = pC1.RadialMove(rBbd, -IntAngle / 2);
                            Point2 pN1 = Geo.P2(-die.ShoulderCenter.X, die.ShoulderCenter.Y);
                            Point2 pA1 = pN1.RadialMove(die.Radius, Math.PI - IntAngle / 2);
                            // The geometric flat requirement is the distance between those two
                            // tangent points plus half the flat width, less 0.1. Bumping drops it
                            // to 0, so only the V-based limits apply.
                            double w1 = pB1.DistTo(pA1) + FlatWidth / 2 - 0.1;
                            if (IsBumping) w1 = 0;
                            // Each check uses the larger of its V-based limit and the geometric
                            // width. A narrow flange is an error, while a hole within the width is
                            // only recorded as the HoleNearFlex flag.
                            if (!LocalFlat.FlangeWideEnough(Math.Max(r1, w1))) err = true;
                            if (LocalFlat.HoleNearFlex(Math.Max(r2, w1))) wrap = true;
                        }
                    }
                    Set(EBStatus.FlangeTooNarrow, err);
                    Set(EBStatus.HoleNearFlex, wrap);
                }
                return IsSet(EBStatus.FlangeTooNarrow);
            }
        }
        public bool ErrGripperDieCrash => CrashTest(EBCStatus.GripperDie);

        public bool ErrPunchDieCrash => CrashTest(EBStatus.PunchDieCrash);

        /// <summary>
        /// Not cached. For air bends, coining and Z bends it is an error when the punch Angle
        /// exceeds R2D of (π − EndTurnAngle) by more than 0.1. Other kinds, or no punch, give
        /// false.
        /// </summary>
        public bool ErrWidePunch
        {
            get
            {
                if (UsedPunch != null)
                {
                    if (Kind == EBendKind.AirBend || Kind == EBendKind.Coining || IsZBend)
                    {
                        double angle = R2D(Math.PI - EndTurnAngle);
                        return UsedPunch.Angle > angle + 1e-1;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// This is the die-side twin of ErrWidePunch, with the same kinds, the same angle and the
        /// same 0.1 margin.
        /// </summary>
        public bool ErrWideDie
        {
            get
            {
                if (UsedDie != null)
                {
                    if (Kind == EBendKind.AirBend || Kind == EBendKind.Coining || IsZBend)
                    {
                        double angle = R2D(Math.PI - EndTurnAngle);
                        return UsedDie.Angle > angle + 1e-1;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Air bends only. The overbend target also subtracts Springback, and the margin is 1
        /// instead of 0.1. It stays false when ErrWidePunch already reports the stricter error, and
        /// a missing punch counts as angle 0, so it never warns.
        /// </summary>
        public bool WarnWidePunchOB
        {
            get
            {
                if(!IsValid(EBCStatus.WidePunchOB))
                {
                    bool warn = false;
                    if(!IsSkipped&&Kind==EBendKind.AirBend)
                    {
                        double angle = R2D(Math.PI - EndTurnAngle - Springback);
                        warn = (UsedPunch?.Angle ?? 0) > angle + 1 && !ErrWidePunch;
                    }
                    Set(EBCStatus.WidePunchOB, warn);
                }
                return IsSet(EBCStatus.WidePunchOB);
            }
        }

        /// <summary>
        /// This is the die-side twin of WarnWidePunchOB, using ErrWideDie for the suppression.
        /// </summary>
        public bool WarnWideDieOB
        {
            get
            {
                if (!IsValid(EBCStatus.WideDieOB))
                {
                    bool warn = false;
                    if (!IsSkipped && Kind == EBendKind.AirBend)
                    {
                        double angle = R2D(Math.PI - EndTurnAngle - Springback);
                        warn = (UsedDie?.Angle ?? 0) > angle + 1 && !ErrWideDie;
                    }
                    Set(EBCStatus.WideDieOB, warn);
                }
                return IsSet(EBCStatus.WideDieOB);
            }
        }
        public bool ErrPunchCrash => CrashTest(EBStatus.PunchCrash);

        /// <summary>
        /// Not cached. It runs a model-against-punch test for frame 1 of the bending phase directly
        /// into the owner's shared CrashState. It is true only when some model entry and some mount
        /// entry are flagged.
        /// </summary>
        public bool ErrPunchCrashAtBend
        {
            get
            {
                BCrashState saved = Owner.CrashState;
                Owner.Crasher.TestFrameSpecific(new SFrame(this, EBPhase.Bending, 1), saved, NBendCrash.ETest.ModelPunch);
                return saved.Model.AnyTrue() && saved.Mounts.AnyTrue();
            }
        }

        public bool ErrBendguardCrash => CrashTest(EBStatus.BendGuardCrash);

        public bool ErrFrameCrash => CrashTest(EBStatus.FrameCrash);
        /// <summary>
        /// Hems and Z bends are exempt. The crash test overbends by a factor of at least 1.0005.
        /// For example, Springback 0.02 with EndTurnAngle 1 gives 1.02, and zero springback gives
        /// 1.0005.
        /// </summary>
        public bool ErrOverbendCrash
        {
            get
            {
                if (IsSkipped || IsHem || IsZBend) return false;
                if (!IsValid(EBStatus.OverbendCrash))
                {
                    Set(EBStatus.OverbendCrash, CrashTestOverbend(
                        Math.Max(1 + Springback / EndTurnAngle, 1 + 5e-4)));
                }
                return IsSet(EBStatus.OverbendCrash);
            }
        }
        /// <summary>
        /// Tests the sheet against itself through CrashTestSelfIntersect. Hems and Z bends are
        /// exempt, and the result is cached.
        /// </summary>
        public bool ErrSelfCrash
        {
            get
            {
                if (IsSkipped||IsHem||IsZBend) return false;
                if (!IsValid(EBStatus.SelfCrash))
                {
                    Set(EBStatus.SelfCrash, CrashTestSelfIntersect());
                }
                return IsSet(EBStatus.SelfCrash);
            }
        }
        /// <summary>
        /// Warns when the part's centroid moment about Y exceeds 0.15. The weight is the planes
        /// area × thickness × 7.85, scaled by 1e-9 with the centroid Y. For example, area 1e6,
        /// thickness 2 and Y 10 give 0.157, so the warning is set.
        /// </summary>
        public bool WarnTippingBack
        {
            get
            {
                if (IsSkipped||IsHem) return false;
                if (!IsValid(EBStatus.TippingBack))
                {
                    double y = OnePoseSheet.Centroid.Y;
                    Part part = Owner.Owner;
                    double weight = part.Model.PlanesArea * part.Thickness * 7.85;
                    double moment = y * weight / 1e9;
                    Set(EBStatus.TippingBack, moment > 0.15);
                }
                return IsSet(EBStatus.TippingBack);
            }
        }
        public bool ErrPunchOrDieCrash => CrashTest(EBStatus.PunchCrash | EBStatus.DieCrash);

        public bool ErrPunchOrRamCrash => CrashTest(EBStatus.PunchCrash | EBStatus.RamCrash);

        public bool ErrRamCrash => CrashTest(EBStatus.RamCrash);
        /// <summary>
        /// Machines without punch clamps always report false, and the crash test is not run for
        /// them.
        /// </summary>
        public bool ErrClampCrash
        {
            get
            {
                if(!Owner.BMachine.HasPunchClamps)
                {
                    return false;
                }
                return CrashTest(EBStatus.ClampCrash);
            }
        }
        public bool ErrSSBGCrash => CrashTest(EBStatus.SSBGCrash);
        /// <summary>
        /// The closed height is die height + punch height + thickness + bend target depth. It is an
        /// error when that stays below the machine's ClosedHeight. For example, 100 + 120 + 2 + 3 =
        /// 225 is below 230, so it errors.
        /// </summary>
        public bool ErrToolTooShort
        {
            get
            {
                if (IsSkipped) return false;
                if (!IsValid(EBStatus.ToolTooShort))
                {
                    double z = GetBendTarget(1, OnePoseSheet, out _, false);
                    double closed = DieHeight + PunchHeight + Owner.Thickness + z;
                    bool err = closed < Owner.BMachine.ClosedHeight;
                    Set(EBStatus.ToolTooShort, err);
                }
                return IsSet(EBStatus.ToolTooShort);
            }
        }
        public bool ErrToolingCrash => CrashTest(EBStatus.PunchCrash | EBStatus.DieCrash | EBStatus.RamCrash | EBStatus.BedCrash);
        /// <summary>
        /// Warns when two neighbouring entries of any punch mount's SensorXPos, in array order, are
        /// less than 299 apart. The first such pair stores true and returns at once.
        /// </summary>
        public bool WarnSensorClose
        {
            get
            {
                if(IsSkipped) return false;
                if((mValid & EBStatus.SensorsTooClose)==0)
                {
                    foreach (BendMount mount in PunchMounts)
                    {
                        double[] posArr = mount.SensorXPos;
                        for (int i = 1; i < posArr.Length; i++)
                        {
                            if(posArr[i]-posArr[i-1]< 299)
                            {
                                Set(EBStatus.SensorsTooClose, true);
                                return true;
                            }
                        }
                    }
                    //  All OK!  -- no 'else' needed
                    Set(EBStatus.SensorsTooClose, false);
                }
                return IsSet(EBStatus.SensorsTooClose);
            }
        }
        /// <summary>
        /// Warns when a punch mount with a sensor pair starts or ends with a gauging piece. All
        /// mounts are scanned before the flag is stored.
        /// </summary>
        public bool WarnSensorEdge
        {
            get
            {
                if (IsSkipped) return false;
                if((mValid&EBStatus.SensorOnEdge)==0)
                {
                    bool warn = false;
                    foreach(BendMount mount in PunchMounts)
                    {
                        var pieces = mount.Pieces;
                        if(pieces[0].Kind == BTool.EPiece.Gauging || pieces.Final().Kind == BTool.EPiece.Gauging)
                        {
                            if (mount.SensorPair != null)
                            {
                                warn = true;
                            }
                        }
                    }
                    Set(EBStatus.SensorOnEdge, warn);
                }
                return IsSet(EBStatus.SensorOnEdge);
            }
        }
        /// <summary>
        /// Errors when the worst gauge poorness is 2 or more. Otherwise it errors when exactly one
        /// gauge is engaged and that gauge is tangent or a clamp.
        /// </summary>
        public bool ErrUnstableBG
        {
            get
            {
                if (IsSkipped||IsHem||Gauges.Length==0) return false;
                if (mGauges.MaxOrDefault(a => a.Poorness) >= 2) return true;
                // Only the single-engaged-gauge result is cached, in _oneClampBG. The poorness
                // test above runs on every read.
                if (!_oneClampBG.HasValue)
                {
                    int count = 0;
                    int count2 = 0;
                    foreach (BGPos gauge in mGauges)
                    {
                        if (gauge.IsEngaged)
                        {
                            count++;
                            if (gauge.IsTangent || gauge.IsClamp)
                            {
                                count2++;
                            }
                        }
                    }
                    _oneClampBG = count == 1 && count2 == 1;
                }

                return _oneClampBG.Value;

            }
        }
        /// <summary>
        /// Not cached. It warns only when the worst gauge poorness is exactly 1, which leaves
        /// poorness 2 and above to ErrUnstableBG.
        /// </summary>
        public bool WarnUnstableBG
        {
            get
            {
                if (IsSkipped || IsHem || Gauges.Length == 0) return false;
                return mGauges.Max(a => a.Poorness) == 1;
            }
        }
        /// <summary>
        /// The machine is overloaded when MCLoadFactor exceeds 1.
        /// </summary>
        public bool ErrMCOverload
        {
            get
            {
                if (IsSkipped) return false;
                if((mValid & EBStatus.MCOverload) == 0)
                {
                    Set(EBStatus.MCOverload, MCLoadFactor > 1 );
                }
                return IsSet(EBStatus.MCOverload);
            }
        }
        /// <summary>
        /// Starts from bending force over machine tonnage. On a tandem machine with split
        /// cylinders, each table half that the tool touches is also rated against half the tonnage,
        /// and the worst ratio is kept.
        /// </summary>
        public double MCLoadFactor
        {
            get
            {
                double loading = (double)BendingForce / (double)Owner.BMachine.Tonnage;
                BendMachine mc = Owner.BMachine;
                // now handle split cylinders
                if(mc.IsTandem && mc.CylinderGap>0)
                {
                    double tableGap = mc.TandemGap;
                    double cylGap = mc.CylinderGap;
                    double tableLen = mc.TableLength;
                    DRange span = XFullSpan.Translated(MappingPt.X);
                    for (int side = 0; side < 2; side++)
                    {
                        // The halves are split at X = 0. The tool's full span, shifted by
                        // MappingPt.X, is intersected with each half, and fraction is the share of
                        // the tool on that half.
                        DRange tableHalf = side == 0 ? new DRange(-99999, 0) : new DRange(0, 99999);
                        if (tableHalf.Overlaps(span))
                        {
                            tableHalf = tableHalf * span;
                            // this is the portion of the tool which is active on this tandem half
                            double halfC = (tableLen - tableGap) / 2;
                            double fraction = tableHalf.Length / span.Length;
                            // The cylinder pair of each half is centred at ±(halfC + tableGap)/2,
                            // with cylinders at half the cylinder gap on either side. For example,
                            // length 4100, gap 100 and cylinder gap 1000 give cylinders at 550 and
                            // 1550 on the positive half.
                            double Cylinder = (halfC + tableGap) / 2 * (side == 0 ? -1 : 1);
                            double c1 = Cylinder - cylGap / 2;
                            double c2 = Cylinder + cylGap / 2;
                            double midS = tableHalf.Mid;
                            // dx is how far the load midpoint lies outside one cylinder, in units
                            // of the cylinder gap, with inside clamped to 0. The force share is
                            // divided by d + 0.5. A midpoint at 300 against a cylinder at 550
                            // gives d = 0, so twice the share is rated against tonnage/2.
                            void Check(double dx)
                            {
                                double d = Math.Max(dx, 0) / cylGap;
                                double t = (double)BendingForce * fraction / (d + 0.5);
                                loading = Math.Max(loading, t / ((double)mc.Tonnage / 2));
                            }
                            Check(midS - c1);
                            Check(c2 - midS);
                        }
                    }
                }
                return loading;
            }
        }
        /// <summary>
        /// This is the punch-side twin of ErrDieOverload. Only kinds in sToolOverloadChecks are
        /// tested, against PunchMaxLoad.
        /// </summary>
        public bool ErrPunchOverload
        {
            get
            {
                if (!IsValid(EBStatus.PunchOverload))
                {
                    bool err = false;
                    if (!IsSkipped && sToolOverloadChecks.Contains(mKind))
                        err = PunchMaxLoad < LinearForce;
                    Set(EBStatus.PunchOverload, err);
                }
                return IsSet(EBStatus.PunchOverload);
            }
        }
        /// <summary>
        /// This is the punch-side twin of ErrDieProcess. A coining bend errors when an overlapping
        /// punch mount's tool is not a coining tool.
        /// </summary>
        public bool ErrPunchProcess
        {
            get
            {
                if(IsSkipped)
                {
                    return false;
                }
                if ((mValid&EBStatus.PunchProcess)==0)
                {
                    bool wrap = false;
                    if (IsCoining)
                    {
                        List<DRange> spans = XSpans.Select(a => a.Translated(MappingPt.X)).ToList();
                        foreach (BendMount mount in PunchMounts)
                        {
                            if (spans.Any(a => a.Overlaps(mount.XSpan)))
                            {
                                if(!mount.Tool.IsCoining) wrap = true;
                            }
                        }
                    }

                    Set(EBStatus.PunchProcess, wrap);
                }
                return IsSet(EBStatus.PunchProcess);
            }
        }

        /// <summary>
        /// Errors when any part of the bend spans stays uncovered after every punch span, widened
        /// by InflatedL with the overhang, is subtracted. Unlike ErrDieSpan, any leftover piece
        /// counts, whatever its length.
        /// </summary>
        public bool ErrPunchSpan
        {
            get
            {
                if (IsSkipped) return false;
                if((mValid & EBStatus.PunchSpan) == 0)
                {
                    bool Uncovered(double overhang)
                    {
                        List<DRange> spans = XSpans.Select(g => g.Translated(MappingPt.X)).ToList();
                        foreach (BendMount mount in PunchMounts)
                        {
                            DRange span = mount.XSpan;
                            // For hems with a blade-topped tool, the insert span is used in place
                            // of the mount span.
                            if (IsHem && mount.Tool.TopValency.IsBlade())
                            {
                                span = mount.XInsertSpan;
                            }
                            DRange.Subtract(spans, span.InflatedL(overhang));
                        }
                        return spans.Any();
                    }
                    bool err = Uncovered(Math.Max(Settings.BendToolShorterBy, 2.5) + 1);
                    // Robotic operations whose first punch mount has both ears are retried with a
                    // wider overhang, +3.5 instead of +1. This can clear the error.
                    if (err&&Owner.Robotic&&PunchMounts.Length!=0)
                    {
                        if (PunchMounts[0].HasLeftEar && PunchMounts[0].HasRightEar)
                        {
                            err = Uncovered(Math.Max(Settings.BendToolShorterBy, 2.5) + 3.5);
                        }
                    }
                    Set(EBStatus.PunchSpan, err && !Owner.IsHalfTandem);
                }
                return IsSet(EBStatus.PunchSpan);
            }
        }

        /// <summary>
        /// Die side of CheckToolOverhang, cached in the DieOverhang bit.
        /// </summary>
        public bool WarnDieOverhang
        {
            get
            {
                if((mValid&EBStatus.DieOverhang) == 0)
                {
                    Set(EBStatus.DieOverhang, CheckToolOverhang(false));
                }
                return IsSet(EBStatus.DieOverhang);
            }
        }
        /// <summary>
        /// Punch side of CheckToolOverhang, cached in the PunchOverhang bit.
        /// </summary>
        public bool WarnPunchOverhang
        {
            get
            {
                if ((mValid&EBStatus.PunchOverhang) == 0)
                {
                    Set(EBStatus.PunchOverhang, CheckToolOverhang(true));
                }
                return IsSet(EBStatus.PunchOverhang);
            }
        }
        /// <summary>
        /// Reports whether any mount on the chosen side, upper or lower, extends past the table
        /// length plus 11 on either end. For example, a table length of 3000 allows spans within
        /// ±1511.
        /// </summary>
        private bool CheckToolOverhang(bool upper)
        {
            BendSetup setup = Setup;
            // An operation whose previous operation used the same setup returns false. Only the
            // first operation of such a run can raise the warning, and null setups and half-tandem
            // setups never do.
            if (SeqNo > 0 && PrevOp.Setup == setup) return false;
            if (setup == null || Owner.IsHalfTandem) return false;
            double z = Owner.BMachine.TableLength / 2;
            DRange span = new DRange(-z - 11, z + 11);
            // Now check tails
            return setup.Mounts.Any(a => a.Tool.IsUpper == upper && !span.Contains(a.XSpan));
        }
    }
}
