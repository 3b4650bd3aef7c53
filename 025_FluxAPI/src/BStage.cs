/*
 * Wraps simulation stages and their steps so callers can read a step's timing, robot pose, ram,
 * gauge and part positions at a given lie, and can move the stage's tech frame to a phase.
 * BSimStage builds BSimStep wrappers from its inner stage's steps, and each step keeps its stage
 * and forwards every query to its inner step.
 */
using System;
using System.Linq;
using Flux;

namespace Flux.API
{
  public class BSimStage
  {
    internal IBSimStage Q0;
    internal BSimStage(IBSimStage q) { Q0 = q; }

    public string Name => Q0.Name;

    /// <summary>
    /// A new array of new wrappers is built on every read, so two reads never return the same
    /// objects.
    /// </summary>
    public BSimStep[] Steps => Q0.Steps.Select(a => new BSimStep(this, a)).ToArray();

    public EBStatus State => (Flux.API.EBStatus)Q0.State;
    public EBCStatus CState => (Flux.API.EBCStatus)Q0.CState;

    public int Index => Q0.Index;
    public BendTech Tech => BendTech.Wrap(Q0.Tech);

    /// <summary>
    /// Go to the first execution step of the given phase with the given return lie.
    /// </summary>
    public void Goto(EBPhase phase, double lie)
    {
      // Takes the first step whose phase matches; for phases [A, B, B] and B this gives 1, while
      // no match gives -1 and leaves the frame unchanged.
      int stepIdx = Steps.IndexOf(a => a.Phase == phase);
      if (stepIdx != -1)
        Q0.Tech.Frame = new SFrame(Index, stepIdx, lie);
    }
  }

  public class BSimStep
  {
    internal readonly IBSimStep Q;
    public readonly BSimStage Stage;
    public BSimStep(BSimStage stage, IBSimStep step)
    {
      Stage = stage;
      Q = step;
    }

    public EBPhase Phase => (Flux.API.EBPhase)Q.Phase;
    public float Duration => Q.Duration;
    /// <summary>
    /// Read at lie 1, falling back to Inverse when there is no pose.
    /// </summary>
    public EKinematic Kinematic => (EKinematic)(Q.RobotPose(1)?.Kinematic ?? Flux.EKinematic.Inverse);

    /// <summary>
    /// With no pose at that lie, the world system is returned.
    /// </summary>
    public CoordSystem GetTipCS(double lie) => new(Q.RobotPose(lie)?.TipCS ?? Flux.CoordSystem.World);

    public CoordSystem GetWristCS(double lie) => new(Q.RobotPose(lie)?.WristCS ?? Flux.CoordSystem.World);

    public int Speed => Q.BCPoint.Speed;
    public double[] RobotAxes => Q.RobotPose(1).Axes;
    public float[] AuxAxes => Q.BCPoint.AuxAxes;

    public Matrix3 WristToTip => Matrix3.Wrap(Q.RobotPose(1).WristToTip);

    public bool Holding => Q.RobotPose(1).Holding;
    public double RamPos => Q.RamPos(1);
    public BendOp Op => new(Q.Op);

    public double GetBendLie(double lie) => Q.BendLie(lie);
    public Point3[] GetGaugesPos(double lie) => Q.GaugePos(lie).Select(x => new Point3(x)).ToArray();
    public double GetRamPos(double lie) => Q.RamPos(lie);
    public Matrix3 GetPartXfm(double lie) => Matrix3.Wrap(Q.PartXfm(lie));
    public BRobotPose GetRobotPose(double lie) => BRobotPose.Wrap(Q.RobotPose(lie));
    /// <summary>
    /// Passes the given stage's inner stage, which need not be this step's own stage.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<float> GetRegripStnPos(BSimStage stage, double lie) =>
      Q.RegripStnPos(stage.Q0, lie);
    
    public double[] GetACBLaserPos(double lie) => Q.ACBLaserPos(lie);
  }
}
