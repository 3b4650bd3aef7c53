/*
 * Simulates a rotate of one to three turns as a list of actions, built when Prev is set from the
 * plan's Rotor0, Double, Triple and Rotor1 flags. Each position query maps lie through SubPhase to
 * one action and a local fraction, then computes gripper, hub and rotor for that action. Hub turns
 * chain about Z axes at RotorY, then further out by Cen2Cen and Cen2Cen2, and the poses between
 * turns are precomputed.
 */
using System.Linq;

namespace Flux.Internal;

// Mixed-type rotate.
internal class FSRotateEx: FoldStep
{
  public FSRotateEx(FRotateStage stage)
  : this(stage, stage.Plan, stage.Next)
  {
  }

  public FSRotateEx(FLoadStage stage)
  : this(stage, stage.Plan, stage.Tech.Ops[0].Section)
  {
  }

  public FSRotateEx(FUnloadStage stage)
  : this(stage, stage.Tech.Unloading.Plan!, null!)
  {
  }

  public IEnumerable<DRange> RotateLies
  {
    // Each rotate action present yields its slot of lie; for example, the actions GripRelease,
    // Rotate1, GripRetake give Rotate1 the range 1/3 to 2/3.
    get
    {
      float count=mActs.Count;
      foreach (var at in new E[] {E.Rotate1,E.Rotate2,E.Rotate3})
      {
        var l=mActs.IndexOf(at);
        if (l!=-1)
          yield return new(l/count, (l+1)/count);
      }
    }
  }
  public IEnumerable<float> CrashLies => RotateLies.Select(a=>a.Mid);

  // Sequence for early rotate (more than one axis, anyway)
  // 0 Gripper release.
  // 1 Rotate 1.
  // 2 Gripper temp A.
  // 4 Hold rotor{here or one time further} vs hub.
  // 6 Rotate 2 or 1.
  // 8 Gripper temp B.
  // 9 Rotor push up to real centre.
  // 10 Hold rotor to gripper to the end.
  // 12 Rotate 3 or 2 or 1.
  // 14 Gripper retake.
  private enum E
  {
    GripRelease,
    Rotate1,
    GripTemp1,
    RotorMove1,
    RotorHold1,
    Rotate2,
    GripTemp2,
    RotorMove2,
    RotorHold2,
    Rotate3,
    GripRetake,
  }


  private readonly FoldRotatePlan mPlan;
  private readonly double mYGripper1;
  private readonly FoldSection? mSide1;
  private readonly double mZGripper1;
  private readonly bool mRegripAfter;
  private CoordSystem mHubMid;
  private CoordSystem mHubMid2;
  private CoordSystem mHubMid3;
  private readonly List<E> mActs=[];

  private FSRotateEx(FSimStage stage, FoldRotatePlan plan, FoldSection? side1)
  : base (stage, stage is FLoadStage? EFPhase.RotateL : EFPhase.RotateU)
  {
    mPlan=plan;
    mSide1=side1;
    // Unloading passes a null side, so the gripper Y offset then comes from the unload settings
    // instead of the first section.
    var yoff=mSide1==null?
      stage.Tech.Unloading.GripYAfterPitstop:
      FoldUtil7K.GripperYRelativeToHub(mSide1);
    mYGripper1=mPlan.HubFinal.Y+yoff;
    mZGripper1=mPlan.Rotor1?-10:(mSide1==null?0:mSide1.Ops[0].GripperPos.Z);
    // A non-standard grip on load pulls the target gripper Y back by 40 and sets the retake Z to
    // -10; mRegripAfter then makes the rotor finish at thickness.
    if (mStage is FLoadStage&&mSide1!.GripType.NonStd())
    {
      mYGripper1-=40;
      mZGripper1=-10;
      mRegripAfter=true;
    }
  }

  public override FoldStep? Prev
  {
    get => base.Prev;
    set
    {
      base.Prev=value;
      // The list is filled only once, so a later Prev assignment keeps it; the mid poses read
      // mHubPosition0 after the base setter has run.
      if (mActs.Count==0)
      {
        if (!mPlan.Rotor0) mActs.Add(E.GripRelease);
        mActs.AddM(E.Rotate1);
        if (mPlan.Double||mPlan.Triple) mActs.AddM(E.GripTemp1, E.RotorMove1, E.RotorHold1, E.Rotate2);
        if (mPlan.Triple) mActs.AddM(E.GripTemp2, E.RotorMove2, E.RotorHold2, E.Rotate3);
        if (!mPlan.Rotor1) mActs.Add(E.GripRetake);
        mHubMid=mHubPosition0*Matrix3.ZRotation(new(.0, mPlan.RotorY, .0), mPlan.RotAngle1);
        mHubMid2=mHubMid*Matrix3.ZRotation(new(.0, mPlan.RotorY+mPlan.Cen2Cen, .0), mPlan.RotAngle2);
        mHubMid3=mHubMid2*Matrix3.ZRotation(new(.0, mPlan.RotorY+mPlan.Cen2Cen+mPlan.Cen2Cen2, .0), mPlan.RotAngle3);
      }
    }
  }

  public override Point3 BladePos(double lie)
  {
    if (mSide1!=null)
      return lie.Along(mBladePos, Geo.P3(.0, mTech.StdAirGap, -mMC.GaugeZOffset+mSide1.BGLeft.Z));
    else
      return mBladePos;
  }

  public override float Duration => (float)(0.25+mActs.Count*0.75);

  public override Point3 GripperPosEx(double lie)
  {
    // Only if single rotate (non-concave) is the gripper fixed in Z.
    var p=mGripperPosEx;
    if (mPlan.Single&&mPlan.Rotor0&&mPlan.Rotor1) // Wide symmetrical part, does not use the gripper.
      return p;

    var (i, lie1)=SubPhase(lie, mActs.Count);

    p.Z=mActs[i] switch
    { // 10 is intended logo inset margin.
      E.GripRelease => lie1.Along(p.Z, -10),
      E.GripTemp1 or E.GripTemp2 => lie1.Along(-10f, 0f),
      E.RotorMove1 or E.RotorMove2 => 0,
      E.RotorHold1 or E.RotorHold2 => lie1.Along(0f, -10f),
      E.GripRetake => lie1.Along(-10, mZGripper1),
      _ => -10,
    };

    // Y yields, if any.
    var y=(p.Y+mYGripper1)/2;
    // Between turns the gripper waits at y, which is the midpoint of its current and final Y, the
    // final Y for a single rotate, or 100 beyond the second centre for a triple.
    if (mPlan.Single)
      y=mYGripper1;
    if (mPlan.Triple)
      y=mPlan.RotorY+mPlan.Cen2Cen+100;

    // Y heads to y during the first turn and returns to mYGripper1 during the last turn, whichever
    // turn that is.
    p.Y=mActs[i] switch
    {
      E.GripRelease => p.Y,
      E.Rotate1 => lie1.Along(p.Y, y),
      E.Rotate2 => mPlan.Triple?y:lie1.Along(y, mYGripper1),
      E.Rotate3 => lie1.Along(y, mYGripper1),
      E.GripRetake => mYGripper1,
      _ => y,
    };

    return p;
  }

  public override CoordSystem HubPosition(double lie)
  {
    var (i, lie1)=SubPhase(lie, mActs.Count);

    // The hub turns only during rotate actions, by the full angle times the local fraction; during
    // grip and rotor actions it holds the mid pose.
    return mActs[i] switch
    {
      E.GripRelease => mHubPosition0,
      E.Rotate1 => mHubPosition0*Matrix3.ZRotation(new(0.0, mPlan.RotorY, .0), mPlan.RotAngle1*lie1),
      E.GripTemp1 or E.RotorMove1 or E.RotorHold1 => mHubMid,
      E.Rotate2 => mHubMid*Matrix3.ZRotation(new(0.0, mPlan.RotorY+mPlan.Cen2Cen, .0), mPlan.RotAngle2*lie1),
      E.GripTemp2 or E.RotorMove2 or E.RotorHold2 => mHubMid2,
      E.Rotate3 => mHubMid2*Matrix3.ZRotation(new(0.0, mPlan.RotorY+mPlan.Cen2Cen+mPlan.Cen2Cen2, .0), mPlan.RotAngle3*lie1),
      E.GripRetake => mPlan.Triple?mHubMid3:mPlan.Double?mHubMid2:mHubMid,
      _ => throw new BadCaseException(mActs[i]),
    };
  }

  public override double JawPos(double lie)
  => mSide1==null?mJawPos:lie.Along(mJawPos, mSide1.JawZCentering+mSide1.Ops[0].ENWHeight);

  public override Point3 Rotor(double lie)
  {
    var y=mRotor;

    var (i, lie1)=SubPhase(lie, mActs.Count);
    var y1=mPlan.RotorY+mPlan.Cen2Cen;
    var y2=y1+mPlan.Cen2Cen2;

    var thk=mTech.Thickness;
    var zmax=mTech.Centering.RotorZMax;
    // The rotor ends at thickness when the plan sets Rotor1 or a regrip follows; otherwise it
    // stays raised at RotorZMax.
    var z=mPlan.Rotor1 ? thk : zmax;
    if (mRegripAfter)
      z=thk;

    y.Y=mActs[i] switch
    {
      E.GripRelease or E.Rotate1 or E.GripTemp1 => y.Y,
      E.RotorMove1 => lie1.Along(y.Y, y1),
      E.RotorMove2 => lie1.Along(y1, y2),
      E.RotorHold1 or E.Rotate2 or E.GripTemp2 => y1,
      _ => y2,
    };

    // Each temporary grip lifts the rotor to zmax and each hold drops it to thickness; its Y moves
    // to the next centre only during the move actions.
    y.Z=mActs[i] switch
    {
      E.GripRelease => lie1.Along(y.Z, thk),
      E.GripTemp1 or E.GripTemp2 => lie1.Along(thk, zmax),
      E.RotorMove1 or E.RotorMove2 => zmax,
      E.RotorHold1 or E.RotorHold2 => lie1.Along(zmax, thk),
      E.GripRetake => lie1.Along(thk, z),
      _ => thk,
    };

    return y;
  }
}
