
/*
 * Sets up a test scene for a robot cell and drives the robot from the current bend simulation
 * state. The constructor places a load-master base, a robot loaded from the cell resource folder,
 * a conveyor pallet and the first finger gripper, each at a fixed cell position. Update takes the
 * part transform of the current simulation step and derives tip and wrist frames from it. It then
 * solves inverse kinematics for the wrist relative to the robot base and copies the first solution
 * into the robot's six joints. Draw overlays markers for these frames, and GetChildVM exposes the
 * four sub-models.
 */
namespace Flux;

class BC7000TestVM : VModel {

    BendTech mTech;
    BFingerGrip mGripper;

    Mechanism mRobot;
    VModel mLoadMasterVM;
    VModel mRobotVM;
    VModel mConveyorVM;
    XfmVModel mGripperVM;
    IKSolver mSolver;

    Matrix3 mTipToWrist;
    /// <summary>
    /// Rotation of -90 degrees about Y combined with a 100 translation along X, applied between the
    /// tip-to-wrist offset and the part transform in Update.
    /// </summary>
    Matrix3 mGripperHoldXfm = Matrix3.Rotation(EAxis.Y, -Math.PI / 2) * Matrix3.Translation(100, 0, 0);
    Matrix3 mWristXfm;
    Matrix3 mForwardXfm;
    Matrix3 mTipXfm = Matrix3.Identity;

    public BC7000TestVM(BendTech tech) : base(null!) {
        mTech = tech;

        var proto = BFurniture.Get("LoadMasterBase").ProtoMech.Clone();
        proto.RootXfm = Matrix3.Translation((Vector3)Cell7KFact.LoadMasterShift);
        mLoadMasterVM = MechanismVM.Make(proto);

        var pf = "cell:Cell7000/";
        using (var stream = BA.OpenRead(pf + "mechanism.curl")) {
            mRobot = Mechanism.LoadFrom(stream, pf);
        }
        mRobot.RootXfm = Matrix3.Translation((Vector3)Cell7KFact.RobotRailPos);
        mRobotVM = MechanismVM.Make(mRobot);

        proto = BPallet.Get("CELL7000-TEST").ProtoMech.Clone();
        proto.RootXfm = Matrix3.Translation((Vector3)Cell7KFact.ConveyorPos);
        mConveyorVM = MechanismVM.Make(proto);

        mGripper = BFingerGrip.All.First();
        proto = mGripper.ProtoMech.Clone();
        // Translation by the negated grip point; it is the leftmost factor of the wrist transform
        // in Update.
        mTipToWrist = Matrix3.Translation(-(Vector3)mGripper.GripPt);
        mGripperVM = new XfmVModel("GripperVM", Matrix3.Identity, MechanismVM.Make(proto));

        mSolver = new IKSolver(50, 0, 500, 0, -50, 549, 143.5, Geo.P3(0, 0, 0), 0);
    }

    public void Update() {
        mTipXfm = mTech.Model.ToHandleCS * mTech.SimStep.PartXfm(mTech.Frame.Lie);
        // Same product as mTipXfm with the hold and tip-to-wrist factors prepended.
        mWristXfm = mTipToWrist * mGripperHoldXfm * mTech.Model.ToHandleCS * mTech.SimStep.PartXfm(mTech.Frame.Lie);
        mGripperVM.Xfm = mWristXfm;
        var cs = mWristXfm.ToCS();
        // The solver gets the negated wrist Z and X axes, and the wrist origin taken relative to
        // RobotPos.
        var vz = -cs.VecZ;
        var vx = -cs.VecX;
        var pt = (Point3)(cs.Org - Cell7KFact.RobotPos);
        var stances = mSolver.ComputeStances(pt, vz, vx);
        // With no solution the joints and mForwardXfm keep their previous values, but Redraw still
        // runs.
        if (stances.Count > 0) {
            var stance = stances[0];
            for (var j = 0; j < 6; j++) {
                // The j-th letter names the j-th joint; stance values are converted with R2D
                // before being assigned as joint values.
                var c = "SLURBT"[j];
                var m = mRobot.FindChild(c.ToString());
                m.JValue = stance[j].R2D();
                // The last joint's transform is kept for the extra marker in Draw.
                if (j == 5) mForwardXfm = m.Xfm;
            }
        }

        Redraw();
    }

    public override void Draw() {
        Lux.Color = Color32.Yellow;
        Lux.DrawMarker(EMarker2D.Axis, mTipXfm.ToCS(), 10);
        Lux.DrawMarker(EMarker2D.Axis, mWristXfm.ToCS(), 10);
        using (new LuxNoHLR()) {
            var pt = Cell7KFact.RobotPos;
            Lux.Draw(EDraw.Lines, Geo.P3(0, pt.Y, -1200, 0, pt.Y, 1200));
            Lux.Draw(EDraw.Lines, Geo.P3(0, -1500, pt.Z, 0, 500, pt.Z));
        }

        Lux.Color = Color32.White;
        var cs1 = mForwardXfm.ToCS();
        // The marker sits 39.5 back along that joint's Z axis with its X axis reversed.
        var cs2 = new CoordSystem(cs1.Org - cs1.VecZ * 39.5, -cs1.VecX, cs1.VecY);
        Lux.DrawMarker(EMarker2D.Axis, cs2, 15);
    }

    /// <summary>
    /// Indices 0 to 3 map to the sub-models; any other index yields null.
    /// </summary>
    public override VModel GetChildVM(int n) => n switch {
        0 => mRobotVM,
        1 => mGripperVM,
        2 => mLoadMasterVM,
        3 => mConveyorVM,
        _ => null
    };
}
