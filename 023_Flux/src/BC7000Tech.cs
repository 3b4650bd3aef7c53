/*
 * Simulates a seven-axis robot on a rail, where axis 0 is rail X and axes 1–6 are the arm joints S
 * L U R B T; the camera, image and waypoint members throw. The mechanism model is loaded once per
 * machine id into the shared prototype cache and cloned twice. One clone carries the pose set by
 * Apply, and the other is scratch space for ForwardK, so kinematic queries do not move the
 * simulated robot. InverseK solves only the arm joints through a fixed-geometry IKSolver, and
 * overtravel is never reported.
 */
using static Flux.MathNames;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using static Flux.DoubleExtensions;
using static Flux.Cell7KFact;

namespace Flux;
internal class BC7000Tech : BCellTech
{
    public BC7000Tech(BendTech tech) : base(tech)
    {
        // Fixed arm geometry; the joint limits are pushed into the solver later, by the AxisLimits
        // getter, not here.
        _solver = new(50.0, 0.0, 500, 0, -50, 549, 143.5, Point3.Zero, 0.0);
        // Reading SimMech loads and clones the model now, so the axis arrays are filled from
        // construction on.
        _       = SimMech;
        LoadConfig();
    }

    public override Point3                CameraPos                => throw new NotImplementedException();
    public override double                FlangeZ                  => throw new NotImplementedException();
    public override ImmutableArray<BCPoint> Waypoints => throw new NotImplementedException();
    public override float                   ZImage => throw new NotImplementedException();
    public override float                   ZAxisA => throw new NotImplementedException();
    public override Bound2                  XYImage => throw new NotImplementedException();
    public override int GetTCSCoordSys(Point3 tcp) => throw new NotImplementedException();

    public override string    AxisNames    => "XSLURBT";
    public override Bound3    Bound        => new(-3000, -2000, 0, 1000, 1000, 1000);
    protected override bool   HasRegripStns => false;

    public override EJawGripUsage IsJawGripPart(Size2 partsize) => EJawGripUsage.Yes;

    public override double                 Payload => 50.0;
    /// <summary>
    /// The rail's Y travel of -336 to 330 is shifted by the robot's Y position; with RobotPosY 1000
    /// it spans 664 to 1330.
    /// </summary>
    public override DRange                 RailDY  => new DRange(-336, 330).Translated(Settings.RobotPosY);
    public override int                    NAxes   => 7;
    public override ImmutableArray<double> Home    => _home;
    public override ImmutableArray<double> HomeN   => _homeN;
    public override string                 RobotCode
    {
        get
        {
            // Built once and cached; assigning null through the setter makes the next read rebuild
            // it. Each step line holds its phase padded to 20 characters and the axes of
            // RobotPose(1), each padded to 4.
            if (_robotCode == null)
            {
                var sb = new StringBuilder();
                foreach (var stg in Tech.Stages)
                {
                    sb.AppendLine(stg.Name.ToUpper());
                    foreach (var step in stg.Steps)
                    {
                        var  rp   = step.RobotPose(1);
                        var  atxt = string.Join(' ', rp.Axes.Select(a => a.ToS().PadLeft(4)));
                        sb.AppendLine($". {step.Phase.ToString().PadRight(20)} A:[{atxt}]");
                    }
                }

                _robotCode = sb.ToString();
            }

            return _robotCode;
        }
        set => _robotCode = value;
    }
    public override Mechanism              SimMech
    {
        get
        {
            if (_simMech == null)
            {
                // Prototypes are shared across instances by machine id, so the rail offset and the
                // name suffix are applied only when a prototype is first created.
                if (!_protoMech.TryGetValue(Tech.BMachine.Id, out var proto))
                {
                    var settings = Settings;
                    var root     = $"cell:{settings.EBCell}/";
                    using (Stream strm = BA.OpenRead(root + "mechanism.curl"))
                    {
                        proto = Mechanism.LoadFrom(strm, root);
                    }

                    proto.RootXfm = Matrix3.Translation((Vector3)RobotRailPos);
                    proto.Name    = proto.Name + "_" + Tech.BMachine.Id;
                    _protoMech.Add(Tech.BMachine.Id, proto);
                }

                _simMech = proto.Clone(null);
                _tmpMech = proto.Clone(null);
                // The axis arrays follow AxisNames order, so index 0 is the rail and index 6 is
                // the T joint.
                _simAxes = "XSLURBT".Select(a => _simMech.FindChild(a.ToString())).ToArray();
                _tmpAxes = "XSLURBT".Select(a => _tmpMech.FindChild(a.ToString())).ToArray();
                _simMech.FindChild("RAIL").SelectionProxy = new BRobotRailProxy();
            }

            return _simMech;
        }
    }
    /// <summary>
    /// With RobotPosZ 500 and AxisAPosZ 900, the floor is at 500 + 100 - 900 = -300.
    /// </summary>
    public override float                  ZFloor  => Settings.RobotPosZ + 100 - Settings.AxisAPosZ;

    public override void Apply(IReadOnlyList<double> axes)
    {
        _       = SimMech;
        // Unlike the Fanuc cell, all seven axes are set here, including the rail.
        for (var a = 0; a < 7; a++)
        {
            _simAxes[a].JValue = axes[a];
        }
    }

    /// <summary>
    /// Clears every flag, so no axis is ever reported as out of range.
    /// </summary>
    public override void CheckOvertravel(double[] axes, bool[] overtravel) => overtravel.Clear();

    /// <summary>
    /// Poses only the scratch clone. It then takes the T joint frame, moves the origin 39.5 back
    /// along its Z and reverses X. The result is a ref to one field, so the next call overwrites
    /// it.
    /// </summary>
    public override ref CoordSystem ForwardK(IReadOnlyList<double> axes)
    {
        for (var a = 0; a < 7; a++)
        {
            _tmpAxes[a].JValue = axes[a];
        }

        var cs = _tmpAxes[6].Xfm.ToCS();
        _forwardCS = new(cs.Org - cs.VecZ * 39.5, cs.VecX*-1, cs.VecY);
        return ref _forwardCS;
    }

    public override BRobotPose GetOverarmPose(BRobotPose refP, bool towardsBrake, bool unloading = false) => refP.Clone();

    ImmutableArray<DRange> _axisLimits;

    /// <summary>
    /// Joint limits of the simulation axes; the rail (axis 0) gets a fixed range, as in the Fanuc
    /// cell.
    /// </summary>
    public override ImmutableArray<DRange> AxisLimits
    {
        get
        {
            if (_axisLimits.IsDefault)
            {
                _ = SimMech;
                var limits = new DRange[NAxes];
                // The loop starts at 1 so the rail keeps the fixed range set below, and each arm
                // limit is also pushed into the solver. Until this getter first runs, the solver
                // has no limits from the model.
                for (var i = 1; i < NAxes; i++)
                {
                    limits[i] = new(_simAxes[i].JMin, _simAxes[i].JMax);
                    _solver.SetLimits(i, _simAxes[i].JMin, _simAxes[i].JMax);
                }
                limits[0] = new(-5000, 5000);
                _axisLimits = limits.ToIArray();
            }
            return _axisLimits;
        }
    }

    /// <summary>
    /// Solves the arm joints for a wrist frame as the Fanuc cell does: the first valid stance of
    /// the solver, else its first stance; with none the axes stay as they were.
    /// </summary>
    public override void InverseK(Matrix3 wrist, double xSeed, double[] axes, bool[] overtravel)
    {
        var wcs  = wrist.ToCS();
        var sols = _solver.ComputeStances(wcs.Org, -wcs.VecZ, wcs.VecX);
        // The index overload of Where gives each stance's position n, which IsValid checks. If no
        // stance is valid, the first one is used anyway.
        var sol  = sols.Where((i, n) => _solver.IsValid(n)).FirstOrDefault();
        if (sol == null && sols.Count > 0)
            sol = sols[0];
        if (sol != null)
        {
            // Solver angles are radians and go to axes 1–6 in degrees; the rail value is left
            // untouched.
            for (var i = 0; i < 6; i++)
                axes[i + 1] = R2D(sol[i]);
        }
        CheckOvertravel(axes, overtravel);
    }

    readonly IKSolver _solver;
    string?           _robotCode;
    Mechanism?        _simMech;
    Mechanism?        _tmpMech;
    Mechanism[]       _simAxes;
    Mechanism[]       _tmpAxes;

    readonly ImmutableArray<double> _home  = new double[7].ToIArray();
    readonly ImmutableArray<double> _homeN = new double[7].ToIArray();

    CoordSystem _forwardCS;
}
