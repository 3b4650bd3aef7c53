/*
 * Moves the gripper back from the unload drop position and returns the part over the table along a
 * polyline of points that is built once and then cached. GripperPosEx walks the polyline with one
 * shared fraction. HubPosition moves only during the second-last segment, shifting the previous
 * step's final hub by that segment's vector. Duration grows with the number of points that survive
 * duplicate removal.
 */
namespace Flux.Internal;

internal class FSBackUnload(FUnloadStage stage): FoldStep(stage, EFPhase.BackUnload)
{
  public override float Duration => 1+Path.Length*0.5f;

  public override CoordSystem HubPosition(double fLie)
  {
    MungLie(fLie, out var n, out var lie);
    // With all nine points, max is 6, so the hub follows forward to endPos: it stays at zero
    // offset before that segment and at full offset after it.
    var max=Path.Length-3;
    if (n<max) lie=0;
    if (n>max) lie=1;
    var myvec=(Path[max+1]-Path[max])*lie;
    return mPrev.HubPosition(1)+myvec;
  }

  public override Point3 GripperPosEx(double flie)
  {
    MungLie(flie, out var n, out var lie);
    return lie.Along(Path[n], Path[n+1]);
  }

  void MungLie(double flie, out int n, out double lie)
  {
    // Scaling by Length-1.000001 keeps n below Length-1 at flie=1, so Path[n+1] stays in range;
    // with 9 points, flie=1 gives 7.999999, so n=7 and lie is nearly 1.
    lie=flie*(Path.Length-1.000001);
    n=(int)lie;
    lie-=n;
  }

  private Point3[] Path
  {
    get
    {
      if (mPath==null)
      {
        // Return back from drop position.
        var fm7k=(FoldMachine7K)mMC;
        var m0=mTech.Unloading.GetBaseBound(mTech.Unloading.HubThree);
        var gt=mOp.Section.GripType;
        var ggpos0=mPrev.GripperPosEx(1);

        // Unload a tad first for some gripper grips.
        var ggpos=ggpos0;
        if (gt is FZCode.EGrip.Bottom or FZCode.EGrip.Vertical)
          ggpos=ggpos.Move(0, 0, gt==FZCode.EGrip.Vertical?20:10);

        // Release from gripper.
        var released=ggpos with
        {
          Y=ggpos.Y-(gt switch
          {
            FZCode.EGrip.Front => 10,
            FZCode.EGrip.Horizontal or FZCode.EGrip.Vertical => 20,
            FZCode.EGrip.Bottom => mOp.Section.GripRetractBeforeLift,
            _ => 0,
          })
        };

        // Move down from gripper.
        var lowered=released with {Z=-10};

        // Move back towards the unload machine, clear the gauge.
        var back=lowered with {Y=m0.YMax+fm7k.BackUnloadPosY+mSect.SuctionGripperFrontEnd+40};

        // Move down towards table.
        var atTable=back with {Z=40};

        var forward=atTable with {Y=atTable.Y-40};

        var releaseY=fm7k.FrontG.PosY+fm7k.ReleaseMargin+(m0.YMax-m0.YMin);
        var endY=releaseY+fm7k.BackUnloadPosY+mSect.SuctionGripperFrontEnd;
        var endPos=forward with{Y=((double)endY).Clamp(fm7k.Grip.YStroke)};
        var clearPos=endPos with {Y=endPos.Y+50,Z=0};

        List<Point3> res=[
          ggpos0, // +0 on the gripper
          ggpos, // +1 unload clear
          released,// +2
          lowered,// +3
          back,// +4
          atTable,// +5 bottom
          forward,// +6
          endPos,// +7
          clearPos,// +8
        ];

        // Remove 0-length sections.
        for (var i=res.Count-1; i>=1; --i)
          if (res[i].EQ(res[i-1]))
            res.RemoveAt(i-1);

        // Dropping duplicate points changes Path.Length, and with it Duration and the hub segment.
        mPath=[..res];
      }
      return mPath;
    }
  }

  Point3[]? mPath;
}
