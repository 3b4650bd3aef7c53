/*
 * Binds a material name, thickness, machine, surface film and surface treatment, and from them
 * lazily resolves a laser database page, the material and tipping parameters. Changing the
 * machine, film, treatment, thickness or material clears the page, so the next read of LaserPage
 * looks it up again. The page setter fires a change notice and drops the cached tipping
 * parameters. Each settings property wraps this config in a new settings object. As a sheaf site
 * it takes the laser page as parent when the machine's Cut is non-null, and the machine otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Flux
{
  /// <summary> Cut configuration intersection of machine, material film, surface treatment and laser page properties</summary>
  public class CutConfig : ISheafSite, ISheafEditFilter, INotifyPropChanged
  {
      // ISheafEditFilter defaults (moved here from the interface)
      public string? GetName(SH sh) { return null; }
      /// <summary>
      /// Returns false and leaves min and max untouched, so no range is imposed on any setting.
      /// </summary>
      public bool GetRange(SH sh, ref double min, ref double max) { return false; }

    /// <summary>
    /// Page name kept beside mPage; LaserPageId matches by this name before falling back to the
    /// numeric id, and clearing the page blanks it.
    /// </summary>
    string   mLaserPageName;
    string   mMatlName;
    double   mThickness;
    Sheaf.EFilm   mFilm;
    Sheaf.ETreatment   mSurfaceTreatment;
    CutMachine   mMachine;
    LaserDBPage   mPage;
    /// <summary>
    /// Resolved material, null until Material is first read; MaterialName clears it only when the
    /// new name resolves to a different material id.
    /// </summary>
    Material _material;
    /// <summary>
    /// Cached tipping inputs; cleared whenever the laser page changes or TippingParamsDirty is
    /// called.
    /// </summary>
    IStepCollection.TippingParams _tippingParams;
    public PTurret Turret;

    /// <summary>
    /// Sheaf setting overrides; Clone copies the entries into a new dictionary, so the clone can
    /// add or remove keys without touching this one, while the value objects are shared.
    /// </summary>
    Dictionary<SH, object> mSHDict;
    PropChangedHandler mPCHandler;

    /// <summary>Unassigned constructor for the sheaf system</summary>
    private CutConfig() { }

    /// <summary>
    /// Nothing is looked up here; page, material and tipping parameters resolve on first read.
    /// </summary>
    public CutConfig(string matlName, double thickness, CutMachine machine, Sheaf.EFilm surfaceFilm, Sheaf.ETreatment surfaceTreatment)
    {
      mMatlName = matlName;
      mThickness = thickness;
      mMachine = machine;
      mFilm = surfaceFilm;
      mSurfaceTreatment = surfaceTreatment;
    }

    /// <summary>
    /// The page and turret references carry over, but the material and tipping caches do not, so
    /// the clone rebuilds them on first read.
    /// </summary>
    public CutConfig Clone()
    { var c = new CutConfig(MaterialName, mThickness, mMachine, mFilm, mSurfaceTreatment)
                            { mPage = mPage, Turret = Turret };
      if (mSHDict != null)
        c.mSHDict = new Dictionary<SH, object>(mSHDict);
      return c;
    }

    public Sheaf.EFilm Film 
    { get => mFilm;
      // Assigning null runs the LaserPage setter, which clears the page and name, fires LaserPage
      // and drops tipping parameters.
      set { if (mFilm != value)
            { mFilm = value; LaserPage = null; } } }

    public string FullMatrlDescription => MaterialName
                                        + (SurfaceTreatment == Sheaf.ETreatment.None ? "" : "." + SurfaceTreatment.XL())
                                        + (Film == Sheaf.EFilm.None ? "" : "." + 6128.XL(Film.XL()));

    /// <summary>
    /// Tries the default page first, then the best page; warnings are raised only when the best
    /// page has the same material name.
    /// </summary>
    public LaserDBPage LaserPage
    { get { if (mPage == null && mMachine.Cut != null)
            { var b = LaserDBBook.Get(mMachine.Id);
              mPage = b.GetDefaultPage(Material, mThickness, mFilm, mSurfaceTreatment);
              if (mPage == null)
              { mPage = b.GetBestPage(Material, mThickness, mFilm, mSurfaceTreatment);
                // Reports one mismatch in order: thickness first, and treatment or film only when
                // the thickness matches. For example, asking for 3 mm and getting a 2.5 mm page
                // warns about thickness alone.
                if (Material.Name == mPage?.Material)
                { if (!((double)mPage.Thickness).EQ(mThickness))
                    FX.Out(EOut.Warning, 6051, $"{mThickness.ToS(2)}mm", $"{mPage.Thickness.ToS(2)}mm");
                  else if (mPage.SurfaceTreatment != mSurfaceTreatment)
                    FX.Out(EOut.Warning, 6129, mSurfaceTreatment.XL(), mPage.SurfaceTreatment.XL());
                  else if (mPage.Film != mFilm)
                    FX.Out(EOut.Warning, 6130, mFilm.XL(), mPage.Film.XL()); } } }
            // Neither lookup sets mLaserPageName or fires a change notice; only the setter does.
            return mPage; }
      // A non-null page is taken only if it is a different instance whose material matches the
      // current material name ignoring case; otherwise the assignment is silently ignored.
      set { if (value == null)
            { if (mPage != null)
              { mPage = null; mLaserPageName = ""; PFire(EProp.LaserPage); _tippingParams = null; } }
            else if (ReferenceEquals(mPage, value) == false && value.Material.EqualsIC(Material.Name))
                    { mPage = value; mLaserPageName = mPage.PageName;
                      PFire(EProp.LaserPage); _tippingParams = null; } } }

    /// <summary>
    /// Write-only. When neither the stored name nor the id finds a page, the id is kept in
    /// MissingLaserPageId for IsResourceMissing to report.
    /// </summary>
    int LaserPageId
    { set { if (mMachine != null && value > 0)
            { var lb = LaserDBBook.Get(mMachine.Id);
              LaserDBPage lp = null;
              if (!mLaserPageName.IsBlank())
                lp = lb.Pages.FirstOrDefault(a => a.PageName.EqualsIC(mLaserPageName));
              if (lp == null)
                lp = lb.Pages.FirstOrDefault(a => a.Id == value);
              if (lp == null)
                MissingLaserPageId = value;
              else
              { var m = Material.Find(mMatlName, true);
                // A page whose material differs from a found material is rejected and mPage stays
                // as it was.
                if (m == null || lp.Material.EqualsIC(m.Name)) //  No material defined or match on provided page's material
                  { mPage = lp; mLaserPageName = mPage.PageName; } } } } }

    public Sheaf.EMicrojointType MicrojointType => Settings.EffectiveMicrojointType(LaserPage);

    public int MissingLaserPageId { get; private set; }

    public CutMachine Machine
    { get => mMachine; 
      set { if (mMachine != value) 
            { mMachine = value; LaserPage = null; PFire(EProp.Machine); } } }

    /// <summary>
    /// Unlike the Machine setter, these write-only setters replace the machine without clearing the
    /// page or firing a notice.
    /// </summary>
    int MachineId { set => mMachine = CutMachine.Get(value.ToString()); }
    string MachineIdStr { set => mMachine = CutMachine.Get(value); }
    string MachineName { set => mMachine = (CutMachine)Flux.Machine.GetByName(value); }

    public Material Material
    { get { if (_material == null)
              { _material = Material.Find(mMatlName, false);
                // When the material has a BendAlias but the machine's book has no pages for it,
                // the alias material is used, provided the book has pages for the alias.
                if (_material?.BendAlias > 0)
                { var dash = LaserDBBook.Get(mMachine.Id);
                  if (Machine.Cut != null && !dash.HasPagesForMaterial(_material.Name))
                  { var m = Material.FindById(_material.BendAlias);
                    if (m != null && dash.HasPagesForMaterial(m.Name))
                      _material = m; } } }
            return _material; } }

    public string MaterialName
    { get => mMatlName;
      // Null, unchanged or unknown names are ignored.
      set { if (value != null && value != mMatlName)
            { var m = Material.Find(value, true);
              if (m != null)
              { mMatlName = value;
                if (_material != null && _material.Id != m.Id)
                { _material = null; LaserPage = null; } } } } }

    /// <summary>
    /// Largest kerf width or no-pierce zone over the page's path conditions whose operation is a
    /// cut. For example, kerf 0.2 with zone 1.5 and kerf 0.3 with zone 1.0 give 1.5. With no page
    /// it falls back to the config's own no-pierce zone.
    /// </summary>
    public float ReqSpaceAroundAppPath
    { get { if (LaserPage != null)
            { float rsaap = 0f;
              foreach (var lc in LaserPage.Conds.Where(a => a.Kind == LaserCondition.EKind.Path && a.LaserOp == (short)ECut.Cut))
              { var sc = new LaserCAMSettings(new SheafHolder("", lc.SHDict, this));
                rsaap = Math.Max(lc.KerfWidth, Math.Max(rsaap, sc.NoPierceZone)); }
              return rsaap; }
            return SettingsLaserCAM.NoPierceZone; } }

    /// <summary>
    /// Each read builds a new settings wrapper over this config.
    /// </summary>
    public CutCAMSettings Settings => new CutCAMSettings(this);

    public LaserCAMSettings SettingsLaserCAM => new LaserCAMSettings(this);

    public LaserSeqSettings SettingsLaserSeq => new LaserSeqSettings(this);

    public PunchCAMSettings SettingsPunchCAM => new PunchCAMSettings(this);

    public NestSettings SettingsNest => new NestSettings(this);

    /// <summary>
    /// Approach length read from the page's standard condition; 0 when there is no page.
    /// </summary>
    public float StdAppLength => LaserPage == null ? 0f : new LaserCAMSettings(new SheafHolder("", LaserPage.StdCC.SHDict, this)).AppLength;
    
    public Sheaf.ETreatment SurfaceTreatment 
    { get => mSurfaceTreatment;
      set { if (mSurfaceTreatment != value)
            { mSurfaceTreatment = value; LaserPage = null; } } }

    public double Thickness 
    { get => mThickness; 
      set { if (!mThickness.EQ(value))
            { mThickness = value;
              LaserPage = null; } } }

    /// <summary>Lazy create to catch support grid settings</summary>
    public IStepCollection.TippingParams TippingParams
    { get { if (_tippingParams == null && LaserPage != null)
            { var ws = new WorkSupportSettings(this);
              _tippingParams = new IStepCollection.TippingParams(Material.Density, Thickness, LaserPage.NozzleDia / 2d, ws.SlatDistance, ws.SupportPinDistance, ws.SlatsAlongX); }
            return _tippingParams; } }

    /// <summary>Vaporization setting, if the laser page has a vaporize condition</summary>
    public Sheaf.EVaporization Vaporize => LaserPage?.VaporizeCond != null ? SettingsLaserCAM.Vaporize : Sheaf.EVaporization.None;

    /// <summary>
    /// A part material of "NONE", in any case, matches anything; otherwise the material id must
    /// match and the thicknesses must agree under EQ with 0.1.
    /// </summary>
    public bool IsPartMaterialOK(PartInfo info)
    { if (info.MatlName.EqualsIC("NONE"))
        return true;
      return info.Material.Id == Material.Id && info.Thickness.EQ(Thickness, 0.1); }

    /// <summary>
    /// Warnings are posted after a 100 delay through BA.After. A missing machine returns at once; a
    /// missing page id only warns and does not make the result true; a missing material returns
    /// true.
    /// </summary>
    public bool IsResourceMissing(bool outputMessages)
    {
      if (Machine == null && !Flux.Machine.Missing.IsBlank())
      { if (outputMessages)
          BA.After(100, () => FX.Out(EOut.Warning, 6150, Flux.Machine.Missing)); //  Machine "{0}" in part was not found
        return true; }
      if (MissingLaserPageId > 0)
      { if (outputMessages)
          BA.After(100, () => FX.Out(EOut.Warning, 6360, MissingLaserPageId, mLaserPageName ?? "")); } //  library id {0} "{1}" not found
      var m = Material.Find(mMatlName, true);
      if (m == null)
      { if (outputMessages)
        { var toggle = mPage == null ? null : Material.Find(mPage.Material, true);
          if (toggle == null)
            BA.After(100, () => FX.Out(EOut.Warning, 6363, mMatlName, (Action)(() => 
                                          Hub.RunDialog(EDlg.MaterialDB, toggle)))); //  Material "{0}" in part was not found (toggle to show database)
          else
            BA.After(100, () => FX.Out(EOut.Warning, 6364, mMatlName, toggle.Name, (Action)(() => 
                                          Hub.RunDialog(EDlg.MaterialDB, toggle)))); //  Material "{0}" in part was not found, LaserDB page suggest Material "{1}" (toggle to show database)
          // The missing name goes to the clipboard; any clipboard failure is swallowed.
          try { Clipboard.SetText(mMatlName); }
          catch (Exception) { } }
        return true; }
      return false; }

    internal void TippingParamsDirty() => _tippingParams = null;

    #region ISheafSite and ISheafEditFilter implementation
    string ISheafSite.SHName => "Cut";

    ISheafSite ISheafSite.SHParent => Machine.Cut != null ? LaserPage : Machine;

    Dictionary<SH, object> ISheafSite.SHDict
    { get => mSHDict;
      set => mSHDict = value; }

    public Sheaf.EState GetState(SH sh, string path) => Machine.GetState(sh, path);

    public bool IsSubtreeValid(string path) => Machine.IsSubtreeValid(path);

    public List<object> GetValues(SH sh)
    { if (sh == SH.MicrojointType && LaserPage != null && LaserPage.ProcOptions.HasFlag(ELaserProcessOptions.NanoJoints))
        return null;
      return Machine.GetValues(sh); }
    #endregion

    #region INotifyPropChanged implementation
    public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
    public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
    public void PFire(EProp prop) => mPCHandler.Fire(this, prop);
    #endregion
  }
}
