/*
 * Models a bending cell whose robot is one of several Fanuc arms, chosen by Settings.FanucSubType.
 * It uses seven axes: index 0 is the rail X and indexes 1–6 are the arm joints S L U R B T. Init
 * loads the arm's link dimensions into an IKSolver, loads the mechanism model, and copies the
 * model's joint limits into both the solver and AxisLimits. InverseK maps a wrist frame into the
 * robot base frame and solves the joints. ForwardK poses a scratch clone, leaving the simulated
 * one untouched. Apply, ForwardK, InverseK and CheckOvertravel never touch axis 0.
 */
using static Flux.MathNames;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Flux;
using static Flux.Sheaf;
using static Flux.DoubleExtensions;

class BCFanucTech : BCellTech
{
    /// <summary>
    /// Init runs before LoadConfig. The parameterless constructor below leaves all setup to Init,
    /// which carries the PostLoad attribute.
    /// </summary>
    public BCFanucTech(BendTech tech)
        : base(tech)
    {
        Init();
        LoadConfig();
    }

    BCFanucTech()
    {
    }

    [PostLoad]
    void Init()
    {
        using Stream strm            = BA.OpenRead($"robot:{Settings.FanucSubType}/robot.curl");
        // The robot file for the configured subtype supplies the solver's link lengths and
        // offsets, and the flange offset _delta used by ForwardK.
        var          robot           = (RobotRBR)AuCurl.Load(strm);
        _solver = new(
            robot.A12,
            robot.H,
            robot.A23,
            robot.A34,
            robot.S2,
            robot.S4,
            robot.S6,
            Point3.Zero,
            0.0
        );
        _delta = robot.Delta;
        // This must come before the loop below, which reads joint limits from the _simAxes that
        // SimMech fills.
        _       = SimMech;

        var limits = new DRange[NAxes];
        for (var i = 1; i < NAxes; i++)
        {
            var mech  = _simAxes[i];
            var minJ  = mech.JMin;
            var maxJ  = mech.JMax;
            _solver.SetLimits(i, minJ, maxJ);
            limits[i] = new(minJ, maxJ);
        }

        limits[0]  = new(-5000, 5000);
        // ToArray copies the limits, and the marshal call wraps that copy without copying again.
        _axisLimits = ImmutableCollectionsMarshal.AsImmutableArray(limits.AsSpan().ToArray());
        // Home and HomeN are the same pose: rail 0, S 90, L -90, U 20, R 0, B -20, T 0.
        _home       = new double[] { 0.0, 90, -90, 20, 0, -20, 0 }.ToIArray();
        _homeN      = new double[] { 0.0, 90, -90, 20, 0, -20, 0 }.ToIArray();
    }

    public override Point3                 CameraPos    => throw new NotImplementedException();
    public override double                 FlangeZ      => throw new NotImplementedException();
    public override ImmutableArray<DRange> AxisLimits   => _axisLimits;
    public override ImmutableArray<BCPoint> Waypoints   => throw new NotImplementedException();
    public override float                   ZImage      => throw new NotImplementedException();
    public override float                   ZAxisA      => throw new NotImplementedException();
    public override Bound2                  XYImage     => throw new NotImplementedException();

    public override EJawGripUsage IsJawGripPart(Size2 partsize) => EJawGripUsage.Yes;
    public override int GetTCSCoordSys(Point3 tcp) => throw new NotImplementedException();

    public override string    AxisNames    => "XSLURBT";
    public override Bound3    Bound        => new(-3000, -2000, 0, 1000, 1000, 1000);

    public override ImmutableArray<double> Home       => _home;
    public override ImmutableArray<double> HomeN      => _homeN;
    public override int                    NAxes      => 7;
    public override double                 Payload    => _payLoad;
    public override string                 RobotCode 
    {
        get
        {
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
                // The prototype is cached by machine id, and its root transform places the robot
                // base at (0, RobotPosY, RobotPosZ + 100).
                if (!_protoMech.TryGetValue(Tech.BMachine.Id, out var proto))
                {
                    var settings = Settings;
                    var root     = $"robot:{settings.FanucSubType}/";
                    using (Stream strm = BA.OpenRead(root + "mechanism.curl"))
                    {
                        proto = Mechanism.LoadFrom(strm, root);
                    }

                    proto.Name    = proto.Name + "_" + Tech.BMachine.Id;
                    proto.RootXfm = Matrix3.Translation(0, settings.RobotPosY, settings.RobotPosZ + 100);
                    _protoMech.Add(Tech.BMachine.Id, proto);
                }

                // Payload is set for every instance, whether or not the prototype was cached.
                _payLoad = Settings.FanucSubType switch
                {
                    EFanucType.LR10iA_10  => 10,
                    EFanucType.M20iD_25   => 25,
                    EFanucType.M710iD_50M => 50,
                    _                     => throw new NotImplementedException()
                };

                // The inverse root transform lets InverseK express a world wrist frame relative to
                // the robot base.
                _invRot  = proto.RootXfm.GetInverse();
                _simMech = proto.Clone(null);
                _tmpMech = proto.Clone(null);
                _simAxes = "XSLURBT".Select(a => _simMech.FindChild(a.ToString())).ToArray();
                _tmpAxes = "XSLURBT".Select(a => _tmpMech.FindChild(a.ToString())).ToArray();
            }

            return _simMech;
        }
    }

    public override DRange RailDY  => new DRange(-336, 330).Translated(Settings.RobotPosY);
    public override float  ZFloor  => Settings.RobotPosZ - Settings.AxisAPosZ;

    protected override bool HasRegripStns => false;

    public override void Apply(IReadOnlyList<double> axes)
    {
        _       = SimMech;
        // Starts at 1, so the rail axis is never moved on the model.
        for (var a = 1; a < 7; a++)
        {
            _simAxes[a].JValue = axes[a];
        }
    }

    public override void CheckOvertravel(double[] axes, bool[] overtravel)
    {
        _ = SimMech;
        // Axis 0 is skipped, so its flag keeps whatever the caller set. A NaN joint is reset to 0
        // and flagged. With limits of -100..100, a value of 120 is flagged but kept.
        for (var i = 1; i < 7; i++)
        {
            var a = axes[i];
            if (a.IsNaN())
            {
                axes[i]       = 0.0;
                overtravel[i] = true;
            }
            else if (!_axisLimits[i].Contains(a))
            {
                overtravel[i] = true;
            }
            else
            {
                overtravel[i] = false;
            }
        }
    }

    public override ref CoordSystem ForwardK(IReadOnlyList<double> axes)
    {
        for (var a = 1; a < 7; a++)
        {
            _tmpAxes[a].JValue = axes[a];
        }

        var cs = _tmpAxes[6].Xfm.ToCS();

        // The origin moves back by _delta along the T frame's Z, and Y is reversed, whereas the
        // 7000 cell reverses X. The returned ref points to one field that is reused on each call.
        _forwardCS = new(cs.Org - cs.VecZ * _delta, cs.VecX, -cs.VecY);
        return ref _forwardCS;
    }

    public override BRobotPose GetOverarmPose(BRobotPose refP, bool towardsBrake, bool unloading = false) => refP.Clone();

    public override void InverseK(Matrix3 wrist, double a, double[] axes, bool[] overtravel)
    {
        // Converted by the inverse root transform so the solver sees the wrist relative to the
        // robot base.
        var wcs    = wrist.ToCS() * _invRot;
        var sols   = _solver.ComputeStances(wcs.Org, -wcs.VecZ, wcs.VecX);
        // Takes the first stance whose index passes IsValid, falling back to stance 0. With no
        // stances, the axes keep their input values before the overtravel check.
        var sol    = sols.Where((i, n) => _solver.IsValid(n)).FirstOrDefault();
        if (sol == null && sols.Count > 0)
        {
            sol = sols[0];
        }

        if (sol != null)
        {
            for (var i = 0; i < 6; i++)
            {
                axes[i + 1] = R2D(sol[i]);
            }
        }
        CheckOvertravel(axes, overtravel);
    }

    /// <summary>
    /// Set by Init; it stays null in an instance built by the parameterless constructor until Init
    /// runs.
    /// </summary>
    IKSolver?              _solver;
    double                 _delta;
    ImmutableArray<DRange> _axisLimits;
    ImmutableArray<double> _home;
    ImmutableArray<double> _homeN;
    /// <summary>
    /// Set from the Fanuc subtype each time SimMech builds this instance's clones.
    /// </summary>
    double                 _payLoad;
    string?                _robotCode;

    Mechanism?  _simMech;
    Mechanism?  _tmpMech;
    Mechanism[] _simAxes;
    Mechanism[] _tmpAxes;
    /// <summary>
    /// Identity until SimMech runs, so an InverseK call before then leaves the wrist in the world
    /// frame.
    /// </summary>
    Matrix3     _invRot = Matrix3.Identity;

    CoordSystem _forwardCS;
}
