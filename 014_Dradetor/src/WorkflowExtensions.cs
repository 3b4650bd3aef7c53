/*
 * Extension methods that run job-planning and layout workflow steps by combining planning queries,
 * user dialogs and database saves. PlanJobs flattens jobs into their parts and passes them to
 * PlanItems. PlanItems groups plannable items by bend or cut machine, lets the user pick one
 * entry, then plans bending, cutting or interactive nesting. ApplyHeatNumber sets heat numbers on
 * layouts, using a dialog when a layout has several candidates, and saves the changed layouts.
 * SplitLayouts runs a split dialog and splits each chosen layout under a progress meter that can
 * be cancelled.
 */
using Flux.API;
using Dradetor.Nesting;
using Dradetor.Net;

namespace Dradetor;

public static class WorkflowExtensions {
   public static bool PlanJobs(this IEnumerable<JobVM> jobs) {
      if (jobs.IsBlank())
         return false;

      return PlanItems(jobs.SelectMany(x => x.Parts).ToArray());
   }

   public static bool PlanItems(this IEnumerable<PartVM> parts) {
      // Only parts that have a JobItem add IDs to the query. If nothing is plannable, the method
      // returns false before any UI is shown.
      var plannables = Planning.GetPlannables(parts.Where(x => x.JobItem is not null).Select(x => x.JobItem!.ID).ToArray());

      if (plannables.IsBlank()) {
         return false;
      }

      var macs = Machine.Available.StdOrderBy();
      var bendmacs = macs.Where(x => x.Process == EProcess.Bend).Select(x => x.ID).ToList();
      var cutmacs = macs.Where(x => x.Process == EProcess.Cut).Select(x => x.ID).ToList();
      // Plannables are split by the process of their machine. Items whose MachineID matches no
      // available bend or cut machine are dropped.
      var bendables = plannables.Where(x => bendmacs.Contains(x.MachineID)).ToList();
      var cutables = plannables.Where(x => cutmacs.Contains(x.MachineID)).ToList();

      var bhp = new List<Machine>();

      if (parts.Any(x => x.Item.BendCount > 0)) {
         bhp.AddRange(macs.OfType<BendMachine>().Where(m => m.Tech == ETech.Hydraulic && parts.Any(p => p.Item.GetToolingStatus(m).OK())));
      }

      // Entries here must stay index-aligned with the names list, so the picked index maps back to
      // its span. A macid of -1 marks either the separator or the nesting entry.
      var spanlist = new List<(int macid, List<Plannable>? ables)>();

      foreach (var bcg in bendables.GroupBy(x => x.MachineID)) {
         spanlist.Add((bcg.Key, bcg.ToList()));
      }
      // ccut is the number of bend entries, and any pick at or past it is not a bend entry. For
      // example, with two bend machines and some cut items, indexes 0 and 1 are bend, 2 is the
      // separator, and cut groups start at 3.
      var ccut = spanlist.Count;
      if (ccut > 0 && cutables.Count > 0)
         spanlist.Add((-1, null));


      foreach (var ncg in cutables.GroupBy(x => x.MachineID).OrderByDescending(g => g.Sum(x => x.Todo))) {
         spanlist.Add((ncg.Key, ncg.ToList()));
      }

      var names = spanlist.Select(x => x.macid != -1 ? Machine.Get(x.macid)?.ToString() + $"  ({x.ables!.Count}/{x.ables!.Sum(y => y.Todo)})".X() : "---").ToList();

      // The nesting entry is appended last to both lists, which keeps the indexes aligned.
      if (cutables.Count > 0) {
         names.Add("[Pick to Plan Nesting]".X());
         spanlist.Add((-1, cutables));
      }

      var pick = UI.PickOne(names);


      if (pick < 0) {
         return false;
      }

      var span = spanlist[pick];

      if (pick >= ccut) {
         if (span.macid == -1) {
            // Interactive nesting always reports false, whatever the dialog does.
            PXWizard.RunInteractiveNesting(span.ables!);
            return false;
         }
         else
            return Planning.PlanCut(span.ables!, span.macid) > 0;
      }

      return Planning.PlanBend(span.ables!, span.macid) > 0;
   }

   public static bool ApplyHeatNumber(this IEnumerable<Layout> lyts, bool updateSheetInventory = false, bool silent = false, IProgressMeter? meter = null) {
      // Only layouts that yield at least one heat-number entry are processed. If there are none,
      // the method succeeds without any change.
      var heatless = lyts.Select(x => (lyt: x, heats: x.GetHeatNumbersWithQty().ToArray())).Where(x => x.heats.Length > 0).ToArray();

      if (heatless.Length == 0)
         return true;

      meter?.SuppressHere();

      var updatedLyts = new List<Id>();
      var insuffSheets = new List<Layout>();
      var pickbox = false;

      foreach (var (h, heats) in heatless) {
         if (heats.Length == 1) {
            var shts = h.GetCompatibleSheets(x => x.HeatNumber == heats[0].HeatNumber).OrderByDescending(x => x.Qty);

            var heatsh = shts.FirstOrDefault();

            // With a single heat, the layout is flagged as short on sheets when inventory updates
            // are requested and its copies exceed that heat's quantity. Otherwise it takes the
            // heat and the compatible sheet with the largest quantity.
            if (updateSheetInventory && h.Copies > heats[0].Qty)
               insuffSheets.Add(h);
            else if (h.HeatNumber != heats[0].HeatNumber) {
               h.HeatNumber = heats[0].HeatNumber;
               h.SheetID = heatsh!.ID;
               updatedLyts.Add(h.ID);
            }
         }
         else
            pickbox = !silent;
      }

      // The dialog covers all layouts and reports its own updates. The insufficient-sheets list is
      // cleared here, so that dialog is skipped.
      if (pickbox) {
         insuffSheets.Clear();
         var sl = new SendLayoutDlg(lyts);
         PX.RunDialog(sl);
         updatedLyts.AddRange(sl.UpdatedLayoutIDs);
      }

      // If any processed layout still lacks a heat number, the method returns false and nothing is
      // saved.
      if (heatless.Any(x => x.lyt.HeatNumber.IsBlank())) {
         if(insuffSheets.Count > 0)
            InsufficientSheetsDlg.Run(insuffSheets);

         BA.Out(EOut.Inform | EOut.Log, "No Heat Number found or assigned.".X());

         return false;
      }

      if (updatedLyts.Count > 0) {
         lyts.Where(x => updatedLyts.Contains(x.ID)).ForEach(x => DB.Save(x));
      }

      return true;

   }

   public static void SplitLayouts(this IEnumerable<Layout> lyts) {
      var splitdlg = new SplitLayoutDlg(lyts);
      PX.RunDialog(splitdlg);

      // Key is the layout ID and Value is the split argument. Entries of zero or less are ignored.
      var pairs = splitdlg.NewLayouts.Where(x => x.Value > 0).ToList();
      if (!pairs.Any())
         return;

      using (var meter = Hub.SetProgress()) {
         // The extra step covers the final create event, which still fires after a cancel.
         meter.SetMaximum(pairs.Count + 1);
         foreach (var pair in pairs) {
            meter.ReportOne();
            lyts.FirstOrDefault(x => x.ID == pair.Key)!.SplitLayout(pair.Value);
            if (meter.IsCancelled())
               break;
         }

         meter.ReportOne();
         DB.FireEvent(P.Layout, EventOp.Create);
      }
   }
}
