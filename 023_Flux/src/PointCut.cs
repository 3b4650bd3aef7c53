/*
 * A single-point laser step placed at a point entity or at the center of a polyline's bound. The
 * pierce condition is looked up from the step's pierce setting and cached; it is cleared when the
 * laser page changes or the Pierce sheaf value changes. Estimates add one pierce count and the
 * pierce time. Code generation may vaporize the point first and then turns the laser on with the
 * pierce condition.
 */
using System;
using System.IO;
using System.Linq;

#nullable disable
namespace Flux
{
  public class PointCut : LaserStep
  {
    private LaserCondition _PC;
    private Point2 mpt;

    public PointCut(E2Point ep, CutConfig config)
      : base(ep, config)
    {
      this.mpt = ep.Pt;
    }

    public PointCut(E2Pline e2p, CutConfig config)
      : base(e2p, config)
    {
      this.mpt = (Point2) e2p.Bound.Center;
    }

    private PointCut()
    {
    }

    /// <summary>
    /// Null when the pierce setting is None; IsMarking then reports false.
    /// </summary>
    public LaserCondition PierceCondition
    {
      get
      {
        // A None pierce is not cached, so the setting is read again on each access.
        if (this._PC == null)
        {
          EPierce pierce = this.Settings.Pierce;
          if (pierce == EPierce.None)
            return null;
          this._PC = this.Config.LaserPage.GetPC(pierce);
        }
        return this._PC;
      }
    }

    public EPierce Pierce
    {
      get => this.Settings.Pierce;
      set => this.Settings.Pierce = value;
    }

    public override void AccumulateEst(EstAccumulator eacc)
    {
      LaserCondition pierceCondition = this.PierceCondition;
      if (pierceCondition == null)
        return;
      Estimates est = eacc.Est;
      // A marking pierce adds to the mark count and mark time instead of the cut totals.
      EST index = pierceCondition.IsMarking ? EST.MarkPierceCount : EST.PierceCount;
      est[index]++;
      eacc.Est.AccumulateTime(pierceCondition.IsMarking ? EST.MarkTime : EST.CutTime, pierceCondition.PierceTime);
    }

    public override Bound2 Bound => new Bound2(this.mpt, this.mpt);

    public override bool Crossing(Bound2 b, Matrix2 xfm = null)
    {
      return b.Contains(xfm == null ? this.mpt : this.mpt * xfm);
    }

    public override Bound2 GetBound(Matrix2 xfm)
    {
      Point2 pt = this.mpt * xfm;
      return new Bound2(pt, pt);
    }

    public override bool IsMarking => this.PierceCondition != null && this.PierceCondition.IsMarking;

    public override Point2 Start => this.mpt;

    public override Point2 End => this.mpt;

    public override ISheafSite SHParent => this.Config;

    public override void Dirty()
    {
    }

    public override double DistTo(Point2 pt) => pt.DistTo(this.mpt);

    public override void Dump(TextWriter tw, int flags)
    {
      base.Dump(tw, flags);
      tw.Write("  S:{0}  P:{1}", this.mpt.ToS(3), this.Settings.Pierce);
    }

    public override void GenCode(ICodeGenerator cg)
    {
      if (this.Config.Vaporize != Sheaf.EVaporization.None)
      {
        EPierce pierce = this.Pierce;
        // Vaporizes only when vaporization is enabled and the pierce is neither None nor Tool.
        // Mark pierces are included only when VaporizeMarking is set.
        if (pierce != EPierce.None && pierce != EPierce.Tool && (this.Settings.VaporizeMarking || this.Pierce != EPierce.Mark))
          cg.VaporizePoint(this.mpt, this.Settings.VaporizePtRadius);
      }
      // Runs whether or not vaporization happened; with pierce None the condition passed is null.
      cg.TurnLaserOn(this.PierceCondition, null, ICodeGenerator.EKerfCorrection.None, ICodeGenerator.ELaserOnFlags.Default, Sheaf.ELevel.Normal);
    }

    public override void LaserPageChanged() => this._PC = null;

    public override void OnSheafModified(SH name)
    {
      base.OnSheafModified(name);
      if (name != SH.Pierce)
        return;
      this._PC = null;
      // Fires Geom so that listeners see the pierce change.
      this.PFire(EProp.Geom);
    }
  }
}
