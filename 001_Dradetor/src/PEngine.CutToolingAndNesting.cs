/*
 * Works out and records the tooling state of sheet-metal parts and nest layouts for cutting and
 * bending machines, and writes, refreshes or deletes their exported files. For a cut part, the
 * part is saved into a temporary folder and the CAM process is asked to dump its tooling status
 * into an INI file, under section "Result 1". GetCuttingStatus turns that INI into a status, state
 * and error triple. Settings come from PX.Settings (Cut, Bend, Job), and each TmpDir folder lasts
 * only as long as its using block. The nesting helpers pack sheets, run queued nesting and mark
 * layouts completed once their output folders are gone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Xml.Serialization;
using MetaCAMLib;
using Dradetor.Nesting;
using Dradetor.Net;

namespace Dradetor
{
  public static partial class PEngine
  {
    /// <summary>
    /// Makes sure the part has at least one tooling for this machine, creating a BendTooling for
    /// non-cutting processes and a CutTooling otherwise and adding it to P.Toolings. It then resets
    /// every matching tooling to ManuallyEdited with the given error and marks the part's tooling
    /// status OK.
    /// </summary>
    static void SuppressTooling(this Part P, Machine mc, E e)
    {
      var toolings = P.Toolings.Where(x => x.MachineID == mc.ID).ToList();
      if (toolings.IsBlank())
      {
        Tooling t;
        if (mc.Process != EProcess.Cutting)
        {
          t = new BendTooling();
          t.MachineID = mc.ID;
          t.PartID = P.ID;
        }
        else
        {
          t = new CutTooling();
          t.MachineID = mc.ID;
          t.PartID = P.ID;
        }
        P.Toolings.Add(t);

        // The local list was filtered before the new tooling was added, so the new tooling has to
        // go into it too, or the reset below would skip it.
        toolings.Add(t);
      }

      toolings.ForEach(x => x.Reset(S.ManuallyEdited, e));

      P.SetToolingStatus(mc as NCMachine, St.OK);
    }

    /// <summary>
    /// Keeps the incoming triple in OrgStatus before overwriting it, so the caller's ref tuple ends
    /// up OK / ManuallyEdited / ManuallyEdited.
    /// </summary>
    static void SuppressTooling(Tooling tooling, ref (St, S, E) st)
    {
      tooling.OrgStatus = st.ToS();
      st = (St.OK, S.ManuallyEdited, E.ManuallyEdited);
    }

    #region Cutting

    /// <summary>
    /// When either a CAM instance or an open part is given, that CAM instance (or MCAM.App) writes
    /// the INI. Otherwise TrekExec dumps the status for the part's local file. The INI is then read
    /// from "Result 1" and scored by GetCuttingStatus before the temp folder is disposed.
    /// </summary>
    private static (St, S, E) DoGetCuttingStatus(Part P, CutMachine mc, IaPart part, IaMetaCAM mcam = null)
    {
      var st = (St.OK, S.None, E.None);

      using (var tmp = TmpDir.New())
      {
        var ini = (string) tmp + @"\results.ini";

        var file = Local.GetFile(P, mc);

        if (mcam != null || part != null)
        {
          (mcam ?? MCAM.App).DoMiscOperation("pxcmd:DUMPTOOLINGSTATUS," + ini);
        }
        else
        {
          MCAM.TrekExec(new object[] {"DumpToolingStatus", file ?? "", ini ?? ""});
        }

        var iSettings = new INI(ini);

        iSettings.SetSection("Result 1");

        var (mtl, thk) = GetMappedMtl(P, mc);

        st = GetCuttingStatus(P, iSettings, mc, mtl, thk);
      }

      return st;
    }

    /// <summary>
    /// Returns the material and thickness the CAM result is expected to match. Laser machines try
    /// MapPage first. Non-laser machines, and lasers whose mapping fails, fall back to
    /// AssignDefaults. A (null, 0) result tells GetCuttingStatus to compare against the part's own
    /// material and thickness instead.
    /// </summary>
    private static (string, float) GetMappedMtl(Part P, CutMachine mc, CutSettings set = null)
    {
      string mtl  = P.Material;
      string page = P.RM;
      float  thk  = P.Thickness;

      void AssignDefaults()
      {
        // Throws LicenseException when no cut settings are available, so callers need cut settings
        // to be present.
        set = (set ?? PX.Settings.Cut) ?? throw new LicenseException(ERes.Cut);

        if (set.MapRawMaterialToMCAMMetal && ! P.RM.IsBlank())
        {
          // Thickness keeps the part's value here, so the raw-material name is checked together
          // with the part thickness.
          mtl  = P.RM;
          page = null;
        }
        else
        {
          mtl = null;
          thk = 0;
        }
      }

      if (! mc.IsLaser())
      {
        AssignDefaults();
      }
      else
      {
        if (! mc.MapPage(ref mtl, ref thk, ref page)) AssignDefaults();
      }

      return (mtl, thk);
    }

    /// <summary>
    /// Starts from Passed/Tooled and lowers the result step by step from the INI flags, the CSV
    /// fields in ToolingStatusS, the forming-tool hits, the material and thickness checks and the
    /// wirejoint count. Later checks only run while the state is still Tooled, so the first error
    /// found decides the state.
    /// </summary>
    private static (St, S, E) GetCuttingStatus(this Part P, INI ini, CutMachine mac, string material, float thickness)
    {
      St st = St.Passed;
      S  s  = S.Tooled;
      var e = E.None;

      var tsRaw = ini.GetN("ToolingStatus");
      // Bit 512 is masked out so it can be handled on its own below as a light obstacle.
      var ts = tsRaw & ~512;

      string sts = ini.GetS("ToolingStatusS");

      if (ts != 0 || (tsRaw & 512) > 0 || sts.Contains("ToolingProblem"))
      {
        if (ts != 0)
        {
          s  = S.ErrorDuringRun;
        }

        if ((ts & 6) > 0)
        {
          e = E.NoTooling;
        }
        else if ((ts & 265) > 0)
        {
          if ((ts & 9) > 0)
          {
            e = E.MissingFormTool;
          }

          // When the part is larger than the machine's MaxLength or MaxWidth, this error replaces
          // MissingFormTool.
          if (mac.MaxLength < P.Size2D.X || mac.MaxWidth < P.Size2D.Y)
          {
            e = E.ExceedsMachineThroat;
          }
          else if (e == E.MissingFormTool)
          {
            s  = S.ErrorDuringRun;
          }
          else
          {
            // For flags in this group with neither the 9-mask bits set nor an oversize part, the
            // error state set above is cleared back to Tooled.
            s  = S.Tooled;

            if (e != E.None)
              st = St.Minor;
          }
        }
        else if ((ts & 16) > 0)
        {
          e = E.Mismatch;
        }

        // The light-obstacle bit only counts when no more specific error was found.
        if (e == E.None && (tsRaw & 512) > 0)
        {
          s  = S.ErrorDuringRun;
          e = E.LightObstacle;
          st = St.Warning;
        }
      }

      // Any state other than Tooled ends the check here as a Warning, so the CSV and material
      // checks below only run for parts still considered tooled.
      if (s != S.Tooled)
      {
        st = St.Warning;

        return (st, s, e);
      }

      var parms = sts.SplitCSV();
      int unpunched = 0;

      // Field 3 of ToolingStatusS holds the unpunched count and field 4 a length. Example: Area
      // 400 gives dim 20; a length of 5 gives a ratio of 0.25, which is within a tolerance of 0.3,
      // so unpunched is reset to 0. A length that fails to parse becomes 0, and the ratio is then
      // always within tolerance.
      if (parms.Length > 4 && Int32.TryParse(parms[3], out unpunched) && unpunched > 0)
      {
        var tol = PX.Settings.Cut.UnpunchedSegmentTolerance;

        if (tol > 0)
        {
          float area = ini.GetF("Area");

          if (area > 0)
          {
            Double.TryParse(parms[4], out double len);

            double dim = Math.Sqrt(area);

            if (len / dim <= tol) unpunched = 0;
          }
        }
      }

      // A positive field 5 gives InsufficientHits, but only when there are no unpunched segments,
      // which take priority.
      if (unpunched > 0 || (parms.Length > 5 && Int32.TryParse(parms[5], out int n) && n > 0))
      {
        if (unpunched > 0)
        {
          e = E.UnpunchedArea;
        }
        else
        {
          e = E.InsufficientHits;
        }

        s  = S.ErrorDuringRun;
        st = St.Warning;
      }

      if (P.FormCount > 0 && s == S.Tooled)
      {
        var tools = ini.ScanUsedTools(mac);
        // Adds up the hits of forming tools, leaving out tools whose FName contains "cluster". The
        // result must reach P.FormCount.
        int cf    = tools.IsBlank() ? 0 : tools.Where(x => x.Item1.IsFormingTool && !x.Item1.FName.ContainsIC("cluster")).Sum(x => x.Item2.Hits);
        if (cf < P.FormCount)
        {
          e  = E.NotEnoughFormingTools;
          s  = S.ErrorDuringRun;
          st = St.Warning;
        }
      }

      var iMat = ini.GetS("Material");
      var iThk = ini.GetF("Thickness");

      // Check material and thickness
      if (s == S.Tooled && material.IsBlank())
      {
        // comparing nest's material and thickness with nesting item's material and thickness, error if different
        if (!P.Material.EqualsIC(iMat) || ! P.Thickness.EqThk(iThk))
        {
          // Laser machines report a general Mismatch, while other machines report
          // MaterialMismatch.
          e  = mac.IsLaser() ? E.Mismatch : E.MaterialMismatch;
          s  = S.ErrorDuringRun;
        }
      }

      // Check material and thickness again 
      if (s == S.Tooled)
      {
        if (thickness > 0 || !material.IsBlank())
        {
          var en = mac.IsLaser() ? E.Mismatch : E.MaterialMismatch;

          if (! material.IsBlank() && ! material.EqualsIC(iMat))
          {
            s  = S.ErrorDuringRun;
            e  = en;
          }

          // A thickness difference sets only the error and leaves the state Tooled, so it ends as
          // Minor instead of Warning.
          if (thickness > 0 && ! thickness.EqThk(iThk))
          {
            e  = en;
          }
        }
      }

      if (s == S.Tooled && mac.MinWirejoints > 0)
      {
        // The machine's minimum is checked against the INI's outer wirejoint count only.
        if (mac.MinWirejoints > ini.GetN("OuterWirejointCount"))
        {
          s  = S.ErrorDuringRun;
          e = E.TooFewWirejoints;
        }
      }

        // Final mapping: ErrorDuringRun gives Warning, any other remaining error gives Minor, and
        // no error gives Passed.
        if (s == S.ErrorDuringRun)
      {
        st = St.Warning;
      }
      else if (e != E.None)
      {
        st = St.Minor;
      }
      else
      {
        st = St.Passed;
      }

      return (st, s, e);
    }

    /// <summary>
    /// Uses the mapped material and thickness from the current cut settings and leaves the part
    /// open (closepart false). The temp folder is removed when this returns, so every file written
    /// for the check only lives during the call.
    /// </summary>
    public static bool UpdateCutTooling(Part P, IaPart part, CutMachine mac, bool ignoreissues, bool updatePartState = true)
    {
      using (var tmp = TmpDir.New())
      {
        CutSettings set = PX.Settings.Cut!;
        var (mtl, thk)  = GetMappedMtl(P, mac, set);
        
        var A = new CutResult(1, P, mac, mtl, thk) {Settings = set};

        return UpdateCutTooling(A, part, ignoreissues, null, (string) tmp, false, updatePartState, true /*useredited*/);
      }
    }

    /// <summary>
    /// By default MCFile is the part's local file. When a Flux part is given, it is saved through a
    /// memory stream to a temp file with the same name, and that file is used instead. The part's
    /// CutTech and its laser page name travel with the CutResult.
    /// </summary>
    public static bool UpdateCutTooling(Part P, Flux.API.Part part, CutMachine mac, bool ignoreissues, bool updatePartState = true)
    {
      CutSettings set = PX.Settings.Cut!;
      var (mtl, thk)  = GetMappedMtl(P, mac, set);

      var tech = new CutResult(1, P, mac, mtl, thk) {Settings = set};

      using (var tmp = TmpDir.New())
      {
        tech.MCFile = Local.GetFile(P, mac);
        
        if (part != null)
        {
          string fl = tmp.Combine(Path.GetFileName(tech.MCFile));
          using (var memstream = new MemoryStream())
          {
            part.SaveFX(memstream);
            File.WriteAllBytes(fl, memstream.ToArray());
            tech.MCFile = fl;
          }
        }

        Flux.API.CutTech tf = part?.CutTech;
      
        tech.Solution = tf;
        tech.LTTPage  = tf?.Config?.LaserPage?.Name;

        return UpdateCutTooling(tech, ignoreissues, updatePartState, true /*useredited*/);
      }
    }

    /// <summary>
    /// Returns false without touching anything when there is no CAM part. Otherwise it saves the
    /// part as "&lt;name&gt;-&lt;machineID&gt;.pdg" and generates the IC code into tmpDir. If a CAM
    /// instance is available, it also dumps the INI; an NC file is produced when both
    /// SaveCutTooling and the machine's SaveSinglePartNC are on.
    /// </summary>
    static bool UpdateCutTooling(CutResult tech, IaPart part, bool ignoreissues, IaMetaCAM mcam, string tmpDir, bool closepart, bool updatePartState, bool useredited = false)
    {
      if (part is null) return false;

      var mac = tech.Machine;

      try
      {
        string mc = tech.MCFile = Path.Combine(tmpDir, tech.Part.Name + $"-{mac.ID}.pdg");
        string ic = tech.ICFile = Path.Combine(tmpDir, $"tmp-{mac.ID}._ic_");

        // Pane is set before saving and code generation, so both run with pane 1 active.
        part.Pane = 1;

        part.SaveAs(mc);

        part.GenerateCode(ic);

        if (mcam == null) mcam = MCAM.Get(false);

        var ini = tmpDir + $"\\results-{mac.ID}.ini";

        mcam?.DoMiscOperation("pxcmd:DUMPTOOLINGSTATUS," + ini); // create ini 

        tech.Ini = new INI(ini, "Result 1");

        if (tech.Settings.SaveCutTooling && mac.SaveSinglePartNC)
        {
          var ext = mac.NCExtension;
          // With no extension configured on the machine, "nc" is used.
          if (ext.IsBlank()) ext = "nc";
          tech.NCFile = Path.ChangeExtension(tech.MCFile, ext);
          part.GenerateCode(tech.NCFile);
        }
      }
      finally
      {
        // The part is closed only on request, and this also happens when saving or code generation
        // throws.
        if (closepart) part.Close();
      }

      return UpdateCutTooling(tech, ignoreissues, updatePartState, useredited);
    }

    #endregion


    /// <summary>
    /// Skips parts with no toolings, parts already handled and parts whose toolings are all OK,
    /// whose outputs are kept. The OutputsDeleted temp flag makes later calls do nothing until it
    /// is cleared.
    /// </summary>
    public static void DeleteOutputs(this Part P)
    {
      if (P.Toolings.IsBlank()) return;

      if (P.GetTmp(ETmpFlag.OutputsDeleted)) return;

      if (P.Toolings.All(x => x.Status == St.OK)) return;

      var bendset = PX.Settings.Bend;

      if (bendset?.SaveOutputs ?? false)
      {
        P.Toolings.OfType<BendTooling>().ForEach(x => DeleteOutputs(P, x, bendset));
      }

      var cutset = PX.Settings.Cut;
      
      if (cutset?.SaveCutTooling ?? false)
      {
        P.Toolings.OfType<CutTooling>().ForEach(x => DeleteOutputs(P, x, cutset));
      }

      P.SetTmp(ETmpFlag.OutputsDeleted, true);
    }

    /// <summary>
    /// Returns early only when both settings objects exist and both have saving turned off. Each
    /// available machine (or only cutting machines) gets a throwaway tooling that is not added to
    /// the part. Machines that are not BendMachine go down the cut path.
    /// </summary>
    public static void DeleteOuputs(this Part P, bool onlyCut)
    {
      var bendset = PX.Settings.Bend;
      var cutset = PX.Settings.Cut;

      if (bendset?.SaveOutputs == false && cutset?.SaveCutTooling == false) return;

      foreach (var mac in onlyCut ? Machine.Available.Where(x => x.Process == EProcess.Cutting) : Machine.Available)
      {
        if (mac is BendMachine bmac)
          DeleteOutput(P, new BendTooling { MachineID = bmac.ID, PartID = P.ID }, bendset);
        else
          DeleteOutput(P, new CutTooling { MachineID = mac.ID, PartID = P.ID }, cutset);
      }
    }

    public static void DeleteOutput(this Part P, Tooling tooling, Sheaf set)
    {
      DeleteOutputs(P, tooling, set);
    }

    /// <summary>
    /// Resolves the machine from the tooling, uses the given settings if their type matches or the
    /// global ones otherwise, and runs the export in OnlyDelete mode. Errors are logged and
    /// swallowed, so deletion never fails the caller.
    /// </summary>
    static void DeleteOutputs(Part P, Tooling tooling, Sheaf set)
    {
      try
      {
        var mac = Machine.Get(tooling.MachineID);

        if (mac == null) return;

        if (mac is CutMachine cmac)
        {
          CutSettings cset = set as CutSettings ?? PX.Settings.Cut;

          ExportCutTooling(new CutResult(1, P, cmac, "", 0) { Settings = cset }, tooling, ESaveOutput.OnlyDelete);
        }
        else if (mac is BendMachine bmac)
        {
          BendSettings bset = set as BendSettings ?? PX.Settings.Bend;

          ExportBendTooling(P, null, bmac, tooling, bset, ESaveOutput.OnlyDelete);
        }
      }
      catch (Exception ex)
      {
        ex.LogToFile("Error deleting exported outputs.");
      }
    }

    public static bool ExportCutTooling(Part P, CutMachine mac, string mcfile, Tooling tooling)
    {
      return ExportCutTooling(new CutResult(1, P, mac, "", 0) { MCFile = mcfile }, tooling, ESaveOutput.None);
    }

    /// <summary>
    /// Returns false only when the part, machine or tooling is missing, or when there is neither a
    /// folder save nor a repository save. Old folder outputs (model, NC, gif) are removed first, so
    /// a failed tooling leaves no stale files. With SaveToRepo, the MCFile bytes go to the
    /// database. Otherwise the part is resaved through TrekExec and read back, and the bytes are
    /// then written to the export folder.
    /// </summary>
    static bool ExportCutTooling(CutResult tech, Tooling tooling, ESaveOutput option)
    {
      Part       P   = tech.Part;
      CutMachine mac = tech.Machine;

      if (P == null || mac == null || tooling == null) return false;

      CutSettings set = tech.Settings;

      string GetExportDir()
      {
        string path = mac.OutPath.IsBlank() ? set.CutDestination : mac.OutPath;

        return P.ExpandPath(path, mac.ID, tech.Env /*env*/);
      }

      bool saveToDir   = set.SaveCutTooling;
      bool saveToRepo  = option == ESaveOutput.SaveToRepo;

      if (!saveToRepo && !saveToDir) return false;

      bool saveToDB = !P.GetTmp(ETmpFlag.NoDBSave);

      // A part flagged NoDBSave never writes to the export folder.
      if (!saveToDB) saveToDir = false;

      var  ext = mac.IsMCAM ? ".pdg" : ".fx";
      bool aniOn = set.OutputToolingAnimation;

      // Tooling animation only exists for CAM (.pdg) machines.
      if (!mac.IsMCAM) aniOn = false;

      string od = null;
      byte[] bytes;

      #region Deleting outputs

      if (saveToDir)
      {
        if ((od = GetExportDir()).IsDir())
        {
          string dest = Path.Combine(od, P.Name + ext);
          if (dest.IsFile()) dest.DeletePath();

          // The NC file and the gif share the model file's base name, so the same path is reused
          // with only its extension changed.
          dest = Path.ChangeExtension(dest, mac.NCExtension);
          if (dest.IsFile()) dest.DeletePath();

          dest = Path.ChangeExtension(dest, "gif");
          if (dest.IsFile()) dest.DeletePath();
        }
      }

      #endregion

      if (option == ESaveOutput.OnlyDelete) return true;

      // A tooling that is not OK stops here after the old files were deleted, unless it is being
      // saved to the repository.
      if (!tooling.OK() && !saveToRepo) return true;

      #region Saving to Repo and FXDir

      bytes = null;

      if (saveToRepo)
      {
        using (var stream = BA.OpenRead(tech.MCFile))
        {
          bytes = stream.ReadAllBytes();
        }

        DB.Save(P, bytes, mac.IsMCAM ? P.PDGUrl(mac.ID) : P.FXUrl(mac));

        // With NoDBSave set, the bytes are also kept as a temporary output of the tooling.
        if (!saveToDB)
          SaveTmpOutput(P, tooling, bytes, ext);
      }
      else
      {
        // in case tooling ok but no nc file
        if (tech.Machine.SaveSinglePartNC && !tech.NCFile.IsFile())
          tech.NCFile = Path.ChangeExtension(tech.MCFile, tech.Machine.NCExtension);

        // The resave is passed the current unit and both paths, so the MCFile and NC file are
        // refreshed before their bytes are read.
        var args = new object[] {"RESAVEPART", (int) PX.Env.Unit, tech.MCFile, tech.NCFile};
        MCAM.TrekExec(args);

        using (var stream = BA.OpenRead(tech.MCFile))
        {
          bytes = stream.ReadAllBytes();
        }
      }

      // save with ext
      if (set.SaveCutTooling && tooling.OK() && bytes != null && PX.IsFilenameValid(od, true))
      {
        try
        {
          od.EnsureDir();

          File.WriteAllBytes(Path.Combine(od, P.Name + ext), bytes);

          if (tech.NCFile.IsFile())
            File.Copy(tech.NCFile, Path.Combine(od, P.Name + Path.GetExtension(tech.NCFile)), true);

          if (aniOn)
          {
            var size = Geo.ToNPt(Geo.Clamp(P.Size2D, 500));

            var aniFig = Hub.RenderAnimationFigures(P, size, mac);
            var name = Path.Combine(od, PathExtensions.ChangePathExtn(P.Name, "gif"));

            if (aniFig.NotBlank())
            {
              // Two frames or fewer are written as a single PNG of the last frame; more frames
              // become a GIF. The part size is clamped with the limit 500 before rendering.
              if (aniFig.Count <= 2)
                File.WriteAllBytes(name.ChangePathExtn("png"), aniFig.Last().ToBytes("png"));
              else
                File.WriteAllBytes(name, aniFig.ToGIF(DwgScene.LastUsedColors));
            }
          }
        }
        catch (Exception ex)
        {
          ex.LogToFile("Error exporting part outputs '" + P.Name + "'.");
        }
      }

      #endregion

      return true;
    }

    /// <summary>
    /// Only CAM machines have these INI totals. The used tools also update the shared tool
    /// database, and their second items become UsedTools.
    /// </summary>
    static void ScanResults(this CutTooling cut, INI ini, CutMachine mac)
    {
      if (!mac.IsMCAM) return;

      cut.EstimatedTime = ini.GetF("TotalTime");
      cut.CutLength = ini.GetF("CutLength");
      cut.HitCount = ini.GetN("PunchCount");
      cut.WJInner = ini.GetN("InnerWirejointCount");
      cut.WJOuter = ini.GetN("OuterWirejointCount");
      cut.PierceCount = ini.GetN("PierceCount");

      var tools = ini.ScanUsedTools(mac);

      if (tools.NotBlank())
      {
        PTool.UpdateDB(tools.Select(t => t.Item1));

        cut.UsedTools = tools.Select(t => t.Item2).ToArray();
      }
    }

    /// <summary>
    /// Reads the timing, length, hit and wirejoint totals from the file's document summary
    /// properties. It returns false when the summary cannot be opened.
    /// </summary>
    private static bool ScanProps(this CutTooling cut, string pdgfile)
    {
      using (var summaryInfo = new DocSummaryInfo(pdgfile, false))
      {
        if (!summaryInfo.OK) return false;

        cut.EstimatedTime = summaryInfo.GetValue<float>(1000024);
        cut.CutLength = summaryInfo.GetValue<float>(1000027);
        cut.HitCount = summaryInfo.GetValue<int>(1000034);
        cut.WJInner = summaryInfo.GetValue<int>(1000054);
        cut.WJOuter = summaryInfo.GetValue<int>(1000055);

        return true;
      }
    }

    #region Nesting

    /// <summary>
    /// Simulates sheets with a rectangle packer of the machine's MaxLength by MaxWidth to choose
    /// which plannables fit, and then plans a cut for those items. The sheet limit is 3 times
    /// MaxSheetsPerNest when that setting is positive, and it is shared across all raw-material
    /// groups. For example, with the setting at 4, at most 12 sheets are simulated in total.
    /// </summary>
    public static bool DoAutoPlan(NCMachine mac, int count)
    {
      if (!(mac is CutMachine cmac)) return false;

      // get all sheets from inventory and call plan cut
      var parts = Planning.GetPlannables(new[] {mac});

      if (parts.IsBlank()) return false;

      var plans = new Dictionary<Plannable, int>();
      int max = 3, actual = 0;
      {
        int fmax = PX.Settings.Job.MaxSheetsPerNest;
        if (fmax > 0) max *= fmax;
      }

      foreach (var byrm in parts.GroupBy(x => x.RM))
      {
        if (actual >= max) break;

        var lots = byrm.ToList();

        int remcount;

        do {

          // Each pass of the do-loop is one fresh simulated sheet.
          var nest = NRectPacker.Create((int) cmac.MaxLength, (int) cmac.MaxWidth);

          remcount = 0;

          foreach (var p in lots.ToArray())
          {
            plans.TryGetValue(p, out var plan);

            int found = plan;

            for (int i = plan; i < p.Todo; ++i)
            {
              if (nest.TryPack((int) p.Width, (int) p.Height) || nest.TryPack((int) p.Height, (int) p.Width))
              {
                found++;
              }
            }

            if (found > plan)
            {
              plans[p] = found;
              remcount++;
            }

            if (found >= (p.Todo))
            {
              lots.Remove(p);
            }

            if (lots.Count == 0) break;
          }
           
          // A sheet only counts toward the limit if something was placed on it. A pass where
          // nothing fits ends that raw-material group.
          if(remcount > 0) actual++;

        } while (remcount != 0 && actual < max && lots.Count != 0);
      }

      if (plans.Count == 0) return false;

      // Only the chosen plannables are passed on, not the counts. Success means PlanCut returned
      // more than zero.
      return 0 < Planning.PlanCut(plans.Keys, mac.ID, null);
    }

    public static Results DoNesting(WorkChunk work, List<Status> status = null)
    {
      var ret = new Results();

      // The work chunk's items are nested through the ID-based overload, and a new Results object
      // is returned.
      DoNesting(work.Items);

      return ret;
    }

    public static bool DoNesting(IEnumerable<Id> wids, IList<Id> lytsToReclaim = null)
    {
      try
      {
        using (var nst = new AutoNestFromQueue(wids, lytsToReclaim))
        {
          // Results are saved whatever Do returned.
          bool ok = nst.Do(ENestFlag.None);

          nst.SaveResults();

          return ok;
        }
      }
      finally
      {
        // In the finally block every given work is set to the Nesting state, also when nesting
        // throws.
        DB.Exec("UPDATE Works SET Works.StateID={1} WHERE ID IN ({0})", wids, S.Nesting);
      }
    }
    #endregion

    public static (St, S, E) CheckForErrors(this Layout L, object obj, Machine mc = null)
    {
      // When no machine is given, the layout's own machine is used. CAM machines are checked
      // through MCAMNesting in a temp folder. Other machines go through CheckStatus, with obj cast
      // to a Flux layout (null if it is another type).
      mc ??= Machine.Get(L.MachineID);

      if (mc.IsMCAM)
      {
        using (var tmp = TmpDir.New())
        {
          return MCAMNesting.CheckForErrors(L, obj as IaLayout, (CutMachine) mc, (string) tmp, out _);
        }
      }

      return CheckStatus(L, obj as Flux.API.Layout);
    }

    public static void DeleteOutputs(this Layout L, JobWorkflowSettings set = null)
    {
      var nst = new Nest(L);

      set ??= PX.Settings.Job;
      nst.ExportOutputs(set, ESaveOutput.OnlyDelete);
    }

    public static bool ExportOutputs(this Layout L, JobWorkflowSettings set = null)
    {
      var nst = new Nest(L);

      set ??= PX.Settings.Job;
      return nst.ExportOutputs(set);
    }

    /// <summary>
    /// Only layouts marked completed change stock: the matching sheet of the layout's raw material
    /// loses the layout's copies, or gets them back when addToInventory is true.
    /// </summary>
    public static void UpdateSheetQty(this Layout L, bool addToInventory = false, JobWorkflowSettings set = null)
    {
      if (L.IsNull()) return;

      if (L.StateID == S.MarkedCompleted)
      {
        var qty  = Sheet.GetAll(L.RM).Where(x => x.ID == L.SheetID).FirstOrDefault();

        qty?.UpdateInventoryQty(addToInventory == false ? qty.Qty - L.Copies : qty.Qty + L.Copies, set);
      }
    }

    /// <summary>
    /// Always runs in report-only mode, adding Regenerate on request. Layout view models and
    /// layouts return the report file of a temporary Nest, jobs delegate to their own export, and
    /// any other object returns null.
    /// </summary>
    public static string MakeReport(this IReportMaker report, object obj, bool regenerate, ESaveOutput flag = ESaveOutput.None, EReportKind kind = EReportKind.Default)
    {
      ESaveOutput option = ESaveOutput.OnlyReport;

      if (regenerate) option |= ESaveOutput.Regenerate;

      switch (obj)
      {
        case LytVM L:
          var N = new Nest(L.Item) { Report = report, ReportKind = kind };
          N.ExportOutputs(PX.Settings.Job, option, obj);
          return N.RepFile;

        case Layout L:
          var N2 = new Nest(L) { Report = report, ReportKind = kind };
          N2.ExportOutputs(PX.Settings.Job, option, obj);
          return N2.RepFile;

        case JobVM J:
          return J.ExportReport(report, kind);
      }

      return null;
    }

    /// <summary>
    /// For each listed machine, active layouts are loaded and a layout counts as still having
    /// outputs if one of the machine's output folders holds a directory named after the layout name
    /// without its extension. Layouts with no such directory are collected as completed. Rows for
    /// machines missing from the list are skipped.
    /// </summary>
    public static void MarkProcessedWorkCompleted(IEnumerable<NCMachine> cutMacs, DradetorSettings set)
    {
      EnvSettings env = set.Env;

      var bags = DB.Query(Queries.Get("ActiveLayoutsByMachine"), cutMacs.Select(x => x.ID)).ToBags();

      var laysToComplete = new List<Id>();

      foreach (var grp in bags.GroupBy(x => x.GetN("MachineID")))
      {
        var mac = cutMacs.FirstOrDefault(x => x.ID == grp.Key);
        
        if(mac == null)
        {
          continue;
        }

        var folders = mac.GetOutDirs(set, ESaveOutput.None);

        foreach (var bag in grp)
        {
          var lay = new Layout
          {
            ID = bag.GetID("ID"),
            Name = bag.GetS("Name"),
            StateID = bag.Get<S>("StateID"),
            MachineID = bag.GetN("MachineID"),
            RM = bag.GetS("RM"),
            Material = bag.GetS("Material"),
            Thickness = bag.GetF("Thickness")
          };

          bool outputsexist = false;
          
          foreach(var f in folders)
          {
            if(Path.Combine(lay.ExpandPath(f.Item1, env), PathExtensions.GetPathWOExtn(lay.Name) /*layout named after outdir*/).IsDir())
            {
              outputsexist = true;
              break;
            }
          }

          if (!outputsexist)
          {
            laysToComplete.Add(lay.ID);
          }
        }
      }

      // filtering active lays inside a machine grouping still gives us lays not processed
      // but on different machine, filter these out by state
      if (laysToComplete.Any())
      {
        // Only the collected layouts still in the Muting state get a MarkCompleted transition,
        // applied with NoSave. All collected IDs are then passed to MarkLayoutsCompleted.
        var muting = DB.QueryCol<Id>("SELECT ID FROM Documents WHERE StateID={1} AND ID IN ({0})", laysToComplete, S.Muting);

        if (!muting.IsBlank())
        {
          var args = new TArgs(new Layouts(muting).Select(x => new TArgs(T.MarkCompleted, x.Item, x)).ToArray());

          args.Set(ESaveOutput.NoSave);
          args.Apply();
        }

        MarkLayoutsCompleted(laysToComplete, false);
      }
    }
  }
}
