/*
 * Extension helpers for nesting. They apply CAM options to a nest, build and match sheet lists,
 * total nested part quantities, and refresh a sheet's uncommitted and repack counts from database
 * rows. They also run a time-boxed Quest nesting pass, copy saved layouts into a job under
 * job-specific names, and split a layout's copies under a database checkout. The copy and split
 * methods load records through their own fresh DBSet, so they work on database state rather than
 * on the objects passed in.
 */
using Aegis.API;
using Flux.API;
namespace Dradetor.Nesting
{
    internal static partial class NestExtenstions
    {
        /// <summary>
        /// Acts only when the sheet asks for no slicing. It then writes false into the layout's
        /// SliceSheet setting and saves the layout, so a sheet without that flag leaves the layout
        /// untouched.
        /// </summary>
        public static void ApplyCAMSettings(this Nest lyt)
        {
            var sht = lyt.Sheet;
            if (sht is not null && sht.Settings.NoSheetSlice)
            {
                lyt.FXLyt.Settings.Skeleton.SliceSheet = !sht.Settings.NoSheetSlice;
                lyt.FXLyt.Save();
            }
        }


        /// <summary>
        /// Returns the first sheet that matches the nest's width and height, its RM against the
        /// material tuple's third item, and the given grain exactly. Returns null when none match.
        /// </summary>
        public static NestSheet SearchNestSheet(this IEnumerable<NestSheet> sheets, Nest res, int grain)
        {
            return sheets.FirstOrDefault(x => x.Width.EQ(res.Width) && x.Height.EQ(res.Height) &&
            x.Material.Item3 == res.RM && x.Grain == grain);

        }
        /// <summary>
        /// Groups sheets by RM, then by size. Within each size group the index restarts at 0, so
        /// two 1000x2000 sheets and one 1250x2500 sheet of one RM get indices 0, 1 and 0.
        /// </summary>
        public static List<NestSheet> GetNestSheets(this IEnumerable<Sheet> psheets, Dictionary<string, CutMachine> byRMMac)
        {
            if (psheets.IsBlank()) return new List<NestSheet>();
            List<NestSheet> sheets = new List<NestSheet>();
            CutMachine mac = null;
            foreach (var gp in psheets.GroupBy(x => x.RM))
            {
                // If the machine map is null or empty, every RM group is kept and mac stays null.
                // Otherwise a group is kept only when its RM has a machine, and a failed lookup
                // skips the whole group.
                if (!((byRMMac?.Count > 0) && !byRMMac.TryGetValue(gp.Key, out mac))) //sometimes undefined rm machine, may be guillotine or plasma cutter
                {
                    foreach (var g in gp.GroupBy(x => x.Size))
                    {
                        int idx = 0;
                        foreach (var item in g)
                        {
                            NestSheet s = new NestSheet(item, idx++);
                            if (mac is not null) s.SetMachine(mac);
                            sheets.Add(s);
                        }
                    }
                }

            }
            return sheets;
        }
        /// <summary>
        /// Sums part quantity times nest copies per JobItemID. A part placed 2 times on a nest with
        /// 3 copies, plus 4 times on a nest with 1 copy, gives 10. A null sequence returns null
        /// instead of an empty array.
        /// </summary>
        public static (Id, int)[] NestedQty(this IEnumerable<Nest> nests)
        {
            if (nests is null) return null;
            return nests.SelectMany(x =>
                                    x.Parts.Select(y => (y.Key.JobItemID, y.Value * x.Copies))).GroupBy(x => x.Item1).Select(g => (g.Key, g.Sum(x => x.Item2))).ToArray();
        }
        public static (Id, int)[] NestedQty(this Nest nest)
        {
            return new Nest[] { nest }.NestedQty();
        }

        /// <summary>
        /// With sheet inventory updates turned off, only remnant sheets get their uncommitted
        /// quantity recomputed.
        /// </summary>
        public static void UpdateUncommitedSheetQty(this IEnumerable<NestSheet> sheets, JobWorkflowSettings set)
        {
            if (sheets.IsBlank()) return;
            if (!set.UpdateSheetInventory)
            {
                sheets = sheets.Where(x => x.IsRemnant);
            }
            if (!sheets.Any()) return;
            DoUpdateUncommitedQty(sheets);

        }
        /// <summary>
        /// Zeroes every sheet first, so sheets with no database rows end at 0. Each returned row
        /// then adds its Qty to the first sheet with that SheetID, and several rows for one sheet
        /// accumulate.
        /// </summary>
        public static void DoUpdateUncommitedQty(this IEnumerable<NestSheet> sheets)
        {
            if (sheets.IsBlank()) return;
            sheets.ForEach(x => x.UncommittedQty = 0);
            var ids = sheets.Select(x => x.SheetID).Distinct();
            var itr = DataUtil.ToBags(DB.Query(Queries.Get("UncommitedSheetQty"), ids));
            foreach (var sht in itr)
            {
                var r = sheets.FirstOrDefault(x => x.SheetID == sht.GetID("SheetID"));
                // Sheets with no positive Quantity keep the 0 set above, even if rows exist for
                // them.
                if (r is null || r.Quantity <= 0) continue;
                r.UncommittedQty += sht.GetN("Qty");

            }
        }
        /// <summary>
        /// Rows are de-duplicated by LayoutID, so each layout adds its Copies only once. They go to
        /// the first sheet whose SheetID matches the row's SheetID.
        /// </summary>
        public static void UpdateRepackSheetQty(this IEnumerable<NestSheet> sheets, List<Bag> repacklyts)
        {
            if (sheets.IsBlank() || repacklyts.IsBlank()) return;
            foreach (var bag in repacklyts.DistinctBy(x => x.GetID("LayoutID")))
            {
                var copies = bag.GetN("Copies");

                var lytid = bag.GetID("SheetID");
                var s = sheets.Where(x => x.SheetID == lytid).FirstOrDefault();
                if (s.IsNull()) continue;
                s.RepackQty += copies;
            }
        }

        /// <summary>
        /// Nests against the sheet with the largest area, with a three-minute run limit. The result
        /// is applied only if the run was not cancelled.
        /// </summary>
        public static async Task DoQuestNesting(this Flux.API.NestJob njob, IProgressMeter meter = null)
        {
            #region QuestNesting
            try
            {
                QuestNester qn = new QuestNester(njob, njob.Sheets.OrderByDescending(x => x.Size.Area).FirstOrDefault());
                bool cancelled = false;
                // The cancelled flag makes sure a cancellation stops the nester once, even when
                // the meter raises several property changes. It also tells the main path not to
                // stop it again or apply a partial result.
                if (meter?.Cancellable == true)
                {
                    meter.PropertyChanged += async (a, b) =>
                    {
                        if (meter.CT.IsCancellationRequested && !cancelled)
                        {
                            cancelled = true;
                            await qn.StopAsync();
                        }
                    };
                }
                await qn.StartAsync(TimeSpan.FromMinutes(3));

                if (!cancelled) await qn.StopAsync();
                else return;

                qn.ApplyResult();
            }
            catch
            {

            }
            #endregion
        }

        /// <summary>
        /// For each layout: copy its file to a temp folder and rename it and its parts for this
        /// job. Then save it as a new non-static nest with copies multiplied by repeat, optionally
        /// auto-release it, and report one step of progress.
        /// </summary>
        public static void AssignStaticNests(this Job job, List<Layout> nests, int repeat, TmpDir tmpDir, IProgressMeter meter = null)
        {
            var set = new DBSet(true);
            job = set.Jobs[job.ID];
            if (job is null) return;
            for (int i = 0; i < nests.Count; i++)
            {
                var lyt = set.Lyts[nests[i].ID];
                var mac = CutMachine.Get(lyt.MachineID);
                var prefix = mac.IsMCAM ? "pdg" : "fx";
                var lytdir = tmpDir.Sub(lyt.Name);
                var lytpath = Local.GetFile(lyt, "");
                var tmplytpath = lytdir.Combine(lyt.Name);
                File.Copy(lytpath, tmplytpath, true);

                // Builds the job-specific name. Job number 1042 and layout L7 give J1042-L7.
                var jlyt = $"J{ job.JobNumber}-{lyt.Name}";
                var jlytdir = tmpDir.Sub(jlyt);
                var mjlyt = jlytdir.Combine(jlyt);
                string icode = null;

                // For MCAM machines, the ini tells the external rename step the new name, source,
                // destination and pattern count, and it gets one mapping per part.
                var ini = new IniFile(jlytdir.Combine(lyt.Name.ChangePathExtn("ini")), "Header");
                if (mac.IsMCAM) //mcam as lyt
                {
                    icode = Local.GetICode(lyt);
                    Local.DownloadParts(lyt, lytdir, set, mac);
                    ini.Set("NewName", jlyt);
                    ini.Set("SrcFile", tmplytpath);
                    ini.Set("DestFile", mjlyt);
                    ini.Set("Patterns", lyt.Copies * repeat);
                }

                var parts = new Dictionary<NestPart, int>();
                var xref = new Dictionary<string, string>();
                set.Parts.Load(lyt.Parts.Select(x => x.PartID).Distinct());
                for (int l = 0; l < lyt.Parts.Count; l++)
                {
                    var lp = lyt.Parts[l];
                    var prt = set.Parts[lp.PartID];
                    var jitem = job.Items.FirstOrDefault(x => x.PartID == lp.PartID && x.PartRevision == lp.PartRevision);
                    // Parts loop stops at the first layout part that has no matching job item, so
                    // later parts get no rename mapping and no NestPart.
                    if (jitem is null) break;

                    var lpname = LytPart.GetPartName(lp.JobItemID, lp.PartID, (int)lp.PartRevision, prefix);
                    var jpname = LytPart.GetPartName(jitem.ID, jitem.PartID, (int)lp.PartRevision, prefix);
                    var jpartpath = jlytdir.Combine(jpname);

                    // xref maps the layout's part file name to the job part path. The Flux branch
                    // below looks up parts by bare file name.
                    xref[lpname] = jpartpath;
                    if (mac.IsMCAM)
                    {
                        var lpartpath = lytdir.Combine(lpname);
                        if (!lpartpath.IsFile()) break;
                        File.Copy(lpartpath, jpartpath, true);
                        ini.Set(lpname, jpartpath);
                        xref[lpartpath] = jpartpath;
                    }

                    // Clearing the IDs and UID and pointing the part at the job item makes the
                    // save below create new records instead of updating the source layout's.
                    lp.ID = 0;
                    lp.JobItemID = jitem.ID;
                    lp.LytID = 0;
                    lp.UID = Guid.Empty;
                    NestPart part = new NestPart(jitem, lyt.Material, lyt.Thickness, lp.Qty, jpartpath) { Job = job };
                    parts[part] = lp.Qty;

                }


                if (mac.IsMCAM)
                {
                    MCAM.TrekExec("RENAMELYTPARTS", ini.Filename);
                }
                else
                {
                    //fx
                    using (var stream = PX.OpenRead(tmplytpath))
                    {
                        var lytfx = Flux.API.Layout.Load(stream);
                        foreach (var prt in lytfx.Parts)
                        {
                            var lpname = System.IO.Path.GetFileName(prt.PartInfo.FileName);
                            if (xref.TryGetValue(lpname, out string jpname))
                            {
                                prt.PartInfo.FileName = jpname;
                            }
                        }
                        lytfx.Copies *= repeat;
                        lytfx.Filename = mjlyt;
                        lytfx.Name = jlyt;
                        lytfx.Save();
                    }
                }

                var jset = PX.Settings.Job;
                // Computed before StaticNest is cleared below, because this test depends on the
                // original value.
                bool autorelease = jset.SuppressAutoRelease == false && lyt.StaticNest && lyt.Packing > jset.AutoReleasePackingCutoff;
                // The nest is saved only if the rename or save step actually produced the job
                // layout file.
                if (mjlyt.IsFile())
                {

                    lyt.ID = 0;
                    lyt.StaticNest = false;
                    lyt.Name = Path.GetFileName(mjlyt);
                    lyt.UID = Guid.Empty;
                    lyt.UsedTools?.ForEach(x => { x.ID = x.DocID = 0; });
                    lyt.Copies *= repeat;
                    Nest nest = new Nest(lyt) { SetLytName = false, Parts = parts, Path = mjlyt, CodeFile = icode };
                    Dictionary<Guid, PTool> xtools = new();
                    var setj = PX.Settings.Job;
                    nest.Save(ref xtools, setj);

                    if (autorelease == true)
                    {
                        nest.L.SetState(S.LayoutOK);
                    FSM.ApplyTransition(new TArgs(T.Approve, nest.L) { Silent=true});

                    }
                    if (lyt.Parts.Any(x => x.Dirty))
                    {
                        lyt.RefreshLayout(jlytdir, set);
                    }
                }
                // One progress step per layout, whether or not a nest was saved.
                meter.ReportOne();


            }
        }

        /// <summary>
        /// Does nothing unless the layout has more than one copy and newCopies lies between 1 and
        /// Copies minus 1. For example, with 5 copies it accepts only 1 to 4. The split runs on a
        /// freshly loaded copy while the layout is checked out.
        /// </summary>
        public static void SplitLayout(this Layout lyt, int newCopies)
        {
            var dbset = new DBSet(true);
            using var tmpDir = TmpDir.New();
            if (lyt.IsNull()) return;
            if (lyt.Copies <= 1) return;
            if (newCopies < 1) return;
            if (newCopies >= lyt.Copies) return;
            if (!DB.Checkout(lyt, XLator.XL(Str.CheckedOutForEditing))) return;
            var mLyt = dbset.Lyts[lyt.ID];
            if (mLyt is null) return;
            try
            {
                DoSplitLayout(mLyt, newCopies, dbset, tmpDir);
            }
            finally
            {
                DB.CancelCheckout(lyt);
            }

        }
        /// <summary>
        /// Changes Commonline only when job settings allow auto twinline and the part can twinline.
        /// It then becomes true when there is no document, or when the document enables twinline
        /// nesting, and otherwise it stays unchanged.
        /// </summary>
        internal static void SetAutoTwinline(this NestPart np, Part part, JobWorkflowSettings jobset, Document jobOrAssy)
        {
            if (jobset.AutoTwinline && part.CanTwinline)
                np.Commonline = jobOrAssy is null || jobOrAssy.GetFlag(EFlag.EnableTwinlineNesting);
        }

    }
}
