/*
 * Exports and deletes the cut outputs of layouts, either directly through PEngine or through an
 * external code-sender program set on the layout's machine. Layouts are grouped by MachineID. For
 * a machine with a CodeSender, InvokeCodeSender writes an INI file with a Header section and one
 * ProgramN section per layout, then runs that machine's sender executable hidden with the
 * machine's CSArgs and the INI path. When outputs are deleted, heat numbers are cleared, and
 * RegenPkg writes a fresh INI for each affected package from its remaining layouts and runs the
 * sender again. CutMachine.TempPath is shared state: it is set for the length of a send and reset
 * afterwards.
 */
using Aegis;
using Flux.API;
using MetaCAMLib;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using static Dradetor.Str;

namespace Dradetor;

public static class CodeSenderExtensions {
    /// <summary>
    /// Wraps the single layout in a sequence so it takes the same path as a batch.
    /// </summary>
    public static void CheckAndDeleteLayoutOutputs(this Layout L) => ((Layout[])[]).SConcat(L).CheckAndDeleteLayoutOutputs();
    public static void CheckAndDeleteLayoutOutputs(this IEnumerable<Layout> lyts) {
        if(lyts.IsBlank()) return;
        var db = new DBSet(false);
        var tdir = TmpDir.New();
        var jobset = PX.Settings.Job;
        foreach(var grp in lyts.GroupBy(x => x.MachineID)) {
            // A machine with a code sender deletes through the sender with doDelete set, in its
            // own MAC-<id> subfolder. Any other machine's outputs are deleted directly.
            if(Machine.Get(grp.Key) is CutMachine cutmac && !cutmac.CodeSender.IsBlank()) {
                var tmpDir = tdir.Sub("MAC-" + cutmac.ID);
                InvokeCodeSender(grp, cutmac, true, tmpDir, db);
            } else {
                grp.ForEach(x => PEngine.DeleteOutputs(x, jobset));
            }
            // Heat numbers are cleared for every layout in the group, whichever delete path was
            // taken.
            grp.ForEach(ResetHeatNumber);
        }
    }
    static void ResetHeatNumber(Layout l) {
        // The update runs only when a heat number is set. Parameter {0} is the layout ID and {1}
        // is the empty string written over it.
        if(!l.HeatNumber.IsBlank()) DB.Exec(new QueryBuilder("UPDATE Layouts SET HeatNumber={1} WHERE ID={0}", l.ID, string.Empty));
    }
    public static void DoExportAndCodeSend(this IEnumerable<Layout> lyts, IProgressMeter meter) {
        if(lyts.IsBlank()) return;
        using var tdir = TmpDir.New();
        try {
            var db = new DBSet(true);
            // DistinctBy keeps a layout listed twice from being exported and sent twice.
            // Cancellation is checked once per machine group, before its work starts.
            foreach(var grp in lyts.DistinctBy(x => x.ID).GroupBy(x => x.MachineID)) {
                var cutmac = Machine.Get(grp.Key) as CutMachine;
                if(meter.IsCancelled()) break;
                if(!(cutmac?.CodeSender).IsBlank()) {
                    var tmpDir = tdir.Sub("MAC-" + cutmac!.ID);
                    // Pointing TempPath at the per-machine subfolder makes InvokeCodeSender keep
                    // it, so the INI is written there. The finally block clears it again.
                    cutmac.TempPath = tmpDir.FullPath;
                    try {
                        ExportLayoutOutputs(grp);
                        InvokeCodeSender(grp, cutmac, false, tmpDir, db);
                    } finally { cutmac.TempPath = null; }
                } else {
                    ExportLayoutOutputs(grp);
                }
            }
        } catch(Exception) { }
    }
    /// <summary>
    /// Reports to the status bar only if at least one layout export returned true.
    /// </summary>
    static void ExportLayoutOutputs(IEnumerable<Layout> lyts, IProgressMeter? meter = null) {
        var any = false;
        var jobset = PX.Settings.Job;
        foreach(var item in lyts) {
            if(meter.IsCancelled()) break;
            any |= PEngine.ExportOutputs(item, jobset);
            meter.ReportOne();
        }
        if(any) PX.Out(EOut.StatusBar, OutputsExported);
    }
    /// <summary>
    /// doDelete picks the delete command and leaves per-layout detail out of the INI. A null tmpDir
    /// makes the method create its own temp folder and dispose it at the end. A null cutmac is
    /// looked up from the group's machine key.
    /// </summary>
    static void InvokeCodeSender(this IGrouping<int, Layout> lyts, CutMachine? cutmac, bool doDelete, TmpDir? tmpDir, DBSet db) {
        // The machine's own OutPath wins. The cut settings' CutDestination is the fallback, and
        // either one is expanded with the machine ID.
        string GetExportDir(CutMachine mac, CutSettings set) => PX.ExpandPath(mac.OutPath.IsBlank() ? set.CutDestination : mac.OutPath, mac.ID);
        // Job records for every layout are loaded into the DBSet in one batch before the sections
        // are written. The flag s (doDelete) limits each section to Name, Machine and ID.
        void SetLytData(INI ini, IGrouping<int, Layout>? o, bool s, DBSet t) {
            if(o.IsBlank()) return;
            t ??= new DBSet(true);
            var shets = Sheet.GetAll(o.Select(x => x.RM).Distinct());
            var ords = from x in o select (x, x.GetJobs().OrderBy(a => a));
            t.Jobs.Load(ords.SelectMany(x => x.Item2).Distinct());
            var pkgjobs = from x in ords select (x.Item1, x.Item2, t.Jobs[x.Item2]);
            var lidx = 1;
            foreach(var (L, _, jbs) in pkgjobs) {
                // Sections are numbered from 1, so three layouts give Program1, Program2 and
                // Program3.
                ini.SetSection("Program" + lidx++);
                //; Name of the layout file used, without extension.
                ini.Set("Name", Path.GetFileNameWithoutExtension(L.Name));
                //; ID of the CNC or Cutting machine row.
                ini.Set("Machine", L.MachineID);
                //; ID of the cutplan layout if applicable.
                ini.Set("ID", L.ID);
                if(!s) {
                    //; Batch quantity, if applicable.
                    ini.Set("Copies", L.Copies);
                    // Uses the first job in ascending order from GetJobs.
                    ini.Set("JobNumber", jbs.FirstOrDefault()?.JobNumber);
                    var rmat = Material.Find(L.Material);
                    ini.Set("BendMaterial", rmat?.BendMaterial);
                    ini.Set("JobCount", jbs.Count());
                    var sheet = shets.FirstOrDefault(x => x.ID == L.SheetID);
                    ini.Set("Shelf", sheet?.Shelf ?? "");
                    // Written as RM|WidthxHeight, for example S1|3000x1500. It is empty when the
                    // sheet is not found.
                    ini.Set("SheetSize", sheet.IsNull() ? "" : $"{sheet.RM}|{sheet.Width}x{sheet.Height}");
                    //; Layout's heat number, if available.
                    var hnum = L.HeatNumber;
                    // LTTPage is written only together with a heat number.
                    if(!hnum.IsBlank()) {
                        ini.Set("LTTPage", L.LTTPage);
                        ini.Set("HeatNumber", hnum);
                    }
                    //; List of jobs assigned to a layout
                    //; JobNumber, a unique value amongst all jobs. Mandatory if job issupplied.
                    //; JobRef, a non necessarily unique value. Not mandatory.
                    //; JobSrc, full path to the original job file. Not mandatory.
                    var jobidx = 1;
                    // Jobs without a source file are skipped and do not use up an index, so the
                    // keys stay contiguous. If the second of three jobs has no SrcFile, the first
                    // and third become Job1 and Job2.
                    foreach(var job in jbs) {
                        if(!job.SrcFile.IsBlank()) {
                            ini.Set($"Job{jobidx}Number", job.JobNumber);
                            ini.Set($"Job{jobidx}Ref", job.JobRef);
                            var path = Local.GetFile(job, job.SrcFile);
                            // The source path is written only if the file exists locally.
                            if(path.IsFile()) ini.Set($"Job{jobidx}Src", path);
                            jobidx++;
                        }
                    }
                }
            }
        }
        // For each package name among the layouts just deleted, RegenPkg writes an INI named after
        // the package in the same folder. It copies the delete INI's header, marks Regenerate as 1
        // and lists the package's other layouts. If none remain, the deleted layouts themselves
        // are listed and LastLytID is set to the first one's ID.
        void RegenPkg(IGrouping<int, Layout> lyts, CutMachine cutmac, INI ini) {
            if(lyts.IsBlank()) return;
            foreach(var pkgs in lyts.Where(x => !x.PkgName.IsBlank()).GroupBy(x => x.PkgName)) {
                var db = new DBSet(true);
                var name = Path.GetFileNameWithoutExtension(pkgs.Key);
                var dict = ini.GetSection("Header");
                dict["PkgName"] = name;
                dict["LastLytID"] = "0";
                //; Regenerate files, 1 if yes, 0 if no.
                dict["Regenerate"] = "1";
                var inicp = new INI(Path.Combine(Path.GetDirectoryName(ini.Filename), name + ".ini")).SetSection("Header");
                //; Only load layouts which have already been sent for cutting.
                var ids = DB.QueryCol<Id>("SELECT ID FROM Layouts WHERE PkgName LIKE {0} AND Layouts.ID NOT IN ({1})", "%" + pkgs.Key + "%", pkgs.Select(x => x.ID));
                db.Lyts.Load(ids);
                var pkglyts = db.Lyts.ToList();
                if(pkglyts.IsBlank()) {
                    //; Package will be regenerated from the first layout.
                    dict["LastLytID"] = pkgs.FirstOrDefault()!.ID.ToString() ?? "";
                    pkglyts = [.. pkgs];
                }
                dict["ProgramCount"] = pkglyts.Count().ToString()!;
                foreach(var (key, value) in dict) inicp.Set(key, value);
                // Only the layouts of the first machine group in the list get Program sections,
                // always with full detail.
                SetLytData(inicp, pkglyts.GroupBy(x => x.MachineID).FirstOrDefault(), false, db);
                var senderExe = Applets.ByName(cutmac.CodeSender + ".Cmd.CS.exe")?.Exe;
                // A missing sender executable ends processing of any remaining packages.
                if(!senderExe.IsFile()) return;
                List<object> fNames = [];
                if(cutmac.CSArgs.TryGetValue(ESemantics.NCOut.ToString() ?? "", out var ncOut)) fNames.Add(ncOut);
                var cmd = $"{Tools.CmdOp.CodeSend} " + string.Join(" ", cutmac.CSArgs.Select(x => {
                    string argValue = x.Value?.ToString() ?? "";
                    if(fNames.Contains(x.Key)) argValue = argValue.Quoted('"');
                    return " -" + x.Key + "=" + argValue;
                })) + " \"" + inicp.Filename + "\"";
                var res = BA.RunHiddenCommandLineApp(senderExe, cmd, out var ec);
                // Sender output lines are logged only when the exit code is nonzero.
                if(ec != 0) res.ForEach(x => BA.Out(EOut.Log, x));
            }
        }
        if(lyts.IsBlank()) return;
        // The progress meter is held for this scope and disposed when the method returns.
        using var cpost = Hub.SetProgress();
        var cutset = PX.Settings.Cut;
        var repset = PX.Settings.Report;
        TmpDir dispTemp = null!;
        db ??= new DBSet(true);
        if(tmpDir is null) tmpDir = dispTemp = TmpDir.New();
        if(cutmac is null) cutmac = Machine.Get(lyts.Key) as CutMachine;
        if(cutmac is null || cutmac.CodeSender.IsBlank()) return;
        try {
            // TempPath is replaced by tmpDir when it is not an existing directory, and always when
            // deleting.
            if(!cutmac.TempPath.IsDir() | doDelete) cutmac.TempPath = tmpDir.FullPath;
            var inic = new INI(Path.Combine(cutmac.TempPath, $"CodeSend-{cutmac.ID}.ini")).SetSection("Header");
            inic.Set("DradetorDataDir", PX.DataDir);
            inic.Set("OutputDir", GetExportDir(cutmac, cutset));
            inic.Set("ProgramCount", lyts.Count());
            inic.Set("NCExt", cutmac.NCExtension);
            inic.Set("ReportExt", repset.ReportFormat.ToString().ToLower());
            inic.Set("Path", cutmac.TempPath);
            inic.Set("Regenerate", 0);
            // Sends get a Pkg_ name stamped with day, month, year, hours, minutes and seconds.
            // Deletes leave the name empty.
            inic.Set("PkgName", doDelete ? "" : "Pkg_" + DB.TSNow.TSToDT().ToString("ddMMyyyy-HHmmss"));
            inic.Set("Unit", (int)PX.Env.Unit);
            SetLytData(inic, lyts, doDelete, db);
            var senderExe = Applets.ByName(cutmac.CodeSender + ".Cmd.CS.exe")?.Exe;
            if(!senderExe.IsFile()) return;
            var cop = doDelete ? Tools.CmdOp.DeleteOutputs : Tools.CmdOp.CodeSend;
            List<object> fNames = [];
            if(cutmac.CSArgs.TryGetValue(ESemantics.NCOut.ToString() ?? "", out var ncOut)) fNames.Add(ncOut);
            if(cutmac.CSArgs.TryGetValue(ESemantics.RepOut.ToString() ?? "", out var repOut)) fNames.Add(repOut);
            if(cutmac.CSArgs.TryGetValue(ESemantics.CSVOut.ToString() ?? "", out var csvOut)) fNames.Add(csvOut);
            // The command line is the operation, then -key=value for each CSArgs entry, then the
            // quoted INI path.
            var cmd = cop + " " + string.Join(" ", cutmac.CSArgs.Select(x => {
                var argValue = x.Value?.ToString() ?? "";
                if(fNames.Contains(x.Key)) argValue = argValue.Quoted('"');
                return " -" + x.Key + "=" + argValue;
            })) + " \"" + inic.Filename + "\"";
            var res = BA.RunHiddenCommandLineApp(senderExe, cmd, out var ec);
            if(ec != 0) res.ForEach(x => BA.Out(EOut.Log, x));
            // Regeneration runs only after a delete and reuses the header of the INI just written.
            if(doDelete) RegenPkg(lyts, cutmac, inic);
        } finally { dispTemp?.Dispose(); }
    }
}
