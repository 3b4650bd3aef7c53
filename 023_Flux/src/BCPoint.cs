using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Media.Media3D;
using Flux.BNC;

namespace Flux
{
    public class BCPoint
    {
        public int Id; // id used for GUI (#1, #2, etc.)
        public int NBasis = 0; // link to basis gripper point for operations > 1, 0 for basis operation
        public int NTCP; // CS # for TCP
        public Point3 TopsPt; // Position at which to use for teach in TOPS; should be degenerate, but where TOPS decides is where gripper goes --- IT IS NOT THIS POSITION EXCEPT FOR OK POINTS
        public Point3 TopsRot; // Rotation at which to use for teach in TOPS
        public double Tolerance = 25; // highest = 32 for large beyond tolerance moves, lowest = 16 for small localized moves on Cube cell
        public int Speed = 5; // highest = 45 for large beyond tolerance moves, lowest = 17 for small localized Cube cell moves
        public int Interpolation = 1; // 1 = Up To, 2 = Moving To  
        public int GripCtrl = 2; // flags = gclkonly, gpartexp, glatch; 0 and 1 are invalid, 1 used to be gpartexp
        public IReadOnlyList<double> Axes; // axis positions at time of recording
        public Point3 IWBPt; // Position of IWB for each point, saved here so that it doesn't have to be recomputed
        public Point3 IWBRot; // Rotation of IWB, not always the same as rotation of CS 4
        public double Weight; // not exactly equal to Gripper.Weight due to gripper/stage contact
        public MassProps GripperCG = MassProps.Empty; // CG of Gripper (not including stage/ring bend restraint)
        public MassProps PartCG = MassProps.Empty; // CG of Part (not including stage/ring bend restraint)
        public float[] AuxAxes; // Regrip stn axis positions at time of teaching
        public int CGBend; // Bend at whiffs where centrifugal forces will be checked
        public string Prefix = string.Empty; // naming prefix

        private Vector3 GetBasisVec(BM5000Tech cell, int nCS) // cell.CSys is 1-based
        {
            var cys = cell.CoordSystems[nCS - 1]; // cys index is 0-based
            return (cys.Basis == 0) ? cys.Pos : cys.Pos + GetBasisVec(cell, cys.Basis);
        }

        private void BasicCompute(ref CoordSystem fk, IList<CoordSys> coordSystems, BGripper gripper, IReadOnlyList<double> gripperArgs)
        {
            var cys = coordSystems[NTCP - 1];
            TopsRot.Z = Axes[4] + cys.Rot.Z;
            // A TCP frame flipped 180 degrees about X reverses the sense of rotation about Z, so
            // the wrist angle is negated.
            if (cys.Rot.X.EQ(180))
                TopsRot.Z = -TopsRot.Z;

            // Small margins stop values that sit exactly on the boundary from flipping back and
            // forth; e.g. -185 becomes 175.
            if (TopsRot.Z < -179.9999) TopsRot.Z += 360;
            if (TopsRot.Z > 180.0001) TopsRot.Z -= 360;
            IWBRot.Z = TopsRot.Z;

            // Tilt about X is taken from the tool Z axis; subtracting 90 makes a tool Z pointing
            // along +Y read as 0, and the result is kept in -270..90.
            double rx = Math.Atan2(fk.VecZ.Z, fk.VecZ.Y).R2D() - 90;
            if (rx < -269.9999) rx += 360;
            if (rx > 90.0001) rx -= 360;

            // Both rotations share one raw sum but are wrapped to different ranges: TOPS uses
            // -180..180, IWB keeps -270..90, so the two can differ by 360.
            IWBRot.X = TopsRot.X = rx + cys.Rot.X;
            if (TopsRot.X < -179.9999) TopsRot.X += 360;
            if (TopsRot.X > 180.0001) TopsRot.X -= 360;

            if (IWBRot.X < -269.9999) IWBRot.X += 360;
            if (IWBRot.X > 90.0001) IWBRot.X -= 360;

            // The TCP offset is expressed in the flange frame, so each component is scaled by the
            // matching FK axis; the fixed 100 is then taken off world Z.
            IWBPt = fk.Org + fk.VecX * cys.Pos.X + fk.VecY * cys.Pos.Y + fk.VecZ * cys.Pos.Z + Geo.V3(0, 0, -100);
            // NBasis is 1-based; 0 (basis operation) contributes no offset. The chain is followed
            // until Basis is 0, so a cycle in Basis links would never end.
            Vector3 vBasis = NBasis == 0 ? Geo.V3(0, 0, 0) : GetBasisVec(coordSystems, NBasis);
            // TopsPt is moved back by the summed basis offsets, so it differs from IWBPt whenever
            // the basis chain has any offset.
            TopsPt = IWBPt - vBasis;

            GripperCG = gripper.GetMassProps(gripperArgs);
            Weight = gripper.Weight; // not exactly equal to GripperCG.Mass due to gripper/stage contact
        }

        private Vector3 GetBasisVec(IList<CoordSys> coordSystems, int nBasis) // cell.CSys is 1-based
        {
            var cys = coordSystems[nBasis - 1]; // cys index is 0-based
            return (cys.Basis == 0) ? cys.Pos : cys.Pos + GetBasisVec(coordSystems, cys.Basis);
        }

        // static factory
        public static BCPoint Make(BCellTech cell, BRobotPose pose, ImmutableArray<float> rgpos, int basis, int speed, int tolerance, int nCGBendDelta = 0)
        {
            // A default or empty regrip position falls back to the cell's home position, so
            // AuxAxes is never left unset.
            if (rgpos.IsDefaultOrEmpty)
                rgpos = cell.RegripStnHome;
            BCPoint pt = new()
            {
                Axes = pose.Axes,
                AuxAxes = rgpos.ToArray(),
                NBasis = basis,
                NTCP = pose.NCSGripper,
                Speed = speed,
                Tolerance = tolerance,
                Interpolation = pose.IsForwardK ? 2 : 1,
                GripCtrl = pose.GripCtrlCode,
                CGBend = pose.CGBend + nCGBendDelta,
            };

            // need to account for async app gripper (but not for programs teaching using app tool), rigidly-connected WRF (i.e. the XX ORG) control and diagnostic gripper
            if (pose.CustomTCP)
            {
                // A custom TCP replaces the gripper coordinate system taken from the pose.
                pt.NTCP = cell.GetTCSCoordSys(pose.TCP);
            }

            // The point is registered with the cell before it is returned, so callers always
            // receive a point already added.
            cell.AddWaypoint(pt, pose);
            return pt;
        }

        // Constructor used for pre/post autobend bend points; for opening gripper on new part; for re-regripping steps; for regripping into bend, where IBSimStep is from pre-grip or post-release stage
        public static BCPoint Make(BCellTech cell, IBSimStage stage, IBSimStep step, int basis, int speed, int tolerance, int nCGBendDelta = 0)
        {
            return Make(cell, step.RobotPose(), step.RegripStnPos(stage), basis, speed, tolerance, nCGBendDelta);
        }

        public void Compute(BM5000Tech cell, BRobotPose pose)
        {
            // BasicCompute needs Axes to hold at least 5 entries, since Axes[4] is read.
            BasicCompute(ref cell.ForwardK(Axes), cell.CoordSystems, cell.Gripper, pose.GripperArgs);

            // Only with bit 0x02 set is the part treated as held, so part weight and part CG are
            // added.
            if ((GripCtrl & 0x02) != 0) // global bit has the sense change
            {
                IList<BendOp> ops = cell.Tech.UnskippedOps;

                Weight += cell.PartWeight;

                // CGBend past the last unskipped op uses the finished sheet of the last op,
                // otherwise the sheet before bend CGBend; an empty op list would fail in Last().
                var sh = CGBend >= ops.Count ? ops.Last().OnePoseSheet : (ops[CGBend]).ZeroPoseSheet;

                // Gripper plane matrix; NB: Flux defines the GripperPlane rotation as starting from either the FBend plane (AKH) or BendSheet plane (KFH) to the helm3d
                // this is likely a legacy issue that should be fixed, as the use of a gripper plane that isn't from a bend by which to define its plane (tangency points)
                // does not mathematically make any sense... i.e. finger planes are not a sketch of helm3d plane and can be transformed in/out of it

                // Pose gripper plane
                var grpMatrix = pose.GripperPlane == null
                    ? cell.Tech.Model.FromHandleCS * pose.GripperHoldXfm * pose.WristToTip // Custom gripper rot is embedded in GripperHoldXfm, but is not applied for rot symmetric parts
                    : pose.Sheet[pose.GripperPlane].Xfm.GetInverse() * pose.GripperPlane.FromHandleCS * pose.GripperHoldXfm * pose.WristToTip;

                // PartCG = from HC to PH * from HC to GHIM4 * from GH IM4 to GH1 * from  GH1 to WRIM6 * from WR6 to TCP
                PartCG = cell.GetPartCG(sh, grpMatrix); // uses xfm from part handle to gripping handle entered in UX 
            }
        }
    }
}
