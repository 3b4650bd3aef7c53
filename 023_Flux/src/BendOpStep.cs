/*
 * Computes the simulated state of a press brake, its robot and its tooling during one phase of one
 * bend, as a function of a local progress fraction called lie. Make routes a fixed set of phases
 * to BSimStepNeo and builds a BendOpStep for all other phases. BendLie converts the step's lie
 * into bend progress, and the ACB laser, bend aid, part transform, turn angle and robot pose
 * calculations use that value. CorePhase can override Phase for gauge, ram and fallback
 * bend-progress logic. Several result arrays and poses are cached per step and overwritten by the
 * next call, so a caller must copy a result before calling again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using static Flux.Sheaf;

namespace Flux;

internal class BendOpStep : BendSimStep, IBSimStep
{
  /// <summary>
  /// Uses the short constructor, which takes no waypoints and no pose and sets durations by
  /// separate robotic and manual rules.
  /// </summary>
  public static BendOpStep Make1(BendOp op, EBPhase phase, int csMount)
  {
    return new(op, phase, csMount);
  }

  /// <summary>
  /// The listed phases become a BSimStepNeo, which receives only the stage, phase and pose. Every
  /// other phase becomes a BendOpStep that carries the waypoints and csMount.
  /// </summary>
  public static IBSimStep Make(IBSimStage stage, BendOp op, EBPhase phase, Dictionary<EBPhase, BWaypoint> waypoints, BRobotPose pose, int csMount)
  {
    switch (phase)
    {
      case EBPhase.PartInsert:
      case EBPhase.DownMute:
      case EBPhase.DownPinch:
      case EBPhase.GaugeRetract:
      case EBPhase.PressHold:
      case EBPhase.OverBending:
      case EBPhase.Decompress:
      case EBPhase.LowerToDie:
      case EBPhase.PreBendSafe0:
      case EBPhase.PreBendSafe:
      case EBPhase.FrontOfStation:
      case EBPhase.PartInsertLateral:
      case EBPhase.PostBendSafe0:
      case EBPhase.PostBendSafe:
      case EBPhase.PartZCenterLateral:
      case EBPhase.PostBendSafe2:
      case EBPhase.OutSlide:
      case EBPhase.OutRotateToFlat:
      case EBPhase.OutRotateInPlane:
      case EBPhase.OutLower:
        return new BSimStepNeo(stage, phase, pose);
      default:
        return new BendOpStep(op, phase, waypoints, pose, csMount);
    }
  }

  private readonly int mCSMount;
  /// <summary>
  /// Two-element buffer filled by ACBLaserPos. Every call returns this same array.
  /// </summary>
  private double[] _acbPos;
  /// <summary>
  /// Sized from op.BAPos on first use and reused by BendAidPos.
  /// </summary>
  private Point3[] _baPos;
  /// <summary>
  /// Built lazily by the BCPoint getter and cleared by its setter.
  /// </summary>
  private BCPoint _waypoint;
  /// <summary>
  /// Reused by GaugePos, and reallocated only when the op's gauge count differs from the buffer
  /// length.
  /// </summary>
  private Point3[] _gPos;
  /// <summary>
  /// Second pose buffer used only while interpolating the wrist during a regrip-in-bend.
  /// </summary>
  private BRobotPose _poseBuffer2;
  /// <summary>
  /// Lazily cached from the gripper op of this phase, so it is resolved only once per step.
  /// </summary>
  private E3Plane _gripperPlane;
  private Matrix3 _gripperHoldXfm;

  /// <summary>
  /// Starts from the base duration and overrides it per phase. For example, PreBendSafe gets 3 on
  /// the first op (SeqNo 0) and 2 on later ops. For Bending, ACBInsertDuringBending is checked
  /// after the regrip choice, so its value of 3 wins.
  /// </summary>
  BendOpStep(BendOp op, EBPhase phase, Dictionary<EBPhase, BWaypoint> dict, BRobotPose pose, int csMount) : base(op, op, phase, pose, dict)
  {
    mCSMount = csMount;
    switch (phase)
    {
      case EBPhase.PreBendSafe:
        mDuration = op.SeqNo == 0 ? 3 : 2;
        break;
      case EBPhase.FrontOfStation:
        mDuration = op.SeqNo == 0 ? 2 : 1;
        break;
      case EBPhase.DownMute:
        mDuration = op.InsertBeforeBG ? 2 : 1;
        break;
      case EBPhase.GaugeRetract:
        // One unit per gauge trajectory step plus a quarter. For example, 2 steps give 2.25.
        mDuration = op.BGTrajectorySteps + .25f;
        break;
      case EBPhase.PressHold:
        if (op.ACB != null && op.ACBSystem == EACBSystem.Laser)
          mDuration += 2 * op.ACB.Measurements;
        break;
      case EBPhase.Bending:
        mDuration = op.RegripDuringBend ? 2 : 1;
        if (op.ACBInsertDuringBending)
          mDuration = 3;
        break;
      case EBPhase.RegripStnMove:
        mDuration = 2;
        break;
    }
  }

  /// <summary>
  /// Nil means "no override". While it is Nil, CorePhase reports Phase.
  /// </summary>
  private EBPhase mCorePhase = EBPhase.Nil;

  public EBPhase CorePhase
  {
    get => mCorePhase == EBPhase.Nil ? Phase : mCorePhase;
    set => mCorePhase = value;
  }

  /// <summary>
  /// Robotic and manual rules differ. The ACB-during-bending rule at the end applies to both and
  /// overrides any earlier Bending duration.
  /// </summary>
  BendOpStep(BendOp op, EBPhase phase, int nCS) : base(op, op, phase, null, null)
  {
    mCSMount = nCS;
    if (phase == EBPhase.GaugeRetract)
      mDuration = op.BGTrajectorySteps + .25f;
    if (phase == EBPhase.PressHold && op.ACB != null && op.ACBSystem == EACBSystem.Laser)
      mDuration += 2 * op.ACB.Measurements;

    // In robotic mode, Bending becomes 2 only when regripping. PartRotate is 0 on the last op and
    // 2 otherwise.
    if (Tech.Robotic)
    {
      switch (phase)
      {
        case EBPhase.Bending:
          if (op.RegripDuringBend)
            mDuration = 2;
          break;
        case EBPhase.PartRotate: mDuration = op.IsLastOp ? 0 : 2; break;
        case EBPhase.PartInsert:
        case EBPhase.PartExtract:
        case EBPhase.PreBendSafe:
        case EBPhase.OutSlide:
        case EBPhase.OutRotateInPlane:
        case EBPhase.SideSlide:
          mDuration = 2;
          break;
      }
    }
    else
    {
      // In manual mode, a non-bump flip sets PartRotate to 2. A following hem on a machine with a
      // hem table then overrides the value to 1.5, because that check comes second.
      if (phase == EBPhase.PartRotate)
      {
        if (op.PartFlip != EHandlingFlip.Bump)
          mDuration = 2;
        if (op.NextOp.IsHem && BMachine.HasHemTable)
          mDuration = 1.5f;
      }
    }

    if (phase == EBPhase.Bending)
    {
      if (op.ACBInsertDuringBending)
        mDuration = 3;
    }
  }

  /// <summary>
  /// Shows a one-based bend number. For example, SeqNo 0 in Bending prints "Bend#1:Bending".
  /// </summary>
  public override string ToString() => $"Bend#{Op.SeqNo + 1}:{Phase}";

  /// <summary>
  /// Chooses a pair of ACB laser stages (fromPhase and toPhase) and a fraction lie1, then writes
  /// the front and Rear2 positions interpolated between those stages into pos[0] and pos[1]. The
  /// flat argument selects Insert rather than Release as the starting stage. i_phase is the phase
  /// in which the laser makes its Insert-to-Measure1 move.
  /// </summary>
  public static void ACBLaserPosEx(BendOp op, EBPhase phase, bool flat, double lie, double[] pos)
  {
    var acb = op.ACB;
    var fromPhase = flat ? ELCBPhase.Insert : ELCBPhase.Release;
    var toPhase = fromPhase;
    var lie1 = lie;
    EBPhase i_phase;
    if (acb.PrepStrategy != ACBSettings.EPrepStrategy.None)
    {
      i_phase = EBPhase.Bending;
      if (flat) fromPhase = toPhase = ELCBPhase.PreInsert;
      if (phase == op.Steps[0].Phase)
      {
        fromPhase = ELCBPhase.Insert;
        toPhase = ELCBPhase.PreMeasure;
      }
      if (phase == EBPhase.Bending)
      {
        fromPhase = ELCBPhase.PreMeasure;
        toPhase = ELCBPhase.Measure1;
        // With a prep strategy, Bending moves only in its last third. For example, lie 0.8 gives
        // 0.4.
        lie1 = (lie * 3 - 2).Clamp();//for 'pre-pick up' strategy
      }
      if (phase == EBPhase.OverBending)
        fromPhase = toPhase = ELCBPhase.Insert;
    }
    else
    {
      switch (acb.PrepSchedule)
      {
        case ACBSettings.EPrepSchedule.StepChange:
          i_phase = op.Steps[0].Phase;
          fromPhase = toPhase = flat ? ELCBPhase.Measure1 : ELCBPhase.Release;
          break;
        case ACBSettings.EPrepSchedule.FootSwitch:
        case ACBSettings.EPrepSchedule.MutePoint:
          i_phase = EBPhase.DownPinch;
          if (phase == EBPhase.DownMute || phase == EBPhase.DownPinch)
            fromPhase = toPhase = flat ? ELCBPhase.Measure1 : ELCBPhase.Release;
          break;
        case ACBSettings.EPrepSchedule._BDC:
          fromPhase = toPhase = flat ? ELCBPhase.Insert : ELCBPhase.Release;
          i_phase = EBPhase.PressHold;
          break;
        default:
          i_phase = EBPhase.Bending;
          break;
      }

      // Bending and OverBending default to holding at Insert for _BDC or Measure1 otherwise. If
      // this phase is also i_phase, the next block turns the hold into a move.
      if (phase == EBPhase.Bending || phase == EBPhase.OverBending)
        fromPhase = toPhase = acb.PrepSchedule == ACBSettings.EPrepSchedule._BDC ? ELCBPhase.Insert : ELCBPhase.Measure1;
      if (phase == i_phase)
      {
        fromPhase = ELCBPhase.Insert;
        toPhase = ELCBPhase.Measure1;
        if (phase == EBPhase.Bending)
          lie1 = (lie * 3 - 1).Clamp();
      }
    }

    if (phase == EBPhase.PressHold)
    {
      // Splits PressHold into one equal slot per measurement. The 0.999999 factor keeps lie 1 in
      // the last slot. For example, with 3 measurements and lie 0.5, the index is 1.
      var measurement = (int)(lie * .999999 * acb.Measurements);
      // Inside each slot the laser moves during the first half and holds during the second. For
      // example, with lie1 0.5 and 3 measurements: (1.5 - 1) * 2 = 1.
      lie1 = ((lie1 * acb.Measurements - measurement) * 2).Clamp();
      // The stage is taken by ordinal from the measurement index, so measurement n moves from
      // ordinal n to ordinal n+1.
      fromPhase = (ELCBPhase)(0 + (byte)measurement);
      toPhase = (ELCBPhase)(0 + (byte)(measurement + 1));
      if (i_phase != phase && fromPhase == 0)
        fromPhase = ELCBPhase.Measure1;
    }

    // The release phase is CatchAfterBend when a robotic op is followed by a post-bend regrip,
    // UpOpen for other robotic ops, and PartInsert otherwise. In it the laser goes from the last
    // measurement ordinal to Release.
    if (phase == (op.Tech.Robotic ? (op.NextStage is BCRegrip { Flavor: BCRegrip.EFlavor.PostBend } ? EBPhase.CatchAfterBend : EBPhase.UpOpen) : EBPhase.PartInsert))
    {
      fromPhase = (ELCBPhase)(1 + (byte)(acb.Measurements - 1));
      toPhase = ELCBPhase.Release;
    }

    // An inactive laser is parked at Shutdown, except on the first step of an op whose ACB only
    // allows prep.
    var shutdown = acb.IsOnlyPrepPossible && phase == op.Steps[0].Phase;
    if (!acb.IsLaserActive && !shutdown)
      fromPhase = toPhase = ELCBPhase.Shutdown;

    pos[0] = lie1.Along(acb.GetPosition(fromPhase, ELCBWhich.Front), acb.GetPosition(toPhase, ELCBWhich.Front));
    pos[1] = lie1.Along(acb.GetPosition(fromPhase, ELCBWhich.Rear2), acb.GetPosition(toPhase, ELCBWhich.Rear2));
  }

  /// <summary>
  /// Returns null when the op has no ACB. For a regrip at the clamp, phases before gauge retract
  /// reuse the previous op's final position. If the ACB is not laser based, _acbPos is returned
  /// without being updated, which may be null.
  /// </summary>
  public double[] ACBLaserPos(double lie)
  {
    var op = Op;
    var phase = Phase;
    if (op.ACB == null)
      return null;
    if (op.RegripAtClamp && Phase.BeforeGaugeRetract(op))
      return op.PrevOp.Steps.Final().ACBLaserPos(1);
    if (op.ACBSystem == EACBSystem.Laser)
      ACBLaserPosEx(op, phase, BendLie(lie) < .5, lie, _acbPos ?? (_acbPos = new double[2]));
    return _acbPos;
  }

  /// <summary>
  /// Maps the step's lie onto overall bend progress, where 0 is unbent and 1 is fully bent.
  /// </summary>
  public double BendLie(double lie)
  {
    var op = Op;
    if (Phase == EBPhase.Bending)
    {
      if (op.ACBInsertDuringBending)
      {
        //now map lie to stage 2 of bending, where lie is triggering at this local angle
        var localAngle = Math.PI - Math.Abs(op.StartTurnAngle);
        var intAngle = op.IntAngle;
        var triggering = op.ACB.TriggerAngle;
        var intLie = triggering.LieOn(localAngle, intAngle);
        // Uses three thirds: the first rises to the trigger fraction intLie, the middle holds
        // there while the ACB inserts, and the last runs from intLie to 1. For example, with
        // intLie 0.6, lie 0.1 gives 0.18.
        return lie < 1 / 3.0
          ? (lie * 3).Along(0, intLie)
          : lie < 2 / 3.0
            ? intLie
            : (lie * 3 - 2).Clamp().Along(intLie, 1);
      }
      return lie;
    }

    if (Phase is EBPhase.OverBending or EBPhase.UpRelease or EBPhase.PressHold or EBPhase.Decompress)
    {
      var springback = op.SimSpringbackLie;
      // PressHold holds at the springback fraction only when overbending is needed. OverBending
      // goes from 1 to springback. UpRelease and Decompress go from springback back to 1.
      return Phase switch
      {
        EBPhase.PressHold => op.NeedsOverbending ? springback : 1,
        EBPhase.OverBending => lie.Along(1, springback),
        _ => lie.Along(springback, 1)
      };
    }

    // All other phases are fully unbent or fully bent, decided by CorePhase rather than Phase.
    return CorePhase.BeforeBending(Op) ? 0 : 1;
  }

  /// <summary>
  /// Returns the shared bend-aid buffer. With no setup the buffer is returned as it is, which is
  /// zeros on first use.
  /// </summary>
  public Point3[] BendAidPos(double lie)
  {
    var op = Op;
    _baPos ??= new Point3[Op.BAPos.Length];
    if (op.Setup == null)
      return _baPos;

    var m = op.Settings.BAMethod;
    // a_max is in degrees: the static angle setting, or half the end turn angle. For example, an
    // end turn of 90 degrees gives 45.
    var a_max = m == EBAMethod.StaticAngle ? op.Settings.BAStaticAngle : op.EndTurnAngle.R2D() / 2;
    // Gives the fraction of a_max. StaticAngle arms come first, so under that method only
    // CatchBeforeBend varies, and every other phase holds 1. ProductTilt can exceed 1. For
    // example, a_max 45 and a tilt of 9 give 1.2 in UpOpen. AirInValley falls from 1 to 0.5 over
    // UpRelease and from 0.5 to 0 over UpOpen.
    var lieTarget =
      Phase switch
      {
        EBPhase.CatchBeforeBend when m == EBAMethod.StaticAngle => lie,
        _ when m == EBAMethod.StaticAngle => 1,

        EBPhase.UpOpen when m == EBAMethod.AirInValley => (1 - lie) / 2,
        EBPhase.UpOpen when m == EBAMethod.ProductTilt => 1f + (op.Settings.BATiltAngle / a_max),
        EBPhase.UpOpen when m == EBAMethod.ReturnInUDP => 1,
        EBPhase.UpRelease when m == EBAMethod.AirInValley => 0.5 + (1 - lie) / 2,
        EBPhase.UpRelease when m is EBAMethod.ReturnInUDP or EBAMethod.ProductTilt => 1,

        EBPhase.BATilt when m == EBAMethod.ProductTilt => 1f + (lie * op.Settings.BATiltAngle / a_max),
        EBPhase.BAReturn when m == EBAMethod.ProductTilt => (1f - lie) * (1f + (op.Settings.BATiltAngle / a_max)),
        EBPhase.BAReturn when m == EBAMethod.ReturnInUDP => 1 - lie,

        EBPhase.Bending => BendLie(lie),
        EBPhase.PressHold => BendLie(lie),
        EBPhase.OverBending => BendLie(lie),
        _ => 0
      };
    var lie2 = lieTarget;
    var angle = lie2 * a_max;
    var extraZ = BendAidExtraZ(op, Phase, lie2);

    // X is copied. Y holds the tilt angle in degrees, and only for enabled aids. Z is raised by
    // 1/cos of that angle. For example, at 60 degrees the Z offset doubles. Enabled aids also get
    // extraZ.
    for (var i = 0; i < _baPos.Length; i++)
    {
      var pos = op.BAPos[i];
      _baPos[i].X = pos.X;
      _baPos[i].Y = pos.Enabled ? angle : 0;
      _baPos[i].Z = op.DieHeight + pos.Z / Math.Cos(_baPos[i].Y.D2R()) + (pos.Enabled ? extraZ : 0);
    }

    return _baPos;
  }

  /// <summary>
  /// After bending with a regrip owner, the regrip's cup state is used instead of the grip
  /// source's.
  /// </summary>
  public override ImmutableArray<bool> LeakyCups => Owner is BCRegrip regrip && Phase.AfterBending(Op) ? regrip.LeakyCups : GripSrc.LeakyCups;

  public BCPoint BCPoint
  {
    // The last argument is 1 when the step ends at least 90% bent. The setter ignores its value
    // and only clears the cache, so the next get rebuilds the point.
    get => _waypoint ??= Flux.BCPoint.Make(Cell, Op, this, mCSMount, Pose.Speed, Pose.Tolerance, BendLie(1) > 0.9 ? 1 : 0);
    set => _waypoint = null;
  }

  /// <summary>
  /// Appends one program line for this step. The {0:000} placeholder takes BCPoint.Id, so Id 7
  /// becomes P007. A null template emits nothing.
  /// </summary>
  public void AppendCode(StringBuilder sb)
  {
    var op = Op;
    string GetText()
    {
      switch (Phase)
      {
        case EBPhase.DownMute:
          return !op.InsertBeforeBG ? "MOVE (P{0:000}) DO CLOSE ();" : "MOVE_TO_STOP (P{0:000});\r\nSTART_BACKSTOP ();\r\nMOVE (P{0:000}) DO CLOSE ();";
        case EBPhase.DownPinch:
          return "MOVE_TO_BACKSTOP (P{0:000});";
        case EBPhase.Bending:
          var bendCode = "";
          // Unvacuum also covers TouchNoVacuum, but HOLD is appended only for NoVacuum.
          if (Unvacuum())
            bendCode = "UNHAND (TOOL001);\r\n";
          if (op.IsHem || op.IsFormBend && !op.PartMovesDuringForming)
            bendCode += "FOLD ();";
          else if (op.Routing.Bend == BRouting.EBend.NoSupport)
          {
            bendCode += "BEND ();";
            if (op.RegripDuringBend)
              bendCode += "\r\nMOVE (P{0:000});";
          }
          else
            bendCode += "BEND_WITH_SUPPORT (P{0:000});";
          if (op.Routing.Bend == BRouting.EBend.NoVacuum)
            bendCode += "\r\nHOLD (TOOL" + ToolID() + ");";
          return bendCode;
        case EBPhase.UpOpen:
          var openCode = op.Routing.TravelWithRam ? "OPEN_WITH_SUPPORT (P{0:000})" : "OPEN ();\r\nMOVE_IF_OPEN (P{0:000})";
          // && binds tighter than ||, so the backstop starts on UpOpen, or on PostBendSafe with a
          // bump-backward exit. The ram-travel form uses a separate statement, and the other form
          // uses DO.
          if (BGMovePhase() == EBPhase.UpOpen || BGMovePhase() == EBPhase.PostBendSafe && op.Routing.Out == BRouting.EOut.BumpBackward)
            openCode += (op.Routing.TravelWithRam ? ";\r\n" : " DO ") + "START_BACKSTOP ()";
          return openCode + ";";
        case EBPhase.PostBendSafe:
          return BGMovePhase() == EBPhase.PostBendSafe ? "MOVE (P{0:000}) DO START_BACKSTOP ();" : "MOVE (P{0:000});";
        case EBPhase.PartInsert:
          // Closes here only when the op has no DownMute step and either its first phase is above
          // zero or it is a hem. Otherwise it falls through to the plain MOVE.
          if ((op.Phases[0] > 0 || op.IsHem) && op[EBPhase.DownMute] == null)
            return "MOVE (P{0:000}) DO CLOSE ();";
          break;
        case EBPhase.GaugeRetract:
        case EBPhase.PressHold:
        case EBPhase.OverBending:
        case EBPhase.Decompress:
        case EBPhase.LowerToDie:
          // These phases produce no program line.
          return null;
        case EBPhase.RegripRetract:
          return "UNHAND (TOOL001);\r\nMOVE (P{0:000});";
        case EBPhase.UpRelease:
          if (op.IsHem)
            return null;
          break;
        case EBPhase.CatchAfterBend:
          if (Unvacuum())
            return "MOVE_AFTER_BEND (P{0:000});\r\nMOVE_TO_STOP (P{0:000});\r\nHOLD (TOOL" + ToolID() + ");";
          break;
      }

      return "MOVE (P{0:000});";
    }

    // Chooses the phase in which the backstop starts for the next bend. DownMute never matches the
    // checks in this op, so START_BACKSTOP is left to the next op's DownMute template.
    EBPhase BGMovePhase()
    {
      if (!Op.IsLastOp && Op.NextOp.InsertBeforeBG)
        return EBPhase.DownMute;
      var routeOut = Op.Routing.Out;
      if (routeOut == BRouting.EOut.BumpForward || routeOut == BRouting.EOut.HugBump)
        return EBPhase.UpOpen;
      return EBPhase.PostBendSafe;
    }

    // True only when there is no regrip during the bend, the bend is routed without vacuum, and
    // the previous stage is not a regrip with NoSupport.
    bool Unvacuum()
    {
      var noVacuum = op.Routing.Bend is BRouting.EBend.NoVacuum or BRouting.EBend.TouchNoVacuum;
      return !op.RegripDuringBend && noVacuum && op.PrevStage is not BCRegrip { NoSupport: true };
    }

    // Pads the tool number to three digits. For example, 12 becomes "012".
    string ToolID() => Op.Tech.Cell.GetToolNumber(GripConfig).ToString("D3");

    var text = GetText();
    if (text == null)
      return;
    sb.AppendLine(string.Format(this.CommentCode(BCPoint.Prefix + text), BCPoint.Id));
  }

  /// <summary>
  /// Robotic bump-forward exits decelerate into PartRotate and accelerate out of OutSlide.
  /// Otherwise, UpRelease starts a group that UpOpen ends, and an ACB-insert Bending starts one
  /// that OverBending ends.
  /// </summary>
  public EXferFn XferFn
  {
    get
    {
      if (Tech.Robotic && Op.Routing.Out == BRouting.EOut.BumpForward)
        switch (Phase)
        {
          case EBPhase.PartRotate:
            return EXferFn.Dec;
          case EBPhase.OutSlide:
            return EXferFn.Acc;
        }
      return
        Phase switch
        {
          EBPhase.DownPinch => EXferFn.FirstHalf,//vacuum does not turn off immediately
          EBPhase.Bending => Op.ACBInsertDuringBending ? EXferFn.StartGroup : EXferFn.AccDec,
          EBPhase.OverBending => EXferFn.EndGroup,
          EBPhase.UpRelease => EXferFn.StartGroup,
          EBPhase.UpOpen => EXferFn.EndGroup,
          _ => EXferFn.AccDec
        };
    }
  }

  /// <summary>
  /// GetGaugeMotion returns a motion kind and a fraction. The switch below fills the shared _gPos
  /// buffer with one point per gauge.
  /// </summary>
  public Point3[] GaugePos(double lie)
  {
    var op = Op;
    var mapping_pt = op.MappingPt;

    if (_gPos?.Length != op.Gauges.Length)
      _gPos = new Point3[op.Gauges.Length];

    (EBGPhase, double) GetGaugeMotion()
    {
      if (op.IsSkipped)
        return (EBGPhase.Bending, 1);
      // stay keeps the gauges at their bend position after bending. It is cleared on the op's
      // final UpOpen step when this is the last op or the next op does not insert before the
      // gauges, so they travel during UpOpen.
      var stay = op.BGTransition == EBGTransition.DownButton || op.Tech.Robotic;
      if (Phase == EBPhase.UpOpen && Owner.Steps[^1].Phase == EBPhase.UpOpen && (op.IsLastOp || !op.NextOp.InsertBeforeBG))
        stay = false;
      switch (CorePhase)
      {
        case EBPhase.PartInsert:
        case EBPhase.LowerToDie:
        case EBPhase.PreBendSafe0:
        case EBPhase.PreBendSafe:
        case EBPhase.FrontOfStation:
        case EBPhase.PartInsertLateral:
        case EBPhase.PartZCenterLateral:
        case EBPhase.GripperSlide:
          return (op.InsertBeforeBG ? EBGPhase.FromPrevBend : EBGPhase.SpringPush, 0);
        case EBPhase.DownMute:
          return op.InsertBeforeBG
            ? (EBGPhase.FromPrevBend, lie)
            : (EBGPhase.SpringPush, 0);
        case EBPhase.DownPinch:
          return (EBGPhase.SpringPush, lie);
        case EBPhase.GaugeRetract:
          // Follows lie only when no core phase override is set. Otherwise the gauges are shown
          // fully retracted.
          return (EBGPhase.Retract, mCorePhase == EBPhase.Nil ? lie : 1);
        case EBPhase.SpringDown:
        case EBPhase.RegripRetract:
        case EBPhase.RegripSwivel1:
        case EBPhase.RegripSwivel2:
          return (EBGPhase.Retract, 1);
        case EBPhase.Bending:
          return (EBGPhase.Bending, lie);
        case EBPhase.OverBending:
        case EBPhase.Decompress:
        case EBPhase.PressHold:
        case EBPhase.UpRelease:
        case EBPhase.RegripSwivel3:
        case EBPhase.RegripSwivel4:
        case EBPhase.RegripSwivel5:
        case EBPhase.RegripSwivel6:
        case EBPhase.RegripSwivel7:
        case EBPhase.RegripSwivel8:
        case EBPhase.RegripSwivel9:
        case EBPhase.BATilt:
        case EBPhase.CatchAfterBend:
          return (EBGPhase.Bending, 1);
        case EBPhase.UpOpen:
          return stay ? (EBGPhase.Bending, 1) : (EBGPhase.ToNextBend, lie);
        case EBPhase.PartExtract:
        case EBPhase.BAReturn:
          var (gp, gl) = stay ? (EBGPhase.Bending, 1) : (EBGPhase.ToNextBend, 1);
          return (gp, gl);
        case EBPhase.PartRotate:
          return (EBGPhase.ToNextBend, stay ? lie : 1);
        case EBPhase.PostBendSafe0:
        case EBPhase.OutSlide:
        case EBPhase.OutRotateToFlat:
        case EBPhase.OutRotateInPlane:
        case EBPhase.OutLower:
        case EBPhase.OutTallFlangeBack:
        case EBPhase.OutTallFlangeDown:
        case EBPhase.SideSlide:
          return (EBGPhase.Bending, 1); //there is just one position anyhow
        case EBPhase.PostBendSafe:
          // When the next op inserts before the gauges, they stay at the start here and move
          // during the next op's DownMute through FromPrevBend.
          return (EBGPhase.ToNextBend, op.NextOp.InsertBeforeBG ? 0 : lie);
        case EBPhase.PostBendSafe2:
        case EBPhase.PostBendSafe3:
          return (EBGPhase.ToNextBend, op.NextOp.InsertBeforeBG ? 0 : 1);
        case EBPhase.RegripStnMove:
          return (EBGPhase.ToNextBend, op.NextOp.InsertBeforeBG ? 0 : 1);
        default:
          throw new BadCaseException(Phase);
      }
    }

    // Different setups force lie to 0, so the gauges stay at op0's position. A is op0's
    // pulled-back bend position, shifted back by the flat length when bumping. B is op1's gauge
    // position at its minimum spring offset.
    void InterpolateGauges(BendOp op0, BendOp op1, double lie)
    {
      if (op0.Setup != op1.Setup)
        lie = 0;
      var ptA = op0.MappingPt;
      var ptB = op1.MappingPt;
      for (var i = 0; i < _gPos.Length; i++)
      {
        var posA = op0.Gauges[i];
        var A = ptA + posA.Vec + posA.Pullback;
        if (op0.IsBumping)
          A.Y -= op0.Flexes[0].FlatLength;
        var B = ptB + op1.Gauges[i].Vec;
        B.Y += op1.Gauges[i].SpringRange.Min;//initial position is bumping position
        if (op1.BGSideThenFront)
        {
          // C has B's X and Z with A's Y. For example, lie 0.25 is halfway from A to C, and lie
          // 0.75 is halfway from C to B along Y.
          var C = B.Y < A.Y ? Geo.P3(B.X, A.Y, B.Z) : Geo.P3(B.X, A.Y, B.Z);
          if (lie < .5)
            _gPos[i] = (lie * 2).Clamp().Along(A, C);
          else
            _gPos[i] = (lie * 2 - 1).Clamp().Along(C, B);
        }
        else
        {
          _gPos[i] = lie.Clamp().Along(A, B);
        }
      }
    }

    var (gPhase, gLie) = GetGaugeMotion();
    switch (gPhase)
    {
      case EBGPhase.ToNextBend:
        InterpolateGauges(op, op.GetNextNonSkippedBend(1), gLie);
        break;
      case EBGPhase.FromPrevBend:
        InterpolateGauges(op.GetNextNonSkippedBend(-1), op, gLie);
        break;
      case EBGPhase.Bending:
        // Bumping shifts the gauges back in Y by the first flex's flat length, scaled by gLie.
        var wy = op.IsBumping ? -op.Flexes[0].FlatLength : 0;
        for (var e = 0; e < _gPos.Length; e++)
        {
          var posB = op.Gauges[e];
          _gPos[e] = mapping_pt + posB.Vec + posB.Pullback + Geo.V3(0, wy * gLie, 0);
        }

        break;
      case EBGPhase.Retract:
        var gauges = op.Gauges;
        if (BMachine.CanBGMoveDiagonal)
        {
          // Diagonal mode applies when some gauge retracts in X and some gauge retracts in Z. The
          // first half then moves Y and Z, and the second half adds X.
          var diagonal = gauges.Any(a => !a.Retract[0].X.IsZero()) && gauges.Any(a => !a.Retract[0].Z.IsZero());
          for (var i = 0; i < _gPos.Length; i++)
          {
            var gauge = gauges[i];
            var g = mapping_pt + gauge.Vec;
            var r = gauge.Retract[0];
            if (diagonal)
            {
              //move radially toward the solo retract position then straight out again
              if (gLie < .5)
                g += Geo.V3(0, r.Y * gLie * 2, r.Z * gLie * 2);
              else
                g += Geo.V3(r.X * (gLie * 2 - 1), r.Y, r.Z);
            }
            else
              g += r * gLie;
            _gPos[i] = g;
          }
        }
        else
        {
          // Walks a polyline of retract segments. The 1E-06 keeps gLie 1 inside the last segment.
          // For example, with 2 steps and gLie 0.75, split is about 1.5, giving all of Retract[0]
          // plus half of Retract[1].
          var nSteps = Math.Max(op.BGTrajectorySteps, 1);
          var split = gLie * nSteps - 1E-06;
          var step1 = (int)split;
          split -= step1;
          for (var j = 0; j < _gPos.Length; j++)
          {
            var posC = gauges[j];
            var vec = mapping_pt + posC.Vec;
            for (var k = 0; k <= step1; k++)
            {
              if (k == step1)
                vec += posC.Retract[k] * split;
              else
                vec += posC.Retract[k];
            }

            _gPos[j] = vec;
          }
        }

        break;
      case EBGPhase.SpringPush:
        for (var l = 0; l < _gPos.Length; l++)
        {
          var posD = op.Gauges[l];
          var springRange = posD.SpringRange;
          _gPos[l] = mapping_pt + posD.Vec;
          // With a real spring range, Y goes from -8 to 0 and is clamped into the range. For
          // example, with range -5..0, gLie 0 gives -5 and gLie 0.5 gives -4. A zero-width range
          // gives its single value.
          if (!MiscExtensions1.EQ(springRange.Min, springRange.Max))
            _gPos[l].Y += (float)gLie.Along(-8, 0).Clamp(springRange.Min, springRange.Max);
          else
            _gPos[l].Y += (float)gLie.Along(springRange.Min, springRange.Max);
        }

        break;
      default:
        throw new BadCaseException(gPhase);
    }

    return _gPos;
  }

  public double DispenserLift(double lie)
  {
    // Ignores lie. For example, a thickness of 2 gives 8 plus the first item of the cell's
    // DispenserCup.
    return Tech.Thickness * 4 + Cell.DispenserCup.Item1;
  }

  /// <summary>
  /// Returns null when the tech is not robotic, and the step's own Pose at lie 1. The previous
  /// step's end pose is fetched once and cached in _pose0 for later interpolation.
  /// </summary>
  public BRobotPose RobotPose(double lie)
  {
    if (!Tech.Robotic)
      return null;
    if (MiscExtensions1.EQ(lie, 1))
      return Pose;
    var op = Op;
    var phase0 = Phase;

    if (_poseBuffer == null || _pose0 == null)
    {
      _poseBuffer = new BRobotPose(op, EGripStage.Bending, 0);
      _pose0 = Tech.GetPreviousStep(Owner, this).RobotPose(1);
    }

    if (phase0 == EBPhase.Bending)
    {
      // Regrip-in-bend, or any intermediate bending lie, builds the pose directly from the bent
      // sheet and part transform instead of interpolating.
      if (op.RegripDuringBend || !MiscExtensions1.EQ(lie, 0) && !MiscExtensions1.EQ(lie, 1))
      {
        _poseBuffer.Holding = true;
        _poseBuffer.GripperArgs = Op.GripperArgs;
        _poseBuffer.GripperPlane = GripperPlane;
        _poseBuffer.GripperHoldXfm = GripperHoldXfm;
        _poseBuffer.Sheet = op.GetPoseSheet(BendLie(lie));
        _poseBuffer.PartXfm = PartXfm(lie);
        if (op.Routing.Bend == BRouting.EBend.NoSupport)
        {
          _poseBuffer.Holding = false;
          if (op.RegripDuringBend)
          {
            if (_poseBuffer2 == null)
              _poseBuffer2 = new BRobotPose(op, EGripStage.Bending, 0);
            //so can vary lie in synch with flag changes in the buffer pose
            var pt1 = Pose.Clone();
            pt1.Kinematic = EKinematic.Inverse;
            var interp = _pose0.Interpolate(pt1, lie, ref _poseBuffer2);
            _poseBuffer.GripperArgs = interp.GripperArgs;
            _poseBuffer.WristCS = interp.WristCS;
          }
          else
            _poseBuffer.WristCS = Pose.WristCS;
        }

        return _poseBuffer;
      }
    }

    var pose = _pose0.Interpolate(Pose, lie, ref _poseBuffer);
    //a slight cheat to show we have just released it but haven't moved the regrip up yet
    if (phase0 == EBPhase.CatchAfterBend || phase0 is >= EBPhase.RegripSwivel3 and <= EBPhase.RegripSwivel9)
    {
      _poseBuffer.Holding = false;
      _poseBuffer.PartXfm = PartXfm(1);
      return _poseBuffer;
    }

    return pose;
  }

  /// <summary>
  /// Only the op's final step moves from this op's I-axis position to the next op's. A hem followed
  /// by a post-bend regrip stays put.
  /// </summary>
  public double IAxisPos(double lie)
  {
    var op = Op;
    var lie1 = Phase == op.Steps.Final().Phase ? lie : 0;
    if (op.IsHem && !lie1.IsZero() && op.NextStage is BCRegrip { AtPostBend: true })
      lie1 = 0;
    // After a hem, a post-bend regrip makes the first step move from the previous op's position to
    // this op's.
    if (op.RegripPostBend && !op.IsFirstOp && op.PrevOp.IsHem)
      if (Phase == op.Steps[0].Phase)
        return lie.Along(op.PrevOp.IAxisPosition, op.IAxisPosition); //parked at the prev i axis pos, not to the main insert pos
    return lie1.Along(op.IAxisPosition, op.NextOp.IAxisPosition);
  }

  /// <summary>
  /// Returns 0 without a hem table. A PartRotate before a hem opens the table from 0.
  /// </summary>
  public double HAxisPos(double lie)
  {
    var mx = BMachine;
    if (!mx.HasHemTable)
      return 0;
    var op = Op;
    var position = mx.HemTable.Opening;
    if (Phase == EBPhase.PartRotate && op.NextOp.IsHem)
      return lie.Along(0, position);
    if (!op.IsHem)
      return 0;
    // Gap closed during a hem. For example, radius 1 and thickness 2 give 6. Bending closes from
    // the opening to this gap, PressHold holds it, UpRelease reopens, and PartExtract returns to
    // 0.
    var punchWallToDieWall = 2 * (op.Radius + op.Tech.Thickness);
    return Phase switch
    {
      EBPhase.PartInsert => position,
      EBPhase.DownMute => position,
      EBPhase.DownPinch => position,
      EBPhase.GaugeRetract => position,
      EBPhase.UpOpen => position,
      EBPhase.PartInsertLateral => position,
      EBPhase.PartZCenterLateral => position,
      EBPhase.Bending => lie.Along(position, punchWallToDieWall),
      EBPhase.PressHold => punchWallToDieWall,
      EBPhase.UpRelease => lie.Along(punchWallToDieWall, position),
      EBPhase.PartExtract => lie.Along(position, 0),
      _ => 0
    };
  }

  public Matrix3 PartXfm(double lie)
  {
    var op = Op;
    var p_xfm = op.GetPoseSheet(BendLie(lie)).XfmToMC;
    // PartRotate on any op but the last applies the rotate transform and returns without the part
    // shift.
    if (Phase == EBPhase.PartRotate && op.SeqNo < Tech.Ops.Count - 1)
      return p_xfm * op.GetSimPartRotateXfm(lie);
    var lie1 = BendLie(lie);
    op.GetBendTarget(lie1, op.GetPoseSheet(lie1), out var target);
    if (op.IsBAEnabled && op.Settings.BAMethod == EBAMethod.ProductTilt)
    {
      var tilt = Phase switch
      {
        EBPhase.UpOpen => 1,
        EBPhase.BATilt => lie,
        EBPhase.BAReturn => 1,
        EBPhase.PartExtract => 1,
        EBPhase.PartRotate => 1,
        _ => 0,
      };
      var org = new Point3(0, 0, op.DieHeight);
      // ProductTilt rotates the part about the X axis through (0, 0, DieHeight), by the tilt
      // fraction times the tilt angle in degrees, negated.
      p_xfm *= Matrix3.Rotation(org, Vector3.XAxis, -(tilt * op.Settings.BATiltAngle).D2R());
    }
    return p_xfm * Matrix3.Translation(op.GetSimPartShift(Phase, lie, target));
  }

  /// <summary>
  /// Computes a stroke above the tooling, limits it to toolingBudget, then adds the punch and die
  /// heights and clamps the result to the machine's closed and open heights.
  /// </summary>
  public double RamPos(double lie)
  {
    var op = Op;
    var prev_op = op.PrevOp;
    var mx = BMachine;
    // ReSharper disable once InconsistentNaming
    var thk = Tech.Thickness;
    // ReSharper disable once PossibleNullReferenceException
    var dz = op.IsHem ? 0 : op.SpringHemDZ;
    var toolingBudget = mx.OpenHeight - op.PunchHeight - op.DieHeight;
    if (op.IsSkipped)
      return mx.OpenHeight;
    var maxOpen = Math.Min(prev_op.OpenStroke, toolingBudget);
    var mutePos = op.MutePosition + thk;
    // On the same setup the opening is corrected by the tooling height difference. For example, a
    // previous total of 300 against this op's 320 lowers maxOpen by 20.
    if (op.Setup == prev_op.Setup)
      maxOpen += prev_op.PunchHeight + prev_op.DieHeight - (op.PunchHeight + op.DieHeight);
    // For hems, the insert height replaces both the open and mute positions.
    if (op.IsHem)
      maxOpen = mutePos = op.GetRamPosForHemInsert();
    double v;
    // Uses CorePhase, but an unhandled case reports Phase.
    switch (CorePhase)
    {
      case EBPhase.PreBendSafe0:
      case EBPhase.PreBendSafe:
      case EBPhase.FrontOfStation:
      case EBPhase.GripperSlide:
        v = op.Tech.Robotic ? prev_op.OpenStroke : maxOpen;
        break;
      case EBPhase.PartInsert:
        v = op.Tech.Robotic ? lie.Along(prev_op.OpenStroke, maxOpen) : maxOpen;
        break;
      case EBPhase.LowerToDie:
      case EBPhase.PartInsertLateral:
      case EBPhase.PartZCenterLateral:
        v = maxOpen;
        break;
      case EBPhase.DownMute:
        v = lie.Along(maxOpen, mutePos);
        break;
      case EBPhase.DownPinch:
        v = lie.Along(mutePos, op.PinchTarget);
        break;
      case EBPhase.GaugeRetract:
      case EBPhase.RegripRetract:
      case EBPhase.RegripSwivel1:
      case EBPhase.RegripSwivel2:
        v = op.PinchTarget;
        break;
      case EBPhase.SpringDown:
        v = op.PinchTarget - dz * lie;
        break;
      case EBPhase.Bending:
        // These bend types move linearly from pinch to bend target. Others take the target from
        // the bent sheet geometry and add thickness unless the bend is flat.
        if (op.IsHem || op.IsZBend || op.IsDoubleSheet || op.IsFormBend)
          v = lie.Along(op.PinchTarget, op.BendTarget) - dz;
        else
        {
          op.GetBendTarget(lie, op.GetPoseSheet(lie), out var slideTarget1);
          v = slideTarget1 + (op.IsFlatBend ? 0 : Tech.Thickness) - dz;
        }
        break;
      case EBPhase.OverBending:
      case EBPhase.Decompress:
        var springback = op.SimSpringbackLie;
        var lie1 = Phase == EBPhase.OverBending ? lie.Along(1, springback) : lie.Along(springback, 1);
        op.GetBendTarget(lie1, op.GetPoseSheet(lie1), out var slideTarget2);
        v = slideTarget2 + Tech.Thickness - dz;
        break;
      case EBPhase.PressHold:
      case EBPhase.CatchAfterBend:
      case EBPhase.RegripSwivel3:
      case EBPhase.RegripSwivel4:
      case EBPhase.RegripSwivel5:
      case EBPhase.RegripSwivel6:
      case EBPhase.RegripSwivel7:
      case EBPhase.RegripSwivel8:
      case EBPhase.RegripSwivel9:
        // Holds at the springback target when overbending is needed, and at the plain bend target
        // otherwise.
        v = op.NeedsOverbending
          ? op.GetBendTarget(op.SimSpringbackLie, op.OnePoseSheet, out var slideTarget3) - dz
          : op.BendTarget - dz;
        break;
      case EBPhase.UpRelease:
        v = lie.Along(op.BendTarget - dz, op.Settings.RamZRelease + thk);
        break;

      // This guarded case must stay before the plain UpOpen case. With a release step, opening
      // continues from the release height rather than from the bend target.
      case EBPhase.UpOpen when op.Steps.Any(a => a.Phase == EBPhase.UpRelease):
        v = lie.Along(op.Settings.RamZRelease + thk, op.OpenStroke);
        break;
      case EBPhase.UpOpen:
        v = lie.Along(op.BendTarget, op.OpenStroke);
        break;

      case EBPhase.BATilt:
        v = op.Settings.RamZRelease + thk;
        break;
      case EBPhase.PartRotate:
      case EBPhase.PostBendSafe:
        var next_op = op.NextOp;
        // On manual machines, a following hem makes the ram hold open for the first half and
        // descend to the hem insert height in the second half. For example, lie 0.75 is halfway
        // there.
        v = next_op.IsHem && !op.Tech.Robotic
          ? (lie * 2 - 1).Clamp().Along(op.OpenStroke, next_op.GetRamPosForHemInsert())
          : op.OpenStroke;
        break;
      case EBPhase.PartExtract:
      case EBPhase.BAReturn:
      case EBPhase.PostBendSafe0:
      case EBPhase.PostBendSafe2:
      case EBPhase.OutSlide:
      case EBPhase.OutRotateToFlat:
      case EBPhase.OutRotateInPlane:
      case EBPhase.OutLower:
      case EBPhase.OutTallFlangeBack:
      case EBPhase.OutTallFlangeDown:
      case EBPhase.SideSlide:
      case EBPhase.PostBendSafe3:
      case EBPhase.RegripStnMove:
        v = op.OpenStroke;
        break;
      default:
        throw new BadCaseException(Phase);
    }

    v = Math.Min(v, toolingBudget);
    v = (v + op.PunchHeight + op.DieHeight).Clamp(mx.ClosedHeight, mx.OpenHeight);
    return v;
  }

  /// <summary>
  /// With a spring or pneumatic hem offset, the result is the negated depth of the first mounted
  /// die, plus any pneumatic offset. Without a hem table or swivel hem unit it returns -30.
  /// Otherwise it returns the previous op's open stroke.
  /// </summary>
  private double GetRamPosForHemInsert(BendOp op)
  {
    if (!op.SpringHemDZ.IsZero() || !op.PneumaticHemDZ.IsZero())
    {
      var hemDie = (BDie)op.DieMounts[0].Tool;
      var v = -hemDie.VDepth;
      if (!op.PneumaticHemDZ.IsZero())
        v += op.PneumaticHemDZ;
      return v;
    }

    if (!BMachine.HasHemTable && !BMachine.HasSwivelHemUnit)
      return -30;
    return op.PrevOp.OpenStroke;
  }

  /// <summary>
  /// For example, with start 0, end 90 and a BendLie of 0.5, the angle is 45.
  /// </summary>
  public double TurnAngle(double lie) => BendLie(lie).Along(Op.StartTurnAngle, Op.EndTurnAngle);

  public string Describe(double lie)
  {
    var phase = Phase;
    var s_phase = phase.XL();
    // When BA.DeveloperMC is true, shows the raw phase and lie rounded to three places instead of
    // the localized name.
    if (BA.DeveloperMC)
      s_phase = $"{phase} {lie.Round(3)}";
    if (phase == EBPhase.Bending)
      s_phase += " " + TurnAngle(lie).ToSAngle();
    return s_phase;
  }

  /// <summary>
  /// When regripping at a clamp-station regrip stage, the checks run in order. Phases before insert
  /// use the previous op's position. CatchBeforeBend uses the regrip's position. GaugeRetract is
  /// checked before the general pre-bending test, so it gets this op's position. Other pre-bending
  /// phases use the regrip's position.
  /// </summary>
  public ImmutableArray<float> RegripStnPos
  {
    get
    {
      var op = Op;
      var phase = Phase;
      if (phase == EBPhase.RegripStnMove)
        return op.RegripStnNextPos;
      //when parking at the prior station, we must account for between op motions
      if (op.RegripAtClamp && op.PrevStage is BCRegrip regrip && regrip.Flavor is BCRegrip.EFlavor.ClampStation or BCRegrip.EFlavor.PickupClampStation)
      {
        if (phase.BeforePartInsert(op))
          return op.PrevOp.RegripStnPos;
        if (phase == EBPhase.CatchBeforeBend)
          return regrip.RegripStnPos;
        if (phase == EBPhase.GaugeRetract)
          return op.RegripStnPos;
        if (phase.BeforeBending(op))
          return regrip.RegripStnPos;
      }

      return op.RegripStnPos;
    }
  }

  public Point3 SSTablePos(double lie)
  {
    var op = Op;
    // Only PartRotate moves the table, going from this op's position to the next op's.
    if (Phase == EBPhase.PartRotate)
    {
      var op1 = op.NextOp;
      return lie.Along(op.SSTablePos, op1.SSTablePos);
    }

    return op.SSTablePos;
  }

  public E3Plane GripperPlane => _gripperPlane ??= Op.GetGripperOp(Phase).GripperPlane;
  public Matrix3 GripperHoldXfm => _gripperHoldXfm ??= Op.GetGripperOp(Phase).GripperHoldXfm;

  /// <summary>
  /// Returns zero at lie 0, under the StaticAngle method, and in any phase other than Bending,
  /// OverBending or PressHold.
  /// </summary>
  internal static double BendAidExtraZ(BendOp op, EBPhase phase, double lie)
  {
    if (lie.IsZero())
      return 0;
    if (op.Settings.BAMethod == EBAMethod.StaticAngle)
      return 0;
    switch (phase)
    {
      case EBPhase.Bending: break;
      case EBPhase.OverBending: break;
      case EBPhase.PressHold: break;
      default: return 0;
    }

    // Half the turn angle at this lie, in degrees.
    var angle = lie * op.EndTurnAngle.R2D() / 2;
    var thick = op.Tech.Thickness;
    var pt = op.GetPoseSheet(lie);
    //find the target on a unit sheet
    op.GetBendTarget(lie, pt, out var target);
    if (op.IsAirBend || op.IsDoubleSheet || op.IsCoining)
    {
      var s_angle = 90 - angle;
      var nLie = op.Flexes[0].GetOverallLie(op.Phases[0], lie);
      var axis = op.Flexes[0].Spine.GetSpine(nLie)[0];
      var r = axis.Radius + thick / 2;
      // For example, angle 30 gives s_angle 60. With r 10 this gives 10/0.866 - 10, about 1.55,
      // which is subtracted from the target.
      var d_z = r / Math.Sin(s_angle.D2R()) - r;
      return target - d_z;
    }

    // For each flex, two points along its socket or tail frame are mapped into machine space.
    // Flexes with Y above zero are skipped.
    var xfm = Matrix3.Translation(op.GetSimPartShift(phase, lie, target));
    foreach (var flex in op.Flexes)
    {
      var sheetEntry = pt[flex];
      var cs = op.IsZBendRotated ? flex.GetTailCS(lie) : flex.Socket;
      var org = cs.Org + cs.VecX;
      var org2 = org + cs.VecY * 6;
      var org1 = org * sheetEntry.XfmToMC * xfm;
      var org3 = org2 * sheetEntry.XfmToMC * xfm;
      if (org1.Y > 0) continue;
      var p1 = Geo.P2(org1.Y, org1.Z);
      var p2 = Geo.P2(org3.Y, org3.Z);
      // Both points are offset by half the thickness in the direction 270 minus angle degrees.
      // Their line is then intersected with the vertical line at Y 0, and the first hit gives the
      // height above the die.
      var angle2 = (180 - angle + 90).D2R();
      p1 = p1.RadialMove(thick / 2, angle2);
      p2 = p2.RadialMove(thick / 2, angle2);
      var dieHeight = op.DieHeight;
      var hit = new Point2();
      if (Geo.LineXLine(Geo.P2(0, dieHeight), Geo.P2(0, dieHeight + 1), p1, p2, out hit))
        return hit.Y - dieHeight;
    }

    return 0;
  }

  /// <summary>
  /// Gauge motion kinds returned by GetGaugeMotion and handled by the switch in GaugePos.
  /// </summary>
  private enum EBGPhase
  {
    SpringPush,
    Retract,
    Bending,
    ToNextBend,
    FromPrevBend,
  }
}
