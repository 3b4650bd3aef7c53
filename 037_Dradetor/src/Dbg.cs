/*
 * Maintenance and debug commands selected by a command tag. DoReset, DoBackupRestore and
 * MakeRandomJob take an exec flag: with false they only report whether the command is available,
 * and with true they run it. DoReset either queues engine resets or drops the database through
 * DropDB and queues a reinstall and restart. DoBackupRestore exports or imports settings and backs
 * up or restores the database behind a modal progress. MakeRandomJob builds a job from random
 * parts, and BendOptimize merges or drops bend setups across a job's parts.
 */
using System.Diagnostics;
using System.Windows;
using Dradetor.Net;
using static Dradetor.UI;

namespace Dradetor
{
    [PStatic]
    internal static class Dbg
    {
        /// <summary>
        /// When exec is false, ResetEngine is always available. ResetPX needs a server system; on a
        /// BA.DeveloperMC machine it is then available, and otherwise it also needs a demo license,
        /// USER_ADMIN permission and Server.CanRestart, with any exception counting as unavailable.
        /// Every other path, including unknown tags and a failure shown as "Reset failed", returns
        /// true.
        /// </summary>
        internal static bool DoReset(bool exec, string tag)
        {
            const string AreYouSureReset = "Are you sure you want to drop database and reset Fennoza?";
            const string ResetFennoza = "Reset Fennoza";

            try
            {
                if (tag == "cmd:ResetEngine")
                {
                    if (!exec)
                        return true;

                    for (int i = 0; i < 2; i++) // double queuing means restart twice!?
                        PX.After(() =>
                        {
                            // Exceptions from the queued engine reset are discarded inside each
                            // action.
                            try { Fennoza.ResetEngine(); } catch { }
                        });
                }
                else if (tag == "cmd:ResetPX")
                {
                    if (!exec)
                    {
                        if (!BA.IsServerSystem())
                            return false;

                        if (BA.DeveloperMC)
                            return true;

                        if (!Lic.Demo)
                            return false;

                        if (!Vault.CheckPermissions(EPermit.USER_ADMIN))
                            return false;

                        try { return Dradetor.Net.Server.CanRestart(); }
                        catch { return false; }
                    }

                    if (MsgBox.Display(MsgBox.EStyle.YesNo, ResetFennoza, AreYouSureReset) == MsgBox.EResult.Yes)
                    {
                        // Runs only when the Flux section's UseExistingInstall value is above 0.
                        if (BA.Ini["Flux"].GetN("UseExistingInstall") > 0)
                        {
                            BA.Ini.Set("UseExistingInstall", 1);
                            DB.Ints["pxFluxInstallChecked"] = 0;
                        }

                        for (int i = 0; i < 2; i++) // double queuing means restart twice!?
                        {
                            // On each pass DropDB runs immediately with its exceptions ignored,
                            // and then an action is queued.
                            try { DropDB(); } catch { }
                            PX.After(() =>
                            {
                                // Holding Ctrl when the queued action runs also clears machines
                                // and resets materials, shapes and turrets, saving each, before
                                // the install check and restart command.
                                if (UI.CtrlPressed)
                                {
                                    Machine.All.Clear();
                                    Machine.SaveAll();
                                    Material.Reset();
                                    Material.SaveAll();
                                    SplShape.Reset();
                                    SplShape.Save();
                                    Turret.Reset();
                                    Turret.Save();
                                }
                                Fennoza.CheckAndInstall();
                                PX.Out(EOut.Status, Str.strRestartReq);
                                PX.IssueCmd(ECmd.ShutdownRestart);
                            });
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MsgBox.Display(MsgBox.EStyle.OK, "Reset failed", exc.Message);
            }
            return true;
        }

        /// <summary>
        /// The steps run in order: SaveFlat is read first, PMonitor and PEngine are killed, MCAM
        /// syncs locally (errors ignored), and only then are PServer and the server stopped and the
        /// database reset. Local files are then removed, and a recorded sync process is restarted
        /// later.
        /// </summary>
        internal static void DropDB()
        {
            bool saveFlat = PX.Settings.Import.SaveFlat;

            BA.KillProc("PMonitor");
            BA.KillProc("PEngine");

            try
            {
                MCAM.SyncLocal();
            }
            catch { }

            BA.KillProc("PServer");
            Dradetor.Net.Server.Kill();

            DB.ResetDatabase(true);

            var restart = new List<string>();
            // Only when SaveFlat was set: the first "mentsync" process has its executable path
            // recorded and is then killed.
            if ((saveFlat ? Process.GetProcessesByName("mentsync").FirstOrDefault() : null) is { } proc)
            {
                // The path is read before Kill, while the process is still alive.
                restart.Add(proc.MainModule.FileName);
                try { proc.Kill(); } catch { }
            }

            try // try delete local folder
            {
                // Failures deleting the folder are ignored, so the remaining steps still run.
                Directory.Delete(Local.Dir, true);
            }
            catch { }

            if (BA.DeveloperMC) // wipe out code gen folder
            {
                try
                {
                    Directory.Delete(Local.Out, true);
                }
                catch { }
            }

            if (restart.Count > 0)
            {
                // Restarts each recorded executable later through PX.After, ignoring start
                // failures.
                PX.After(1000, () =>
                {
                    restart.ForEach(exe =>
                    {
                        try
                        {
                            Process.Start(exe);
                        }
                        catch { }
                    });
                });
            }

            if (FX.DataDir.IsDir())
            {
                bool delete = false;
                // `|=` keeps the flag true once any deletion reports success, so Garnish.Flush
                // runs at most once, and only if something was deleted.
                foreach (var form in Directory.EnumerateFiles(Path.Combine(FX.DataDir, "Forming"), "Form-*.form"))
                    delete |= form.DeletePath();
                if (delete)
                    Flux.API.Garnish.Flush();
            }
        }

        /// <summary>
        /// Availability when exec is false: export is always available. Import needs USER_ADMIN and
        /// a database with no Parts. Backup needs a server system. Restore also needs ADMIN and
        /// Server.CanRestart, unless BA.DeveloperMC is set. A cancelled file dialog returns false,
        /// a declined restore confirmation returns true, and unknown tags return true.
        /// </summary>
        public static bool DoBackupRestore(string tag, bool exec)
        {
            switch (tag)
            {
                case "cmd:ExportSettings" or "cmd:ImportSettings":
                    var export = tag == "cmd:ExportSettings";
                    if (!exec)
                    {
                        if (export)
                            break;
                        if (!Vault.CheckPermissions(EPermit.USER_ADMIN))
                            return false;
                        if (DB.Fetch<Part>().Count > 0)
                            return false;
                        break;  // only allow import against empty db
                    }

                    var fd1 = new FileDialog(export ? FileDialog.Mode.Save : FileDialog.Mode.Open, "PX.MainWindow.BackupRestore.ExportImportSettings")
                    { Filters = ["Fennoza Settings|*.pxcfg"] };
                    if (!fd1.Run(MainWindow.It))
                        return false;

                    if (export)
                        Fennoza.ExportSettings(fd1.FileName);
                    else
                        Fennoza.ImportSettings(fd1.FileName);

                    break;

                case "cmd:BackupDB" or "cmd:RestoreDB":
                    var restore = tag == "cmd:RestoreDB";
                    if (!exec)
                    {
                        if (!BA.IsServerSystem())
                            return false;
                        if (BA.DeveloperMC)
                            return true;
                        if (restore && (!Vault.CheckPermissions(EPermit.ADMIN) || !Dradetor.Net.Server.CanRestart()))
                            return false;
                        break;
                    }

                    // Restore accepts both backup file types; backup writes only *.pxbak.
                    var fd2 = new FileDialog(restore ? FileDialog.Mode.Open : FileDialog.Mode.Save,
                                             "PX.MainWindow.BackupRestore.BackupRestoreDB")
                    { Filters = restore ? 
                                ["Fennoza Backup|*.pxbak", "SQL Backup|*.bak"] :
                                ["Fennoza Backup|*.pxbak"] };
                    if (!fd2.Run(MainWindow.It))
                        return false;

                    if (restore && !Hook.Ask(XLator.XL(Str.strAreYouSure), XLator.XL(Str.strRestoreDBQ)))
                        return true;

                    // logout becomes true only when RestoreDatabase reports that the restore
                    // started. resume decides whether PMonitor is started again afterwards.
                    bool logout = false, resume = true;

                    if (BA.DeveloperMC) // bug!? : breakpoints cause restore process to get aborted
                        resume = PMonitor.IsRunning;

                    try
                    {
                        if (restore)
                            PMonitor.Stop();

                        // A modal request goes through Hub's progress callback, which yields a
                        // dialog. A backup can be cancelled; a restore cannot.
                        var progress = Hub.SetProgress(null, modal: true);
                        progress.Prompt = restore ? XLator.XL(Str.strRestoringDB) : XLator.XL(Str.strBackingUp);
                        progress.Cancellable = restore == false;

                        PX.FgrdExec(() =>
                        {
                            if (restore)
                            {
                                if (Dradetor.Net.Server.RestoreDatabase(fd2.FileName))
                                {
                                    BA.Out(EOut.Status, XLator.XL(Str.strRestoreStarted));
                                    logout = true;
                                }
                            }
                            else
                            {
                                Dradetor.Net.Server.BackupDatabase(fd2.FileName);
                                if (fd2.FileName.IsFile())
                                    BA.Out(EOut.Ok, XLator.XL(Str.BackupSaved, fd2.FileName));
                            }
                        },
                        progress);

                        // Queues a reactivation of PX.TopWindow once the foreground work is done.
                        Act.Delay(() => { PX.TopWindow.Activate(); }, 100, int.MaxValue, true);
                    }
                    finally
                    {
                        // Runs even if the work throws. A started restore fires DBReset and logs
                        // in again, and PMonitor is restarted after a restore when resume is true.
                        if (logout)
                        {
                            DB.FireEvent(EventID.DBReset, EventOp.Reset);
                            DB.Relogin();
                        }
                        if (restore && resume)
                            PMonitor.Start();
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Returns false without the EditJob permission or when there are no parts, even when exec
        /// is false.
        /// </summary>
        internal static bool MakeRandomJob(bool exec)
        {
            if (!Vault.CheckPermissions(EPermit.EditJob))
                return false;

            var parts = DB.Fetch<Part>();
            if (parts.Count == 0)
                return false;

            if (!exec)
                return true;

            // Each of the drawn counts picks a random part; repeats are skipped through used, so
            // three draws that hit the same part twice give a job with two items.
            int items = BA.Random(2, 31);
            var used = new HashSet<Id>();
            int jobNumber = PX.GetNextJobNumber();
            List<Customer> customers = Customer.All.ToList();
            var job = new Job
            {
                FolderID = DB.Root.ID,
                StateID = S.Paused,
                JobNumber = jobNumber,
                Name = jobNumber.ToString() + ".job",
                JobRef = $"Job-{jobNumber}",
                Customer = customers.Count > 0 ? customers[BA.Random(customers.Count)].Name : ""
            };
            // One due date is drawn per job and shared by every item.
            DateTime due = DateTime.Today.AddDays(BA.Random(0, 30));
            for (int i = 0; i < items; i++)
            {
                var part = parts[BA.Random(parts.Count)];
                if (part != null && !used.Contains(part.ID))
                {
                    var jitem = new JobItem
                    {
                        JobID = job.ID,
                        PartID = part.ID,
                        PartName = part.Name,
                        Qty = BA.Random(5, 26),
                        DueDate = BConverters.DTToDue(due)
                    };
                    job.Items.Add(jitem);
                    used.Add(part.ID);
                }
            }

            // A zero result from NewJob.Run counts as failure; otherwise the job is announced and
            // the job list is opened.
            if (NewJob.Run(new JobVM(job), false) == 0)
                return false;

            BA.Out(EOut.Info, "Added job: {0}", job.Name);

            PX.IssueCmd(ECmd.MyJobs);

            return true;
        }

        /// <summary>
        /// Returns early when the job is missing or the machine is null or not a bending machine.
        /// Dropping deletes each part's local file, clears BendSetups and saves the job. Otherwise
        /// parts with OK tooling are loaded, optimized together, saved, and their setup OptimizeIDs
        /// are stored on the job items. If Optimize does not return OK, nothing is saved.
        /// </summary>
        internal static void BendOptimize(Id jobid, BendMachine? mac, bool iDropOptimization)
        {
            var job = DB.Load<Job>(jobid);
            if (job == null)
                return;

            if (mac == null || mac.Tech != ETech.Bending)
                return;

            var parts = DB.Fetch<Part>(job.Items.Select(ji => ji.PartID));

            if (iDropOptimization)
            {
                parts.ForEach(p => Local.GetFile(p, mac, false).DeletePath());
                job.Items.ForEach(x => x.BendSetups = null);
                DB.Save(job);
                BA.Out(EOut.Status, "Dropped optimized setups");
            }
            else
            {
                var dict = parts.ToDict(p => p.ID);
                var prts = job.Items.Select(ji =>
                {
                    var prt = dict[ji.PartID];  // part is fetched once
                    Flux.API.Part? fPart = null;
                    string file = "";
                    if (prt.GetToolingStatus(mac).OK())
                    {
                        file = Local.GetFile(prt, mac, false);
                        try { fPart = Flux.API.Part.Load(file); }   // we load once, optimize and save
                        catch { }
                    }
                    return (JobItem: ji, Part: prt, File: file, FPart: fPart);
                })
                .Where(p => p.FPart?.BendTech != null)   // FPart is null if local Dradetor tooling is not "OK"
                .ToList();

                int setupsBefore = prts.Sum(prt => prt.FPart.BendTech.Setups.Length);
                if (Flux.API.BendTech.Optimize(prts.Select(p => p.FPart), Flux.API.BendTech.EOptimize.Default) != Flux.API.EResult.OK)
                    return;

                foreach (var prt in prts)   // save and update plan ids
                {
                    prt.FPart.SaveFX(prt.File, Flux.API.ESaveFX.Default);
                    prt.JobItem.BendSetups = prt.FPart.BendTech.Setups.Select(a => a.OptimizeID).ToArray();
                }

                // Parts with 2, 3 and 2 setups report "Merged 7 setups into N", where N is the
                // highest distinct OptimizeID found across the job items.
                BA.Out(EOut.Ok, $"Merged {setupsBefore} setups into {job.Items.Where(x => x.BendSetups != null).SelectMany(x => x.BendSetups!).Distinct().Max()}");
                DB.Save(job);   // and save Fennoza setups in job
            }
        }
    }
}
