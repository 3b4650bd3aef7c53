/*
 * Re-nests the parts of given layouts on one machine, grouped by raw material, and lets each run
 * reuse the layouts those parts came from. The parts come from SetParts or, if none were given,
 * from Planning.GetReplannables for the layouts. Unsaved layouts are deleted.
 */
namespace Dradetor.Nesting;

public class CompactLayouts : NestActivity
   {
   private CutMachine mMac;
   private readonly Id[] mLyts;
   private readonly List<Plannable> mParts = [];
   public CompactLayouts(IEnumerable<Id> lyts, IProgressMeter meter) : base(meter)
      {
      mLyts = lyts.ToArray();
      DeleteUnsavedLyts = true;
      }
   /// <summary>
   /// This is the only place mMac is set, and DoNow reads mMac.ID, so this must run before Do or
   /// DoAsync.
   /// </summary>
   public void SetParts(CutMachine mac, IEnumerable<Plannable> items)
      {
      mMac = mac;
      mParts.Clear();
      mParts.AddRange(items);
      }
   public override bool Do(ENestFlag flags) => DoNow(flags).Result;
   public override async Task<bool> DoAsync(ENestFlag flags = ENestFlag.None) => await DoNow(ENestFlag.NestAsync | flags);

   private async Task<bool> DoNow(ENestFlag flags)
      {
      bool Async = flags.HasFlag(ENestFlag.NestAsync);

      var plannables = mParts;

      if (plannables.IsBlank())
         plannables = Planning.GetReplannables(mLyts, new[] { mMac.ID });

      var grps = plannables.GroupBy(x => x.RM);
      foreach (var batch in grps)
         {
         var nest = new NestRun(this)
            {
            WorkDir = TmpDir.Sub(batch.Key), Mac = mMac,
            IgnoreMachineMtlMatch = true
            };
         MapMaterial(batch.Key, nest);
         nest.AddParts(batch, false);
         // The distinct layouts holding this batch's parts are offered for reuse.
         var lts = batch.Select(x => x.LytID).Distinct();
         nest.AddSheets(mNestSheets);
         nest.AddReusableLayouts(lts);
         if (Async)
            await nest.DoAsync(flags);
         else
            nest.Do(flags);
         AddResults(nest);
         }
      return true;
      }
   }
