/*
 * Abstract base for laser steps that follow a polyline entity. It holds optional bevel data and
 * lazily resolves a laser condition id, which it caches. The id is chosen in this order: scrap,
 * stitch and slice cuts take the first Cut condition; then a Path condition whose layer name
 * matches; then a cut kind taken from the layer use or open-pline process, passed to ChooseCC.
 * Setting CCId clears the cached condition, records the process for open plines and marks the step
 * dirty. A laser-page change or an open-process sheaf change resets the id to -1, so the next read
 * resolves it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable
namespace Flux
{
  public abstract class LaserPathCut : LaserStep
  {
    private BevelData mBD;
    /// <summary>
    /// -1 means "not resolved yet"; the CCId getter replaces it on first read.
    /// </summary>
    private int mCCId = -1;
    /// <summary>Per-step values stored as decal entries (pierce and escape dwells ...).</summary>
    protected byte[] mDecalStore;
    private LaserCondition _CC;

    public LaserPathCut(E2Pline e2P, CutConfig config)
      : base(e2P, config)
    {
    }

    protected LaserPathCut()
    {
    }

    public abstract double CutLength { get; }

    public BevelData BD
    {
      get => this.mBD;
      set
      {
        // Equivalent bevels, including two straight cuts, are skipped so Dirty does not fire.
        if (BevelData.AreSame(this.mBD, value))
          return;
        this.mBD = value;
        this.Dirty();
      }
    }

    public int CCId
    {
      get
      {
        if (this.mCCId == -1)
        {
          // The assignment inside the condition stores the id before the test. If no Cut condition
          // exists, -1 is stored and resolution continues below.
          if ((this.IsScrapCut || this.IsStitchCut || this.IsSliceCut) && (this.mCCId = this.Config.LaserPage.GetCCs(ECut.Cut).FirstOrDefault<LaserCondition>()?.Id ?? -1) != -1)
            return this.mCCId;
          E2Pline e2p = this.EntityPline;
          Pline pline = e2p.Pline;
          // Open plines use the layer-based lookups only when their process is ByLayer.
          bool closedOrByLayer = pline.IsClosed || this.OpenPlineProcess == Sheaf.EOpenPlineProcess.ByLayer;
          LaserCondition forLayer;
          // Layer names are compared case-insensitively, and only Path-kind conditions qualify.
          if (closedOrByLayer && !string.IsNullOrWhiteSpace(e2p.Layer.Name) && (forLayer = Enumerable.FirstOrDefault<LaserCondition>(this.Config.LaserPage.Conds, a => a.Kind == LaserCondition.EKind.Path && BStringExtensions.EqualsIC(a.Layer, e2p.Layer.Name))) != null)
          {
            this.mCCId = forLayer.Id;
            return this.mCCId;
          }
          LaserCAMSettings settingsLaserCam = this.Config.SettingsLaserCAM;
          LaserDBPage laserPage = this.Config.LaserPage;
          ECut preliminary;
          if (closedOrByLayer)
          {
            ECut ecut;
            switch (e2p.Layer.Use)
            {
              case Layer2.EUse.DotMarking:
                ecut = ECut.DotMark;
                break;
              case Layer2.EUse.Evaporate:
                ecut = ECut.Vaporize;
                break;
              case Layer2.EUse.Mark:
                ecut = ECut.Mark;
                break;
              case Layer2.EUse.FormFootprint:
                ecut = ECut.Mark;
                break;
              default:
                // On ordinary layers, contours the laser page reports as tiny get a marking
                // condition instead of a cut.
                ecut = this.IsTinyContour ? ECut.Mark : ECut.Cut;
                break;
            }
            preliminary = ecut;
          }
          else
            preliminary = this.OpenPlineProcess == Sheaf.EOpenPlineProcess.Cut || e2p.Layer.Use == Layer2.EUse.CutTooling ? ECut.Cut : ECut.Mark;
          this.mCCId = laserPage.ChooseCC(preliminary, pline, settingsLaserCam.ChooseCCBy).Id;
        }
        return this.mCCId;
      }
      set
      {
        this.mCCId = value;
        this._CC = null;
        // For open plines, an explicit condition fixes the open process to Mark or Cut to match
        // that condition, so later OpenPlineProcess reads follow it. Setting -1 leaves the
        // existing entry.
        if (this.mCCId != -1 && this.EntityPline.Pline.IsOpen)
        {
          ISheafSite site = this;
          if (site.SHDict == null)
            site.SHDict = new Dictionary<SH, object>();
          site.SHDict[SH.OpenPlineProcess] = this.Config.LaserPage.GetCC(this.mCCId).IsMarking ? Sheaf.EOpenPlineProcess.Mark : Sheaf.EOpenPlineProcess.Cut;
        }
        // Clears the "offset issues checked" flag so that offset checks run again under the new
        // condition.
        this.mFlags &= ~ESFlags.OffsetIssuesChecked;
        this.Dirty();
      }
    }

    /// <summary>
    /// Cached until the CCId setter clears it; reading it can trigger the full CCId resolution.
    /// </summary>
    public LaserCondition CC => this._CC ?? (this._CC = this.Config.LaserPage.GetCC(this.CCId));

    public E2Pline EntityPline => (E2Pline) this.Entity;

    /// <summary>
    /// A bevel counts only when it is not straight and the condition's LaserOp is 0.
    /// </summary>
    public bool HasBevel => this.BD != null && !this.BD.IsStraightCut && this.CC.LaserOp == 0;

    public bool IsTinyContour => this.Config.LaserPage.IsTinyContour(this.EntityPline.Pline);

    public override bool HasVaporizationStep => !this.IsMarking || this.Settings.VaporizeMarking;

    private Sheaf.EOpenPlineProcess OpenPlineProcess
    {
      get
      {
        ISheafSite site = this;
        object value;
        // A per-step sheaf entry overrides the global LaserCAM setting.
        return site.SHDict != null && site.SHDict.TryGetValue(SH.OpenPlineProcess, out value) ? (Sheaf.EOpenPlineProcess) value : this.Config.SettingsLaserCAM.OpenPlineProcess;
      }
    }

    protected virtual bool IsScrapCut => false;

    protected virtual bool IsSliceCut => false;

    protected virtual bool IsStitchCut => false;

    public override bool IsIdentical(CutStep other, bool ignoreAutos = false)
    {
      // Both ids are read through CCId, so either side may resolve its condition here.
      return base.IsIdentical(other, ignoreAutos) && this.CCId == (other as LaserPathCut).CCId && BevelData.AreSame(this.mBD, (other as LaserPathCut).mBD);
    }

    public override bool IsMarking => this.CC.IsMarking;

    public override void LaserPageChanged()
    {
      // Going through the setter also drops the cached condition and marks the step dirty. Bevel
      // data is removed when the new page does not offer bevel cutting.
      this.CCId = -1;
      if (this.BD == null || this.Config.LaserPage.ProcOptions.HasFlag(ELaserProcessOptions.BevelCut))
        return;
      this.BD = null;
    }

    public override void OnSheafModified(SH name)
    {
      base.OnSheafModified(name);
      // Only a change to the open process of an open pline forces the condition to be chosen
      // again.
      if (name != SH.OpenPlineProcess || !this.EntityPline.Pline.IsOpen)
        return;
      this.CCId = -1;
    }

    public override ISheafSite SHParent
    {
      get => new SheafHolder("Laser Condition", this.CC.SHDict, this.Config);
    }
  }
}
