/*
 * Shows one job in a details pane: its parts and layouts sit in two list boxes split inside a
 * grid, with a title line and a key/value property summary. SetJob is the entry point. It unhooks
 * property-change handlers from the previous job, binds both lists to the new job's Parts and
 * Lyts, arranges the grid and builds the title. It then re-hooks the handlers and refills the
 * summary through FillDetails. OnInitialized must run before SetJob, because it creates the panes
 * and lists that SetJob binds. Selection in either list goes through the Selected property, and
 * the command, simulation, arrow-key and Enter handlers all act on that value.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dradetor {
internal class JobDetails : ItemDetails {

    #region Fields
    /// <summary>
    /// Set only while the delayed refresh body runs, so a Refresh triggered from inside that body
    /// is dropped; calls made before the delay fires are not blocked by it.
    /// </summary>
    bool                                        mRefreshing                             =   false;
    JobVM                                       mJob                                    =   null;
    /// <summary>
    /// Default command set. SetJob resets mCmds to it, and RefreshCmds builds a new array from it,
    /// so this shared array itself is never extended.
    /// </summary>
    static readonly ECmd[]                      sCmds                                   =   [ECmd.Seafile, ECmd.Edit];
    ECmd[]                                      mCmds                                   =   sCmds;

    /// <summary>
    /// Built lazily on the first SetJob and reused for every later job.
    /// </summary>
    Grid                                        mGrid                                   =   null;
    Border                                      mLytPane                                =   null;
    Border                                      mPartPane                               =   null;
    ListBox                                     mPartList                               =   null;
    ListBox                                     mLytList                                =   null;
    #endregion
    #region CTOR/DTOR
    /// <summary>
    /// create job details viewer
    /// </summary>
    /// <param name="owner"></param>
    public JobDetails(JobsPage owner) : base(owner) { }
    #endregion

    #region Overridables (base)
    [Shortcut(Key.F5)]
    public override void                        Refresh                                 () {
        if (mRefreshing == true) return;
        // The work runs after a 100 ms delay. Errors from mJob.Refresh are swallowed so SetJob
        // still rebuilds the view from the job's current state, and the finally clears the flag
        // even if SetJob throws.
        Act.Delay(() => { try {
            mRefreshing  = true;
            try { mJob.Refresh(); } catch { }
            SetJob(mJob);
        } finally { mRefreshing = false; } }, 100, int.MaxValue, true);
    }
    /// <summary>
    /// set new item as selected for details viewer
    /// </summary>
    /// <param name="vm"></param>
    public override void                        Set                                     (IVModel vm) {
        // The as-cast gives null for any model that is not a JobVM, and SetJob then returns
        // without touching the view.
        SetJob(vm as JobVM);
    }
    /// <summary>
    /// set job to view
    /// </summary>
    /// <param name="job">job to view</param>
    public void                                 SetJob                                  (JobVM job) {
        if (job           == null       )       { return; }
        // A job without an item is never shown: the job's list is asked to GoTo(1), and unless
        // that returns true a Hide command is issued.
        if (job.Item == null) { if (job.List?.GoTo(1) != true) PX.IssueCmd(ECmd.Hide); return; } 
        base.Set(job);
        #region REMOVE HANDLERS
        if (mJob != null) {
            // Switching to a different job first unmounts an open simulation. Handlers are removed
            // before mJob is replaced, so the old job no longer calls into this viewer.
            if (IsSimOpen && mJob != job) MountSim(false);
            // REMOVE PROPERTY NOTIFICATION
            ((Bag)mJob).PropertyChanged      -=                OnItemUpdated;
            mJob.Lyts.ForEach(x => ((Bag)x).PropertyChanged  -=  OnLytsUpdated);
        }
        #endregion
        #region SET CONTENT
        // The content is detached while the interface is rebuilt and attached again once the grid
        // is ready.
        mContent.Child =   null;
        mJob          =   job;        // set current job
        SetTitle("");
        #region SETUP INTERFACE
        mCmds         =   sCmds;
        mPartList.ItemsSource         =   job.Parts;
        ((JobItems)job.Parts).Watch                                     (this);
        mLytList.ItemsSource          =   job.Lyts;
        // The 0.4 split ratio and the key string are used only when the grid is first created.
        if (mGrid == null) mGrid       =  UI.MakeGridWithSplitter(mPartPane, mLytPane, "DradetorApp.JobDetails.PartsAndLyts", .4, false);
        var lyts = mJob.Lyts;
        // Pane sizes are rearranged only when no pane is maximized or the grid is empty. A job
        // with no layouts gets the part pane maximized; otherwise both panes are restored and the
        // layouts are watched. Commands are refreshed only in this branch.
        if (mMaximizedPane == null || mGrid.Children.Count == 0) {
            if (lyts.Count == 0) UI.MaximizeElem(mGrid, mPartPane);
            else { UI.RestoreElem(mGrid, mPartPane); UI.RestoreElem(mGrid, mLytPane); ((Layouts)lyts).Watch(this); }
            RefreshCmds();
        }
        #endregion
        mContent.Child             =   mGrid;
        // The counted part is wrapped in backticks. For example, a job whose items have quantities
        // 5 and 7 gets a pieces count of 12. Parts.Count counts the job's part models, not
        // distinct part numbers.
        string title    = XLator.XL(Str.UI_ItemDetails_Job, mJob.Item.JobNumber) 
            + "`, " + XLator.XL(Str.UI_ItemDetails_Parts, Parts.Count)
            + ", " + XLator.XL(Str.UI_ItemDetails_Pcs, mJob.Item.Items.Sum(x => x.Qty));
        // Layout and sheet counts are appended only when layouts exist; sheets are the sum of each
        // layout's Copies, so copies of 2 and 3 give 5.
        if (lyts.Count > 0) title += ", " + XLator.XL(Str.UI_ItemDetails_Lyts, lyts.Count) + ", " + XLator.XL(Str.UI_Sheets, lyts.Sum(x => x.Item.Copies));
        title += "`";
        SetTitle(title);
        #endregion
        #region RESTORE HANDLERS
        ((Bag)mJob).PropertyChanged      +=                OnItemUpdated;     // ADD PROPERTY NOTIFICATION
        // Only the layouts present at this moment are subscribed; a layout added later gets a
        // handler on the next SetJob.
        mJob.Lyts.ForEach(x => ((Bag)x).PropertyChanged  +=  OnLytsUpdated);    // ADD PROPERTY NOTIFICATION
        #endregion
        FillDetails();
     }
    public override void ResizePane(FrameworkElement pane, EPaneSize size) {
        // The grid is maximized or restored only when the job has layouts; otherwise it keeps the
        // arrangement SetJob chose. mJob must already be set.
        if (!mJob.Lyts.IsBlank()) {
            if (size == EPaneSize.Maximized)    UI.MaximizeElem(mGrid, pane);
            else                                UI.RestoreElem(mGrid, pane);
        }
        base.ResizePane(pane, size);
    }
    #endregion

    #region Methods
    protected void                              OnLytsUpdated                           (object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Only package-name changes matter here, because they alter the package section of the
        // summary; the refill is deferred by 10 ms.
        if (e.PropertyName == "PkgName") Act.Delay(RefreshDetails, 10, int.MaxValue, true);
    }
    void                                        RefreshDetails                          () => FillDetails();
    void                                        FillDetails                             () {
        var job = mJob.Item ;
        // The summary is rebuilt from scratch on every call, so the order of the Add calls below
        // is the display order.
        mKVP.Clear();
        var decimals = PX.Env.UIDecimals;
        mKVP.Add(Str.UI_ItemProps_JobNr, job.JobNumber);
        mKVP.Add(Str.UI_ItemProps_JobRef, job.JobRef);
        if (!job.Customer.IsBlank()) mKVP.Add(Str.UI_ItemProps_Customer, job.Customer);
        if (!job.JobComments.IsBlank()) mKVP.Add(Str.UI_ItemProps_Comments, job.JobComments);
        mKVP.Add(Str.UI_ItemProps_Created, job.TSCreated.TSToDT().XL());
        mKVP.Add(Str.UI_ItemProps_Author, job.AuthorName);
        var dMin = job.Items.Min(x => x.DueDate);
        var dMax = job.Items.Max(x => x.DueDate);
        // Equal earliest and latest due dates give one Date entry; otherwise From and To entries
        // are shown.
        if (dMin == dMax) mKVP.Add(Str.UI_ItemProps_Date, dMin.DueToDT().XL(false));
        else {
            mKVP.Add(Str.UI_ItemProps_FromDate, dMin.DueToDT().XL(false));
            mKVP.Add(Str.UI_ItemProps_ToDate, dMax.DueToDT().XL(false));
        }
        // Parts are distinct (PartID, PartRevision) pairs. Items for A rev 1, A rev 1 and A rev 2
        // give 2 parts and 3 items.
        mKVP.Add(Str.UI_ItemProps_NrParts, job.Items.Select(x => (x.PartID, x.PartRevision)).Distinct().Count());
        mKVP.Add(Str.UI_ItemProps_NrItems, job.Items.Count);
        mKVP.Add(Str.UI_ItemProps_NrPcs, job.Items.Sum(x => x.Qty));
        if (mJob.Item.GetFlag(EFlag.Locked)) mKVP.Add(Str.UI_Locked, Str.Yes);
        // add group info on parts
        mKVP.BeginGroup(Str.UI_ItemProps_Parts);
        mKVP.AddHeaderInfo(XLator.XL(Str.UI_Job_NrGrpQty, job.Items.Count,
            job.Items.Sum(x => x.Qty)));
        // Part models are grouped by Item.RM, and each row shows the group's count and its summed
        // Qty.
        foreach (var grp in mJob.Parts.GroupBy(x => x.Item.RM))
            mKVP.Add(grp.Key, XLator.XL(Str.UI_Job_PartGrpQty, grp.Count(), 
                grp.Sum(y => y.Qty)), -1);
        // add layout summary
        var t = mJob.GetNestSummaries();
        // Item1 holds the per-sheet-size summaries and Item2/Item3 feed the header. The whole
        // sheet section, process time included, appears only when Item1 has entries.
        if (!t.Item1.IsBlank()) {
            mKVP.AddHeaderInfo(XLator.XL(Str.UI_Job_NrSheets, t.Item2, t.Item3));
            t.Item1.ForEach(x => mKVP.Add(x.SheetSize, XLator.XL(Str.UI_PartQty, x.SheetQty, x.PartQty), -1));
            // add process time
            mKVP.Add(Str.UI_ItemProps_ProcessTime, UI.GetConverter(ESemantics.Time).
                Convert(mJob.TotalProcessTime, null, null));
        }
        AddPackageDetails();
        mKVP.AddWorksteps(mJob.Parts);
    }
    void                                        AddPackageDetails                       () {
        var lyts = mJob.Lyts;
        // Layouts without a package name are ignored. Layouts L1 (package P, 2 copies), L2 (P, 3
        // copies) and L3 (no package) give one package, 2 nests and 5 sheets.
        if (lyts.IsBlank() == true) return;
        int totalNest = 0, totalSheets = 0;
        // The grouping is a lazy query, so it is evaluated again by each IsBlank, ForEach and
        // Count below.
        var packages = lyts.Where(x => !x.PkgName.IsBlank()).GroupBy(x => x.PkgName);
        if (packages.IsBlank() == true) return;
        packages.ForEach(x => { 
            totalNest += x.Count(); 
            totalSheets += x.Sum(x => x.Copies);
        });
        mKVP.AddHeaderInfo($"{XLator.XL(Str.UI_ItemProps_NrPackages, packages.Count(), totalNest, totalSheets)}");
        packages.ForEach(x => {
            // A package row is drawn with the selection brush when the selected layout belongs to
            // it, matched by name ignoring case. CurFgrd is reset after each row so the colour
            // does not carry over.
            if (Selected is LytVM lvm && x.Any(a => a.Item.Name.EqualsIC(lvm.Item.Name)))
                mKVP.CurFgrd = FBrush.DarkSelectionBrush;
            mKVP.Add(x.Key.GetNameWOExtn(), x.Select(y => y.Item.Name.GetNameWOExtn()).ToCSV(),-1);
            mKVP.CurFgrd = null;
        });
    }
    IList<PartVM>                               Parts                                   => mJob?.Parts;
    IList<LytVM>                                Lyts                                    => mJob?.Lyts;
    /// <summary>
    /// The setter writes the same value to the job's selection and to Hub.Active, keeping both in
    /// step.
    /// </summary>
    ITechItem                                   Selected {
        get => (ITechItem)mJob.Selection;
        set { Hub.Active = mJob.Selection = (IVModel)value; }
    }
    /// <summary>
    /// post construction code
    /// </summary>
    /// <param name="e"></param>
    protected override void                     OnInitialized                           (EventArgs e) {
        // Before any SetJob, mJob is null, so Parts and Lyts are null and the lists start unbound.
        base.OnInitialized(e);                                              // base code
        // part list life time
        mPartPane                         =         new();
        mPartList                         =         ItemTemplates.MakeList<JobItem>();
        mPartList.SelectionMode           =         SelectionMode.Extended;
        mPartList.ItemsSource             =         Parts;
        mPartList.SelectionChanged       +=         OnPartSelected;
        mPartPane.Child                   =         mPartList;
        // lyt list life time
        mLytPane                          =         new();
        mLytList                          =         ItemTemplates.MakeList<Layout>();
        mLytList.SelectionMode            =         SelectionMode.Extended;
        mLytList.ItemsSource              =         Lyts;
        mLytPane.Child                    =         mLytList;
        mLytList.SelectionChanged        +=         OnLytSelected;
        // Left and right button-up on list items both go to OnItemClick, which tells the buttons
        // apart.
        mPartList.SetItemEventHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnItemClick));
        mLytList.SetItemEventHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnItemClick));
        mPartList.SetItemEventHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(OnItemClick));
        mLytList.SetItemEventHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(OnItemClick));
        mPartList.SetItemEventHandler(ListBox.MouseDoubleClickEvent, new MouseButtonEventHandler(OnItemDblClick));
        mLytList.SetItemEventHandler(ListBox.MouseDoubleClickEvent, new MouseButtonEventHandler(OnItemDblClick));
        // Highlighting of parts that appear in a layout is enabled only once the layout list has
        // loaded.
        mLytList.Loaded             +=         (a, c) => mPartList.EnablePartsInLayoutHighlight(mLytList);
    }
    void                                        OnItemDblClick                          (object sender, MouseButtonEventArgs e) {
        // Only a left double-click counts; it behaves like Enter and marks the event handled.
        if (e.ChangedButton == MouseButton.Left) { OnEnterPressed(); e.Handled = true; }
    }
    void                                        OnItemClick                             (object sender, MouseButtonEventArgs e) {
        if (e.ChangedButton == MouseButton.Left) {
            // A left click with the global host open pins it and goes to the job after 100 ms,
            // while a right click does so at once. Any click then pushes the current selection to
            // Hub.Active.
            if (GlobHost.IsOpen) Act.Delay(() => { GlobHost.ShowPinned  =   true; 
                mJob.GoTo(0);
            }, 100, int.MaxValue, true);
        }
        else if (e.ChangedButton == MouseButton.Right) mJob.GoTo(0);
        if (Selected != null) Hub.Active = Selected;
    }
    protected override bool                     OnCommand                               (ECmd cmd, object[] args) {
        // Returning false leaves a command unhandled; nothing is handled before the control is
        // loaded.
        if (IsLoaded == false) return false;
        switch (cmd) {
            case ECmd.Simulation:                               // SIMULATION
                if (IsSimOpen == false) {
                    // With the simulation closed, it mounts only when the mode is already
                    // Simulation or something is selected. So a first press with nothing selected
                    // just switches the mode.
                    if (Mode == cmd || Selected != null) MountSim(true);
                    Mode = cmd;
                }
                else MountSim(false);
                return true;
            case ECmd.Details:                                                 // SWITCH TO EDIT MODE
                if (IsSimOpen == false) { Mode = cmd; GoToSelected(); }
                return true;
            case ECmd.Hide: 
                Glob.Kill(false);
                mPartList.UnselectAll();
                mLytList.UnselectAll();
                // Hide always clears both list selections. It is consumed only when it closed a
                // simulation; otherwise it falls through to return false.
                if (IsSimOpen) { MountSim(false); return true; }
                break;
            case ECmd.Undo:
            case ECmd.Redo:
                // The job is reloaded only when no part or layout has a pending name edit, so undo
                // or redo does not discard renames.
                if (mJob.Lyts?.Any(x => x.EditName) != true &&
                    mJob.Parts?.Any(x => x.EditName) != true) mJob.Refresh();
                RefreshCmds();
                return true;
            case ECmd.Refresh:
                // Parts and layouts with pending name edits are renamed together in one RenameVMs
                // operation; with none, the command is still consumed.
                var i  = mJob.Parts.Where(x => x.EditName).OfType<DocVM>();
                var o  =  mJob.Lyts?.Where(x => x.EditName).OfType<DocVM>();
                var vm  = i.Concat(o).ToArray();
                if (vm.IsBlank()) return true;
                new TArgs(T.RenameVMs, vm).Apply();
                return true;
        }
        return false;
    }
    void                                        RefreshCmds                             () {
        var cmds = mCmds;
        if (mJob.Parts.Any(x => x.EditName) == true ||
            mJob.Lyts?.Any(x => x.EditName) == true) cmds = [.. cmds, ECmd.Refresh];
        MountCmds(cmds, ECmd.Details);
    }
    protected override void                     MountSim                                (bool iMount = true) {
        base.MountSim(iMount);
        // On unmount, focus returns to the list that holds the selection: the layout list for a
        // layout, otherwise the part list.
        if (iMount == false) { var c = mPartList; if (Selected is LytVM) c = mLytList;
            c.FocusItem(Selected, false); c.Items.RefreshView(); }
    }
    void                                        GoToSelected                            () => ItemDetailsNavigator.GoTo(Selected is LytVM ? mLytList : mPartList);
    [Shortcut(Key.Left), Shortcut(Key.Right)]
    bool                                        OnNavigationKeys                        (ShortcutKey key) {
        // Left/Right cycle through selections only while the simulation is open, otherwise the
        // keys pass on.
        if (!IsSimOpen) return false;
        var lst = mLytList;
        var itms = (System.Collections.IList)Lyts;
        if (Selected is PartVM) { itms = (System.Collections.IList)Parts; lst = mPartList; }
        var i = itms.IndexOf(Selected);
        // A selection that is not in the list still consumes the key.
        if (i < 0) return true;
        var j = key.Key == Key.Left ? -1 : 1;
        // Adding Count before the modulo lets the index wrap in both directions: with 4 items,
        // Left from 0 gives (0+4-1)%4 = 3, and Right from 3 gives (3+4+1)%4 = 0.
        lst.SelectedItem = Selected = (ITechItem)itms[(i + itms.Count + j) % itms.Count];
        Selected.MountSim(mPane);
        SetTitle(Selected.Label);
        return true;
    }
    [Shortcut(Key.A, Modifier = EModifiers.Ctrl)]                                          // SHIFT + CTRL + A works by default in WPF but not CTRL + A
    void                                        SelectAll                               () {
        if (Keyboard.FocusedElement is not ListBoxItem lbi) return;
        // A focused item from the owner's list selects all of that list. A focused item that is
        // the current selection marks every layout or every part as selected, matching its kind.
        if (lbi.DataContext == Owner.ItemList.SelectedValue) Owner.ItemList.SelectAll(); 
        else if (Selected == lbi.DataContext)
            if (Selected is DocVM vm) {
                if (lbi.DataContext is LytVM) Lyts.ForEach(x => x.IsSelected = true);
                else Parts.ForEach(x => x.IsSelected = true);
                vm.IsSelected = true;
            }
    }
    /// <summary>
    /// something is to do when enter gets pressed
    /// </summary>
    [Shortcut(Key.Enter)]
    void OnEnterPressed                         () {
        if (Selected == null) return;            // nothing is selected
        // The action depends on the mode: Simulation mounts the simulation, while Details
        // navigates to the selection unless the pane is minimized.
        if (Mode == ECmd.Simulation) MountSim(true); 
        else if (Mode == ECmd.Details && IsMinimized == false) GoToSelected(); 
    }
    void                                        OnLytSelected                           (object sender, SelectionChangedEventArgs e) {
        if (mLytList.SelectedItem == null) return;
        Selected        =   mLytList.SelectedItem as LytVM;
        // update detail if different job is showing
        if (Selected is LytVM) Act.Delay(RefreshDetails, 10, int.MaxValue, true);
    }
    void                                        OnPartSelected                          (object sender, SelectionChangedEventArgs e) {
        if (mPartList.SelectedItem == null) return;
        Selected  =   mPartList.SelectedItem as PartVM;
    }
    #endregion
}}
