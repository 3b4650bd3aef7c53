/*
 * Reduces the number of distinct bend setups across a set of parts. Each part that qualifies
 * starts with exactly one setup. mMap, the shared assignment from each part's BendTech to a setup,
 * is built in three steps. First, each part either fits an already-chosen setup or contributes its
 * own, which then tries to absorb the parts of other setups. Second, pairs of setups are merged
 * side by side on the machine table. Third, setups are sorted by how many parts use them. Every
 * trial assignment is wrapped in PushState and then either PopState or DropPushedState on the ops,
 * so a failed trial restores the previous state.
 */
using static Flux.BOptimizer;
namespace Flux;

public class BOptimizer {
   List<BendSetup> mSetups = new List<BendSetup>();
   List<BendTech> mTechs;
   Dictionary<BendTech, BendSetup> mMap = new Dictionary<BendTech, BendSetup>();
   double mTable;
   public Action<double> Progress = (e) => { };
   /// <summary>
   /// The minimum spacing kept between two setups placed side by side when they are merged.
   /// </summary>
   const int mGap = 20;
   BOptimizer(IEnumerable<Part> parts) {
      mTechs = parts.Select(a => a.BendTech).ToList();
      // The table length is taken from the first part's machine and is 0 when there are no parts.
      mTable = mTechs.Count > 0 ? mTechs[0].BMachine.TableLength : 0;
      }
   void Process() {
      MovePartsToOtherSetups();
      MergeSetups();
      SortSetups();

      // Setups are numbered from 1 in sorted order. Each part then receives its own clone carrying
      // that number, and every op of the part is pointed at that clone.
      int i = 0;
      foreach (var setup in mSetups) {
         setup.OptimizeID = ++i;
         foreach (var tech in PartsUsingSetup(setup)) {
            var copy = setup.Clone(tech);
            copy.OptimizeID = setup.OptimizeID;
            foreach (var o in tech.Ops)
               o.Setup = copy;
            }
         }
      if (!Permit.BendTSO)
         mTechs.ForEach(a => a.Owner.Info.CannotSave = true);
      }
   void SortSetups() {
      mSetups = mSetups.OrderByDescending(a => PartsUsingSetup(a).Count).ToList();
      }
   void MovePartsToOtherSetups() {
      foreach (var tech in mTechs) {
         // When no chosen setup fits, the part's own setup becomes a chosen one. Parts already
         // assigned to other setups are then offered to it.
         if (!TryAnySetup(tech)) {
            var setup = tech.Setups[0];
            mSetups.Add(setup);
            mMap[tech] = setup;
            TryCoercingToThisSetup(setup);
            }
         }
      }
   void MergeSetups() {
      do {
         // c is fixed at the start of each pass, so setups appended by a merge are only paired on
         // the next pass. Merged pairs are nulled so that neither is reused.
         for (int i = 0, c = mSetups.Count; i < c; i++) {
            for (int j = 0; j < i; j++) {
               var a = mSetups[i];
               var b = mSetups[j];
               if (a != null && b != null && TryMergeSetups(a, b))
                  mSetups[i] = mSetups[j] = null;
               }
            }
         }
      while (mSetups.RemoveNulls());
      }
   bool TryMergeSetups(BendSetup s0, BendSetup s1, bool recursing = false) {
      // Setups merge only if their punch-die gaps agree within 5 and their combined X spans plus
      // mGap fit the table length.
      if (!s0.PunchDieGap.EQ(s1.PunchDieGap, 5)) return false;
      if (s0.Bound.XSpan.Length + s1.Bound.XSpan.Length + mGap > mTable) return false;
      if (!recursing) {
         var max0 = s0.Mounts.MaxBy(a => a.Length).MountPt.X;
         if (s0.Stations.Count == 1) max0 = 0;
         var max1 = s1.Mounts.MaxBy(a => a.Length).MountPt.X;
         if (s1.Stations.Count == 1) max1 = 0;
         // If the first setup's longest mount sits left of -5, or the second's sits right of 5,
         // the order is swapped once. The recursing flag stops a second swap.
         if (max0 < -5 || max1 > 5)
            return TryMergeSetups(s1, s0, true);
         }
      var oa = PartsUsingSetup(s0).SelectMany(a => a.Ops).ToList();
      var ob = PartsUsingSetup(s1).SelectMany(a => a.Ops).ToList();
      var all = oa.Concat(ob).ToList();
      // The extra clearance that ops reach past each setup's bound, plus 10, is computed. The
      // larger of the two, but no less than mGap, becomes the spacing maxs.
      var maxsA = new Bound3(oa.Select(a => a.Bound)).XMax - s0.Bound.XMax + 10;
      var minsB = s1.Bound.XMin - new Bound3(ob.Select(a => a.Bound)).XMin + 10;
      var maxs = Math.Max(Math.Max(minsB, maxsA), mGap);
      var setup = new BendSetup(mTechs[0]);
      // Centres the combined layout on X = 0. For example, spans of 300 and 200 with maxs = 20
      // give a total of 520 and tcx = -260. s0 then starts at -260 and s1 at -260 + 300 + 20 = 60.
      var tcx = -(s0.Bound.XSpan.Length + maxs + s1.Bound.XSpan.Length) / 2;
      var dx0 = tcx - s0.Bound.XSpan.Min;
      foreach (var mount in s0.Mounts)
         setup.Mounts.Add(mount.Clone(setup, dx0, true));
      var dx1 = tcx + s0.Bound.XSpan.Length + maxs - s1.Bound.XSpan.Min;
      foreach (var mount in s1.Mounts)
         setup.Mounts.Add(mount.Clone(setup, dx1, true));
      if (setup.HasExcess) {
         setup.RecomposeForInventory();
         if (setup.HasExcess)
            return false;
         }
      all.ForEach(a => a.PushState());
      var crashPD1 = all.Count(a => a.ErrPunchDieCrash);
      var crashBG1 = all.Count(a => a.ErrBGStroke || a.ErrBGMissing);
      var crashFr1 = all.Count(a => a.ErrFrameCrash || a.ErrBendguardCrash);
      var crashTD1 = all.Count(a => a.ErrPunchCrash || a.ErrDieCrash);
      foreach (var o in oa)
         o.MappingPt = o.MappingPt.Move(dx0, 0, 0);
      foreach (var o in ob)
         o.MappingPt = o.MappingPt.Move(dx1, 0, 0);
      foreach (var o in all) {
         o.Setup = setup;
         if (o.ErrBGStroke || o.ErrBGMissing) o.DoPositionGauges(null);
         }
      var crashPD2 = all.Count(a => a.ErrPunchDieCrash);
      var crashBG2 = all.Count(a => a.ErrBGStroke || a.ErrBGMissing);
      var crashFr2 = all.Count(a => a.ErrFrameCrash || a.ErrBendguardCrash);
      var crashTD2 = all.Count(a => a.ErrPunchCrash || a.ErrDieCrash);
      // The merge is undone if any error count rises. Ops are moved back and re-pointed to their
      // old setups, and their pushed state is restored.
      if (crashPD2 > crashPD1 || crashBG2 > crashBG1 || crashFr2 > crashFr1 || crashTD2 > crashTD1) {
         oa.ForEach(a => { 
            a.Setup = s0;
            a.MappingPt = a.MappingPt.Move(-dx0, 0, 0);
            });
         ob.ForEach(a => {
            a.Setup = s1;
            a.MappingPt = a.MappingPt.Move(-dx1, 0, 0);
            });
         all.ForEach(a => a.PopState());
         return false;
         }
      all.ForEach(a => a.DropPushedState());
      (PartsUsingSetup(s0)).Concat(PartsUsingSetup(s1)).ForEach(a => mMap[a] = setup);
      mSetups.Add(setup);
      return true;
      }
   void DropPushedState(BendTech tech) => tech.Ops.ForEach(a => a.DropPushedState());
   void PopState(BendTech tech) => tech.Ops.ForEach(a => a.PopState());
   void PushState(BendTech tech) => tech.Ops.ForEach(a => a.PushState());
   void TryCoercingToThisSetup(BendSetup setup) {
      // The loop runs backwards so that RemoveAt does not shift setups not yet visited.
      for (int i = mSetups.Count - 1; i >= 0; --i) {
         var setup2 = mSetups[i];
         if (setup2 == setup) continue;
         var usageTest = true;
         var list = PartsUsingSetup(setup2);
         for (int j = 0; j < list.Count; j++) {
            PushState(list[j]);
            if (!CanUseSetup(list[j], setup)) {
               list.Take(j).ForEach(PopState);
               usageTest = false;
               break;
               }
            }
         if (usageTest) {
            list.ForEach(DropPushedState);
            list.ForEach(a => mMap[a] = setup);
            mSetups.RemoveAt(i);
            }
         }
      }
   List<BendTech> PartsUsingSetup(BendSetup s0) {
      List<BendTech> res = new List<BendTech>();
      foreach (var pair in mMap)
         if (pair.Value == s0)
            res.Add(pair.Key);
      return res;
      }
   bool TryAnySetup(BendTech tech) {
      foreach (var setup in mSetups) {
         if (CanUseSetup(tech, setup)) {
            mMap[tech] = setup;
            return true;
            }
         }
      return false;
      }
   bool CanUseSetup(BendTech tech, BendSetup setup) {
      PushState(tech);
      foreach (var o in tech.Ops) {
         if (!o.TrySetup(setup, -1, false, true)) {
            PopState(tech);
            return false;
            }
         }
      DropPushedState(tech);
      return true;
      }
   /// <summary>
   /// Only parts with a BendTech that is ready and has a single setup take part. RunningTSO is set
   /// on every part in the set for the duration, and the current part's composition is recomputed
   /// afterwards.
   /// </summary>
   public static void Optimize(IEnumerable<Part> set) {
      set.ForEach(a => a.BendTech.RunningTSO = true);
      new BOptimizer(set.Where(Good)).Process();
      set.ForEach(a => a.BendTech.RunningTSO = false);

      Part.Current?.BendTech?.PFire(EProp.Bend_RecomputeComposition);
      }
   static bool Good(Part part) => part.BendTech != null && part.BendTech.ReadyForTSO && part.BendTech.Setups.Count == 1;
   }
