using EGrain = Flux.EGrain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MetaCAMLib;

namespace Dradetor
{

  public static partial class EntityUtils
  {
    const int Alpha = 150;

    #region Entity instance by type
    /// <summary>Overall process: Laser/Bend/Punch/Hybrid.</summary>
    public static bool IsHybrid(this Machine mac)
      => mac.Tech.HasFlag(ETech.Hybrid);

    /// <summary>True if machine has punch technology.</summary>
    public static bool IsPunch(this Machine mac)
      => mac.Tech.HasFlag(ETech.Punch);

    /// <summary>True if machine has any laser technology bit.</summary>
    public static bool IsLaser(this Machine mac)
      => ((int)mac.Tech & 0b100101) > 0;

    public static bool IsMCAMLaser(this Machine mac)
      => mac.IsMCAM && mac.IsLaser();
    public static bool IsFXLaser(this Machine mac)
      => !mac.IsMCAM && mac.IsLaser();

    /// <summary>Check if machine has the technology tags.</summary>
    public static bool HasTech(this Machine mac, ETech tech) => mac.Tech.HasFlag(tech);

    /// <summary>Layout file extension: FX layout unless machine is MCAM.</summary>
    public static string GetLytExtn(this Machine machine)
     => machine?.IsMCAM != true ? ".fxlyt" : ".lyt";
    #endregion

    #region NCMachine Extensions
    /// <summary>Full if <see cref="GetOutDirs"/> returns 0 for any count.</summary>
    public static bool IsOutputQueueFull(this NCMachine mac, DradetorSettings set)
      => mac.GetOutDirs(set).FirstOrDefault().QCount == 0;

    /// <summary>Get payup output directory for machine/mode after ensuring it exists.</summary>
    public static string GetOutDir(this NCMachine mac, DradetorSettings set)
      => mac.GetOutDirs(set).FirstOrDefault().Directory;

    /// <summary>Get the not-full Pull station output directories in Path and UsePull modes.</summary>
    public static IEnumerable<(string Directory, int QCount)> GetOutDirs(this NCMachine mac, DradetorSettings set, PEngine.ESaveOutput option = PEngine.ESaveOutput.None)
    {
      var job = set.Job;
      const int issueProgramCount = 5;
      var list = new List<(string Directory, int QCount)>();
      // A code sender machine writes to TempPath. Otherwise OutPath is expanded with the machine
      // ID.
      var dir = mac.CodeSender.IsBlank() ? mac.OutPath.ExpandPath(mac.MachineID) : mac.TempPath;
      int qpm = 0;

      // In Code Sender modes, do not use remote dir.
      if (mac is CutMachine)
      {
        if (dir.IsBlank())
          dir = PX.ExpandPath(set.Cut?.CutDestination, mac.MachineID);
        // Cut machines default to 5 programs per station and bend machines to 10, when there is no
        // job.
        qpm = job?.NestsPerMachine ?? issueProgramCount;
      }
      else
      {
        if (dir.IsBlank())
          dir = PX.ExpandPath(set.Bend?.BendDestination, mac.MachineID);
        qpm = job?.BendProgramsPerMachine ?? issueProgramCount*2;
      }
      if (dir.IsBlank())
        return list;

      // Creation failures are ignored here. The pull branch below creates the directory again and
      // does not catch errors.
      if (!Directory.Exists(dir) && !option.HasFlag(PEngine.ESaveOutput.OnlyDelete))
        try { Directory.CreateDirectory(dir); } catch { }

      // Without the pull workflow there is a single directory with unlimited capacity.
      if (job?.UsePullWorkflow != true)
      {
        list.Add((dir, int.MaxValue));
        return list;
      }

      // Get the station directories - we had added these dynamically in one version.
      var d = new DirectoryInfo(dir);
      if (!d.Exists)
      {
        d.Create();
        d.SetUserAccess();
      }

      // Match for *station* directories, else localized ones.
      List<DirectoryInfo> allDirs = new(d.GetDirectories("*station*"));
      // Localized station names are only searched when the English pattern finds nothing.
      if (allDirs.IsBlank() && set.Env.Language != ELanguage.EN)
        allDirs.AddRange(d.GetDirectories("*"+XLator.XL(Str.Station)+"*"));
      // With no station subfolders, the root directory itself acts as the only station.
      if (allDirs.IsBlank())
        allDirs.Add(d);

      var cancel = Str.Cancel.ToString();
      var localizedCancel = XLator.XL(Str.Cancel);
      var pattern = mac.NCExtension;
      if (pattern.IsBlank())
        pattern = "*.nc";
      else if (pattern[0] != '.')
        pattern = "*." + pattern;
      else
        pattern = "*" + pattern;

      // Cancel folders are skipped under either their enum name or their localized name.
      foreach (var di in allDirs)
      {
        if (di.Name.EqualsIC(cancel) || di.Name.EqualsIC(localizedCancel))
          continue;
        // Files are counted recursively. Free slots = qpm - files. For example, qpm 5 with 3
        // programs gives 2. A full station reports 0 but stays in the list.
        var files = di.GetFiles(pattern, SearchOption.AllDirectories);
        if (files.Length < qpm)
          list.Add((di.FullName, qpm - files.Length));
        else
          list.Add((di.FullName, 0));
      }
      // The most free slots come first, so the first entry is the preferred directory.
      return list.OrderByDescending(x => x.QCount);
    }
    #endregion

    #region Layout Extension methods
    /// <summary>Opens the layout in a FX and/or MCAM.</summary>
    public static bool Open(this Layout L)
    {
      using var ed = new DocEditor(L);
      return ed.OpenLayout();
    }

    /// <summary>Gets the FX layout from the local cache.</summary>
    public static Flux.API.Layout GetFLayout(this Layout L)
    {
      return Flux.API.Layout.Load(Local.GetFile(L, ""));
    }

    /// <summary>Get sheets matching layout's size that are used or unused simultaneously if heat numbered.</summary>
    public static IEnumerable<Sheet> GetCompatibleSheets(this Layout lyt, Predicate<Sheet> pred = null)
      => Sheet.All.Where(x => lyt.RM == x.RM &&
                              x.Width.EQ(lyt.Width) && x.Height.EQ(lyt.Height) &&
                              (pred?.Invoke(x) ?? true));

    /// <summary>True if any sheet in heat number mode and has stock.</summary>
    public static bool HasHeatNumberedSheets(this Layout lyt)
      => lyt.GetCompatibleSheets().Any(x => !x.HeatNumber.IsBlank() && x.Qty > 0);

    /// <summary>True if remnant was added.</summary>
    public static bool IsRemnantAdded(this Layout lyt) => lyt.RemnantState == Layout.ERemnantState.Added;

    /// <summary>True if remnant is unused.</summary>
    public static bool IsRemnantRemoved(this Layout lyt) => lyt.RemnantState == Layout.ERemnantState.Exists;

    /// <summary>Sheets with remnant as Mop marker. Will include invalid remnants without dimensions.</summary>
    public static IEnumerable<Sheet> GetRemnantSheets(this Layout lyt)
      => Remnant.AllRemnants.Where(x => x.LayoutID == lyt.ID);

    /// <summary>Available heat numbers. Blank entry is for no heat number mode with Qty.</summary>
    public static IEnumerable<(string HeatNumber, int Qty)> GetHeatNumbersWithQty(this Layout lyt)
      => lyt.GetCompatibleSheets(x => !x.HeatNumber.IsBlank() && x.Qty > 0)
            .DistinctBy(x => x.HeatNumber)
            .Select(x => (x.HeatNumber, x.Qty))
            .OrderBy(x => x.HeatNumber);

    ///<summary>Returns QXL or F6XL</summary>
    public static string GetSheetSize(this Layout lyt)
      => Sheet.GetAll(lyt.RM).FirstOrDefault(x => x.ID == lyt.SheetID)?.XLSize(PX.Unit);

    ///<summary>Returns true if remnant is consumed, or is a new remnant.Should not need break remnant check. Remnant may pick a standing piece.</summary>
    public static bool UsesRemnant(this Layout lyt)
      => lyt.SheetKind.HasFlag(ESheetFlag.Remnant);
    #endregion

    #region JobItem Extension methods
    /// <summary>Add the error.</summary>
    public static void AddError(this JobItem item, E e) => item.UpdateError(e, true);
    /// <summary>Remove the error.</summary>
    public static void RemoveError(this JobItem item, E e) => item.UpdateError(e, false);
    /// <summary>Add or remove the error.</summary>
    public static void UpdateError(this JobItem item, E e, bool add)
    {
      // Adding an error that is already present does nothing, so the list holds no duplicates.
      if (add)
      {
        item._Errors ??= new List<E>();
        if (item._Errors.Contains(e))
          return;
        item._Errors.Add(e);
      }
      else
        item._Errors?.Remove(e);
    }
    #endregion

    #region UsedTool Extensions methods
    /// <summary>Localized description.</summary>
    public static string XL(this UsedTool used)
      => XLator.XL(used.Indexing ? Str.IndexingHits : Str.NonIndexingHits,
        used.Hits, used.StnID, used.Indexing ? XLator.XL(Str.Yes) : XLator.XL(Str.No), used.Angle);
    #endregion

    #region BendMount Extension methods
    /// <summary>Localized description.</summary>
    public static string XL(this BendMount mount)
      => XLator.XL(Str.BendMountsInfo, mount.Setup, mount.Pieces, mount.Length.ToUnit());
    #endregion

    #region Garnish Extension methods
    /// <summary>Localized description.</summary>
    public static string XL(this Garnish g)
      => XLator.XL(g.IsBlank() ? Str.TabIllegal : Str.ThicknessOnly, g.Count, g.Height.Round(1));
    #endregion

    #region List Extension methods
    /// <summary>Sort by process, tech, then FX before MCAM.</summary>
    public static IEnumerable<Machine> StdOrderBy(this IEnumerable<Machine> coll)
      => coll.OrderBy(x => x.Process).ThenBy(x => x.Tech).ThenBy(x => x.IsMCAM);

    /// <summary>Active layouts for parts for planning and reports.</summary>
    /// <param name="parts">Part IDs.</param>
    /// <param name="rm">If blank, earlier behaviour. Else exclude those layouts with same material if matching is false or vice versa, if true.</param>
    /// <param name="sameMtl">Include parts with same RM if true else only if different.</param>
    /// <returns>Array of active layout IDs where non-WIP cut part exists</returns>
    /// <remarks>Do not check if layouts Qty is > 0 as this is assumption with consumable stock.</remarks>
    public static List<Id> GetActiveLayouts(this IEnumerable<Id> parts, string rm = null, bool sameMtl = false)
    {
      // Blank input returns null, not an empty list.
      if (parts.IsBlank())
        return null;

      var cmd = Queries.Get("ActiveLayoutsByPartIDs");
      rm ??= "";
      // {1} in the appended clause binds to rm. The first query argument is the part list.
      if (!rm.IsBlank())
      {
        var lines = cmd.ToLines();
        if (sameMtl)
          lines.Add("AND Layouts.RM = {1}");
        else
          lines.Add("AND Layouts.RM != {1}");
        cmd = string.Join("\n", lines);
      }
      return DB.QueryCol<Id>(cmd, parts, rm);
    }
    #endregion

    #region Utils
    // Refresh all docs with just one query
    public static void RefreshAll<T>(this IEnumerable<T> docs) where T : DocVM
    {
      // Loading all IDs in one query before refreshing lets each Refresh use the loaded data. The
      // using statement keeps that data until the loop ends.
      using var _ = DB.Load<Document>(docs.Select(x => x.ID));
      docs.ForEach(x => x.Refresh());
    }
    #endregion

    #region Color Utils
    /// <summary>
    /// These are the priority colours, partly transparent with Alpha 150. Normal priority maps to
    /// transparent.
    /// </summary>
    static readonly Color32 Yellow = Color32.Yellow.WithAlpha(Alpha);
    static readonly Color32 Orange = Color32.Orange.WithAlpha(Alpha);
    static readonly Color32 Gray   = Color32.Gray(175).WithAlpha(Alpha);

    // Conversions
    public static Color32 ToColor(this EPriority priority)
    {
      return priority == EPriority.High ? Yellow :
             priority == EPriority.Low ? Gray :
             priority == EPriority.Urgent ? Orange : Color32.Transparent;
    }
    /// <summary>
    /// These casts assume the two enums share the same underlying values.
    /// </summary>
    public static Flux.API.EGrain ToFX(this EGrain grain) => (Flux.API.EGrain)grain;
    public static Flux.API.EFilm ToFX(this EFilm film) => (Flux.API.EFilm)film;
    public static Flux.API.ETreatment ToFX(this ETreatment treatment) => (Flux.API.ETreatment)treatment;
    #endregion
  }

  public partial class DocEditor : IDisposable
  {
    readonly Document mDoc;
    bool mNewProc = false;

    /// <summary>
    /// This is static, so only the editor created most recently is reactivated.
    /// </summary>
    static System.Diagnostics.Process sLastProcess = null; // Misnomer. Could have fired up few procs

    public DocEditor(Document doc)
    {
      mDoc = doc;
      // Each new editor drops the process remembered by the previous one.
      sLastProcess = null;
    }

    void Wait(System.Diagnostics.Process proc)
    {
      if (proc != null)
      {
        // WaitForInputIdle throws for processes without a message loop. The error is ignored and
        // the fixed sleep still runs.
        try { proc.WaitForInputIdle(mNewProc? 300 : 100); } catch { }
      }

      // A newly started process gets longer waits, 300/100 ms, than an existing one, 100/50 ms.
      System.Threading.Thread.Sleep(mNewProc? 100 : 50);
    }

    static void ActivateLastProcess()
    {
      var proc = sLastProcess;
      if (proc == null)
        return;
      // MCAM processes are recognized by name and also switched to tooling view after being
      // brought forward.
      var isMCAM = proc.ProcessName.IndexOf("metacam", StringComparison.OrdinalIgnoreCase) >= 0;
      SafeNativeMethods.SetForegroundWindow(proc.MainWindowHandle);
      if (isMCAM)
        MCAM.SwitchToTooling(true);
    }

    // Support 'using' for Files - use interface IDisposable
    public void Dispose()
    {
      Action activator = ActivateLastProcess;
      // Activation is deferred by 500 ms for a new process and 100 ms otherwise, so the editor
      // window can appear before it is focused.
      Act.Delay(activator, mNewProc ? 500 : 100);
    }
  }
}
