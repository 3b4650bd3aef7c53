using System.Linq;

namespace Flux.Internal;

/// <summary>
/// Back gauge motion for ergonomic centering: eight phases with a regrip, otherwise only the last
/// five (CenterPart onward).
/// </summary>
internal sealed class FSErgoCentering: FoldStep
{
  public FSErgoCentering(FSimStage stage, FSInsertEx insert)
  : base (stage, EFPhase.ErgoCentering)
  {
    mErgo=mOp.Tech.ErgoCentering!;
    mInsert=insert;
  }

  public override Point3 BladePos(double lie)
  =>new(0, mTech.StdAirGap, -13.9);

  public override Point2[] BGaugePos(double overall)
  {
    (EPhase phase, var lie)=GetFrame(overall);
    // mBG holds one entry per phase plus a final one, so jphase is always a valid index.
    var (iphase, jphase)=((int)phase, (int)phase+1);
    var ((l0, r0), (l1, r1))=(mBG[iphase], mBG[jphase]);
    return [lie.Along(l0, l1), lie.Along(r0, r1)];
  }

  /// <summary>
  /// Seven seconds when regripping, three otherwise.
  /// </summary>
  public override float Duration => mErgo.Regrip?3+4: 3;

  public override CoordSystem HubPosition(double overall)
  {
    (EPhase phase, var lie)=GetFrame(overall);
    var fac=phase switch
    {
      < EPhase.CenterPart => 0.0,
      > EPhase.CenterPart => 1.0,
      _ => lie,
    };
    return mInsert.HubPosition(1.0)+Geo.V3(-mErgo.DXPart*fac, 0, 0);
  }

  private enum EPhase
  {
    RegripBack,
    RegripX,
    RegripGrip,
    CenterPart,
    GaugeBack,
    GaugeX,
    GaugeAlign,
    Pause,
  };

  // Back gauge positions (left, right) at the start of each phase, followed by the final one.
  private readonly List<(Point2 l, Point2 r)> mBG=[];

  private (EPhase phase, double lie) GetFrame(double overall)
  {
    if (!mComputed)
    {
      var ergo=mErgo;
      mComputed=true;

      var BG1=mInsert.BGPosAfterErgoCentering; // We want these at the end.
      var bgNow=mInsert.BGaugePos(1.0);
      var (L, R)=(bgNow[0], bgNow[1]);

      // Low target. Its about X, so it also serves as partway through regripping.
      const double fallBuffer=10;
      // At most -50, and at least fallBuffer below both current gauge Y values; e.g. L.Y=-45 gives
      // -55.
      var ltgt=Math.Min(Math.Min(-50.0, L.Y-fallBuffer), R.Y-fallBuffer);

      // Starting position.
      AddHalfCycle();

      // Each branch adds exactly three entries so that later phase indices line up with EPhase.
      if (mErgo.Regrip)
      {
        if (ergo.Plier==FErgoCentering.EPlier.Right) L=L.WithY(ltgt);
        if (ergo.Plier==FErgoCentering.EPlier.Left) R=R.WithY(ltgt);
        AddHalfCycle();

        // Move to inserted gripping area.
        if (ergo.Plier==FErgoCentering.EPlier.Right) L=L.WithX(ergo.PCenterX+ergo.GripL.X);
        if (ergo.Plier==FErgoCentering.EPlier.Left) R=R.WithX(ergo.PCenterX+ergo.GripR.X);
        AddHalfCycle();

        // Change height a bit to match regrip location.
        var dy=BG1[0].Y-mSect.BGLeft.Y;
        if (ergo.Plier==FErgoCentering.EPlier.Right) L=L.WithY(ergo.GripL.Y+dy);
        if (ergo.Plier==FErgoCentering.EPlier.Left) R=R.WithY(ergo.GripR.Y+dy);
        AddHalfCycle();
      }
      else
      {
        // Nothing at all to do, since this is its current position.
        AddHalfCycle();
        AddHalfCycle();
        AddHalfCycle();
      }

      // Pull the gauges forward, actually holding the part.
      L=L.MoveX(-ergo.DXPart);
      R=R.MoveX(-ergo.DXPart);
      AddHalfCycle();

      // Return to low, except the plier side when there's no regrip.
      if (ergo.Plier!=FErgoCentering.EPlier.Right||ergo.Regrip) L=L.WithY(ltgt);
      if (ergo.Plier!=FErgoCentering.EPlier.Left||ergo.Regrip) R=R.WithY(ltgt);
      AddHalfCycle();

      L=L.WithX(BG1[0].X);
      R=R.WithX(BG1[1].X);
      AddHalfCycle();

      L=BG1[0];
      R=BG1[1];
      AddHalfCycle();
      // The duplicate entry makes the Pause phase interpolate between equal positions.
      AddHalfCycle(); // Extra at the end, because we want pause at the end.

      void AddHalfCycle()
      => mBG.Add((L, R));
    }

    int count=mErgo.Regrip?8:5;
    // The small subtraction keeps overall=1.0 inside the last phase; e.g. 5 phases give i=4, not
    // 5.
    overall=(overall*count)-1e-6;

    var i=(int)overall;
    var lie=overall-i;

    // Without a regrip the frame starts at CenterPart, so indices shift by the three skipped
    // regrip phases.
    if (!mErgo.Regrip)
      i+=3;

    return ((EPhase)i, lie);
  }

  public override double[] DumpPhases
  {
    get
    {
      var n=mErgo.Regrip?8:5;
      return n.Generate().Select(a=>((double)a)/n).ToArray();
    }
  }

  private bool mComputed;
  private readonly FSInsertEx mInsert;
  private readonly FErgoCentering mErgo;
}
