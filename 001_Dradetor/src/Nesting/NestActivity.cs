/*
 * Runs sheet-metal nesting jobs and stores their results. A concrete subclass implements
 * Do/DoAsync and hands each finished NestRun to AddResults. Each NestRun works in a fixed order:
 * it gathers parts (from plannable items, work-item bags or layouts marked for repack) and sheets
 * for one material on one machine, then runs a NestJob. It then matches the resulting nests
 * against the layouts being repacked or reclaimed. SaveResults writes the accepted nests and
 * deletes any repack layouts that were left unused. The activity and its runs share the document
 * sets, settings and temporary work directory handed out by the activity.
 */
using MetaCAMLib;
using Dradetor.Net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dradetor.Nesting
{
    /// <summary>
    /// Each instance owns a temporary directory for part copies and job files, and registers
    /// Dispose as an exit hook so the directory is removed even if Dispose is never called.
    /// </summary>
    public abstract class NestActivity : IDisposable
    {
        protected readonly IProgressMeter Progress;
        private DradetorSettings mSet;
        private CutSettings mCutSet;
        private JobWorkflowSettings mNestSet;

        /// <summary>
        /// Per-layout copy counts built lazily by Nested from all runs' nests; RemoveResult sets it
        /// back to null so it is rebuilt on the next read.
        /// </summary>
        private (Id LytID, int Copies)[] mNested;

        public readonly DBSet.DocSet<Part> PartDB;
        public readonly DBSet.DocSet<Layout> LytDB;
        public readonly DBSet.DocSet<Document> JobDB;
        /// <summary>
        /// Copied into each NestRun by its constructor, so changing it after a run is created has
        /// no effect on that run.
        /// </summary>
        public bool DeleteUnsavedLyts = true;
        protected List<NestSheet> mNestSheets;

        protected readonly List<NestRun> mRuns = [];
        /// <summary>
        /// Maps a raw material name to a page reference; MapMaterial returns false for every name
        /// while this is null.
        /// </summary>
        protected Dictionary<string, PageRef> mLTTs;

        protected TmpDir TmpDir;

        /// <summary>
        /// The directory name is the current tick count in hex, so each activity gets its own
        /// folder under Nesting. Parts come from one DBSet, while layouts and jobs share a second
        /// DBSet built with true.
        /// </summary>
        public NestActivity(IProgressMeter meter)
        {
            Progress = meter;
            TmpDir = Dradetor.TmpDir.New($"Nesting\\{DateTime.Now.Ticks:X}");
            PartDB = new DBSet().Parts;

            var DB = new DBSet(true);
            LytDB = DB.Lyts;
            JobDB = DB.Documents;
            PX.AtExit(Dispose);
        }

        /// <summary>
        /// Repeated calls do nothing once TmpDir is null. The exit hook is removed first, so the
        /// exit handler does not call Dispose on an object already disposed.
        /// </summary>
        public void Dispose()
        {
            if(TmpDir == null)
                return;

            PX.AtExit(Dispose, false);
            TmpDir.Dispose();
            TmpDir = null;
        }

        /// <summary>
        /// Falls back to PX.Settings on first read. CutSet and NestSet below cache their own
        /// sub-settings, so replacing Settings later does not change them once they have been read.
        /// </summary>
        public DradetorSettings Settings
        {
            get => mSet ?? (mSet = PX.Settings);
            set => mSet = value;
        }

        public CutSettings CutSet
        {
            get => mCutSet ?? (mCutSet = Settings.Cut);
            set => mCutSet = value;
        }

        public JobWorkflowSettings NestSet
        {
            get => mNestSet ?? (mNestSet = Settings.Job);
            set => mNestSet = value;
        }

        /// <summary>
        /// Flattens the nests of every run in the order the runs were added; runs without a result
        /// contribute nothing.
        /// </summary>
        public IEnumerable<Nest> Nests => mRuns.SelectMany(x => x.Nests);

        public (Id LytID, int Copies)[] Nested => mNested ?? (mNested = Nests?.NestedQty());

        public event Action<IEnumerable<Nest>> NestResultsAdded;

        public event Action<Nest> NestSaved;

        /// <summary>
        /// A null argument keeps the current list; otherwise the sheets are copied into a new list
        /// that replaces the old one.
        /// </summary>
        public void AddNestSheets(IEnumerable<NestSheet> nestsheets)
        {
            if(nestsheets is not null)
                mNestSheets = new(nestsheets);
        }

        public void SetLTTs(Dictionary<string, PageRef> ltts)
        {
            mLTTs = ltts;
        }

        public abstract bool Do(ENestFlag flags = ENestFlag.None);

        public abstract Task<bool> DoAsync(ENestFlag flags = ENestFlag.None);

        /// <summary>
        /// Runs are saved as non-static nests. The finally block raises a job update event once for
        /// every distinct job across all runs, even when a save throws partway through.
        /// </summary>
        public virtual void SaveResults()
        {
            try
            {
                mRuns.ForEach(run => run.SaveResults(false));
            }
            finally
            {
                mRuns.SelectMany(x => x.Jobs).Distinct().ForEach(x => DB.FireEvent(EPlanX.Job, x, EventOp.Update));
            }
        }

        /// <summary>
        /// Stops at the first run that owns the nest and clears the cached Nested counts; returns
        /// false when no run holds it.
        /// </summary>
        public virtual bool RemoveResult(Nest lyt)
        {
            foreach(var run in mRuns)
                if(run.RemoveResult(lyt))
                {
                    mNested = null;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// The event receives only the nests of the run just added, not the whole set.
        /// </summary>
        protected virtual void AddResults(NestRun run)
        {
            mRuns.Add(run);
            NestResultsAdded?.Invoke(run.Nests);
        }

        /// <summary>
        /// Default hook that allows every nest; NestRun calls it through CanSaveNestCB, so an
        /// override in a subclass decides which nests SaveResults skips.
        /// </summary>
        protected virtual bool CanSaveNest(Nest nest, NestRun run)
        {
            return true;
        }

        /// <summary>
        /// Passed to each run as NestSavedCB so that saves inside a run surface on the activity's
        /// NestSaved event.
        /// </summary>
        private void ResultSaved(Nest nest, NestRun run)
        {
            NestSaved?.Invoke(nest);
        }

        /// <summary>
        /// Succeeds only when rm has an entry in the map, that entry yields its values, and
        /// RawMaterial.Find locates rm. The first three tuple fields then come from the raw
        /// material record and the MCAM triple from the entry. On any failure nest.Mat is left
        /// unchanged.
        /// </summary>
        protected bool MapMaterial(string rm, NestRun nest)
        {
            if(mLTTs is null)
                return false;

            if(mLTTs.TryGetValue(rm, out var ltt) && ltt.GetValues(out var m, out var t, out var matsymbol))
            {
                var rawmat = RawMaterial.Find(rm);
                if(rawmat is null)
                    return false;
                nest.Mat = (rawmat.Matl.Name, rawmat.Thickness, rawmat.Name, (m, t, matsymbol));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The method is an iterator, so the temporary directory swap and the Do call happen only
        /// when the caller starts enumerating, not when this method is called.
        /// </summary>
        public virtual IEnumerable<string> SaveNestJobs(string dir)
        {
            // The temporary directory is replaced with the given one, so the job files are written
            // there. The run stops once the job file is saved; the temporary directory is then put
            // back, so Dispose removes it and never the given one.
            var tmp = TmpDir;
            // Do builds its runs after this swap, so each new NestRun takes the given directory as
            // its WorkDir.
            TmpDir = Dradetor.TmpDir.New(dir);
            try
            {
                Do(ENestFlag.SaveNestJobAndStop);
            }
            finally
            {
                TmpDir = tmp;
            }
            // Yields the job file of every run that produced one; runs with a blank JobFile are
            // skipped.
            foreach(NestRun run in mRuns)
            {
                if(!run.Solution.JobFile.IsBlank())
                    yield return run.Solution.JobFile;
            }
        }

        /// <summary>
        /// One nesting pass for a single material on a single machine. Settings, document sets, the
        /// work directory and the two callbacks are captured from the activity when the run is
        /// constructed.
        /// </summary>
        public class NestRun
        {
            private CutMachine mMac;
            private readonly CutSettings mCutSet;
            private readonly JobWorkflowSettings mNestSet;
            private readonly DBSet.DocSet<Part> mPartDB;
            private readonly DBSet.DocSet<Layout> mLytDB;
            private readonly DBSet.DocSet<Document> mJobDB;
            private readonly bool mDeleteUnsavedLayouts = true;
            /// <summary>
            /// Today's date in the units used by due dates, fixed at construction; GetPriority
            /// measures due dates against it.
            /// </summary>
            private readonly int mToday = BConverters.DTToDue(DateTime.Today);

            /// <summary>
            /// The material, thickness and raw material name as stored on parts and layouts,
            /// followed by the triple handed to the MCAM engine after mapping by SetMaterial.
            /// </summary>
            public (string Material, float Thickness, string RM, (string Mat, float Thk, string MatSymbol) MCAM) Mat;
            public TmpDir WorkDir;
            public bool IgnoreMachineMtlMatch = false;
            public readonly IProgressMeter Progress;
            public Func<Nest, NestRun, bool> CanSaveNestCB;
            public Action<Nest, NestRun> NestSavedCB;
            /// <summary>
            /// Result nests whose layout key matched a layout marked for repack; it stays null
            /// until DoNow finds the first match.
            /// </summary>
            public List<Nest> RepackingFailed = null;

            private List<NestPart> mParts = [];
            private NestProps mProps = NestProps.Default;
            /// <summary>
            /// Bags describing layout items to repack; each call to AddLayoutsToRepack replaces the
            /// list.
            /// </summary>
            private List<Bag> mLytItemsToRepack = null;
            /// <summary>
            /// Layouts being repacked or reclaimed, each mapped to its nest key. Entries are
            /// removed when a nest replaces the layout, and SaveResults deletes whatever is still
            /// here.
            /// </summary>
            private Dictionary<Layout, string> mLytSignatures = [];
            /// <summary>
            /// Nest key to the nests built from those layouts; several layouts with the same key
            /// share one list.
            /// </summary>
            private Dictionary<string, List<Nest>> mLytsBySign = null;
            private NestJob.Solution mResult = null;

            /// <summary>
            /// Job IDs seen by this run; the smallest one is the baseline for priority offsets.
            /// </summary>
            public readonly HashSet<Id> Jobs = [];

            public NestRun(NestActivity task)
            {
                mDeleteUnsavedLayouts = task.DeleteUnsavedLyts;
                mPartDB = task.PartDB;
                mLytDB = task.LytDB;
                mJobDB = task.JobDB;
                mCutSet = task.CutSet;
                mNestSet = task.NestSet;
                WorkDir = task.TmpDir;
                CanSaveNestCB = task.CanSaveNest;
                NestSavedCB = task.ResultSaved;
                Progress = task.Progress;
            }

            /// <summary>
            /// When no machine was set, the machine of the first layout in mLytSignatures is used
            /// and nest props are updated. With no layouts the getter returns null, so Mac must be
            /// set before parts or sheets are added.
            /// </summary>
            public CutMachine Mac
            {
                get
                {
                    if(mMac is not null)
                        return mMac;
                    if(!mLytSignatures.IsBlank())
                    {
                        mMac = CutMachine.Get(mLytSignatures.First().Key.MachineID);
                        UpdateNestProps();
                    }
                    return mMac;
                }
                set
                {
                    mMac = value;
                    UpdateNestProps();
                }
            }

            public string RM => Mat.RM;

            public IEnumerable<Layout> ReworkLyts => mLytSignatures.Keys;

            public IReadOnlyList<NestSheet> Sheets { get; private set; }

            internal NestJob.Solution Solution => mResult;

            public IEnumerable<Nest> Nests => mResult?.Nests ?? Array.Empty<Nest>();

            /// <summary>
            /// Sheets must already be set by AddSheets, because the repack quantities are applied
            /// to it right after the parts are gathered.
            /// </summary>
            public void AddLayoutsToRepack(IEnumerable<Bag> lyts)
            {
                if(lyts.IsBlank())
                    return;

                mLytItemsToRepack = [];
                mLytItemsToRepack.AddRange(lyts);
                GatherPartsToRepack();
                Sheets.UpdateRepackSheetQty(mLytItemsToRepack);
            }

            /// <summary>
            /// Unless IgnoreMachineMtlMatch is set, only layouts on this run's machine and raw
            /// material are kept. Every sheet's RepackQty is reset to 0 and then raised by each
            /// layout's copies. For example, two layouts on the same sheet with 3 and 2 copies give
            /// RepackQty 5.
            /// </summary>
            public void AddReusableLayouts(IEnumerable<Id> lytsToReclaim)
            {
                if(lytsToReclaim.IsBlank())
                    return;

                if(mLytsBySign.IsNull())
                    mLytsBySign = [];

                var lyts = mLytDB[lytsToReclaim];
                if(!IgnoreMachineMtlMatch)
                    lyts = lyts.Where(x => x.MachineID == Mac.ID && x.RM == Mat.RM);

                Sheets.ForEach(x => x.RepackQty = 0);
                lyts.ForEach(L =>
                {
                    var N = new Nest(L);
                    if(!mLytsBySign.TryGetValue(N.LytKey, out var list))
                        mLytsBySign[N.LytKey] = list = [];
                    list.Add(N);
                    mLytSignatures[L] = N.LytKey;

                    var sheet = Sheets?.FirstOrDefault(x => x.SheetID == L.SheetID);
                    if(sheet is not null)
                        sheet.RepackQty += L.Copies;
                });
            }

            public void AddParts(IEnumerable<Plannable> items, bool filler)
            {
                if(items.IsBlank())
                    return;

                mPartDB.Load(items.Select(x => x.PartID).Distinct());
                Jobs.AddRange(items.Select(x => x.JobID));
                mJobDB.Load(Jobs);

                // Smallest job ID among all jobs gathered so far; GetPriority offsets each item by
                // its distance from it.
                Id minJob = Jobs.Min();
                foreach(var item in items)
                {
                    if(mPartDB[item.PartID] is not Part P)
                        continue;

                    var path = P.GetFile(Mac);
                    if(path.IsEmptyFile())
                        continue;

                    if(Mat.Material.IsBlank())
                        SetMaterial(P);

                    // A positive item revision is used; otherwise the document revision is used,
                    // and the revision becomes part of the copied file name.
                    var rev = item.Revision > 0 ? item.Revision : item.DocRevision;
                    var fname = LytPart.GetPartName(item.JobItem, P.ID, rev, path.GetPathExtn());
                    var target = Path.Combine(WorkDir, fname);
                    // An existing copy in WorkDir is reused, so two items mapping to one name
                    // share a single file.
                    if(!target.IsFile())
                        File.Copy(path, target, true);

                    var part = mParts.FirstOrDefault(x => x.Path == target);
                    var todo = item.Todo;
                    var priority = GetPriority(item.Priority, item.DueDate, item.JobID, minJob);
                    if(part is null)
                    {
                        part = new(item, P.Name, Mat.Material, Mat.Thickness, todo, target)
                        {
                            Priority = priority,
                            QtyRenesting = todo,
                            IsFiller = filler,
                            Rotation = GetRotation(item.Rotation),
                            Job = mJobDB[item.JobID],
                        };
                        part.SetAutoTwinline(P, mNestSet, part.Job);
                        mParts.Add(part);
                    }
                    else
                    {
                        part.Quantity += todo;
                        if(part.Priority < priority)
                            part.Priority = priority;
                    }
                }
            }

            /// <summary>
            /// Unlike AddParts, every bag creates its own NestPart with no merging by path.
            /// Rotation comes from the job item. Parts are looked up without a bulk load here.
            /// </summary>
            public void AddWIParts(IEnumerable<Bag> witems)
            {
                Jobs.AddRange(witems.Select(x => x.GetID("JobID")));
                mJobDB.Load(Jobs);

                Id minJob = Jobs.Min();
                foreach(var item in witems)
                {
                    if(mPartDB[item.GetID("PartID")] is not { } P)
                        continue;

                    var path = P.GetFile(Mac);
                    if(path.IsEmptyFile())
                        continue;

                    if(Mat.Material.IsBlank())
                        SetMaterial(P);

                    var jobid = item.GetID("JobID");
                    var jobitem = item.GetID("JobItem");
                    var fname = LytPart.GetPartName(jobitem, P.ID, item.Get<short>("PartRevision"), path.GetPathExtn());
                    var target = WorkDir.Combine(fname);
                    if(!target.IsFile())
                        File.Copy(path, target);
                    var priority = GetPriority(item.Get<EPriority>("Priority"), item.GetN("DueDate"), jobid, minJob);
                    var part = new NestPart(item, Mat.Material, Mat.Thickness, item.GetN("Todo"), target)
                    {
                        Priority = priority,
                        Rotation = GetJobItemRotation(jobid, jobitem),
                        Job = mJobDB[jobid]
                    };
                    part.SetAutoTwinline(P, mNestSet, part.Job);
                    mParts.Add(part);
                }
            }

            /// <summary>
            /// With no sheets given, all sheets are used, remnants are dropped unless AutoRemnant
            /// is on, and this run's raw material is mapped to Mac. RM and Mac must already be
            /// known.
            /// </summary>
            public void AddSheets(IEnumerable<NestSheet> nestSheets = null)
            {
                if(nestSheets is null)
                {
                    var sheets = Sheet.GetAll();
                    if(!mNestSet.AutoRemnant)
                        sheets = sheets.Where(s => !s.IsRemnant());
                    nestSheets = sheets.GetNestSheets(new Dictionary<string, CutMachine>
                    {
                        { RM, Mac }
                    });
                }

                // Sheets are matched by raw material name when one is set, otherwise by material
                // name and thickness. A sheet is also kept only if its height minus YDelta fits
                // within MaxWidth; for example, 1500 with a YDelta of 20 needs MaxWidth of at
                // least 1480.
                Sheets = nestSheets.Where(x => (
                    (!Mat.RM.IsBlank() ? x.RM == Mat.RM
                        : x.Material.Item1 == Mat.Material && x.Material.Item2.EQ(Mat.Thickness)) &&
                    x.Height - x.YDelta <= Mac.MaxWidth
                )).ToList();

                // Every kept sheet takes this run's material tuple before uncommitted quantities
                // are updated.
                Sheets.ForEach(x => x.Material = Mat);
                Sheets.UpdateUncommitedSheetQty(mNestSet);
            }

            /// <summary>
            /// Blocks the calling thread on DoNow until the nesting finishes.
            /// </summary>
            public bool Do(ENestFlag flags)
            {
                return DoNow(flags).Result;
            }

            public async Task<bool> DoAsync(ENestFlag flags)
            {
                return await DoNow(ENestFlag.NestAsync | flags);
            }

            private async Task<bool> DoNow(ENestFlag flags)
            {
                bool async = flags.HasFlag(ENestFlag.NestAsync);

                if(mParts.Sum(x => x.WorkItem.GetN("Todo")) <= 0)
                    return false;

                var work = new NestJob(mParts, Sheets, mProps, mNestSet, mCutSet, Mac, Mat, WorkDir, flags, Progress);
                IaMetaCAM mca = null;
                if(PEngine.UseTrekEngine == false && (mca = PEngine.GetMCAMEngine()) is null)
                    return false;

                MCAM.Wait(mca, 50);// short wait to give the licensing server time to retire any prev. instances.
                try
                {
                    bool ok;
                    if(async)
                        ok = await work.DoAsync(mca);
                    else
                        ok = work.Do(mca);
                    if(!ok)
                        return false;

                    // Only a successful job replaces the result, which Nests, RemoveResult and
                    // SaveResults all read.
                    mResult = work.Result;
                    if(!mLytsBySign.IsBlank())
                    {
                        // Due to a bug in Pathfinder that causes the plate to wrongly repack in certain situation,
                        // layouts flagged for repack are calculated by SQM.Details and the responsible for the calculation
                        // is supposed to repack the layout.
                        // Also thee qtys from the calculation are capped at what the machine can run in one go.
                        // So it also matches full layout + another variant. In such cases, 2 full layouts would be sufficient.
                        // Hence we match with nests and see if any layout can be repurposed for running more parts.

                        #region run repack sanity and collect failed nests
                        for(int i = mResult.Nests.Count - 1; i >= 0; --i)
                        {
                            if(Progress.IsCancelled())
                                break;

                            // The loop runs from the end, so RemoveAt(i) never shifts a nest that
                            // has not been visited yet; a cancelled meter stops it early.
                            var found = mResult.Nests[i];
                            if(mLytsBySign.TryGetValue(found.LytKey, out var lyts))
                            {
                                // The first layout with the matching key is linked as L0. The
                                // whole key is then dropped, so other layouts sharing it are not
                                // matched again in this loop.
                                RepackingFailed ??= [];
                                var lyt = lyts.First();
                                found.L0 = lyt;
                                RepackingFailed.Add(found);
                                mLytSignatures.Remove(lyt.L);
                                mLytsBySign.Remove(found.LytKey);
                                mResult.Nests.RemoveAt(i);

                                // we can repurpose some of the parts from the failed layout(s) to replan all of them hopefully.
                                foreach(var (part, copies) in found.Parts)
                                {
                                    var qty = copies * found.Copies;
                                    part.Quantity -= qty;
                                    part.QtyRenesting -= qty;
                                    // let the part implementation requeue the remaining as another layout.
                                    var lb = part.WorkItem;
                                    lb.Set("Todo", lb.GetN("Todo") - qty);
                                }
                            }
                        }

                        if(mLytSignatures.Count > 0 && !Progress.IsCancelled())
                        {
                            // we still have a few pending layouts that need to be re-purposed.
                            // attempt to match the processed layouts to each nest and see if we can reduce
                            // the repacking list further.
                            List<(Nest orig, int match, List<Nest> nests)> taken = [];
                            // Each layout still waiting for repack is scored against every result
                            // nest, and only positive scores are kept, best first.
                            foreach(var item in mLytsBySign)// mLytsBySign contains layouts that repack was planned for and were later forced to split.
                            {
                                foreach(var nest in item.Value)
                                {
                                    var matches = mResult.Nests.Select(x => (match: x.GetMatch(nest, IgnoreMachineMtlMatch), x)).OrderByDescending(x => x.match).ToList();
                                    matches = matches.Where(x => x.match > 0).ToList();
                                    if(!matches.IsBlank())
                                        taken.Add((nest, matches[0].match, matches.Select(x => x.x).ToList()));
                                }
                            }
                            // Greedy assignment: the layouts with the strongest best match are
                            // handled first, and each takes its best remaining nest.
                            taken.Sort((a, b) => b.match.CompareTo(a.match));
                            for(int i = 0; i < taken.Count; ++i)
                            {
                                var cur = taken[i];
                                if(cur.nests.Count == 0)
                                    continue;

                                // The chosen nest is linked to the layout and moved to the front
                                // of the result list, so a later assignment ends up ahead of an
                                // earlier one.
                                cur.nests[0].L0 = cur.orig;
                                if(mResult.Nests.Remove(cur.nests[0])) // remove from mid
                                    mResult.Nests.Insert(0, cur.nests[0]); // reapply it to just top of the chain.
                                // The chosen nest is removed from the candidates of every later
                                // entry, so each result nest is linked to at most one layout.
                                for(int j = i + 1; j < taken.Count; ++j)
                                    taken[j].nests.Remove(cur.nests[0]);
                            }
                        }
                        #endregion
                    }
                }
                catch(Exception e)
                {
                    PEngine.LogE(e.Message);
                    throw;
                }
                return true;
            }

            /// <summary>
            /// Does nothing when there is no successful result. The finally block clears the result
            /// nests, so a second call saves nothing.
            /// </summary>
            public void SaveResults(bool staticnest = false)
            {
                if(mResult is null || !mResult.OK)
                    return;
                try
                {
                    // Filled lazily by Nest.Save through the ref argument and shared across all
                    // nests, so tool substitutions are written once after the loop.
                    Dictionary<Guid, PTool> ptools = null;
                    for(int i = 0; i < mResult.Nests.Count; i++)
                    {
                        Nest lyt = mResult.Nests[i];
                        // Only an explicit false from the hook skips a nest; a null hook saves
                        // every nest.
                        if(CanSaveNestCB?.Invoke(lyt, this) == false)
                            continue;
                        lyt.L.StaticNest = staticnest;
                        lyt.Save(ref ptools, mNestSet);
                        // A saved nest that replaces a repack layout takes that layout out of both
                        // maps, so the cleanup below does not delete it.
                        if(lyt.L0 is not null)
                        {
                            mLytsBySign?.Remove(lyt.L0.LytKey);
                            // When the dictionary holds a different Layout object with the same
                            // ID, the entry is found by ID and removed together with its key.
                            if(!mLytSignatures.Remove(lyt.L0.L))
                            {
                                var pair = mLytSignatures.FirstOrDefault(x => x.Key.ID == lyt.L0.L.ID);
                                if(pair.Key is not null && mLytSignatures.Remove(pair.Key))
                                    mLytsBySign?.Remove(pair.Value);
                            }
                        }
                        // Errors from the saved callback or from collecting the layout's jobs are
                        // swallowed, so one failing listener does not stop the remaining nests
                        // from being saved.
                        try
                        {
                            NestSavedCB?.Invoke(lyt, this);
                            Jobs.AddRange(lyt.L.GetJobs());
                        }
                        catch { }
                        // One progress step per nest reached, whether or not it was skipped.
                        Progress?.ReportOne();
                    }
                    // save tool substitution results.
                    if(!ptools.IsBlank())
                    {
                        PTool.UpdateDB(ptools.Values);
                        Progress?.ReportOne();
                    }
                }
                finally
                {
                    // Layouts still in mLytSignatures were not replaced by any saved nest; their
                    // outputs are deleted before the records are removed.
                    if(mDeleteUnsavedLayouts && !mLytSignatures.IsBlank())
                    {
                        mLytSignatures.Keys.ForEach(x => PEngine.DeleteOutputs(x, mNestSet));

                        // prepare to free any locks that we're holding on to.
                        var ids = mLytSignatures.Select(x => x.Key.ID).ToArray();
                        // Finds Works rows that point at these layouts.
                        var jids = DB.QueryCol<Id>("SELECT ID FROM Works WHERE ItemID IN ({0}) AND ItemType={1}",
                            ids,
                            EPlanX.Lyt
                        );
                        // When Works rows exist, one stored query removes the layouts together
                        // with those rows; otherwise each layout is deleted on its own.
                        if(!jids.IsBlank())
                            DB.Exec(Queries.Get("DeleteLayouts"), ids, jids);
                        else
                            mLytSignatures.ForEach(pair => DB.Delete(pair.Key));
                        mLytSignatures.Clear();
                    }
                    mResult.Nests.Clear();
                }
            }

            /// <summary>
            /// Returns false when there is no result or the nest is not part of it.
            /// </summary>
            public bool RemoveResult(Nest lyt)
            {
                return mResult?.Nests.Remove(lyt) == true;
            }

            /// <summary>
            /// Each layout to repack is registered in both signature maps. Its parts are queued for
            /// nesting again, except those with no file for Mac or a raw material different from
            /// the layout's.
            /// </summary>
            private void GatherPartsToRepack()
            {
                if(mLytItemsToRepack.IsBlank())
                    return;

                if(mLytsBySign.IsNull())
                    mLytsBySign = [];

                // magically - nothing else is needed to repack. Pathfinder will do the rest.
                mLytDB.Load(mLytItemsToRepack.Select(x => x.GetID("LayoutID")).Distinct());
                mPartDB.Load(mLytItemsToRepack.Select(x => x.GetID("PartID")).Distinct());
                Jobs.AddRange(mLytItemsToRepack.Select(x => x.GetID("JobID")));
                mJobDB.Load(Jobs);

                Id minJob = Jobs.Min();
                // One group per layout, so all part rows of a layout are registered under a single
                // nest key.
                var groupByLayout = mLytItemsToRepack.GroupBy(x => x.GetID("LayoutID"));
                foreach(var group in groupByLayout)
                {
                    var L = mLytDB[group.Key];
                    var N = new Nest(L);
                    if(!mLytsBySign.TryGetValue(N.LytKey, out var list))
                        mLytsBySign[N.LytKey] = list = [];
                    list.Add(N);
                    mLytSignatures[L] = N.LytKey;

                    foreach(var pp in group)
                    {
                        var P = mPartDB[pp.GetID("PartID")];
                        var path = P.GetFile(Mac);
                        if(path.IsEmptyFile())
                            continue;

                        if(L.RM != P.RM)
                            continue;

                        // A revision of zero or less is treated as 1 when building the copied file
                        // name.
                        var rev = pp.Get<short>("PartRevision");
                        if(rev <= 0)
                            rev = 1;
                        var jobid = pp.GetID("JobID");
                        var jobitem = pp.GetID("JobItem");
                        var fname = LytPart.GetPartName(jobitem, P.ID, rev, path.GetPathExtn());
                        var target = Path.Combine(WorkDir, fname);
                        if(!target.IsFile())
                            File.Copy(path, target);

                        var part = mParts.FirstOrDefault(x => x.Path == target);
                        var qty = pp.GetN("Todo");
                        var priority = GetPriority(pp.Get<EPriority>("Priority"), pp.GetN("DueDate"), jobid, minJob);
                        if(part is null)
                        {
                            // New parts take material and thickness from the part record rather
                            // than from this run's material tuple.
                            part = new(pp, P.Material, P.Thickness, qty, target)
                            {
                                Priority = priority,
                                QtyRenesting = qty,
                                Rotation = GetJobItemRotation(jobid, jobitem),
                                Job = mJobDB[jobid]
                            };
                            part.SetAutoTwinline(P, mNestSet, part.Job);
                            part.WorkItem.Set("ID", 0);// pathfinder re-using an existing ID/PT (may be with a lock) will cause trouble..
                            mParts.Add(part);
                        }
                        else
                        {
                            part.Quantity += qty;
                            part.QtyRenesting += qty;
                            part.WorkItem.Set("Todo", part.WorkItem.GetN("Todo") + qty);
                            if(part.Priority < priority)
                                part.Priority = priority;
                        }
                    }
                    // The material is taken from the first non-null layout when it is still unset;
                    // this happens after that layout's parts are queued.
                    if(!L.IsNull() && Mat.Material.IsBlank())
                    {
                        SetMaterial(L);
                    }
                }
            }

            /// <summary>
            /// A job that is not a Job, or that has no rotation for the item, gives the enum's
            /// default value before mapping.
            /// </summary>
            private int GetJobItemRotation(Id jobid, Id jobitem)
            {
                var rot = (mJobDB[jobid] as Job)?.GetItemRotation(jobitem);
                return GetRotation((ERotationConstraint)rot.GetValueOrDefault());
            }

            /// <summary>
            /// For example, a priority value of 10 gives 99 - 10 + 1 = 90. A due date 5 units after
            /// today then gives 90 × 1000 + 5 = 90005. Any result of zero or less becomes 1, and
            /// job ID 1050 with a smallest job of 1000 adds 50, giving 90055. Lower enum values and
            /// later due dates therefore produce larger numbers.
            /// </summary>
            private int GetPriority(EPriority priority, int due, Id jobID, Id minJob)
            {
                var dt = mToday;
                var p = (byte)(99 - ((byte)priority)) + 1;

                // 1000 is abitrary. just allow the major part to contribute everytime.
                p = (1000 * p) + (due - dt);
                if(p <= 0)
                    p = 1;
                // this is also arbitrary. any way for same due dates older jobs would tend to advance a little faster than others since
                // the priority is inversely proportional to priority.
                p += (int)jobID - (int)minJob;
                return p;
            }

            /// <summary>
            /// Non-MCAM machines receive the enum's numeric value. MCAM machines receive degrees,
            /// and any unlisted constraint maps to -1.
            /// </summary>
            private int GetRotation(ERotationConstraint rot)
            {
                if(!mMac.IsMCAM)
                    return (int)rot;
                return rot switch
                {
                    ERotationConstraint.Free => 0,
                    ERotationConstraint.D90 or ERotationConstraint.D360Offset => 90,
                    ERotationConstraint.D180 => 180,
                    ERotationConstraint.D180Offset => 270,
                    ERotationConstraint.D360 => 360,
                    _ => -1
                };
            }

            /// <summary>
            /// Accepts any object with Material, Thickness and RM members, here a Part or a Layout.
            /// When the mapping setting is on for an MCAM machine, the raw material name is used as
            /// the MCAM material and the MCAM raw material is cleared. The first three tuple fields
            /// always keep the source's own values.
            /// </summary>
            private void SetMaterial(dynamic D)
            {
                string mat = D.Material;
                float mThk = D.Thickness;
                string mRM = D.RM;
                if(Mac.IsMCAM && mCutSet.MapRawMaterialToMCAMMetal && !mRM.IsBlank())
                {
                    mat = mRM;
                    mRM = null;
                }
                LaserExtensions.MapPage(Mac, ref mat, ref mThk, ref mRM);
                Mat = (D.Material, D.Thickness, D.RM, (mat, mThk, mRM));
            }

            /// <summary>
            /// Only positive machine values override the algorithm and start corner, so zero keeps
            /// the default or the previously set value.
            /// </summary>
            private void UpdateNestProps()
            {
                if(mMac is null)
                    return;
                if(mMac.NestAlgorithm > 0)
                    mProps.Algorithm = mMac.NestAlgorithm;
                if(mMac.NestStartCorner > 0)
                    mProps.StartCorner = mMac.NestStartCorner;
            }
        }
    }
}
