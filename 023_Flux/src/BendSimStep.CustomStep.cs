/*
 * A user-defined robot move that reuses an existing basis step. Every machine axis query returns
 * the basis step's values at its end (lie 1), while the robot pose is interpolated from the
 * previous step's end pose to this step's waypoint pose. The controller point is created on first
 * access and emitted as a MOVE line.
 */
using System.Collections.Immutable;
using System.Text;

namespace Flux
{
    internal class BCustomSimStep : BendSimStep, IBSimStep, DorlaNiaStep
    {
        private readonly IBSimStep mBasis;
        private readonly BWaypoint mWP;
        private BCPoint _waypoint;
        public BCustomSimStep(
            IBSimStage stage,
            IBSimStep basis,
            BWaypoint wp)
            : base(stage, basis.Op, wp.Phase, basis.RobotPose(1).Clone().WithWaypoint(wp), null)
        {
            mBasis = basis;
            mWP = wp;
        }
        public void AppendCode(StringBuilder sb)
        {
            // The escaped braces leave a {0:000} placeholder that receives the point Id, so Id 7
            // is written as P007.
            sb.AppendLine(string.Format(this.CommentCode($"{BCPoint.Prefix}MOVE (P{{0:000}});"), BCPoint.Id));
        }
        public EXferFn XferFn
            => EXferFn.AccDec;
        public double[] ACBLaserPos(double lie)
            => mBasis.ACBLaserPos(1);
        public Point3[] BendAidPos(double lie) 
            => mBasis.BendAidPos(1);
        public Point3 SSTablePos(double lie) 
            => mBasis.SSTablePos(1);
        public double BendLie(double lie) 
            => mBasis.BendLie(1);
        public string Describe(double lie) 
            => mWP.DisplayPhase;
        public double DispenserLift(double lie) 
            => mBasis.DispenserLift(1);
        public Point3[] GaugePos(double lie) 
            => mBasis.GaugePos(1);
        public double HAxisPos(double lie) 
            => mBasis.HAxisPos(1);
        public double IAxisPos(double lie) 
            => mBasis.IAxisPos(1);
        public double RamPos(double lie) 
            => mBasis.RamPos(1);
        public ImmutableArray<float> RegripStnPos { get { return mBasis.RegripStnPos; } }
        public double TurnAngle(double lie) 
            => mBasis.TurnAngle(1);
        public BCPoint BCPoint
        {
            get
            {
                if (_waypoint == null)
                {
                    var bas = mBasis.BCPoint;
                    _waypoint = BCPoint.Make(Cell, Owner, this, bas.NBasis, mWP.Speed, mWP.Tolerance);
                    // Forward kinematic waypoints get interpolation mode 2; all others get mode 1.
                    _waypoint.Interpolation = mWP.Kinematic == EKinematic.Forward ? 2 : 1;
                }
                return _waypoint;
            }
            set
            {
                // Any assigned value only discards the cached point, so the next read rebuilds it.
                _waypoint = null;
            }
        }

        public void ShiftStep(Matrix3 shift, bool onlyModel)
        {
            // Changes the stored pose object in place. Kinematic is read before and written back
            // after the frame changes, so the step keeps it whatever those assignments do.
            var pose = Pose;
            var kin = pose.Kinematic;
            if (onlyModel)
                pose.ModelCS *= shift;
            else
            {
                pose.WristCS *= shift;
                if (!pose.Holding)
                    pose.ModelCS *= shift;
            }
            pose.Kinematic = kin;
        }

        public BRobotPose RobotPose(double lie)
        {
            var pose = Pose;
            if (_poseBuffer == null)
            {
                // On first use, sets up a reusable buffer and captures the previous step's final
                // pose as the interpolation start.
                _poseBuffer = new BRobotPose(Tech.Ops[0], EGripStage.Insert, 0);
                _pose0 = Tech.GetPreviousStep(Owner, this).RobotPose(1);
            }
            var rp = _pose0.Interpolate(pose, lie, ref _poseBuffer);
            if (!rp.Holding)
            {
                // When not holding, the part is left where the basis step put it; the pose is
                // cloned first so the shared buffer is not changed.
                rp = rp.Clone();
                rp.PartXfm = mBasis.RobotPose(1).PartXfm;
            }
            return rp;
        }

        public Matrix3 PartXfm(double lie)
        {
            // Returns a part transform only when the robot is not holding the part; while holding,
            // it returns null.
            if (!RobotPose(lie).Holding)
                return mBasis.RobotPose(1).PartXfm;
            return null;
        }
    }
}
