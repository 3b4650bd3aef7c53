/*
 * Nests a user-chosen set of plannables on one machine, with one run per raw material. A shared
 * quantity table per job item is reduced after each run, so later batches only nest what earlier
 * batches left unplaced.
 */
namespace Dradetor.Nesting;

public class InteractiveNesting : NestActivity
   {
   public InteractiveNesting(IProgressMeter meter) : base(meter) { }
   private CutMachine mMac;
   private readonly List<Plannable> mParts = [];

   public void SetParts(CutMachine mac, IEnumerable<Plannable> items)
      {
      mMac = mac;
      mParts.Clear();
      mParts.AddRange(items);
      }

   public override bool Do(ENestFlag flags = ENestFlag.None) => DoNow(flags).Result;
   public override async Task<bool> DoAsync(ENestFlag flags = ENestFlag.None) => await DoNow(ENestFlag.NestAsync | flags);

   private async Task<bool> DoNow(ENestFlag flags)
      {
      var Async = flags.HasFlag(ENestFlag.NestAsync);
      var partqty = mParts.ToDict(x => x.JobItem, x => x.Todo);

      if (partqty.Sum(x => x.Value) == 0)
         return false;

      bool ret = false;
      foreach (var batch in mParts.GroupBy(x => x.RM))
         {
         var batchlist = batch.ToList();
         for (int i = batchlist.Count - 1; i >= 0; --i)
            {
            var jip = batchlist[i];
            partqty.TryGetValue(jip.JobItem, out var qty);
            jip.Todo = qty;
            if (qty == 0)
               batchlist.RemoveAt(i);
            }
         if (batchlist.IsBlank())
            continue;

         var nest = new NestRun(this) { Mac = mMac, WorkDir = TmpDir.Sub(mMac.ID.ToString(), batch.Key) };
         MapMaterial(batch.Key, nest);
         nest.AddParts(batchlist, false);
         nest.AddSheets(mNestSheets);
         if (Async)
            await nest.DoAsync(flags);
         else
            nest.Do(flags);

         nest.Nests.SelectMany(x => x.Parts.Select(y => (y.Key.JobItemID, y.Value * x.Copies)))
            .ForEach(part =>
            {
            if (!partqty.TryGetValue(part.JobItemID, out var qty))
               return;
            qty -= part.Item2;
            if (qty < 0)
               qty = 0;
            partqty[part.JobItemID] = qty;
            });

         AddResults(nest);
         // True once any batch has actually been run.
         ret = true;
         }
      return ret;
      }
   }
