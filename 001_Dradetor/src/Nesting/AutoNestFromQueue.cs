/*
 * Nests the queued work items in Wids, one group at a time, where each group shares the same
 * original material, thickness and raw material and the same machine page. It can repack existing
 * layouts on the same machine as part of the run. Under auto planning, the static SkipRepack map
 * remembers, per set of parts, which layouts were tried as repack candidates, so later runs avoid
 * them. A failed repack triggers one retry that leaves the failing layouts out. CanSaveNest
 * decides whether each produced nest is kept, using the machine's output queue count and a
 * per-machine saved count that the NestSaved handler maintains. When nesting ends, the Works rows
 * are either deleted or marked Nested.
 */
namespace Dradetor.Nesting;

class AutoNestFromQueue : NestActivity
   {
   public AutoNestFromQueue(IEnumerable<Id> wids, IList<Id> lytsToReclaim = null) : base(null)
      {
      Wids = wids;
      LytsToReuse = lytsToReclaim;
      TmpDir = Dradetor.TmpDir.New(BA.GetTmpDir($"PEngine\\Nesting\\{DateTime.Now.Ticks:X}_{BA.AgentID}", false));
      mAutoPlanning = NestSet.AutoPlanning;
      // OnNestSaved feeds the per-machine Saved counter that CanSaveNest reads.
      NestSaved += OnNestSaved;
      }

   private readonly IEnumerable<Id> Wids;
   private readonly IList<Id> LytsToReuse;

   /// <summary>
   /// Per-machine state keyed by machine ID. Entries are created lazily by both CanSaveNest and
   /// OnNestSaved.
   /// </summary>
   Dictionary<int, MCData> mMacDatas = [];

   readonly bool mAutoPlanning;

   /// <summary>
   /// Without auto planning every nest is saved. Otherwise a nest is kept when the machine's first
   /// output directory already holds nests, subject to two adjustments below. For example, with
   /// NestsPerMachine 3 and a queue count of 3, the nest is saved at once. With a count of 1, a
   /// partially packed layout, 2 nests already saved and plannable items left, the nest is
   /// rejected.
   /// </summary>
   protected override bool CanSaveNest(Nest lyt, NestRun run)
      {
      if (!mAutoPlanning)
         return true;

      if (!mMacDatas.TryGetValue(lyt.MachineID, out var md))
         mMacDatas[lyt.MachineID] = md = new();

      var numNestsOut = EntityUtils.GetOutDirs(run.Mac, Settings).FirstOrDefault().QCount;
      // A full output queue always accepts the nest, but a Failed state is relabelled
      // IncompleteByPolicy first.
      if (numNestsOut == NestSet.NestsPerMachine)
         {
         if (lyt.StateID == S.Failed)
            lyt.StateID = S.IncompleteByPolicy;
         return true;
         }

      bool hadnests = numNestsOut > 0;
      if (hadnests && lyt.GetStateByPacking(NestSet).Item1 == S.PartiallyPackedV)
         {
         if (md.Saved == 0)
            {
            lyt.StateID = S.IncompleteByPolicy;
            return true; // This happens if there are not enough items to NEST directory
            }

         // Planning.AnyPlannable is asked once per machine for the lifetime of this activity, and
         // the answer is cached in MCData.
         if (!md.NestQChecked)
            {
            md.NestQNotEmpty = Planning.AnyPlannable(run.Mac.ID);
            md.NestQChecked = true;
            }
         if (md.NestQNotEmpty)
            {
            PEngine.LogW("There are items left in the queue. Will try again.");
            hadnests = false; // This happens when items are non-fixed, and only a few left in queue.
            }
         }

      return hadnests;
      }

   private void OnNestSaved(Nest nest)
      {
      if (!mMacDatas.TryGetValue(nest.MachineID, out var md))
         mMacDatas[nest.MachineID] = md = new();
      md.Saved++;
      }

   /// <summary>
   /// The synchronous path blocks on the same DoNow task. DoAsync adds NestAsync so DoNow awaits
   /// each run instead.
   /// </summary>
   public override bool Do(ENestFlag flags = ENestFlag.None) => DoNow(flags).Result;
   public override async Task<bool> DoAsync(ENestFlag flags) => await DoNow(ENestFlag.NestAsync | flags);

   #region Not inherited

   private class MCData
      {
      /// <summary>
      /// NestQChecked records that NestQNotEmpty already holds the cached AnyPlannable result.
      /// </summary>
      public bool NestQNotEmpty, NestQChecked;
      public int Saved;
      }

   /// <summary>
   /// Static, so it is shared by every instance. The key is the sorted CSV of part IDs, and the
   /// value is the list of layout IDs to leave out of repacking for that part set.
   /// </summary>
   private static Dictionary<string, List<Id>> SkipRepack = [];

   /// <summary>
   /// Pairs each layout's LytKey with its ID, so candidate layouts can be matched to skipped ones
   /// by key as well as by ID.
   /// </summary>
   private IEnumerable<(string s, Id id)> GetLayoutKeys(IEnumerable<Id> lytids) =>
      LytDB[lytids].Select(L => (new Nest(L).LytKey, L.ID));

   /// <summary>
   /// Repacking layouts complicates planning. In practice, layouts after being repacked do not always fit,
   /// and there is no way to take back the repack. This method allows looking into this process and prevent
   /// the offensive repack if it it has a bad outcome.
   /// </summary>
   private async Task<bool> DoNow(ENestFlag flags)
      {
      bool Async = flags.HasFlag(ENestFlag.NestAsync);
      bool deleteunnested = false;
      try
         {
         // An empty result returns false, but the finally block still runs and updates or deletes
         // the Works rows.
         var wipars = DataUtil.ToBags(DB.Query(Queries.Get("ItemsToNest"), Wids));
         if (wipars.Count == 0)
            return false;
         // The machine is taken from the first row only.
         var mac = CutMachine.Get(DataUtil.GetN(wipars.First(), "MachineID"));

         if (mac == null || !mac.IsAvailable)
            {
            deleteunnested = true;
            return false;
            }

         PartDB.Load(wipars.Select(x => DataUtil.GetID(x, "PartID")).Distinct());

         // Each item is paired with its part's original material, thickness and raw material plus
         // the page triple after machine mapping. With MapRawMaterialToMCAMMetal on an MCAM
         // machine and a non-blank raw material, the raw material becomes the material and rm is
         // cleared before MapPage runs.
         var wiPartsAndMCPages = wipars.Select(i => (i, PartDB[DataUtil.GetID(i, "PartID")])).
            Select(tup =>
               {
               var mat = tup.Item2.Material;
               var thk = tup.Item2.Thickness;
               var rm = tup.Item2.RM;
               if (CutSet.MapRawMaterialToMCAMMetal && !tup.Item2.RM.IsBlank() && mac.IsMCAM)
                  {
                  mat = tup.Item2.RM;
                  rm = null;
                  }
               LaserExtensions.MapPage(mac, ref mat, ref thk, ref rm);
               return (tup.i, (tup.Item2.Material, tup.Item2.Thickness, tup.Item2.RM, (mat, thk, rm)));
               }).ToList();

         int cPasses = 1;
         foreach (var grp in wiPartsAndMCPages.GroupBy(x => x.Item2))
            {
            PEngine.Log($"{PEngine.NestingTasks++}. Nesting: {mac.Name}/{grp.Key.Item1},{grp.Key.Item2}...");
            // A failed run under auto planning raises cPasses to 2, so each group gets at most one
            // retry. DoRunNest has already replaced that part set's skip list with the layouts
            // whose repack failed.
            cPasses = 1;

            for (int pass = 0; pass < cPasses; ++pass)
               {
               bool status;
               if (Async)
                  status = await RunNestAsync(mac, grp);
               else
                  status = RunNest(mac, grp, flags);

               // Code path for repack failed
               if (!status && mAutoPlanning)
                  cPasses = 2;
               }
            PEngine.LogF("Done.");
            }
         return true;
         }

      finally
         {
         // Under auto planning the Works rows are always deleted, even on an exception. Otherwise
         // they are deleted only when the machine is missing or unavailable, and are marked Nested
         // in every other case.
         if (mAutoPlanning)
            deleteunnested = true;
         if (deleteunnested)
            DB.Exec("DELETE FROM Works WHERE ID IN ({0})", Wids);
         else
            DB.Exec("UPDATE Works SET Works.StateID={1} WHERE ID IN ({0})", Wids, S.Nested);
         }
      }

   private bool RunNest(CutMachine mac, IGrouping<(string, float, string, (string, float, string)), (Bag, (string, float, string, (string, float, string)))> batch, ENestFlag flags) => DoRunNest(mac, batch, flags).Result;
   private async Task<bool> RunNestAsync(CutMachine mac, IGrouping<(string, float, string, (string, float, string)), (Bag, (string, float, string, (string, float, string)))> batch) => await DoRunNest(mac, batch, ENestFlag.NestAsync);

   /// <summary>
   /// Builds one NestRun for the batch, adds repack candidates filtered through SkipRepack, and
   /// runs it. It returns false either when no nests came out, or when auto planning saw failed
   /// repacks; in that case the results are discarded and DoNow retries.
   /// </summary>
   private async Task<bool> DoRunNest(CutMachine mac, IGrouping<(string, float, string, (string, float, string)), (Bag, (string, float, string, (string, float, string)))> batch, ENestFlag flags)
      {
      bool Async = flags.HasFlag(ENestFlag.NestAsync);
      var key = batch.Key;
      var resnests = new List<Id>();
      var run = new NestRun(this)
         {
         Mac = mac,
         Mat = key,
         WorkDir = TmpDir.Sub(key.Item3)
         };

      run.AddSheets(null);
      if (!LytsToReuse.IsBlank())
         run.AddReusableLayouts(LytsToReuse);

      // Sorting makes the signature independent of item order. Repeated parts stay in the list.
      string partSign = batch.Select(x => DataUtil.GetID(x.Item1, "PartID")).OrderBy(x => x).ToCSV();
      var oldlyt = DataUtil.GetID(batch.First().Item1, "JobID"); // Comes from the first item
      // Candidates are limited to the first item's job unless mixing jobs is allowed. With
      // SuppressAutoRelease, a layout qualifies only if its packing fraction times 100 is below
      // AutoReleasePackingCutoff, so the cutoff is a percentage.
      var ms = NestSet.MixPartsFromMultipleJobs ? "" : "AND JobItems.JobID={2}";
      ms += NestSet.SuppressAutoRelease ? " AND (Layouts.Packing * 100) < {3}" : "";
      var repackCandidates = DataUtil.ToBags(DB.Query(StringExtensions.Fmt(Queries.Get("RepackCandidates"), ms), mac.ID, key.Item3, oldlyt, NestSet.AutoReleasePackingCutoff));
      if (!repackCandidates.IsBlank())
         {
         if (SkipRepack.TryGetValue(partSign, out var skip))
            {
            var remov = repackCandidates.Where(x => skip.Contains(DataUtil.GetID(x, "LayoutID"))).ToList();
            repackCandidates.RemoveRange(remov);

            if (repackCandidates.Count > 0)
               {
               // Many times we find that repacking a smaller layout allows more parts to be added. Those should not
               // be in the skip list, because they have not been tried.
               var sign1 = GetLayoutKeys(skip);
               var curr = repackCandidates.Select(x => DataUtil.GetID(x, "LayoutID")).Distinct();
               var sign2 = GetLayoutKeys(curr);
               // Candidates whose LytKey equals that of any skipped layout are also removed, not
               // just those with the same ID.
               var toSkip = sign2.Where(x => sign1.Any(y => y.s == x.s)).Select(x => x.id).ToList();

               remov = repackCandidates.Where(x => toSkip.Contains(DataUtil.GetID(x, "LayoutID"))).ToList();
               repackCandidates.RemoveRange(remov);
               }
            }
         run.Jobs.AddRange(from i in repackCandidates select DataUtil.GetID(i, "JobID"));
         }

      run.AddWIParts(batch.Select(x => x.Item1));
      if (!repackCandidates.IsBlank())
         {
         run.AddLayoutsToRepack(repackCandidates);
         resnests.Clear();
         resnests.AddRange(repackCandidates.Select(x => DataUtil.GetID(x, "LayoutID")).Distinct());
         // The candidates are recorded as the skip list before the run. If the run yields no
         // nests, the entry stays, and the next call leaves these layouts out.
         SkipRepack[partSign] = resnests;
         }
      if (Async)
         await run.DoAsync(flags);
      else
         run.Do(flags);

      var ret = !run.Nests.IsBlank();
      // Code path for repack failed
      if (ret && mAutoPlanning && !run.RepackingFailed.IsBlank() && SkipRepack.TryGetValue(partSign, out var skl))
         {
         skl.Clear();
         // The skip list is narrowed to just the layouts whose repack failed. AddResults is
         // bypassed, so this run's nests are not added.
         skl.AddRange(run.RepackingFailed.Select(x => x.L0.L.ID));
         return false;
         }
      else if (ret)
         SkipRepack.Remove(partSign);

      AddResults(run);

      return ret;
      }

   #endregion
   }
