/*
 * Runs a multi-step nesting wizard: the user picks cutting machines and raw materials, gets a
 * sheet list for those materials, reviews nest results and saves them. The constructor hides the
 * host view and subscribes to factory-data and part-collection events, and the Unloaded handler
 * undoes this, disposes the nest job and stops progress. OnNextStep loads machines and sheets when
 * entering SelectMachineAndMaterial and saves the nest job when entering SaveResults.
 * OnNestResultsAdded raises per-part nested quantities in mPartsTodo and appends layouts to
 * mResults, and DeleteNestedResult reverses both. mMeter is shared progress state, started by
 * StartProgress and cancelled by StopProgress or the Cancel command.
 */
using Dradetor.Nesting;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dradetor.Controls;
using System;
using System.Threading.Tasks;
using static Dradetor.UI;

#nullable enable

namespace Dradetor
{
    abstract partial class NestingWizard : PXWizard
    {
        //--------------------------------------------------------------------------------------------
        static T[] sSuppressedCmds;

        /// <summary>
        /// Sets GlobHost.SuppressView and hides the built-in navigation buttons for the wizard's
        /// lifetime; the Unloaded handler resets the flag, so the two assignments must stay paired.
        /// </summary>
        public NestingWizard(string title, EGTag[] steps) : base(title, steps)
        {
            GlobHost.SuppressView = true;
            mWizard.ShowNavBtns = false;

            // Removed again in the Unloaded handler so factory data changes stop reaching this
            // wizard once it is gone.
            PX.FactoryDataChanged += OnFactoryDataChanged;

            // Make sure we dispose of the nest job and clean up
            Unloaded += (a, b) =>
            {
                GlobHost.SuppressView = false;

                PX.FactoryDataChanged -= OnFactoryDataChanged;

                // The nest job's lifetime ends with the wizard; after unloading, mNestJob reads as
                // null.
                mNestJob?.Dispose();
                mNestJob = null;

                StopProgress();
            };


            // Parts added later get their transition check wired to CanApply; mParts is empty
            // here, so no existing item is missed.
            mParts.CollectionChanged += OnPartsCollectionChange;
        }

        /// <summary>
        /// Only Add actions are handled; removed or replaced items keep whatever callback they
        /// already had.
        /// </summary>
        void OnPartsCollectionChange(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                e.NewItems!.OfType<PartVM>().ForEach(x =>
                {
                    x.CanApplyTransitionCB = CanApply;
                });
            }
        }

        #region NESTING
        //--------------------------------------------------------------------------------------------
        protected List<NestSheetVM> SheetVMs = new();
        /// <summary>
        /// Rebuilt by LoadSheets on every call: its children are cleared, then the search bar and
        /// the sheet table are docked to the top.
        /// </summary>
        protected DockPanel SheetDataPanel = new();

        protected readonly ObservableCollection<PartVM> mParts = new();
        protected readonly ObservableCollection<MacVM> mMachines = new();
        protected readonly ObservableCollection<NestSheet> mSheets = new();
        /// <summary>
        /// Parts whose QtyNested rises and falls as nest results are added or deleted, matched by
        /// JobItemID.
        /// </summary>
        protected readonly ObservableCollection<PartVM> mPartsTodo = new();
        /// <summary>
        /// Layouts shown to the user; the count drives SaveResults progress and decides which
        /// rename commands are mounted.
        /// </summary>
        protected readonly ObservableCollection<LytVM> mResults = new ObservableCollection<LytVM>();

        /// <summary>
        /// Null while SheetList is not yet created or has no ItemsSource; otherwise the sheets of
        /// the SheetVM rows whose IsPicked is set.
        /// </summary>
        protected IEnumerable<Sheet>? SelectedSheets => SheetList?.ItemsSource
            ?.OfType<SheetVM>()
            .Where(x => x.IsPicked)
            .Select(x => x.Item);

        /// <summary>
        /// When false, results added afterwards get no DeleteCB, so they cannot be removed from the
        /// list.
        /// </summary>
        protected bool mCanDeleteResults = true;
        protected IProgressMeter? mMeter;
        /// <summary>
        /// Read with a null-forgiving operator in UpdateMachineWorkStatus, so it is expected to be
        /// set before machine statuses are refreshed.
        /// </summary>
        protected IList<PartVM>? mActiveParts;

        /// <summary>
        /// Internal transitions are refused. Creating prints is allowed only when none of the items
        /// has an active layout; any other transition is allowed unless its ID is in
        /// sSuppressedCmds.
        /// </summary>
        protected virtual bool CanApply(TArgs args)
        {
            if (args.Transition.Flags.HasFlag(TFlag.Internal)) return false;

            return args.TId switch
            {
                T.NestCmdCreatePrints => EntityUtils.GetActiveLayouts(args.Items.Select(x => x.ID)).IsBlank(),

                _ => !sSuppressedCmds.Contains(args.TId)
            };
        }

        /// <summary>
        /// Returns true when a command is fully handled here; unmatched commands and an uncancelled
        /// Cancel fall through to the base wizard.
        /// </summary>
        protected override bool OnCommand(ECmd cmd, object[] args)
        {
            switch (cmd)
            {
                case ECmd.Cancel: if (StopProgress()) return true; break;
                case ECmd.ToggleRawMaterialFilter:                         
                    {
                        // Material preselection happens once per wizard, and only while on the
                        // machine-and-material step with at least one sheet loaded.
                        if (!mRMPageSelectedOnce)
                        {
                            if (mWizard?.Current == EGTag.SelectMachineAndMaterial && !mSheets.IsBlank())
                            {
                                mRMPageSelectedOnce = true;

                                // Step 1: Count how many sheets we have per material
                                // Step 2: Pick the one based on the maximum number of sheets
                                var s = mSheets
                                    .GroupBy(x => x.RM)
                                    .OrderByDescending(x => x.Count())
                                    .FirstOrDefault();

                                // Step 1: Extrat all materials from possible free sheets                                
                                if (s != null)
                                {
                                    FactoryDlg.SetSelected(RawMaterial.Find(s.Key));
                                }
                                else if (!mMachines.IsBlank())
                                {
                                    // Step 2: Extract from picked material
                                    var rm = mMachines.SelectMany(x => x.Selected).Select(x => x.RM).FirstOrDefault();
                                    if (!rm.IsBlank()) 
                                        FactoryDlg.SetSelected(RawMaterial.Find(rm));
                                }
                            }
                        }
                        // Returns false without calling the base handler, so the toggle is
                        // reported as not handled here.
                        return false;
                    }
                // Puts every result into name-edit mode, and MountUnmount then swaps the toolbar
                // so only CancelRenameNest is offered.
                case ECmd.RenameNest:
                    
                    mResults.ForEach(x =>
                    { 
                        x.EditName = true; 
                        x.Refresh(); 
                    });
                    MountUnmount();
                    break;

                // Leaves name-edit mode on every result, and MountUnmount restores Cancel and
                // RenameNest.
                case ECmd.CancelRenameNest:
                    mResults.ForEach(x =>
                    {
                        x.EditName = false;
                        x.Refresh();
                    });
                    MountUnmount();
                    break;

                // A T value cast into the ECmd range; subclasses decide the outcome through
                // OpenNestJob, which returns false by default.
                case (ECmd)T.OpenNestJob: return OpenNestJob();
            }

            return base.OnCommand(cmd, args);
        }


        protected override async Task<bool> OnNextStep(EGTag to, bool apply)
        {
            switch (to)
            {
                case EGTag.SaveResults:
                    // Saving is refused when there is nothing to save or a nesting run still has
                    // its progress meter open.
                    if (mResults.Count == 0 || (mMeter?.IsOpen ?? false)) return false;

                    mWizard.StepProgressSize = 1;

                    // With apply false the step only checks that moving on is allowed, after
                    // resetting the progress size to 1.
                    if (!apply) return true;

                    // With 3 results the size is 4: one ReportOne right after SaveResults plus one
                    // per NestSaved event.
                    mWizard.StepProgressSize = mResults.Count + 1; // We add one for the first step which is printing job itself
                    mNestJob.NestSaved += (a) => { mWizard.ReportOne(); };
                    mNestJob.SaveResults();
                    mWizard.ReportOne();

                    // Clearing DeleteCB after saving stops saved layouts from being removed.
                    mResults.ForEach(x =>
                    {
                        x.DeleteCB = null;
                        x.Refresh();
                    });
                    return true;
                case EGTag.SelectMachineAndMaterial:
                    // Machines must be loaded first because LoadSheets builds its
                    // material-to-machine map from their picks; LoadSheets also creates SheetList
                    // on first use, before the widget attaches to it.
                    if (!apply) return true;
                    LoadMachines();

                    LoadSheets();
                    SheetSelectionWidget.Attach(SheetList);
                    break;
            }

            return await base.OnNextStep(to, apply);
        }
        /// <summary>
        /// Going back to machine selection re-enables every machine row so the choice can be
        /// changed again.
        /// </summary>
        protected override bool OnPrevStep(EGTag to)
        {
            if (to == EGTag.SelectMachineAndMaterial)
            {
                mMachines.ForEach(x => x.IsEnabled = true);
            }

            return base.OnPrevStep(to);
        }




        protected virtual void OnFactoryDataChanged(EFactoryData data, object? sender, object? args) { }
        protected virtual void OnNestResultsAdded(IEnumerable<Nest> res)
        {
            if (mMeter.IsCancelled()) return;

            res.NestedQty().ForEach(x =>
            {
                var p = mPartsTodo.FirstOrDefault(y => y.JobItemID == x.Item1);
                if (p is not null)
                {
                    p.QtyNested += x.Item2 - (p.JobItemStatus?.InCutQ ?? 0);
                    p.Refresh();
                }
            });

            // add them to master list
            mResults.AddRange(res.Select(x => new LytVM(x) { DeleteCB = mCanDeleteResults ? DeleteNestedResult : null }));

            // One progress tick per batch of results.
            mWizard.ReportOne();
        }
        protected virtual bool OpenNestJob() => false;


        /// <summary>
        /// Zeroes nested quantities and drops all results; mMeter is only forgotten here, not
        /// disposed or cancelled.
        /// </summary>
        protected void ResetNestResults()
        {
            mPartsTodo.ForEach(x => { x.QtyNested = 0; x.Refresh(); });
            mResults.Clear();
            mMeter = null;
        }

        // Fills the machine list of the SelectMachineAndMaterial step; a raw material can be
        // picked on one machine only.
        protected void LoadMachines()
        {
            // Machines must exist before unique picking is enabled across them and before their
            // work status is computed.
            AddAvailableMachines();
            MacVM.EnableUniqueOptionPicking(mMachines);
            UpdateMachineWorkStatus();
        }

        /// <summary>
        /// Clears earlier entries, then lists only cutting machines, each with an empty plannable
        /// list.
        /// </summary>
        protected virtual void AddAvailableMachines()
        {
            mMachines.Clear();

            IEnumerable<MacVM> cuttingMachines = Machine.Available.Where(x => x is CutMachine).Select(x => new MacVM(x, new Plannable[] { }));
            mMachines.AddRange(cuttingMachines);
        }

        /// <summary>
        /// Disposes any earlier meter before requesting a new one; when the hub returns null
        /// nothing is configured and null is returned.
        /// </summary>
        protected IProgressMeter? StartProgress()
        {
            mMeter?.Dispose();
            mMeter = Hub.SetProgress(null);
            if (mMeter != null)
            {
                mMeter.IsIndeterminate = true;
                mMeter.Cancellable = true;
                mMeter.Value = 1;
                mMeter.IsOpen = true;
                // OnOperationStopped watches this meter so pending wizard progress is drained
                // after a cancel.
                mMeter.PropertyChanged += OnOperationStopped;
            }

            return mMeter;
        }
        /// <summary>
        /// Acts only after a cancellation and only on an IsOpen change; it unsubscribes itself,
        /// calls ReportOne until that returns false so the step progress completes, then
        /// revalidates commands.
        /// </summary>
        void OnOperationStopped(object? sender, PropertyChangedEventArgs e)
        {
            if (!mMeter.IsCancelled()) return;

            if (e.PropertyName == nameof(IProgressMeter.IsOpen))
            {
                mMeter!.PropertyChanged -= OnOperationStopped;
                while (mWizard.ReportOne()) ;

                CmdRouter.Revalidate();
            }
        }
        /// <summary>
        /// When the meter cannot be cancelled, commands are revalidated and false is returned;
        /// otherwise returns the result of Cancel(true), or false when there is no meter.
        /// </summary>
        protected bool StopProgress()
        {
            if (!mMeter.CanCancel())
            {
                CmdRouter.Revalidate();
                return false;
            }

            return mMeter?.Cancel(true) ?? false;
        }


        protected void LoadSheets()
        {
            // This dict maps raw material to data we get from the machines
            var machineroles = mMachines
                .SelectMany(x => x.Selected.Select(a => a.RM).Distinct().Select(y => (y, x.Mac as CutMachine)))
                .ToDict(x => x.Item1, x => x.Item2);

            var rms = machineroles.Keys.ToList();
            mSheets.Clear();
            // Keeps only sheets in stock, ordered by their material's position in rms, then
            // remnants before full sheets, then by descending height.
            var sheets = Sheet.GetAll(rms)
                .Where(x => x.Qty > 0)
                .OrderBy(x => rms.IndexOf(x.RM))
                .ThenByDescending(x => x.IsRemnant())
                .ThenByDescending(x => x.Height);

            mSheets.AddRange(sheets.GetNestSheets(machineroles));
            mSheets.DoUpdateUncommitedQty();

            // The list control is created once and reused; later calls only replace its items.
            if (SheetList == null)
            {
                SheetList = ItemTemplates.MakeList<SheetVM, FactoryDlg.SheetTile>().SetWrapPanel().GroupBy("RM");
                SheetList.SelectionMode = SelectionMode.Extended;
            }

            SheetVMs.Clear();
            SheetDataPanel.Children.Clear();

            SheetVMs.AddRange(mSheets.Select(x => new NestSheetVM(x)));
            var pane_search = new StackPanel { Orientation = Orientation.Horizontal }.SetMargin(0, 0, 0, 4);
            FocusManager.SetIsFocusScope(pane_search, true);

            var label = UI.MakeLabel(XLator.XL(Str.Rack));
            pane_search.Add(label.SetMargin(2, 0, 4, 0));

            var filterby = UI.MakeCombo<ESheetFilter>()
                .SetWidth(130).SetHeight(24);
            label.Target = filterby;

            filterby.SelectedIndex = (int)sFilter;
            pane_search.Add(filterby);


            // search bar
            var searchBox = new PXSearchBox
            {
                MinWidth = 200,
                BorderThickness = Geo.Thk(1),
                Height = 24,
                Margin = new Thickness(5, 0, 5, 0),
                Background = FBrush.CtrlBgrd
            };

            searchBox.TextBox.PromptText = XLator.XL(Str.PlaceSearchHere);
            searchBox.TextBox.TextChanged += (a, b) =>
            {
                mNestSheetData.SearchText = searchBox.Text.Trim();
            };

            pane_search.Add(searchBox);

            // The table data is rebuilt on every call with the current rows and machine map,
            // starting from the filter remembered in sFilter.
            mNestSheetData = new NestSheetData(SheetVMs, false, true, machineroles) { Filter = sFilter };
            var table = new PXTable(mNestSheetData);

            SheetList.ItemsSource = SheetVMs;

            SheetDataPanel.Add(pane_search, Dock.Top);
            SheetDataPanel.Add(table, Dock.Top);

            Push(SheetDataPanel, Str.Sheets, mSheets.Count);

            // Writes the choice back to sFilter, which is static, so the next LoadSheets and other
            // wizard instances start from it.
            filterby.SelectionChanged += (s, e) =>
            {
                sFilter = (ESheetFilter)filterby.SelectedIndex;
                mNestSheetData.Filter = sFilter;
            };

            // The previous call's handler is detached first so repeated LoadSheets calls do not
            // stack handlers bound to old tables and search boxes.
            if (mSheetKeyHandler != null) KeyPressed -= mSheetKeyHandler;
            mSheetKeyHandler = SearchStuff;
            KeyPressed += mSheetKeyHandler;

            // F2 toggles picking of all rows, Ctrl+F focuses the search box, and Enter in a
            // non-empty, focused search box clears it; returning true marks the key as handled.
            bool SearchStuff(Key key)
            {
                if (key == Key.F2)
                {
                    table.AllRowsPicked = !table.AllRowsPicked;
                    return true;
                }

                if (key == Key.F && UI.CtrlPressed)
                {
                    searchBox.TextBox.Focus();
                    Keyboard.Focus(searchBox.TextBox);
                    return true;
                }

                if (key == Key.Enter && searchBox.Text.Length > 0 && Keyboard.FocusedElement == searchBox.TextBox)
                {
                    searchBox.Text = "";
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Reacts only to IsPicked changes: sheets are reloaded for the new material map,
        /// subclasses are notified, then every machine's status is refreshed.
        /// </summary>
        protected void OnMCMaterialPicked(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ItemVM.IsPicked))
            {
                LoadSheets();
                MCSelectionChanged();
                UpdateMachineWorkStatus();
            }
        }

        protected virtual void MCSelectionChanged() { }
        /// <summary>
        /// Ignores arguments that are not LytVM. The layout is removed from the displayed list and
        /// from the nest job so saving skips it, then part quantities are reverted: with 5 nested
        /// and InCutQ 2, QtyNested drops by 3.
        /// </summary>
        protected virtual void DeleteNestedResult(object obj)
        {
            if (!(obj is LytVM vm)) return;

            // Remove from our local nest results list
            mResults.RemoveIf(x => x == vm);

            // Remove from our dradetor nest job so that it is not saved
            var n = mNestJob.Nests.FirstOrDefault(x => x.L == vm.Item);
            mNestJob.RemoveResult(n);

            n.NestedQty().ForEach(x =>
            {
                var p = mPartsTodo.FirstOrDefault(y => y.JobItemID == x.Item1);
                if (p is not null)
                {
                    // This subtracts the nested quantity with the same InCutQ adjustment that
                    // is applied when results are added.
                    p.QtyNested -= x.Item2 - (p.JobItemStatus?.InCutQ ?? 0);
                    p.Refresh();
                }
            });


            // Only the first picked machine is refreshed here, not every machine.
            UpdateMachineWorkStatus(mMachines.Where(x => x.IsPicked).FirstOrDefault());
        }
        /// <summary>
        /// Given a machine, only that one is updated; given null, every machine gets its work
        /// status from mActiveParts and its runtime from mResults.
        /// </summary>
        protected void UpdateMachineWorkStatus(MacVM? mac = null)
        {
            void Do(MacVM x)
            {
                x.UpdateWorkStatus(mActiveParts!);
                x.UpdateRuntime(mResults);
            }

            if (mac != null)
            {
                Do(mac);
                return;
            }

            mMachines.ForEach(Do);
        }

        protected NestSheetData mNestSheetData;
        /// <summary>
        /// Static, so the chosen sheet filter is shared by all wizard instances.
        /// </summary>
        [PStatic] static ESheetFilter sFilter;
        #endregion

        /// <summary>
        /// Subclasses supply the nest activity that results are collected in and saved through.
        /// </summary>
        protected abstract NestActivity? CreateNestJob();

        protected NestActivity? mNestJob;
        protected ListBox? MachineList;
        protected ListBox? SheetList;
        bool mRMPageSelectedOnce;
        /// <summary>
        /// Holds the currently subscribed sheet key handler so LoadSheets can detach it before
        /// adding a new one.
        /// </summary>
        Func<Key, bool>? mSheetKeyHandler;

        /// <summary>
        /// With no results both rename commands are removed; while any result is being renamed
        /// Cancel and RenameNest give way to CancelRenameNest; otherwise Cancel and RenameNest are
        /// offered.
        /// </summary>
        protected void MountUnmount()
        {
            if (mResults.Count == 0)
            {
                RemoveCmd(ECmd.RenameNest);
                RemoveCmd(ECmd.CancelRenameNest);

                return;
            }

            if (mResults.Any(x => x.EditName == true))
            {
                RemoveCmd(ECmd.RenameNest);
                RemoveCmd(ECmd.Cancel);
                AddCmd(ECmd.CancelRenameNest);
            }
            else
            {
                RemoveCmd(ECmd.CancelRenameNest);
                AddCmd(ECmd.Cancel);
                AddCmd(ECmd.RenameNest);
            }
        }
        /// <summary>
        /// A null list is ignored; each layout is marked NoReload and given act as its delete
        /// callback, and a null act disables deletion.
        /// </summary>
        protected static void SetEditMode(IEnumerable<LytVM>? lyts, Action<object?>? act)
        {
            lyts?.ForEach(x =>
            {
                x.NoReload = true;
                x.DeleteCB = act;
                x.Refresh();
            });
        }

        /// <summary>
        /// Refreshes the machine's status first, then subscribes so later IsPicked changes reload
        /// the sheets.
        /// </summary>
        void AttachMachine(MacVM x)
        {
            UpdateMachineWorkStatus(x);
            x.PropertyChanged += OnMCMaterialPicked;
        }
    }
}
