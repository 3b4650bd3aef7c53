/*
 * Refreshes stored machine results for parts and layouts after their inputs change, and provides
 * the console logging and status helpers those refreshes use. SetGrain writes a new grain into
 * each cached machine file. It batches machines with IsMCAM set into one command file run by
 * MCAM.RunTrekCommand and edits Flux files directly. It then recomputes each status and lets
 * CheckForMismatchAndSave either store the file or report a status change. Layout refresh has two
 * steps: MarkLayoutDirtyByPart flags linked layouts in the database, and RefreshOutOfDateLyts
 * later checks each one out and calls RefreshLayout. Both steps announce changes with DB.FireEvent
 * for the layouts and their jobs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using MetaCAMLib;
using Microsoft.Win32;
using Dradetor.Nesting;
using Flux.API;
using Point = System.Windows.Point;

namespace Dradetor
{
    public static partial class PEngine
    {
        /// <summary>
        /// Returns MCAM.Engine after blocking until IsReady reports nonzero, calling the system
        /// helper's Wait between polls. A null engine is returned at once without waiting, and the
        /// loop has no time limit.
        /// </summary>
        internal static IaMetaCAM GetMCAMEngine()
        {
            IaMetaCAM Ia = MCAM.Engine;
            if (Ia is not null)
                while (Ia.IsReady() == 0)
                    Ia.GetSysHelper().Wait();
            return Ia;
        }

        /// <summary>
        /// LogS writes a timestamp and no line break, so a later LogF can finish the same console
        /// line, as ProcessMiscQ does with its task line and "Done.".
        /// </summary>
        public static void LogS(string msg) => Log(ELog.Info, msg, false, true);

        public static void LogF(string msg = "") => Log(ELog.Info, msg, true, false);

        public static void Log(string msg) => Log(ELog.Info, msg, false, false);

        public static void LogE(string msg) => Log(ELog.Error, msg, true, true);

        public static void LogW(string msg) => Log(ELog.Warning, msg, true, true);

        /// <summary>
        /// Writes the exception message and its direct inner exception message as errors. Only a
        /// non-blank msg also sends the exception to the log file with that text.
        /// </summary>
        static void Log(Exception ex, string? msg = null)
        {
            LogE("Error: " + ex.Message);

            if (ex.InnerException is not null)
                LogE("  Inner: " + ex.InnerException.Message);

            if (msg.IsNotBlank())
                ex.LogToFile(msg);
        }

        /// <summary>
        /// Shared writer for the helpers above. Warnings are yellow and errors red. The colour is
        /// reset only after a full line, so a coloured message written without a newline keeps its
        /// colour for the next output. With ts set, a message at 14:05:09.3 gets the prefix
        /// "140509.3 : ".
        /// </summary>
        static void Log(ELog level, string msg, bool newline = true, bool ts = false)
        {
            // In test runs each message is replaced by a single dot and nothing else is written.
            if (BA.Testing)
            {
                Console.Write(".");
                return;
            }

            if (level is ELog.Warning)
                Console.ForegroundColor = ConsoleColor.Yellow;

            else if (level is ELog.Error)
                Console.ForegroundColor = ConsoleColor.Red;

            if (ts)
                msg = DateTime.Now.ToString("HHmmss.f") + " : " + msg;

            if (newline)
                Console.WriteLine(msg);
            else
                Console.Write(msg);

            if (newline)
                Console.ResetColor();
        }

        /// <summary>
        /// Local settings are synced before the unit settings, which take the optional import
        /// settings.
        /// </summary>
        internal static void SyncFXConfig(ImportSettings? set = null)
        {
            FX.SyncLocal();
            FX.SyncUnit(set);
        }

        /// <summary>
        /// Stores the laser page name from the solution's config on the result, then judges the
        /// part. The solution is passed as null when it is not a CutTech.
        /// </summary>
        static (St St, S Status, E Error) GetCuttingStatus(CutResult tech)
        {
            var cs = tech.Solution as CutTech;
            tech.LTTPage = cs?.Config?.LaserPage?.Name;
            return GetCuttingStatus(tech.Part, cs, tech.Machine);
        }

        /// <summary>
        /// Builds a (St, S, E) triple for a part on a cutting machine. Material problems are
        /// checked first, then a missing solution, then the solution's status flags. Those flags
        /// are cleared one enum value at a time and mapped to the first error code that applies.
        /// </summary>
        static (St St, S Status, E Error) GetCuttingStatus(this Part P, CutTech? tech, CutMachine cmc)
        {
            St St = St.Done;
            S Status = S.CutPending;
            E Err = E.None;
            string lttpage;

            // The material check runs only when the material has no bend material and the machine
            // cannot map a laser page for material, thickness and RM. It fails only if the Flux
            // material exists and none of its alternate names matches the part's material; an
            // unknown Flux material passes.
            if (Material.Find(P.Material).BendMaterial.IsBlank()
                && !cmc.MapPage(P.Material, P.Thickness, P.RM, out lttpage))
            {
                Flux.API.Material m = Flux.API.Material.Find(P.Material);

                if (m is not null)
                {
                    if (!m.AltNames.Any(x => x.EqualsIC(P.Material)))
                        return (St.Error, S.BadMaterial, E.UnsupportedMaterial);
                }
            }

            if (tech is null)
            {
                St = St.Info;
                Status = S.Error;
                Err = E.NoSolution;
                return (St, Status, Err);
            }

            var Stat = tech.Status;
            var CC = tech.Config;
            var C = tech.Config.Machine;
            var b = tech.Bound;
            var Stroke = C.Stroke;

            // Overthick is dropped when the machine stroke exceeds the solution bound in both X
            // and Y; a 3000 by 1500 stroke with a 2000 by 1000 bound clears the flag.
            if (Stat.HasFlag(ECutStatus.Overthick) && Stroke.X > b.Width && Stroke.Y > b.Height)
            {
                Stat &= ~ECutStatus.Overthick;
            }

            if (Stat != 0)
            {
                // A status value of uint.MaxValue or more gives Fault, anything lower gives Error,
                // and only Error sets BadMaterial.
                St = ((ulong)Stat >= uint.MaxValue) ? St.Fault : St.Error;

                if (St is St.Error)
                    Status = S.BadMaterial;

                // Each enum value is masked out of Stat in turn. The loop ends once Stat is empty
                // or an error code has been picked, so the first matching flag in enum order
                // decides Err.
                foreach (ECutStatus x in typeof(ECutStatus).GetEnumValues())
                {
                    if (Stat == 0)
                        break;

                    if (Err != E.None)
                        break;

                    if (x != 0)
                    {
                        var y = Stat & x;
                        Stat &= ~x;

                        if (y != 0)
                        {
                            switch (y)
                            {
                                case ECutStatus.Overthick: Err = E.PartOutOfSheet; break;
                                case ECutStatus.Optimized: Err = E.OptimizationFailed; break;

                                // Missing sets UnsupportedMaterial, and each continue moves to the
                                // next enum value with that code kept, which then ends the loop.
                                // Only when the machine maps a page equal to the solution's laser
                                // page name, ignoring case, is the flag forgiven and Err reset to
                                // None.
                                case ECutStatus.Missing:
                                    {
                                        Err = E.UnsupportedMaterial;
                                        string lttp;

                                        if (!cmc.MapPage(P.Material, P.Thickness, P.RM, out lttp))
                                            continue;

                                        if (!lttp.EqualsIC(CC.LaserPage.Name))
                                            continue;

                                        Err = E.None; break;
                                    }

                                case ECutStatus.TGridFault: Err = E.TGridFault; break;
                                case ECutStatus.HMMFault: Err = E.HMMFault; break;
                                // Flags with no mapping are put back into Stat so they still count
                                // after the loop.
                                default: Stat |= y; break;
                            }
                        }
                    }
                }

                // With no code chosen, leftover flags become Misc; if nothing is left, a Fault is
                // turned into Done.
                if (Err == E.None)
                {
                    if (Stat != 0)
                        Err = E.Misc;
                    else if (St == St.Fault)
                        St = St.Done;
                }
            }

            return (St, Status, Err);
        }

        /// <summary>
        /// Checks a layout for inserts outside the sheet or colliding and stops at the first
        /// offending insert. The Flux layout is loaded when none is passed, and one that cannot be
        /// loaded gives (Info, None, None).
        /// </summary>
        public static (St St, S Status, E Error) CheckStatus(this Layout L, Flux.API.Layout? lay)
        {
            St St = St.Info;
            S Status = S.None;
            E Err = E.None;

            lay ??= L.GetFLayout();

            if (lay is null)
                return (St, Status, Err);

            St = St.Done;
            Status = S.Cutting;

            Flux.API.Bound2 Bnd = lay.Bound.InflatedL(0.1);

            // For each insert the out-of-sheet test against the InflatedL(0.1) sheet bound comes
            // before the collision test, so an insert that fails both reports PartOutOfSheet.
            foreach (LayInsert LI in lay.Inserts)
            {
                if (!Bnd.Contains(LI.GetBound()))
                {
                    Err = E.PartOutOfSheet;
                    break;
                }

                if (LI.IsColliding)
                {
                    Err = E.Colliding;
                    break;
                }
            }

            if (Err != E.None)
            {
                Status = S.LayoutHasErrors;
                St = St.Error;
            }

            return (St, Status, Err);
        }

        /// <summary>
        /// Copies pierce count, cut length and processing time from a CutTech solution into the
        /// tooling. Time is divided by 1000, so 12500 becomes 12.5, and other solution types leave
        /// the tooling untouched.
        /// </summary>
        static void ScanResults(CutTooling tooling, CutResult tech)
        {
            CutTech? ct = tech.Solution as CutTech;

            if (ct is null)
                return;

            tooling.PierceCount = ct.GetPierceCount();
            tooling.CutLength = (float)ct.CutLength;
            tooling.EstimatedTime = (float)(ct.ProcessingTime / 1e3);
        }

        /// <summary>
        /// Empty files give null, Flux files hash their geometry through ComputeFluxGeomHash, and
        /// any other file hashes its raw bytes.
        /// </summary>
        public static string? ComputeCADHash(string? cadfile)
        {
            if (cadfile.IsEmptyFile())
                return null;

            if (cadfile.IsFluxFile())
            {
                Flux.API.Part? fpart = Flux.API.Part.Load(cadfile);
                if (fpart is null) return null;
                return ComputeFluxGeomHash(fpart);
            }

            using (Stream stream = PX.OpenRead(cadfile))
            {
                if (stream is null) return null;
                return ComputeHash(stream);
            }
        }

        /// <summary>
        /// Saves only the geometry to memory, splits it into entity, attribute and toolpath
        /// streams, and joins their hashes as "FX:" plus three parts separated by '|'. Any
        /// exception during saving, splitting or hashing yields null.
        /// </summary>
        public static string? ComputeFluxGeomHash(this Flux.API.Part part)
        {
            try
            {
                using MemoryStream msInput = new MemoryStream();
                part.SaveFX(msInput, ESaveFX.Geometry);

                using MemoryStream msInput2 = new MemoryStream(msInput.ToArray());
                (Stream? entities, Stream? attributes, Stream? toolpaths) = msInput2.SplitGeometryStreams();

                if (entities is null && toolpaths is null && attributes is null)
                    return null;

                return $"FX:{ComputeHash(entities)}|{ComputeHash(attributes)}|{ComputeHash(toolpaths)}";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The hash bytes are turned into text and '0' characters are trimmed from both ends.
        /// </summary>
        static string? ComputeHash(Stream? stm)
        {
            byte[] ba = stm!.ComputeHash().ToByteArray();
            return ba.ToS().Trim('0');
        }

        /// <summary>
        /// Stores a new grain on the part and its Flux part, then re-evaluates every cached machine
        /// result with it. Parts still uploading are only saved. Otherwise each available machine
        /// with a tooling and a cached file is handled in a temp directory, and a silent refresh
        /// follows when a recomputed status differs from the stored one.
        /// </summary>
        public static void SetGrain(this Part P, EGrain grain)
        {
            var FP = P.GetFPart(null);

            // The cast stores the grain on the part first, and its converted value goes into the
            // Flux part info before both are saved.
            FP.Info.Grain = (P.Grain = (Flux.EGrain)grain).ToFX();
            P.SaveFX(FP);

            if (P.StateID is S.Uploading)
            {
                DB.Save(P);
                return;
            }

            DB.Save(P);

            using TmpDir Tmp = TmpDir.New(nameof(PEngine)).ForAgent()!;
            new DBSet();

            List<CutResult> CutResults = new();
            List<BendResult> BendResults = new();
            string resultini = Tmp + @"\results.ini";
            bool makeMCFiles = false;

            // command.ini is written in UTF-16 with "\n" line endings. Each MCAM machine adds an
            // [Action n] section, and the [Header] with the final count and results path is
            // written last.
            using (StreamWriter ws = new(Tmp.Combine("command.ini"), false, Encoding.Unicode))
            {
                ws.NewLine = "\n";

                // id counts only MCAM actions and becomes the Result section number read back from
                // results.ini; Flux cut results take the current value of id without raising it.
                int id = 0;

                foreach (var mac in Machine.Available)
                {
                    var T = P.Toolings.FirstOrDefault(x => x.MachineID == mac.ID);

                    if (T.IsNull())
                        continue;

                    string cache = Local.GetFile(P, mac, false);

                    if (cache.IsFile())
                    {
                        // A tooling in error is skipped unless its error code is ToolingFault.
                        if (T.StateID is not S.Error || T.ErrorCode is E.ToolingFault)
                        {
                            // Each machine gets its own subfolder, so cached files with the same
                            // name do not overwrite each other.
                            string cutfile = Tmp.Sub(mac.ID.ToString()).Combine(Path.GetFileName(cache));
                            File.Copy(cache, cutfile, true);

                            if (mac.IsMCAM)
                            {
                                makeMCFiles = true;

                                ws.WriteLine($"[Action {++id}]");
                                ws.WriteLine("Command=UPDATEGRAIN" + "\n" + "Input=" + cutfile + "\n" + "Name=" + P.Name);
                                CutResults.Add(new(id, P, (CutMachine)mac, P.Material)
                                {
                                    MCFile = cutfile
                                });
                                ws.WriteLine($"Grain={(int)P.Grain}");
                            }
                            else
                            {
                                // Flux files are updated in place: the grain is set and saved, and
                                // the file's own BendTech, FoldTech or CutTech becomes the result
                                // to check.
                                var cutpart = Flux.API.Part.Load(cutfile);

                                if (cutpart is not null)
                                {
                                    cutpart.Info.Grain = P.Grain.ToFX();
                                    cutpart.SaveFX(cutfile);

                                    if (mac is BendMachine bm)
                                    {
                                        // Bend machines whose Tech is Bend keep the BendTech;
                                        // other bend machines keep the FoldTech, which later
                                        // selects GetFoldStatus.
                                        if (mac.Tech == ETech.Bend)
                                        {
                                            BendResults.Add(new(P, bm, cutpart.BendTech, null, cutfile));
                                        }
                                        else
                                        {
                                            BendResults.Add(new(P, bm, null, cutpart.FoldTech, cutfile));
                                        }
                                    }
                                    else
                                    {
                                        CutResults.Add(new(id, P, (CutMachine)mac, "")
                                        {
                                            Solution = cutpart.CutTech,
                                            MCFile = cutfile
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                ws.WriteLine($"[Header]\nCount={id}\nResults={resultini}");
            }

            if (makeMCFiles)
                MCAM.RunTrekCommand($"{Tmp}\\command.ini", resultini, LogW);

            bool anythingUpdated = false;
            var resultsIni = new INI(resultini);

            // CheckForMismatchAndSave returns true when the fresh status differs from the stored
            // one, and the loop over that part's results stops there. MCAM results read their
            // Result section from results.ini unless they carry their own Ini.
            foreach (var g in CutResults.GroupBy(x => x.Part))
            {
                var part = g.Key;

                foreach (var result in g)
                {
                    var cb = resultsIni;
                    cb.SetSection($"Result {result.ID}");

                    var cmc = result.Machine;
                    var rstat = cmc.IsMCAM ? part.GetCuttingStatus(result.Ini ?? cb, cmc, result.Material, 0) : GetCuttingStatus(result);

                    anythingUpdated = CheckForMismatchAndSave(part, null, rstat, cmc, result.MCFile!);

                    if (anythingUpdated)
                    {
                        break;
                    }
                }
            }

            // Bend and fold results are checked only when no cut result came back true.
            if (!anythingUpdated)
            {
                foreach (var g in BendResults.GroupBy(x => x.Part))
                {
                    var part = g.Key;

                    foreach (var result in g)
                    {
                        BendMachine cmc = result.Machine;
                        var fpart = part.GetFPart(cmc);
                        var rstat = result.BendTech is null 
                                        ? GetFoldStatus(fpart) 
                                        : part.GetBendingStatus(fpart);

                        anythingUpdated = CheckForMismatchAndSave(part, fpart, rstat, cmc, result.McFile!);

                        if (anythingUpdated)
                        {
                            break;
                        }
                    }
                }
            }

            if (anythingUpdated)
            {
                // A true result triggers a silent refresh of the part through TArgs with a new
                // PartVM.
                new TArgs(T.Refresh, P, new PartVM(P)) { Silent = true }.Apply();
            }
        }

        /// <summary>
        /// Returns true when the machine's tooling is missing or its status differs from the given
        /// one, and false after storing the result file. For user-suppressed toolings the
        /// comparison uses the status parsed from OrgStatus onto the current values. On a match the
        /// file bytes go to the PDG url for MCAM machines or the FX url otherwise, and the tooling
        /// is exported by machine kind.
        /// </summary>
        static bool CheckForMismatchAndSave(Part part, Flux.API.Part? fpart, (St St, S Status, E Error) status, NCMachine machine, string mcfile)
        {
            byte[]? vBls = null;
            var tooling = part.Toolings?.FirstOrDefault(x => x.MachineID == machine.ID);

            if (tooling.IsNull())
                return true;

            if (tooling.IsUserSuppressed())
            {
                (St t, S s, E e) =
                (
                    tooling.Status,
                    tooling.StateID,
                    tooling.ErrorCode
                ).Parse(tooling.OrgStatus ?? "");

                if (t != status.St || s != status.Status || e != status.Error)
                {
                    return true;
                }
            }
            else if (tooling.Status != status.St || tooling.StateID != status.Status || tooling.ErrorCode != status.Error)
            {
                return true;
            }

            using (Stream fs = BA.OpenRead(mcfile))
                vBls = fs.ReadAllBytes();

            DB.Save(part, vBls, machine.IsMCAM ? part.PDGUrl(machine.ID) : part.FXUrl(machine));

            switch (machine)
            {
                case BendMachine bm:
                    // fpart is passed only for bend results, and only this branch uses it.
                    ExportBendTooling(part, fpart!, bm, tooling, PX.Settings.Bend);
                    break;
                case CutMachine cm:
                    ExportCutTooling(part, cm, mcfile, tooling);
                    break;
            }
            
            return false;
        }

        /// <summary>
        /// Processes a batch of MiscQ items by id, each yielding a WorkResult whose Out repeats its
        /// input.
        /// </summary>
        public static Net.Results ProcessMiscQ(Net.WorkChunk work)
        {
            // An item is skipped when it is already checked out or checkout fails. Once inside the
            // try, the item is removed from the queue in every case, including a missing document
            // or an exception, which is logged to file.
            bool Process(Id id)
            {
                MiscQ Ev = DB.FetchOne<MiscQ>(id);

                if (Ev.CheckedOut)
                    return false;

                if (!DB.Checkout(Ev))
                    return false;

                try
                {
                    Document? Doc = DB.FetchOne<Document>(Ev.ItemID);

                    if (Doc is null)
                        return false;

                    // The task counter rises once per task that has a document, and it is used
                    // only in this log line.
                    LogS($"{++MiscQTasks}. {Ev.Kind} {Doc.Name}...");

                    switch (Ev.Kind)
                    {
                        // MakeThumbnail is the only kind acted on; other kinds still log Done and
                        // return true.
                        case MiscQ.EKind.MakeThumbnail:
                            Doc.ResetThumbnail(); break;
                    }

                    LogF("Done.");
                    return true;
                }
                catch (Exception Exc)
                {
                    Exc.LogToFile($"MiscQ '{Ev.Kind}' task error.");
                }
                finally
                {
                    MiscQ.Remove(Ev.ID);
                }

                // A task that fails is reported as ParseFailed. Only items that throw are left out
                // of the results.
                return false;
            }

            Net.Results RR = new();

            foreach (Id In in work.Items)
            {
                Net.WorkResult R = new()
                {
                    In = In
                };

                try
                {
                    R.Out = In;
                    R.Result = Process(In) ? Net.EWorkResult.Done : Net.EWorkResult.ParseFailed;
                    RR.All.Add(R);
                }
                catch
                {
                }
            }

            return RR;
        }

        /// <summary>
        /// Flags every layout linked to the part as dirty, along with the part's rows in LytParts.
        /// It then fires Modified events for each layout and for each job of those layouts.
        /// </summary>
        public static void MarkLayoutDirtyByPart(Id partId)
        {
            // candidates:true drops the LytParts.Dirty filter, so layouts are found whether or not
            // they are already dirty.
            var lytIds = GetLinkedLayoutsForDirtyMarking(partId, candidates:true);

            // With no linked layouts nothing is written or announced.
            if (lytIds.IsBlank())
                return;

            QueryBuilder Q = new();

            Q.AppendQuery("UPDATE Layouts SET Dirty='True' WHERE ID IN ({0});", lytIds);
            Q.AppendQuery("UPDATE LytParts SET Dirty='True' WHERE PartID={0};", partId);
            DB.Exec(Q);

            lytIds.ForEach(id =>
            {
                DB.FireEvent(P.Layout, id, Dradetor.Net.EventOp.Modified);
            });

            foreach (var lytId in lytIds)
            {
                var lyt = DB.Load<Layout>(lytId, -1);
                foreach (var jid in lyt.GetJobs())
                {
                    // Jobs of static-nest layouts are announced under SNCommon, and the others
                    // under Common.
                    DB.FireEvent(lyt.StaticNest ? P.SNCommon : P.Common, jid, Dradetor.Net.EventOp.Modified);
                }
            }
        }

        /// <summary>
        /// The first query picks layouts with a cutting work item of layout type whose state is
        /// below Completed. The second adds every static-nest layout holding the part, and UNION
        /// removes duplicates. With candidates false, both keep only rows where the part is already
        /// dirty. Doubled braces survive interpolation as {0} to {3}, filled by the trailing
        /// arguments.
        /// </summary>
        static IEnumerable<Id> GetLinkedLayoutsForDirtyMarking(Id partId, bool candidates)
        {
            var op = candidates ? "" : "AND LytParts.Dirty='True'";
            return DB.QueryCol<Id>($@"
SELECT DISTINCT LytID FROM LytParts,Works WHERE LytID=Works.ItemID AND Works.Process={{1}} AND Works.ItemType={{2}} AND Works.StateID<{{3}} AND PartID={{0}} {op}
UNION
SELECT DISTINCT LytID FROM LytParts,Layouts WHERE LytParts.LytID=Layouts.ID AND Layouts.StaticNest='True' AND LytParts.PartID={{0}} {op}"
            , partId, EProcess.Cutting, P.Layout, S.Completed);
        }

        /// <summary>
        /// Refreshes each layout under a checkout that is always cancelled afterwards, collecting
        /// the layout and its jobs for Modified events. Jobs shared by several layouts are
        /// announced once. The result is true once any layout has been processed, even if
        /// RefreshLayout returned early. An exception propagates after the checkout is cancelled,
        /// and no events are fired for earlier layouts.
        /// </summary>
        public static bool RefreshOutOfDateLyts(IEnumerable<Id> ids, IProgressMeter? progress = null)
        {
            var notes = new List<(Id Id, P Kind)>();
            using TmpDir tmpDir = TmpDir.New($"RefreshLyt\\{DateTime.Now.Ticks:X}");
            DBSet db = new DBSet();
            foreach (Id lytId in ids)
            {
                Layout lyt = DB.Load<Layout>(lytId, -1);
                DB.Checkout(lyt, "Refreshing Layout");
                try
                {
                    TmpDir td = tmpDir.Sub(lyt.Name);
                    RefreshLayout(lyt, td, db);
                    lyt.GetJobs().ForEach(x => notes.Add(new(x, lyt.StaticNest ? P.SNCommon : P.Common)));
                    notes.Add(new(lyt.ID, P.Layout));
                    progress.ReportOne();
                }
                finally
                {
                    DB.CancelCheckout(lyt);
                }
            }

            notes.Distinct().ForEach(pair => DB.FireEvent(pair.Kind, pair.Id, Dradetor.Net.EventOp.Modified));
            return notes.Count > 0;
        }

        /// <summary>
        /// Rebuilds a layout from its cached file after its parts changed. It stops with a warning
        /// if any of its part records still has the Dirty flag, and silently if there is no cache
        /// file.
        /// </summary>
        public static void RefreshLayout(this Layout L, TmpDir tmpDir, DBSet db)
        {
            var partIds = L.Parts.Select(x => x.PartID);
            db.Parts.Load(partIds);

            if (db.Parts[partIds].Any(x => x.Flags.HasFlag(EFlag.Dirty)))
            {
                PX.Out(EOut.Warning, Str.LayoutPartsAreStillOutOfDate);
                return;
            }

            CutMachine cm = CutMachine.Get(L.MachineID);
            string? cachefile = Local.GetFile(L);
            if (!cachefile.IsFile()) return;

            string tmpfile = tmpDir.Combine(Path.GetFileName(cachefile));
            File.Copy(cachefile, tmpfile, true);

            // Part files are downloaded into tmpDir so the Flux reload below can find them by
            // name.
            Local.DownloadParts(L, tmpDir.FullPath);
            Dictionary<Guid, PTool>? tooling = null;

            if (cm.IsMCAM)
            {
                var tmpstats = tmpfile.ChangePathExtn(".txt");
                // MCAM re-saves the layout and writes an .ic file and a .txt stats file; the stats
                // file's Pattern 1 section is read back as the layout definition.
                MCAM.ResaveLayout(tmpfile, PX.Env.Unit, tmpfile.ChangePathExtn(".ic"), tmpstats, L.LTTPage);

                // Dirty flags are cleared before saving, so the saved layout parts are no longer
                // dirty.
                L.Parts.ForEach(lp => lp.Dirty = false);
                MCAMNesting.ReadLytDef(new Nest(L), new INI(tmpstats, @"Pattern 1"), cm).Save(ref tooling, PX.Settings.Job);

                if (!tooling.IsBlank())
                {
                    // Tooling collected by Save is written to the database only when some was
                    // produced.
                    PTool.UpdateDB(tooling.Values);
                }
            }
            else
            {
                var fl = Flux.API.Layout.Load(tmpfile);
                var fparts = fl.Parts;
                var loaded = fparts
                    .Select(x => Path.GetFileName(x.FileName))
                    .ToArray();

                var dirties = new List<(LayPart Flux, string Path)>();

                // Only dirty layout parts are reloaded, and only when their .fx name matches a
                // part in the Flux layout, ignoring case, and the downloaded file exists; the rest
                // are skipped without notice.
                foreach (LytPart lp in L.Parts)
                {
                    if (lp.Dirty)
                    {
                        var name = lp.GetPartName("fx");
                        var ix = loaded.IndexOf(x => name.EqualsIC(x));

                        if (ix >= 0)
                        {
                            var fp = fparts[ix];
                            var path = tmpDir.Combine(name);
                            
                            if (path.IsFile())
                            {
                                dirties.Add((fp, path));
                            }
                        }
                    }
                }

                // With nothing to reload, the Flux layout is left unchanged and the dirty flags
                // stay set.
                if (dirties.Count > 0)
                {
                    fl.ReloadParts(dirties.Select(x => (x.Flux, x.Path)));

                    if (FX.HasRemnants(fl))
                    {
                        fl.Settings.Skeleton.CreateRemnantSheet = false;
                        fl.Settings.Skeleton.CreateRemnantSheet = true;
                    }

                    fl.Save();

                    L.Parts.ForEach(lp => lp.Dirty = false);
                    var nest = new Nest(L);
                    nest.Set(fl, null);
                    nest.Path = tmpfile;
                    nest.Parts = null;
                    nest.Save(ref tooling, PX.Settings.Job);
                }
            }
        }

        /// <summary>
        /// Only rows that are currently dirty are reset, but a Modified event is fired for every id
        /// passed in.
        /// </summary>
        public static void ClearLayoutDirty(IEnumerable<Id> lyts)
        {
            if (lyts.IsBlank())
                return;

            QueryBuilder Q = new();

            Q.AppendQuery("UPDATE Layouts SET Dirty='False' WHERE Dirty='True' AND ID IN ({0});", lyts);
            Q.AppendQuery("UPDATE LytParts SET Dirty='False' WHERE Dirty='True' AND LytID IN ({0});", lyts);
            DB.Exec(Q);

            lyts.ForEach(id =>
            {
                DB.FireEvent(P.Layout, id, Dradetor.Net.EventOp.Modified);
            });
        }

        /// <summary>
        /// Turns an external layout file into an assembly. After a license check, MCAM runs
        /// MAKELAYOUTINGEST, and its Pattern 1 results give the layout path, machine, material,
        /// thickness, laser page and copies. Returns (null, null) when cancelled or when the layout
        /// file, machine or raw material cannot be found. Otherwise it returns the assembly and the
        /// extra remnants from SaveAssembly.
        /// </summary>
        public static (Assy? Assembly, List<(Document Doc, int Count)>?) ImportLayout(string lytfile, TmpDir tmpDir, IProgressMeter? progress = null)
        {
            Lic.EnsureKitting();

            string file = Path.GetFileName(lytfile);
            var (ini, cb) = MakeTrekCommand(tmpDir, "MAKELAYOUTINGEST", lytfile, file.ChangePathExtn("ic"));
            
            // Three steps are added to the meter to match the three ReportOne calls below.
            if (progress is not null)
                progress.Maximum += 3;

            if (progress.IsCancelled())
                return (null, null);

            progress.ReportOne();
            MCAM.RunTrekCommand(ini.Filename, cb.Filename, LogW);
            cb.Section = "Pattern 1";

            lytfile = cb.GetS("Layout");

            if (!lytfile.IsFile() || progress.IsCancelled())
                return (null, null);

            progress.ReportOne();
            var m = CutMachine.Get(cb.GetN("MachineID"));
            if (m is null) return (null, null);
            var mat = LocateRawMaterial(m, cb.GetS("Material"), cb.GetF("Thickness"), cb.GetS("LTTPage"));
            if (mat is null) return (null, null);
            int copies = cb.GetN("Copies");

            // A copy count of zero or less becomes 1 and is written back into the results, so
            // SaveAssembly reads the same value.
            if (copies <= 0)
            {
                copies = 1;
                cb.Set("Copies", copies);
            }

            var (assy, nestParts, extraRemnants) = SaveAssembly(file, cb, tmpDir, progress, mat, copies);
            AttachStaticNest(1, assy, nestParts, cb, tmpDir);
            progress.ReportOne();
            return (assy, extraRemnants);
        }
    }
}
