/*
 * Models one robot-arm pose in a bending cell using three linked descriptions: joint axes, wrist
 * frame and held-part frame. Each is computed lazily from another and cached. The ForwardK flag
 * picks which side drives. In forward mode the axes are the source and the wrist frame comes from
 * the cell's forward kinematics. In inverse mode the wrist frame, or the part frame while holding,
 * is the source, and the axes come from inverse kinematics seeded by XSeed. Setters only null
 * caches or clear AxesValid, so a getter read (often `_ = ...`) forces a side to resolve before
 * its source changes; derived poses come from Clone plus one change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// Flux representation of the pose of the robot arm produced by an operation
    /// </summary>
    public class BRobotPose
    {
        /// <summary>
        /// Builds the held pose for a grip stage of a bend. The stage picks the gripper phase whose
        /// hold frame and plane are copied. The pose starts holding with ForwardK clear, so it is
        /// in inverse mode. The sheet shape is taken at `lie`.
        /// </summary>
        public BRobotPose(BendOp op, EGripStage stage, double lie = 0) : this(op.Tech.Cell, op.SeqNo)
        {
            // The Last stage always uses the sheet at the end of the operation, whatever lie was
            // passed.
            if (stage == EGripStage.Last)
                lie = 1;
            // Insert maps to PartInsert, Last to UpOpen, and every other stage to Bending.
            var gphase = stage == EGripStage.Insert ? EBPhase.PartInsert : stage == EGripStage.Last ? EBPhase.UpOpen : EBPhase.Bending;
            var gripop = op.GetGripperOp(gphase);
            GripperHoldXfm = gripop.GripperHoldXfm;
            GripperArgs = op.GripperArgs;
            GripperPlane = gripop.GripperPlane;
            Set(EFlags.Holding, true);
            mSheet = op.GetPoseSheet(lie);

            if (mCell.Gripper is BProfileGrip) {
                // adjust ygen gripper
                if ((stage==EGripStage.Insert && !op.IsFirstOp && op.RegripAtClamp) || 
                    ((stage==EGripStage.Last && !op.IsLastOp && op.NextOp.RegripAtClamp))) {
                    // Negating the first gripper argument goes through the GripperArgs setter, so
                    // the tip transforms and dependent frames are invalidated; for example 40
                    // becomes -40.
                    GripperArgs = GripperArgs.SetItem(0, -GripperArgs[0]);
                }
            }
            // For a jaw gripper at the Last stage before a regripping operation, the whole
            // argument list is replaced rather than negated.
            if(mCell.Gripper is BJawGrip jg && stage==EGripStage.Last && !op.IsLastOp && op.NextOp.RegripAtClamp) {
                GripperArgs = jg.GetArgs(op).ToArray();
            }

        }

        /// <summary>
        /// Takes every part of the pose as given. In the private constructor's flag word ForwardK
        /// is clear, so these setters invalidate the inverse side (axes and wrist) rather than the
        /// part frame.
        /// </summary>
        public BRobotPose(BendOp op, Matrix3 gripXfm, double[] gripArgs, E3Plane gripPlane, bool holding, PoseSheet sheet) : this(op.Tech.Cell, op.SeqNo)
        {
            GripperHoldXfm = gripXfm;
            GripperArgs = gripArgs;
            GripperPlane = gripPlane;
            mSheet = sheet;
            Set(EFlags.Holding, holding);
        }

        PoseSheet mSheet;
        /// <summary>
        /// Changing the sheet moves the held part relative to the wrist, so the derived side is
        /// dropped: in forward mode the wrist cache (and the part cache when holding), in inverse
        /// mode the axes. Writes to mSheet elsewhere skip this.
        /// </summary>
        public PoseSheet Sheet {
            get => mSheet;
            set {
                if (mSheet != value) {
                    mSheet = value;
                    if (IsForwardK) {
                        mWristXfm = null;
                        if (Holding)
                            mPartXfm = null;
                    } else {
                        AxesValid = false;
                    }
                }
            }
        }

        private BRobotPose(BCellTech cell, int seqno)
        {
            // Axis and overtravel arrays are sized to the cell once and later filled in place; the
            // bend number is truncated to a short.
            mCell = cell;
            mCGBend = (short)seqno;
            mAxes = new double[cell.NAxes];
            mOvertravel = new bool[cell.NAxes];
        }

        public BCellTech Cell => mCell;


        public BRobotPose AvoidD180Rotate(BRobotPose prev, PoseSheet pose)
        {
            // do this only for cantilevered robot arms

            if (prev == null || IsCell7000)
                return this;

            // Only a D-axis change of 180 degrees (within 0.5) from the previous pose is treated;
            // anything else returns this pose unchanged.
            if (!MiscExtensions.EQ(Math.Abs(prev.DAxis - this.DAxis), 180, 0.5))
                return this;

            // The previous gripper extent, widened by the part's when it was holding and a sheet
            // is given, is measured left and right of the previous wrist X.
            var prevbound = prev.GetGripperBound();
            if (prev.Holding && pose != null)
                prevbound.Union(prev.GetPartBound(pose));

            var x = prev.WristPt.X;
            var ld = x - prevbound.XMin;
            var rd = prevbound.XMax - x;
            // When both sides are within 25 of each other the flip is symmetric: this pose itself
            // is marked and returned, not a copy.
            if (MiscExtensions.EQ(rd, ld, 25)) {
                D180Symmetry = true;
                return this;
            }

            // Nudges D by one step toward a side. Example: wrist X 0, bound -100..300 gives ld 100
            // and rd 300, so rd > ld; if the previous wrist was down-or-aft, rview is false and D
            // decreases by 1.
            var rview = rd > ld ^ prev.WristDownOrAft;
            return this.WithDAxis(DAxis + (rview ? +1 : -1));
        }



        /// <summary>
        /// Stored as shorts; 5 and 25 are the defaults described on Speed and Tolerance.
        /// </summary>
        short mSpeed = 5;
        short mTolerance = 25;

        public BRobotPose WithWaypoint(BWaypoint wp)
        {
            // Mutates and returns this pose. Speed and tolerance are cast directly, bypassing the
            // clamping in the Speed and Tolerance setters.
            mSpeed = (short)wp.Speed;
            mTolerance = (short)wp.Tolerance;

            if (wp.Axes!=null) { // prefer to interpret axes for accurary
                Axes = wp.Axes;
                // After the waypoint sets one side, the other side is read at once so both are
                // cached. The ForwardK flag set below then cannot leave the newly chosen source
                // unresolved.
                _ = WristXfm;
            } else {
                WristCS = wp.WCS;
                _ = Axes;
            }
            Set(EFlags.ForwardK, wp.Kinematic == EKinematic.Forward);
            return this;
        }

        public BRobotPose WithWaypoint(EBPhase phase, Dictionary<EBPhase, BWaypoint> dict)
        {
            // A pose already marked Used triggers the throw here when BA.DeveloperMC is set.
            if (Used && BA.DeveloperMC)
                throw new NotImplementedException();

            var p = this;

            // Without a waypoint for the phase, this pose itself is returned and marked Used, not
            // a copy. A Clone starts with Used clear.
            if (dict!=null && dict.TryGetValue(phase, out var wp)) {
                // When the phase allows it, the clone is driven by axes if the waypoint has them,
                // otherwise by its wrist frame; the other side is resolved at once.
                p = Clone();
                p.mSpeed = (short) wp.Speed;
                p.mTolerance = (short) wp.Tolerance;

                // When the phase cannot take a waypoint, only speed, tolerance and the kinematic
                // flag are taken from it.
                if (phase.CanWaypoint()) {
                    // Is axes should take precedence, but careful as axes might be changed due to grip args
                    if (wp.Axes!=null) { // prefer to interpret axes for accurary
                        p.Axes = wp.Axes;
                        _ = p.WristXfm;
                    } else {
                        p.WristCS = wp.WCS;
                        _ = p.Axes;
                    }
                }
                p.Set(EFlags.ForwardK, wp.Kinematic == EKinematic.Forward);
            }
            
            p.Used = true;
            return p;
        }


        bool Used { get => Get(EFlags.Used); set => Set(EFlags.Used, value); }

        /// <summary>
        /// Values outside the short range are truncated by the cast.
        /// </summary>
        public int CGBend { get => mCGBend; set => mCGBend = (short)value; }


        /// <summary>
        /// Speed of pose to next pose; 5 is the default
        /// </summary>
        public int Speed { get => mSpeed; set => mSpeed = (short)(value.Clamp(1, 5)); }


        /// <summary>
        /// Tolerance of reaching the pose; 25 is the default
        /// </summary>
        public int Tolerance {
            get => mTolerance;
            // A value for which Between(1, 20) holds becomes 23, then the result is clamped to
            // 0..25. So 10 stores 23, 30 stores 25, and 0 stays 0.
            set {
                if (value.Between(1, 20))
                    value = 23;
                mTolerance = (short)value.Clamp(0, 25);
            }
        }

        public bool IsCell7000 => mCell.IsCell7000;
        /// <summary>
        /// Pulls the wrist back along world -Y so that the farthest sheet point from the wrist
        /// still ends 100 short of Y = 0.
        /// </summary>
        public BRobotPose SafeFromMachine(PoseSheet pose)
        {
            var z = 0d;
            var wpc = this.WristPt;

            if (IsCell7000)
                return this;

            // Sheet outer points are placed in the world by each plane entry's transform followed
            // by the part frame. z is the largest distance from the wrist to any of them.
            foreach (var ent in pose.PlaneEntries) {
                var xfm = ent.Xfm * this.PartXfm;
                foreach (var pt in ent.Ent.OuterPoints) {
                    var dist = wpc.DistTo(pt * xfm);
                    if (dist > z)
                        z = dist;
                }
            }

            // Example: z 500 and wrist Y -200 give dy 400. The pose moves to Y -600, and -600 +
            // 500 + 100 = 0.
            var dy = z + wpc.Y + 100;

            if (dy > 0)
                return this.Moved(0, -dy, 0);

            return this;
        }


        /// <summary>
        /// Points multiply on the left of matrices, so this is the Z of the tip origin expressed in
        /// the wrist frame.
        /// </summary>
        public double GripperHeight => (Point3.Zero * WristToTip).Z;


        /// <summary>
        /// The translation is applied before the wrist transform, so it shifts along the wrist's
        /// own Z. The bound is taken in a frame at tip height on the wrist axis.
        /// </summary>
        public Bound3 GetLocalPartBound(PoseSheet pose)
        {
            var gh = GripperHeight;
            var boxforgripperheight = Matrix3.Translation(0, 0, gh) * this.WristXfm;
            return pose.GetBound(this.PartXfm * boxforgripperheight.GetInverse());
        }

        public Bound3 GetPartBound(PoseSheet pose)
        {
            return pose.GetBound(this.PartXfm);
        }


        public double GetPartRadius(PoseSheet pose)
        {
            // Measures the part's radius about the wrist point.
            return pose.GetRadius(this.PartXfm, this.WristPt);
        }

        public IEnumerable<Point3f> EnumOuter(PoseSheet pose)
        {
            return pose.EnumOuter(this.PartXfm);
        }

        public Bound3 GetGripperBound()
        {
            // Places the cell's fixed gripper points with the current wrist frame.
            return new Bound3(mCell.GripperPts, this.WristXfm);
        }

        public EKinematic Kinematic {
            get => Get(EFlags.ForwardK) ? EKinematic.Forward : EKinematic.Inverse;
            // Before the flag flips, the side about to become the source is read so that it is
            // resolved from the current source. Going Forward runs inverse kinematics into the
            // axes, and going Inverse runs forward kinematics into the wrist frame.
            set {
                if (Kinematic != value) {
                    if (value == EKinematic.Forward)
                        _ = Axes;
                    else
                        _ = WristXfm;
                    Set(EFlags.ForwardK, value == EKinematic.Forward);
                }
            }
        }

        public bool IsForwardK => Get(EFlags.ForwardK);

        public BRobotPose Interpolate(BRobotPose pose2, double lie, ref BRobotPose buffer)
        {
            // The result is the buffer, except at lie 0 or 1 where it is pose1 or pose2 itself. A
            // caller must not mutate the result assuming it is the buffer.
            return buffer.Interpolate(this, pose2, lie);
        }


        // slightly inefficient, but it must be this way (sigh)
        BRobotPose Interpolate(BRobotPose pose1, BRobotPose pose2, double lie)
        {
            // Fills this buffer in place. It copies the discrete state (plane, sheet, holding,
            // hold frame, mode, bend, TCP) from pose2 and then blends the driving side between the
            // two poses.
            if (MiscExtensions.EQ(lie, 0))
                return pose1;

            if (MiscExtensions.EQ(lie, 1))
                return pose2;

            this.GripperPlane = pose2.GripperPlane;
            // The sheet is written directly, so the Sheet setter's invalidation does not run here.
            this.mSheet = pose2.mSheet;

            if (GripperArgs == null) {
                var ga = pose1.GripperArgs.ToArray();
                GripperArgs = ga;
            }

            this.Holding = pose2.Holding;
            this.SepHolding = pose2.SepHolding;
            this.GripperHoldXfm = pose2.GripperHoldXfm;
            this.Set(EFlags.ForwardK, pose2.IsForwardK);

            this.mCGBend = (short)pose2.CGBend;

            this.mTCP = pose2.mTCP;
            this.TCPValid = pose2.TCPValid;
            this.CustomTCP = pose2.CustomTCP;

            // In forward mode each axis is blended on its own. The wrist frame and held part then
            // follow from forward kinematics.
            if (this.Kinematic == EKinematic.Forward) {
                if (mAxes == null)
                    mAxes = new double[pose1.Axes.Length];

                for (int i = 0; i < mAxes.Length; i++) {
                    var src = pose1.Axes[i];
                    var dst = pose2.Axes[i];
                    mAxes[i] = lie.Along(src, dst);
                }

                var a0 = pose1.Axes[4];
                var a1 = pose2.Axes[4];

                // D is unwrapped to within 180 of the start so the blend turns the short way.
                // Example: a0 170, a1 -170 gives a1 190, so the midpoint is 180, not 0.
                if (mAxes.Length < 7) {
                    // API calculates the wrist angle with less than 7 axes
                    // so the D180 affects it 
                    // with 7 axis, it does not matter
                    if (a1 < a0 - 180)
                        a1 += 360;
                    if (a1 > a0 + 180)
                        a1 -= 360;
                }
                mAxes[4] = lie.Along(a0, a1);

                // Blended axes become the source: overtravel is rechecked and the wrist and
                // held-part caches are dropped.
                AxesValid = true;
                this.mCell.CheckOvertravel(mAxes, this.mOvertravel);
                this.mWristXfm = null;
                if (Holding)
                    this.mPartXfm = null;
            } else {
                if (mCell.NAxes == 7) {
                    // Setting XSeed clears AxesValid, and the TipCS setter writes the wrist frame,
                    // so the axes later come from inverse kinematics.
                    XSeed = lie.Along(pose1.XSeed, pose2.XSeed);
                    var cs = pose1.TipCS;
                    TipCS = cs.SlerpCS(pose2.TipCS, lie);
                } else {
                    //On SCARA, we interpolate the WCS origin.  On articulated we rot w.r.t. TCP
                    var rtip = pose2.TCP;
                    // Blends frames placed at pose2's TCP instead of at the wrist. The TCP offset,
                    // rotated by the blended frame, is then subtracted from the blended origin to
                    // recover the wrist frame.
                    var rcs = new CoordSystem(rtip, Vector3.XAxis, Vector3.YAxis);
                    var woa = rcs * pose1.WristXfm;
                    var wob = rcs * pose2.WristXfm;
                    var wo = mCell.CSInterp(lie, ref woa, ref wob);
                    var wom = Matrix3.To(ref wo);
                    var omrtip = Geo.V3(-rtip.X, -rtip.Y, -rtip.Z) * wom;
                    var woc = wo + omrtip;
                    WristXfm = Matrix3.To(ref woc);
                }
            }

            // A part that is not held does not follow the wrist, so its frame is blended
            // separately. It is reused when both are equal, otherwise slerped in model handle
            // coordinates and mapped back by FromHandleCS.
            if (!Holding) {
                if (pose1.PartXfm.EQ(pose2.PartXfm)) {
                    mPartXfm = pose1.PartXfm;
                } else if (pose2.PartXfm.DX > 10000000) { // we use this 1e8 part xfm for non-engage/disengage 
                    mPartXfm = pose2.PartXfm;
                } else {
                    var cs1 = pose1.ModelCS.ToCS();
                    var cs2 = pose2.ModelCS.ToCS();
                    var intcs = cs1.SlerpCS(cs2, lie);
                    mPartXfm = mCell.Tech.Model.FromHandleCS * Matrix3.To(ref intcs);
                }
            }

            var changed = false;
            // Reading GripperArgs here fills mGripArgs with defaults if it was null, so the direct
            // writes below index a real array. Only the shortest list's length is blended.
            var n = Math.Min(Math.Min(pose1.GripperArgs.Count, pose2.GripperArgs.Count), GripperArgs.Count);
            for (int i = 0; i < n; i++) {
                var arg = lie.Along(pose1.GripperArgs[i], pose2.GripperArgs[i]);
                if (!MiscExtensions.EQ(arg, mGripArgs[i])) {
                    changed = true;
                    mGripArgs[i] = arg;
                }
            }
            // Dependent frames are invalidated once, and only if some argument moved beyond the EQ
            // tolerance.
            if (changed)
                GripArgsUpdated();

            return this;
        }

        public BRobotPose XRotated(double degrees)
        {
            var p = this.Clone();
            var origin = WristCS;
            // Rotates about a world-X line through the wrist origin. Assigning WristXfm switches
            // the copy to inverse mode.
            var xfm = Matrix3.Rotation(
                origin.Org,
                origin.Org + Vector3.XAxis,
                degrees.D2R());
            p.WristXfm = this.WristXfm * xfm;
            return p;
        }

        public BRobotPose YRotated(double degrees)
        {
            var p = this.Clone();
            var origin = WristCS;
            // Same as XRotated, with the line parallel to world Y.
            var xfm = Matrix3.Rotation(
                origin.Org,
                origin.Org + Vector3.YAxis,
                degrees.D2R());
            p.WristXfm = this.WristXfm * xfm;
            return p;
        }

        public BRobotPose TipRotated(Vector3 axis, double degrees)
        {
            var p = this.Clone();
            var origin = TipCS;
            // The wrist is recomputed through TipToWrist, so the tip origin stays put while the
            // tool turns about the axis.
            p.TipCS = origin * Matrix3.Rotation(origin.Org, axis, degrees.D2R());
            return p;
        }

        /// <summary>
        /// A flexible way to move the robot's position
        /// </summary>
        public BRobotPose Moved(Vector3 vec) => Moved(vec.X, vec.Y, vec.Z);

        public BRobotPose XMoved(double dx)
        {
            // Adds dx to axis 0 and puts the copy in forward mode; WithXAxis sets an absolute
            // value and keeps the mode.
            var p = this.Clone();
            var axes = this.Axes.ToArray();
            axes[0] = axes[0] + dx;
            p.Axes = axes;
            return p;
        }

        public BRobotPose Moved(double dx, double dy, double dz = 0)
        {
            BRobotPose b = this.Clone();
            // Points multiply on the left, so the translation appended after the wrist transform
            // moves in world coordinates.
            b.WristXfm = this.WristXfm * Matrix3.Translation(dx, dy, dz);
            // Restoring Forward reads Axes first, so the moved wrist is turned into axes before
            // the flag flips back.
            b.Kinematic = this.Kinematic;
            return b;
        }

        public bool OvertravelTo(BRobotPose p2)
        {
            var tmp = Clone();
            // Samples 21 points from 0 to 1 in steps of 0.05. The 1.00001 limit keeps the last
            // sample despite floating-point drift, and the first overtravel found ends the search.
            for (double lie = 0; lie <= 1.00001; lie += 0.05) {
                var p1 = Interpolate(p2, lie, ref tmp);
                if (p1.AnyOvertravel)
                    return true;
            }
            return false;
        }

        public bool OvertravelSquat(BRobotPose p2)
        {
            var tmp = Clone();
            for (double lie = 0; lie <= 1.0001; lie += 0.05) {
                var p1 = Interpolate(p2, lie, ref tmp);
                // Only two cases count: axis 2 overtravelled with a negative value, or axis 1
                // overtravelled with a positive value.
                if (p1.Overtravel[2] && p1.Axes[2] < 0)
                    return true;
                if (p1.Overtravel[1] && p1.Axes[1] > 0)
                    return true;
            }
            return false;
        }

        public BRobotPose GripperSane(bool keepTCP)
        {
            // Only profile grippers are adjusted; other grippers return this pose.
            if (mCell.Gripper is not BProfileGrip profg)
                return this;

            var ygrip = GripperArgs[0];
            var vy = WristCS.VecY;

            // Set to either max or min
            if (vy.Y>0.5) {
                ygrip = profg.YSlide.Max;
            } else if (vy.Y<-0.5) {
                ygrip = profg.YSlide.Min;
            }

            if (MiscExtensions.EQ(ygrip, GripperArgs[0]))
                return this;

            var tipcs = TipCS;
            var moved = this.Clone();
            moved.GripperArgs = GripperArgs.SetItem(0, ygrip);
            // The new argument shifts the tip, so the copy is moved by the difference to restore
            // the old tip origin. For example, a tip that shifts by (0,30,0) is moved back by
            // (0,-30,0).
            return moved.Moved(tipcs.Org - moved.TipCS.Org);
        }


        public BRobotPose Released()
        {
            var p = Clone();
            // The Holding setter fixes the part frame before releasing, so the part stays where it
            // was dropped.
            p.Holding = false;
            return p;
        }

        public BRobotPose ZMoved(double dz)
        {
            return Moved(0, 0, dz);
        }

        public BRobotPose LocalZMoved(double dz)
        {
            // Moves along the wrist's own Z direction, expressed in world coordinates.
            var ZVec = (this.WristVec * dz);
            return this.Moved(ZVec.X, ZVec.Y, ZVec.Z);
        }

        public BRobotPose Rotated(Point3 pa, Point3 pb, double angle)
        {
            var p = Clone();
            var cs = WristCS;
            // The angle is in radians about the line from pa to pb, and the copy ends in inverse
            // mode.
            var wxfm = Matrix3.Rotation(pa, pb, angle);
            p.WristCS = cs * wxfm;
            return p;
        }

        /// <summary>
        /// Rotate around wrist Z by angle (radians)
        /// </summary>
        public BRobotPose LocalZRotated(double angle)
        {
            // Turns about the wrist's own Z axis through its origin.
            var cs = WristCS;
            return Rotated(cs.Org, cs.Org + cs.VecZ, angle);
        }

        /// <summary>
        /// Combination of move and X-rotation, used for D180 reorientation
        /// </summary>
        public BRobotPose MovedXRotated(double dx, double dy, double dz, double degrees)
        {
            // Moves the wrist frame in world coordinates, then turns it in degrees about a world-X
            // line through the moved origin.
            var moved = WristCS * Matrix3.Translation(dx, dy, dz);
            var rot = Matrix3.Rotation(moved.Org, moved.Org + Vector3.XAxis, degrees.D2R());

            BRobotPose b = this.Clone();
            b.WristCS = moved * rot;
            return b;
        }

        public BRobotPose AtHome(bool south)
        {
            var hi = mCell.NAxes - 1;
            // South picks Home, otherwise HomeN. The current first and last axes are kept and the
            // rest come from home.
            var home = (south ? mCell.Home : mCell.HomeN).ToArray();
            home[0] = this.Axes[0];
            home[hi] = this.Axes[hi];
            return WithAxes(home);
        }

        public BRobotPose WithAxes(double[] axes)
        {
            var p = Clone();
            p.Axes = axes;
            return p;
        }

        /// <summary>
        /// Rotate the robot wrist without moving the arm; just a "spin attack"
        /// </summary>
        /// <param name="dAxis">Wrist angle as in steps</param>
        public BRobotPose WithDAxis(double dAxis)
        {
            // The Axes setter forced forward mode. Restoring Inverse reads WristXfm first, so the
            // wrist frame reflects the new D before it becomes the source.
            var axes = Axes.ToArray();
            axes[4] = dAxis;
            var p = Clone();
            p.Axes = axes;
            p.Kinematic = Kinematic; // because Axes= changed Kinematic
            return p;
        }

        /// <summary>
        /// Move the arm along its X axis without changing the other axes
        /// </summary>
        /// <param name="xAxis">The steps from home in X axis of the arm</param>
        public BRobotPose WithXAxis(double xAxis)
        {
            // Replaces axis 0 with an absolute value and restores the mode as WithDAxis does.
            var axes = Axes.ToArray();
            axes[0] = xAxis;
            var p = Clone();
            p.Axes = axes;
            p.Kinematic = Kinematic; // because Axes= changed Kinematic
            return p;
        }

        public BRobotPose WithWCS(CoordSystem cs)
        {
            BRobotPose b = this.Clone();
            b.WristCS = cs;
            return b;
        }

        public BRobotPose WithPartXfm(Matrix3 xfm)
        {
            BRobotPose b = this.Clone();
            // While holding, this makes the part frame the source and switches the copy to inverse
            // mode. Otherwise the part frame is only stored.
            b.PartXfm = xfm;
            return b;
        }

        public BRobotPose WithTipCS(CoordSystem cs)
        {
            BRobotPose b = this.Clone();
            b.TipCS = cs;
            return b;
        }

        public BRobotPose Clone()
        {
            // WristXfm is assigned while the copy's flags are still clear, so the part cache is
            // not touched and AxesValid stays false. The copy recomputes its axes on demand. Speed
            // and Tolerance pass through their setters, so raw values from WithWaypoint are
            // clamped or remapped.
            var b = new BRobotPose(mCell, mCGBend) {
                mSheet = this.mSheet,
                D180Symmetry = this.D180Symmetry,
                GripperArgs = this.GripperArgs.ToArray(),
                GripperHoldXfm = this.GripperHoldXfm,
                GripperPlane = this.GripperPlane,
                WristXfm = this.WristXfm,
                SepHolding = this.SepHolding,
                Speed = this.Speed,
                Tolerance = this.Tolerance,
            };
            // Mode and holding bits are set after the initializer. Used, TCP, CustomTCP and XSeed
            // are not carried over.
            b.Set(EFlags.Holding, Holding);
            b.Set(EFlags.ForwardK, IsForwardK);
            // A held part follows the wrist and is derived again; only a free part's frame is
            // copied.
            if (!Holding)
                b.PartXfm = PartXfm;
            return b;
        }

        public double[] Axes {
            get {
                // Runs inverse kinematics from the wrist frame, seeded by XSeed, into the pose's
                // own axis and overtravel arrays.
                if (!AxesValid) {
                    mCell.InverseK(WristXfm, XSeed, mAxes, mOvertravel);
                    AxesValid = true;
                }
                // This is the internal array, so callers copy it (ToArray) before editing.
                return mAxes;
            }
            set {
                // Forward mode is set even when the values are equal. Only value.Length entries
                // are copied into the existing array.
                Set(EFlags.ForwardK, true);
                if (mAxes.EQ(value))
                    return;
                for (int i = 0; i < value.Length; i++)
                    mAxes[i] = value[i];
                AxesValid = true;
                this.mWristXfm = null;
                if (Holding)
                    this.mPartXfm = null;
                this.mCell.CheckOvertravel(mAxes, this.mOvertravel);
            }
        }

        bool AxesValid { get => Get(EFlags.AxesValid); set => Set(EFlags.AxesValid, value); }

        /// <summary>
        /// Axis 4 is D and axis 0 is X.
        /// </summary>
        public double DAxis => Axes[4];
        public double XAxis => Axes[0];


        double mXSeed = double.NaN;
        public double XSeed {
            get {
                // With no seed set, it is derived from the wrist origin. Example: origin X 1000
                // with wrist Z.X below 0.1 gives 1800; otherwise 400.
                if (mXSeed.IsNaN()) {
                    var cs = WristCS;
                    return cs.Org.X + (cs.VecZ.X < 0.1 ? 800 : -600);
                }

                return mXSeed;
            }
            set {
                mXSeed = value;
                // A new seed can pick a different inverse solution, so the axes are marked stale.
                AxesValid = false;
            }
        }


        public bool AnyOvertravel => Overtravel.AnyTrue();

        public bool[] Overtravel {
            get {
                // Reading Axes first makes sure the overtravel flags match the current pose.
                _ = Axes;
                return mOvertravel;
            }
        }

        public IReadOnlyList<double> GripperArgs {
            // A missing list is filled from the gripper defaults on first read. The setter stores
            // a copy, and null returns to defaults on the next read.
            get => mGripArgs ?? (mGripArgs = mCell.Gripper.DefaultArgs.ToArray());
            set {
                if (mGripArgs.EQ(value))
                    return;
                mGripArgs = value?.ToArray();
                GripArgsUpdated();
            }
        }

        public E3Plane GripperPlane {
            get => mGripperPlane;
            set {
                // The model baseplane is stored as null, so both take the model-handle path in
                // PartXfm and WristXfm.
                if (value == mCell.Tech.Model.Baseplane)
                    value = null;
                if (mGripperPlane != value) {
                    mGripperPlane = value;
                    if (Kinematic == EKinematic.Forward) {
                        mWristXfm = null;
                        if (Holding)
                            mPartXfm = null;
                    } else {
                        AxesValid = false;
                    }
                }
            }
        }

        public int GripCtrlCode {
            get {
                var gripper = mCell.Gripper;
                // 1 when open, 2 when holding or separately holding. Jaw grippers add 64 or 128 by
                // the sign of argument 0, then 4 when the neck is fixed, else 16 or 8 by whether
                // argument 1 is zero. Example: holding, 5 and 0 on a movable neck gives 82.
                int code = Holding || SepHolding ? 2 : 1;
                if (gripper is BJawGrip jg) {
                    var ga = GripperArgs;
                    code |= ga[0] > 0 ? 64 : 128;
                    if (jg.IsNeckFixed) {
                        code |= 4;
                    }
                    else {
                        code |= ga[1].IsZero() ? 16 : 8;
                    }
                }
                if (gripper is BProfileGrip || gripper is BGripperS) {
                    var ga = GripperArgs;
                    code |= ga[0] > 0 ? 64 : 128;
                }
                return code;
            }
        }

        public int NCSGripper {
            get {
                // Offsets a base code by 1 for a positive first argument and by 2 for a nonzero
                // second argument on a movable jaw neck.
                int code = BCellTech.NCSGripper;
                if (mCell.Gripper is BJawGrip jg) {
                    if (GripperArgs[0] > 0)
                        code++;
                    if (!jg.IsNeckFixed && !GripperArgs[1].IsZero())
                        code += 2;
                }
                if (mCell.Gripper is BProfileGrip || mCell.Gripper is BGripperS) {
                    if (GripperArgs[0] > 0)
                        code++;
                }
                return code;
            }
        }


        void GripArgsUpdated()
        {
            // recompute the gripper frame because the args have changed
            _wristToTip = _tipToWrist = null;
            switch (Kinematic) {
                case EKinematic.Forward:
                    if (!Holding)
                        break;
                    mPartXfm = null; //  force part frame to recompute (and hence wrist frame etc.)
                    break;
                case EKinematic.Inverse:
                    if (Holding) {
                        // In inverse mode the held part is the source, so it is resolved with the
                        // old arguments before the wrist is dropped.
                        _ = PartXfm;
                        mWristXfm = null; // recompute wrist position and axes; expensive
                    }
                    AxesValid = false;
                    break;
            }
        }

        Matrix3 mGripperHoldXfm;
        /// <summary>
        /// Z home gripper frame to E3 Gripper frame
        /// </summary>
        public Matrix3 GripperHoldXfm {
            get => mGripperHoldXfm;
            set {
                // A null current frame is always replaced. Each change also drops the cached
                // inverse.
                if (mGripperHoldXfm != null && mGripperHoldXfm.EQ(value))
                    return;
                mGripperHoldXfm = value;
                _gripperHoldXfmInv = null;
                // The hold frame links wrist and part, so the derived side is dropped: the held
                // part in forward mode, the wrist and axes in inverse mode.
                if (IsForwardK) {
                    if (Holding)
                        mPartXfm = null; // force recompute
                } else {
                    AxesValid = false; // force recompute
                    mWristXfm = null;
                }
            }
        }

        Matrix3 _gripperHoldXfmInv;
        /// <summary>
        /// Inverted once and cached until the hold frame changes.
        /// </summary>
        public Matrix3 GripperHoldXfmInv => _gripperHoldXfmInv ?? (_gripperHoldXfmInv = GripperHoldXfm.GetInverse());

        public bool Holding {
            get => Get(EFlags.Holding);
            set {
                if (value == Holding)
                    return;
                // On release the wrist and part frames are computed while still held, so the part
                // keeps its last position. Grabbing only sets the flag.
                if (!value) {
                    // make sure we know where the part just fell
                    _ = WristXfm;
                    _ = PartXfm;
                }
                Set(EFlags.Holding, value);
            }
        }

        /// <summary>
        /// Only read by GripCtrlCode, Clone and Interpolate.
        /// </summary>
        public bool SepHolding { get => Get(EFlags.SepHolding); set => Set(EFlags.SepHolding, value); }

        Matrix3 mPartXfm;

        public Matrix3 PartXfm {
            get {
                if (mPartXfm == null) {
                    if (GripperPlane == null) {
                        // Chain from wrist to part: wrist to tip, tip to hold, then hold to model
                        // handle. With a gripper plane, that plane's sheet transform is undone as
                        // well.
                        mPartXfm = Model.FromHandleCS * this.GripperHoldXfmInv * this.WristToTip * WristXfm;
                    } else {
                        mPartXfm = mSheet[GripperPlane].Xfm.GetInverse() *
                            GripperPlane.FromHandleCS *
                            this.GripperHoldXfmInv * this.WristToTip * WristXfm;
                    }
                }
                return mPartXfm;
            }
            set {
                if (mPartXfm != null && mPartXfm.EQ(value))
                    return;
                mPartXfm = value;
                // While holding, the part becomes the source: wrist and axes are dropped and the
                // pose switches to inverse mode.
                if (Holding) {
                    mWristXfm = null;
                    AxesValid = false;
                    Set(EFlags.ForwardK, false);
                }
            }
        }

        public Matrix3 ModelCS {
            get {
                // ModelCS and PartXfm differ only by the model handle frame; the setter applies
                // the opposite handle transform.
                return Model.ToHandleCS * PartXfm;
            }

            set {
                PartXfm = Model.FromHandleCS * value;
            }
        }

        public CoordSystem TipCS {
            get {
                return (this.WristToTip * WristXfm).ToCS();
            }

            set {
                // Setting the tip writes the wrist frame, so it puts the pose in inverse mode.
                WristXfm = this.TipToWrist * Matrix3.To(ref value);
            }
        }

        public CoordSystem WristCS {
            get {
                return CoordSystem.World * WristXfm;
            }

            set {
                WristXfm = Matrix3.To(ref value);
            }
        }

        public Point3 WristPt {
            get {
                return Point3.Zero * WristXfm;
            }
        }

        public Point3 TipPt {
            get => TipCS.Org;
            // Moves the tip origin and keeps its orientation.
            set => TipCS = TipCS.WithOrg(value);
        }



        public Vector3 WristVec {
            get {
                return Vector3.ZAxis * WristXfm;
            }
        }

        /// <summary>
        /// True for "standard" same-side pose, false for "D180" non-standard pose
        /// </summary>
        public bool WristDown => WristVec.Z < 0;

        /// <summary>
        /// Both WristUp and WristDown are false for an exactly horizontal wrist axis.
        /// </summary>
        public bool WristUp => WristVec.Z > 0;

        /// <summary>
        /// For "standard down" pose, this should be -ve as the TCP should
        /// be higher than the wrist (u side at left (-ve X))
        /// Allow some leeway if the Z-vector is nearly horizontal
        /// </summary>
        public bool WristDownOrAft {
            get {
                // Z beyond plus or minus 0.1 decides, otherwise the Y sign does; for example
                // (0,-1,0.05) gives true.
                var vec = this.WristVec;
                if (!vec.Z.EQ(0, 0.1))
                    return vec.Z < 0;
                // if wrist arm direction is horizontal
                return vec.Y < 0;
            }
        }

        /// <summary>
        /// True when the tip lies at greater Y than the wrist.
        /// </summary>
        public bool ArmTowardsMachine => (this.TipPt - this.WristPt).Y > 0;

        /// <summary>
        /// Coordinate system of the partt
        /// </summary>
        public CoordSystem HoldingCS {
            get {
                if (GripperPlane == null) {
                    // Uses the same chain as PartXfm, read in the other direction, to give the
                    // held part's handle frame in world coordinates.
                    return CoordSystem.World * (Model.ToHandleCS * PartXfm);
                } else {
                    return CoordSystem.World * (GripperPlane.ToHandleCS * mSheet[GripperPlane].Xfm * PartXfm);
                }
            }
        }

        Matrix3 mWristXfm;
        public Matrix3 WristXfm {
            get {
                if (mWristXfm == null) {
                    // In forward mode the stored axes are used directly (not the Axes getter),
                    // since they are the source. A held part is then recomputed from the new
                    // wrist.
                    if (IsForwardK) {
                        mWristXfm = Matrix3.To(ref mCell.ForwardK(mAxes));
                        if (Holding)
                            mPartXfm = null;
                    } else {
                        if (GripperPlane == null) {
                            // The inverse path reverses the PartXfm chain from the cached part
                            // frame.
                            this.mWristXfm = this.TipToWrist * this.GripperHoldXfm * Model.ToHandleCS * mPartXfm;
                        } else {
                            this.mWristXfm = this.TipToWrist * this.GripperHoldXfm *
                                GripperPlane.ToHandleCS * mSheet[GripperPlane].Xfm * mPartXfm;
                        }
                    }
                }
                return mWristXfm;
            }

            set {
                // Any new wrist frame switches the pose to inverse mode and marks the axes stale.
                if (mWristXfm != null && mWristXfm.EQ(value))
                    return;
                mWristXfm = value;
                AxesValid = false;
                Set(EFlags.ForwardK, false);
                if (Holding)
                    mPartXfm = null;
            }
        }

        Model3 _model;
        /// <summary>
        /// Cached from the cell on first use.
        /// </summary>
        Model3 Model => _model ?? (_model = mCell.Tech.Model);


        Matrix3 _tipToWrist;
        /// <summary>
        /// Both tip transforms come from the gripper kinematics at the current arguments.
        /// GripArgsUpdated clears them.
        /// </summary>
        public Matrix3 TipToWrist => _tipToWrist ?? (_tipToWrist = mCell.GripperBC.WristToTip(GripperArgs).GetInverse());

        Matrix3 _wristToTip;
        public Matrix3 WristToTip => _wristToTip ?? (_wristToTip = mCell.GripperBC.WristToTip(GripperArgs));

        Point3 mTCP;
        public Point3 TCP {
            get {
                if (!TCPValid) {
                    // Only jaw grippers keep an X and Y offset. For other grippers, a tip at
                    // (12,5,300) in the wrist frame gives TCP (0,0,300).
                    mTCP = Point3.Zero * WristToTip;
                    TCPValid = true;
                    if (!(mCell.Gripper is BJawGrip)) {
                        CustomTCP = false;
                        mTCP.X = mTCP.Y = 0d;
                    }
                    else
                        CustomTCP = true;
                }
                return mTCP;
            }
            set {
                mTCP = value;
                // An assigned TCP counts as custom and stays until replaced.
                TCPValid = CustomTCP = true;
            }
        }

        bool TCPValid { get => Get(EFlags.TCPValid); set => Set(EFlags.TCPValid, value); }
        public bool CustomTCP { get => Get(EFlags.CustomTCP); set => Set(EFlags.CustomTCP, value); }
        public bool D180Symmetry { get => Get(EFlags.D180Symmetry); set => Set(EFlags.D180Symmetry, value); }


        [Flags]
        enum EFlags
        {
            Holding = 1,
            SepHolding = 2,
            Used = 4,
            ForwardK = 8,
            TCPValid = 16,
            CustomTCP = 32,
            D180Symmetry = 64,
            AxesValid = 128,
        }
        bool Get(EFlags bit) => (mFlags & bit) != 0;
        /// <summary>
        /// Set bit, return true if changed
        /// </summary>
        bool Set(EFlags bit, bool value)
        {
            // The changed result is ignored by every call in this class.
            var old = mFlags;
            if (value)
                mFlags |= bit;
            else
                mFlags &= ~bit;
            return mFlags != old;
        }

        private readonly BCellTech mCell;
        private short mCGBend;
        private double[] mAxes;
        /// <summary>
        /// Filled in place by the cell's kinematics and overtravel check.
        /// </summary>
        private readonly bool[] mOvertravel;
        /// <summary>
        /// Interpolate writes these entries directly and then calls GripArgsUpdated itself.
        /// </summary>
        private double[] mGripArgs; // one per arg in gripper :)
        E3Plane mGripperPlane;
        private EFlags mFlags;

        internal enum IMode { WristCS, Axes }
    }
}
