/*
 * Runs a five-step nesting wizard over a list of plannables supplied by the caller. DoNextStep
 * switches on the target step. With apply false it only reports whether that step may be entered;
 * with apply true it builds and pushes that step's list. State passes between steps through shared
 * collections: mAll for plannables, mParts for distinct job items, mMachines, mPartsTodo for
 * editable quantity copies, and mResults, which nest callbacks fill. OnNextStep wraps every step
 * so views are remounted and commands updated afterwards. OpenNestJob is a separate path that
 * writes nest job files to a folder for each machine instead of nesting here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dradetor.Nesting;

namespace Dradetor
{
  // ------------------------------------------------------------------------------
  class InteractiveNestingWizard : NestingWizard
  {
    // ------------------------------------------------------------------------------
    static readonly EGTag[] sSteps = new[] { EGTag.SelectParts, EGTag.SelectMachineAndMaterial, EGTag.SetPartQty, EGTag.NestAndReview, EGTag.SaveResults, };
    // ------------------------------------------------------------------------------
    protected ListBox ResultList, PartsList, TodoList;
    /// <summary>
    /// The same list instance is reused throughout; RefreshPlannables replaces its contents in
    /// place rather than swapping the list.
    /// </summary>
    protected readonly List<Plannable> mAll;
    // ------------------------------------------------------------------------------
    public InteractiveNestingWizard(List<Plannable> all) : base(XLator.XL(Str.PlanYourNest), sSteps)
    {
      mAll = all;
      Loaded += (a, b) => mWizard.Step(1);
      // Disposing and clearing the job on unload means a later load starts without a stale nest
      // job.
      Unloaded += (a, b) => { mNestJob?.Dispose(); mNestJob = null; };
    }
    // ------------------------------------------------------------------------------
    protected override NestActivity CreateNestJob() => new InteractiveNesting(mMeter);
    //-------------------------------------------------------------------------
    protected override bool OpenNestJob()
    {
      // Only offered from the quantity step, once machine selections are settled.
      if (mWizard.Current != EGTag.SetPartQty)
        return false;

      var dialog = new FileDialog(FileDialog.Mode.PickFolder, "PX.NestWizardSaveNestDlg");

      if (!dialog.Run(PX.TopWindow))
        return false;

      var path = dialog.FileNames.FirstOrDefault();

      // A cancelled dialog or a path that is not a folder returns false before any results are
      // touched.
      if (!path.IsDir())
        return false;

      ResetNestResults();

      foreach (var mac in mMachines)
      {
        // A new job is made for each machine, so parts and LTTs from one machine do not carry over
        // to the next.
        var j = (InteractiveNesting)CreateNestJob();
        var selected = mac.Selected.ToArray();

        if (!selected.IsBlank())
        {
          Dictionary<string, PageRef> ltts = null;

          // ltts starts null and GetLTTPage fills it by ref, with one call for each selected
          // part's RM.
          selected.Select(x => x.RM).ForEach(rm => mac.GetLTTPage(rm, ref ltts));
          j.SetParts(mac.Mac as CutMachine, selected);
          j.SetLTTs(ltts);
          // Each saved file is opened: names ending in .ndf (case-insensitive) go to MCAM.Exec and
          // all others go to FX.Exec.
          foreach (var f in j.SaveNestJobs(path))
            if (f.EndsWithIC(".ndf"))
              MCAM.Exec(f);
            else
              FX.Exec(f);
        }
      }

      return true;
    }
    //-------------------------------------------------------------------------
    protected override void OnRestart()
    {
      try
      {
        base.OnRestart();
        ResetNestResults();
        MountUnmount();
      }
      catch
      {
      }
    }
    // ------------------------------------------------------------------------------
    protected override async Task<bool> OnNextStep(EGTag to, bool apply)
    {
      try
      {
        // The finally block runs whether the step succeeds, returns false or throws.
        return await DoNextStep(to, apply);
      }
      finally
      {
        MountUnmount();

        // The Pro command is shown only on the quantity step under a demo licence.
        if (mWizard.Current == EGTag.SetPartQty && Lic.Demo)
          AddCmd(ECmd.Pro);
        else
          RemoveCmd(ECmd.Pro);

        if (to == EGTag.SaveResults & apply)
          RemoveCmd(ECmd.Test);
      }
    }
    // ------------------------------------------------------------------------------
    async Task<bool> DoNextStep(EGTag to, bool apply)
    {
      switch (to)
      {
        case EGTag.SelectParts:
          {
            // Dry check: the step can be entered only if mAll holds at least one plannable; a null
            // list gives false.
            if (!apply)
              return mAll?.Count > 0;

            mParts.Clear();
            // Several plannables can share a job item, so Distinct keeps one entry per job item.
            mParts.AddRange(new JobItems(mAll.Select(x => x.JobItem).Distinct()));

            // The list is created on the first visit and reused afterwards.
            if (PartsList == null)
              PartsList = ItemTemplates.MakeList<JobItem>().SetWrapPanel().GroupBy("RM");

            PartsList.ItemsSource = mParts;
            Push(PartsList, Str.Parts, mParts.Count);
            // Lets the list lay out before the selected item is focused.
            System.Windows.Forms.Application.DoEvents();

            if (PartsList.SelectedItem != null)
              PartsList.FocusItem(PartsList.SelectedItem, false);

            mMachines.Clear();
            // Records the newest modification stamp among the parts, so the next step can detect
            // edits made in the meantime.
            TSLatest = mParts.Max(x => x.Item.TSModified);
            return true;
          }

        case EGTag.SelectMachineAndMaterial:
          {
            if (!apply)
              return mParts.Count > 0;

            mActiveParts = mParts;

            #region refresh our job items if the part dimensions have changed
            // Example: if TSLatest is 100 and one part's item is now stamped 105, only that part
            // is refreshed, plannables are reloaded for every job item, machines are cleared and
            // TSLatest becomes 105.
            if (mParts.Any(x => x.Item.TSModified > TSLatest))
            {
              mParts.Where(x => x.Item.TSModified > TSLatest).ForEach(x => x.Refresh());

              RefreshPlannables(mParts.Select(x => x.JobItemID).ToArray());

              mMachines.Clear();
              TSLatest = mParts.Max(x => x.Item.TSModified);
            }
            #endregion

            return await base.OnNextStep(to, apply);
          }

        case EGTag.SetPartQty:
          {
            if (!apply)
              return mMachines.Any(x => x.IsPicked);

            // Machines are locked once quantities are being set.
            mMachines.ForEach(x => x.IsEnabled = false);
            var selected = mMachines.SelectMany(x => x.Selected); // allow machine to be disabled after nest is done
            var todo = selected.Select(z => z.JobItem).Distinct().ToList(); // job item ids todo

            IEnumerable<PartVM> use = mParts; // only todo job items, in any case
                                              // this is to fix problems with disabled machines and to avoid stale data issues with duplicate plannables
            use = mParts.Select(x => new { i = todo.IndexOf(x.JobItemID), x }).Where(x => x.i >= 0).OrderBy(x => x.i).Select(x => x.x);
            // View models that are not yet loaded are loaded before their Job and JobItem are
            // read.
            EntityUtils.RefreshAll(use.Where(x => !x.IsLoaded));
            mPartsTodo.Clear();
            var dbSet = new DBSet(true); //load with this to avoid GetTable/SelectByIDs acquiring read locks that will deadlock when we update saga
            // Jobs are loaded for every part so that a blank Customer or MiscFields can be filled
            // from the stored job item.
            dbSet.Jobs.Load(use.Select(x => x.Job.ID));
            mPartsTodo.AddRange(use.Select(vm =>
            {
              if (vm.JobItem.Customer.IsBlank())
                // works around setting up a nest job and ordering now failing with a DBNull index-out-of-range exception
                vm.JobItem.Customer = dbSet.Jobs[vm.Job.ID]?.Items.Where(x => x.ID == vm.JobItemID).FirstOrDefault()?.Customer;
              if (vm.JobItem.MiscFields.IsBlank())
                vm.JobItem.MiscFields = dbSet.Jobs[vm.Job.ID]?.Items.Where(x => x.ID == vm.JobItemID).FirstOrDefault()?.MiscFields;
              var r = new PartVM(vm.Item, vm.JobItem, vm.Job) {
                Qty = selected.Where(x => x.JobItem == vm.JobItemID).Sum(x => x.Todo),
                EditQty = true
              };

              r.NoReload = true; // this is a duplicate item, try and avoid needless reloads
              return r;
            }));

            // With nothing to do, the step is refused.
            if (mPartsTodo.Count == 0)
              return false;

            PushNestSheetTile();
            {
              var data = new JobItemData(mPartsTodo) { NestingPage = true };
              var tbl = new PXTable(data);

              Push(tbl, Str.SetupPartQuantities, mPartsTodo.Count);
              mActiveParts = mPartsTodo;
              Show(MachineList);
            }
            return true;
          }

        case EGTag.NestAndReview:
          {
            // A total quantity of zero blocks this step, even on a dry check.
            if (mPartsTodo.Sum(x => x.Qty) == 0)
              return false;

            if (!apply)
            {
              mWizard.StepProgressSize = 1;
              return true;
            }

            RemoveCmd(ECmd.Pro);
            ResetNestResults();
            UpdateMachineWorkStatus(null); // reset 'on' status
            // Quantities become read-only once nesting starts.
            mPartsTodo.ForEach(x => x.EditQty = false);

            var prtsPicked = mPartsTodo.Where(x => x.IsPicked).ToList();

            if (prtsPicked.IsBlank())
              prtsPicked.AddRange(mPartsTodo);

            if (TodoList == null)
            {
              TodoList = ItemTemplates.MakeList<JobItem>().SetWrapPanel().GroupBy("RM");
              TodoList.SelectionMode = SelectionMode.Extended;
            }

            TodoList.ItemsSource = prtsPicked;
            Push(TodoList, Str.SetupPartQuantities, prtsPicked.Count);

            #region update 'todo' count that nest job will see to match 'todo' count part run will see
            prtsPicked.ForEach(x =>
              mAll.Where(y => y.JobItem == x.JobItemID).ForEach(y => { y.Todo = x.Qty; y.Rotation = x.Rotation; }));
            #endregion

            if (ResultList == null)
            {
              ResultList = ItemTemplates.MakeList<Layout>().SetWrapPanel().GroupBy("RM");
              ResultList.ItemsSource = mResults;
            }

            WidgetExtensions.EnablePartsInLayoutHighlight(TodoList, ResultList, false, false);
            Push(ResultList, Str.NestResults, 0);

            PX.PumpMessages();
            // Any earlier job is disposed before it is replaced, for example when the user returns
            // to this step.
            mNestJob?.Dispose();//in case we goback ?
            StartProgress();
            try
            {
              var j = (InteractiveNesting) CreateNestJob();

              mNestJob = j;
              {
                // Uses the ticked sheets, or the visible ones when none are ticked.
                var sheets = SheetVMs.Where(x => x.IsPicked).Select(x => x.NS).ToList();

                if (sheets.IsBlank())
                  sheets.AddRange(SheetVMs.Where(x => x.IsVisible).Select(x => x.NS));
                j.AddNestSheets(sheets);
                // Results arrive through OnNestResultsAdded while DoAsync runs.
                j.NestResultsAdded += OnNestResultsAdded;
                // Progress size is one plus the number of picked machine children; for example,
                // two machines with 2 and 1 picked children give 4, and ReportOne reports the
                // first unit.
                mWizard.StepProgressSize = 1 + mMachines.Sum(x => x.Children.Sum(y => y.IsPicked ? 1 : 0));
                mWizard.ReportOne();

                // An RM handled for an earlier machine is skipped for later machines.
                var done = new HashSet<string>(); // don't load rms multiple times

                foreach (var mac in mMachines)
                {
                  // Stops the loop when the control unloads or the meter is cancelled.
                  if (!IsLoaded || mMeter.IsCancelled()) //cancel or unload can leave us in to loop otherwise
                    break;

                  // Keeps only parts for picked job items whose RM has not been nested yet.
                  var selected = mac.Selected.Where(x => !done.Contains(x.RM) && prtsPicked.Any(y => y.JobItemID == x.JobItem)).ToArray();

                  if (!selected.IsBlank())
                  {
                    Dictionary<string, PageRef> ltts = null;
                    selected.Select(x => x.RM).ForEach(rm => { mac.GetLTTPage(rm, ref ltts); done.Add(rm); });
                    j.SetParts(mac.Mac as CutMachine, selected);
                    j.SetLTTs(ltts);
                    // Each machine's nest is awaited in turn, so nests run one after another on
                    // the same job.
                    await j.DoAsync(ENestFlag.None);
                  }
                }
              }
            }
            finally
            {
              // Progress stops even if nesting throws.
              StopProgress();
            }
            return true;
          }

        case EGTag.SaveResults:
          {
            // The base class decides whether anything was saved.
            var save = await base.OnNextStep(to, apply);

            if (apply && save)
            {
              // Job items whose status still shows a nestable quantity.
              var parts = mParts.Where(x => x.JobItemStatus?.NestableQty > 0).Select(x => x.JobItemID).ToArray();

              if (parts.IsBlank())
                save = false; // no changes
              else
              {
                var vm = mParts.First();

                // The remaining nestable quantity becomes each part's Qty.
                mParts.ForEach(x => { if (x.JobItemStatus != null) x.Qty = x.JobItemStatus.NestableQty; });

                var bom = vm as BOMPart;

                // The status reset is keyed by the BOM parent ID when the first part is a BOMPart,
                // and by its job ID otherwise.
                JobStatus.Reset(bom != null ? bom.BOM.ParentID : vm.Job.ID);
                RefreshPlannables(parts); // work out how many are left from the job item status file
              }
            }
            return save;
          }

        default:
          {
            return await base.OnNextStep(to, apply);
          }
      }
    }
    // ------------------------------------------------------------------------------
    protected virtual IEnumerable<Plannable> GetPlannables(Id[] itemids) =>
      Planning.GetPlannables(itemids);
    // ------------------------------------------------------------------------------
    protected void RefreshPlannables(Id[] itemids)
    {
      mAll.Clear();
      mAll.AddRange(GetPlannables(itemids));
      // Restart is allowed only while plannables remain.
      mWizard.CanRestart = !mAll.IsBlank();
    }
    //--------------------------------------------------------------------------
    protected override bool OnPrevStep(EGTag to)
    {
      // Going back to quantities discards the nest results and recomputes the work status of every
      // machine.
      if (to == EGTag.SetPartQty)
      {
        ResetNestResults();
        mActiveParts = mPartsTodo;
        mMachines.ForEach(UpdateMachineWorkStatus);
      }
      return base.OnPrevStep(to);
    }
    //-------------------------------------------------------------------------
    protected override void OnNestResultsAdded(IEnumerable<Nest> res)
    {
      base.OnNestResultsAdded(res);
      // Only picked machines have their status updated.
      mMachines.Where(x => x.IsPicked).ForEach(UpdateMachineWorkStatus);
      UpdateNestResults();
    }
    //---------------------------------------------------------------------------
    protected override void OnFactoryDataChanged(EFactoryData data, object sender, object args)
    {
      // Sheets reload only on the machine and material step, and only for RM, Batch or Queue
      // changes.
      if (mWizard.Current == EGTag.SelectMachineAndMaterial && (data == EFactoryData.RM || data == EFactoryData.Batch || data == EFactoryData.Queue))
        LoadSheets();
    }
    //--------------------------------------------------------------------------
    protected override void AddAvailableMachines()
    {
      mMachines.Clear();
      mMachines.AddRange(
        mAll.
          GroupBy(x => x.MachineID).
          Select(g => new { Mac = Machine.Get(g.Key), Plans = g }).
          Where(x => x.Mac != null).
          Select(x => new MacVM(x.Mac, x.Plans)).
          OrderByDescending(x => x.Runtime?.NestableQty).
          ThenByDescending(x => x.All.Sum(y => y.Todo)));
    }
    //--------------------------------------------------------------------------
    protected void PushNestSheetTile()
    {
      // Uses the same sheet fallback as the nest step: ticked sheets, otherwise visible ones.
      var sheets = SheetVMs.Where(x => x.IsPicked).ToList();

      if (sheets.IsBlank())
        sheets.AddRange(SheetVMs.Where(x => x.IsVisible));

      SheetList.ItemsSource = sheets;
      Push(SheetList, Str.SetupNestJob, sheets.Count);
    }
    //-----------------------------------------------------------------------
    protected override void DeleteNestedResult(object obj)
    {
      // Objects that are not LytVM are ignored.
      if (!(obj is LytVM lyt))
        return;

      base.DeleteNestedResult(obj);
      UpdateMachineWorkStatus(null);
      UpdateNestResults();
    }
    // ------------------------------------------------------------------------------
    protected int TSLatest = int.MaxValue;

    protected void UpdateNestResults()
    {
      var parts = mPartsTodo.Where(x => x.IsPicked).ToList();

      if (parts.IsBlank())
        parts.AddRange(mPartsTodo);

      var renest = parts.Sum(x => x.Qty);
      var results = parts.Sum(x => x.QtyNested);
      var layouts = mResults.Sum(x => x.Copies);

      // Example: two layouts with 3 and 1 copies, and 10 parts nested of 12 requested, give
      // summary arguments 2, 4, 10, 12.
      UpdateTitle(ResultList, Str.NestResults, XLator.XL(Str.NestResultsSummary, mResults.Count, layouts, results, renest));
      PX.PumpMessages();
    }
    // ------------------------------------------------------------------------------
    // ------------------------------------------------------------------------------
  }
}
