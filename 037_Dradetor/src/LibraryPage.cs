/*
 * Shows the Part library as a list page that switches between a plain parts view and an assembly
 * view, each with its own command bar. Refresh dispatches on Mode. ReloadParts builds a filtered
 * Part query, adds the selected assembly as a filter in assembly mode, and swaps in a new Parts
 * source. OnPartsLoaded then links the items back to the page and picks the list template. The
 * part details panel, assembly tree and layout pane are pushed on and popped from VS as the
 * selection changes. ApplyContext narrows filter choices using the database and the part on show,
 * and the report members supply columns and rows for CSV export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Dradetor.Controls;
using Dradetor;
using Flux;
using Flux.UC;
using XFrame;
using static _T;

namespace Dradetor {
    /// <summary>
    /// List page over Part entities; mPartDetails, mAssyTree and mLytPane are non-null only while
    /// their panel has been created for the current mode.
    /// </summary>
    [PStatic]
    class LibraryPage: ItemsPanel {

        /// <summary>
        /// Field names that IsExtended reports as extended columns.
        /// </summary>
        static readonly Str[] sExColumns = new[] { _.Program };
        /// <summary>
        /// Column order of the tooling report; AllFields picks these by FName, and any not found
        /// among the printable columns is dropped.
        /// </summary>
        static readonly Str[] sToolingColumns = new[] { _.Status, _.Process, _.ErrorCode };
        /// <summary>
        /// Indexed by SelectedRep: Item1 gives the default fields, Item2 the required fields, so
        /// index 0 pairs with PartsCSV and 1 with ToolingCSV, the order Reports returns.
        /// </summary>
        static readonly (string, string)[] sDefaultFields = new[] { (_.PartName, _.PartName), (PartXT.Configure, _.PartName + "," + _.PartTimestamp) };

        /// <summary>
        /// mActiveTemplate starts as mAType so OnPartsLoaded calls SetListTemplate only when the
        /// template actually has to change.
        /// </summary>
        public LibraryPage() : base(typeof(Part)) {
            RefreshOnSettingsUpdate = true;
            mActiveTemplate = mAType;
        }

        [Shortcut(Key.F5)]
        public override void Refresh() {
            // In parts mode with details open, the list is reloaded and the selection restored; if
            // the shown part is gone, e.g. index 4 of five parts with four left, Count 4 is not
            // above 4, so GoTo(1) runs, and with no parts a search is issued.
            base.Refresh();
            if (Mode == ECmd.ShowParts) {
                if (VS.Contains(mPartDetails)) {
                    // Read before ReloadParts, which replaces the items source and so loses the
                    // selection.
                    int index = ItemList.SelectedIndex; //save for refresh
                    ReloadParts();
                    mPartDetails.SimPart.Refresh();
                    if (mPartDetails.SimPart.Item == null) {
                        if (mParts.Count > index)
                            ItemList.SelectedIndex = index;
                        else if (mParts.Count > 0)
                            GoTo(1);
                        else
                            PX.IssueCmd(ECmd.Search);
                        // Returning here skips the command bar check at the end.
                        return;
                    } else {
                        mPartDetails.Refresh();
                    }
                } else {
                    ShowParts();
                }
            } else if (Mode == ECmd.ShowAssemblies) {
                // Without the kitting licence, assembly mode is left for parts mode and the
                // command bar is rebuilt.
                if (!Lic.Kitting) {
                    RefreshCmds();
                    Mode = ECmd.ShowParts;
                    return;
                } else
                    ShowAssemblies();
            }
            // mCurrentCmd holds the mode the bar was last mounted for, so the bar is rebuilt only
            // when the mode differs.
            if (mCurrentCmd != Mode)
                RefreshCmds();
        }

        // The command bar of the page's mode: parts or assemblies (assemblies with the kitting
        // licence only), the list commands, and Rename while fetched parts have edited names.
        void RefreshCmds() {
            mCurrentCmd = Mode;
            var cmds = new List<ECmd> { ECmd.ShowParts };
            if (Lic.Kitting)
                cmds.Add(ECmd.ShowAssemblies);
            cmds.AddRange([ECmd.SearchToggle, ECmd.ListFilter, ECmd.RefreshList, ECmd.ExportCSV, ECmd.EditSelected, ECmd.Properties, ECmd.ListSelectionAction]);
            // The == true test treats a missing list as having no renamed parts.
            if (mParts?.Fetched.Any(x => x.EditName) == true)
                cmds.Add(ECmd.Rename);
            MountCmds(cmds.ToArray(), Mode);
        }

        /// <summary>
        /// Acts only while details are visible; after dropping the panel, Refresh takes its parts
        /// path with no details.
        /// </summary>
        internal void ResetView() {
            if (mPartDetails?.IsVisible == true) {
                VS.Pop(mPartDetails);
                mPartDetails = null;
                Refresh();
            }
        }

        //FILTER
        public override IEnumerable<Filter.Choice> ApplyContext(IEnumerable<Filter.Choice> choices) {
            // State choices stay included if switched on or if the state occurs among stored
            // parts.
            if (SearchField.Name == _.StateID) {
                var states = GetStates(P.Part);
                choices.ForEach(x => x.Included = x.IsOn || states.Contains((S)x.Obj));
            }
            // The ternary binds after &&, so a choice that is on or is not an E stays included,
            // and other E choices are included only if in errs; an empty errs leaves all choices
            // untouched.
            if (SearchField.Name == _.ErrorCode.ToString()) {
                var errs = GetErrorCodes(AuType.Get(mAType).Table.Profile);
                if (errs.Any())
                    choices.ForEach(x => x.Included = !x.IsOn && x.Obj is E e ? errs.Contains(e) : true);
            }
            // Error code choices are narrowed to the distinct codes, at most 50, found among the
            // newest 10000 toolings, limited to the ticked statuses and machines.
            if (SearchField.Name == _.ToolingStatus) {
                var tstates = choices.Where(x => x.IsOn && x.IsToolingState()).Select(x => x.Obj).ToArray();
                var machs = choices.Where(x => x.IsOn && x.Tag == EChoice.Zero && !(x.Obj is E)).Select(x => x.Obj).ToArray();
                var errQ = new QueryBuilder($"SELECT DISTINCT TOP 50 {_.ErrorCode} FROM (SELECT TOP 10000 {_.ErrorCode} FROM {_.Toolings}");
                // WHERE is added only when either list has values, and AND only when both do, e.g.
                // one status and two machines give Status IN (...) AND MachineID IN (...).
                if (!(tstates.IsBlank() && machs.IsBlank())) {
                    errQ.Append(" WHERE ");
                    if (!tstates.IsBlank()) {
                        errQ.AppendParams($"{_.Status} IN ({{0}}) ", tstates);
                        if (!machs.IsBlank())
                            errQ.Append(" AND ");
                    }
                    if (!machs.IsBlank()) {
                        errQ.AppendParams($"{_.MachineID} IN ({{0}})", machs);
                    }
                }
                // Closes the subquery opened in the SELECT; ordering by ID descending makes TOP
                // 10000 take the newest rows.
                errQ.Append(" ORDER BY ID DESC) T");
                var errors = DB.QueryCol<E>(errQ);
                // A failed query returning null leaves Included as set above.
                if (errors != null)
                    choices.ForEach(x => x.Included = !x.IsOn && (x.Obj is E e) ? errors.Contains(e) : true);
            }
            // Context marks only apply while the details panel is visible; items maps each object
            // id to its display text.
            if (mPartDetails?.IsVisible != true) return choices;
            var items = new Dictionary<object, string>();
            // Mounts come from the tooling of the simulated bend machine if it has any, else from
            // all bend toolings of the part; a repeated ToolID keeps the last text.
            if (SearchField == sPartBendMounts) {
                var mc = (mPartDetails?.SimPart?.Machine) as BendMachine;
                var tooling = mc == null ? null : mPartDetails.SimPart.Item.Toolings.FirstOrDefault(x => x.MachineID == mc.ID) as BendTooling;
                if (tooling?.Mounts != null)
                    tooling.Mounts.ForEach(bm => items[bm.ToolID] = bm.XL());
                else if (mPartDetails?.SimPart != null) {
                    var mounts = mPartDetails.SimPart.Item.Toolings.OfType<BendTooling>().Where(x => x.Mounts != null).SelectMany(x => x.Mounts).ToList();
                    if (!mounts.IsBlank())
                        mounts.ForEach(x => items[x.ToolID] = x.XL());
                }
            } else if (SearchField == sPartUsedTools) {
                // Used tools are taken from the machine's tooling only when it is a punch;
                // otherwise all cut toolings with used tools are merged.
                var mc = (mPartDetails?.SimPart?.Machine) as CutMachine;
                var tooling = (mc?.IsPunch() == true) ? mPartDetails.SimPart.Item.Toolings.FirstOrDefault(x => x.MachineID == mc.ID) as CutTooling : null;
                if (tooling?.UsedTools != null)
                    tooling.UsedTools.ForEach(x => items[x.ToolID] = x.XL());
                else if (mPartDetails?.SimPart != null) {
                    var default_tools = mPartDetails.SimPart.Item.Toolings.OfType<CutTooling>().Where(x => !x.UsedTools.IsBlank()).SelectMany(x => x.UsedTools).ToList();
                    if (!default_tools.IsBlank())
                        default_tools.ForEach(x => items[x.ToolID] = x.XL());
                }
            } else if (SearchField == sPartFormings) {
                var gs = mPartDetails?.SimPart?.Item.Garnishes;
                if (!gs.IsBlank()) gs.ForEach(x => items[x.GarnishID] = x.XL());
            }
            // With nothing collected, every choice leaves the context; otherwise a choice is in
            // context only if its Obj is a key, and its text lands in _CTXInfo.
            if (items.IsBlank())
                choices.ForEach(x => x.IsInContext = false);
            else
                choices.ForEach(x => x.IsInContext = items.TryGetValue(x.Obj, out x._CTXInfo));

            return choices;
        }//ApplyContext

        /// <summary>
        /// Only Guid items are forwarded, as a set, and only while details are shown.
        /// </summary>
        public override void HighlightItems(IEnumerable<object> items) {
            if (mPartDetails?.IsVisible != true) return;
            mPartDetails.HighlightItems(items?.OfType<Guid>().ToHashSet(), this);
        }

        #region Assemblies / Parts
        //FIELD
        ECmd mCurrentCmd;
        /// <summary>
        /// Non-null only in assembly mode; ShowParts clears it when leaving that mode.
        /// </summary>
        AssyTree mAssyTree;
        /// <summary>
        /// Rebuilt by ReloadParts whenever the selected assembly has layouts.
        /// </summary>
        NestsPage mLytPane;
        /// <summary>
        /// Cache behind DefaultBladeWidth.
        /// </summary>
        double mBladeW;
        Type mActiveTemplate;
        /// <summary>
        /// Guard that makes a ReloadParts call made while one is running return at once.
        /// </summary>
        bool miLoadPending;
        PartDetails mPartDetails;
        Parts mParts;

        /// <summary>
        /// The first call clears VS and pushes a new tree 220 wide; later calls only refresh the
        /// existing tree.
        /// </summary>
        void ShowAssemblies() {
            if (mAssyTree == null) {
                VS.Clear();
                BladePanel.SetBladeWidth(mAssyTree = new AssyTree(this), 220);
                VS.Push(mAssyTree);
                PrepareUI();
            } else
                mAssyTree.Refresh();
        }

        /// <summary>
        /// Leaving assembly mode clears VS and both panels; an empty VS needs PrepareUI, otherwise
        /// only the details panel is popped before the reload.
        /// </summary>
        public void ShowParts() {
            if (mAssyTree != null) {
                VS.Clear();
                mPartDetails = null;
                mAssyTree = null;
            }
            if (VS.IsEmpty)
                PrepareUI();
            else {
                VS.Pop(mPartDetails);
                mPartDetails = null;
            }
            ReloadParts();
            if (Experimental.AutoSelectFirstItem && !mParts.IsBlank())
                ShowPartDetails(mParts.First());
        }//ShowParts

        /// <summary>
        /// The layout pane is hidden first; a null part closes details, detaches the handlers and
        /// refreshes filter context.
        /// </summary>
        void ShowPartDetails(PartVM part) {
            ShowLytPane(false);
            if (part == null) {
                if (mPartDetails != null) {
                    mPartDetails.SimMounted -= OnSimMounted;
                    mPartDetails.Unloaded -= OnPartDetailsUnloaded;
                } // if
                VS.Pop(mPartDetails);
                mPartDetails = null;
                OnFilterContextUpdated();
                return;
            } // if
            // Handlers are attached once, when the panel is created, and detached only on the null
            // path.
            if (mPartDetails == null) {
                mPartDetails = new PartDetails(this);
                mPartDetails.SimMounted += OnSimMounted;
                mPartDetails.Unloaded += OnPartDetailsUnloaded;
            } // if
            VS.Push(mPartDetails);
            part.Refresh();
            mPartDetails.SetPart(part);
            if (ItemList != null)
                PX.After(() => ItemList.ScrollIntoView(part));
            OnFilterContextUpdated();
        }//ShowPartDetails

        /// <summary>
        /// Once the details panel unloads, the layout pane is shown again.
        /// </summary>
        private void OnPartDetailsUnloaded(object sender, RoutedEventArgs e) {
            ShowLytPane(true);
        }

        /// <summary>
        /// The list blade goes back to its default width on every call; showing pushes the pane
        /// only when an assembly is selected, doubling the list width.
        /// </summary>
        void ShowLytPane(bool show = true) {
            BladePanel.SetBladeWidth(ItemList, DefaultBladeWidth);
            if (mLytPane != null) {
                if (show) {
                    mLytPane.IsVisibleChanged += OnLytPaneVisibilityChanged;
                    if (mAssyTree?.SelectedAssembly != null) {
                        BladePanel.SetBladeWidth(ItemList, DefaultBladeWidth * 2);
                        VS.Push(mLytPane);
                        mAssyTree.SelectedAssembly.Refresh();
                    }
                } else {
                    VS.Pop(mLytPane);
                    mLytPane.IsVisibleChanged -= OnLytPaneVisibilityChanged;
                }
            }//if

            // Keeps the assembly tree visible exactly while the layout pane is; the local function
            // yields equal delegates each time, so the -= above detaches it.
            void OnLytPaneVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
                if (mLytPane != null && mAssyTree != null)
                    VS.Show(mAssyTree, mLytPane.IsVisible);
            }
        }

        //INTERNAL
        void OnSimMounted() {
            OnFilterContextUpdated();
        }

        public void ReloadParts() {
            if (miLoadPending) return; //prevent reentrancy!
            miLoadPending = true;
            try {
                // Full items are fetched when any machine has StatusBit 32 or more, or in assembly
                // mode; then FullPartVM wraps each part and LoadItems fills them.
                bool fetchitems = NCMachine.Available.OfType<NCMachine>().Any(x => x.StatusBit >= 32) || mAssyTree != null;
                var query = new QueryBuilder<Part>();
                ApplyFilters(query);
                if (fetchitems)
                    query.FetchItemsCB = LoadItems<Part>;
                if (mAssyTree != null) {
                    var filter = Dradetor.Filter.GetFor(sPartAssemblies);
                    // With no assembly selected the filter choice keeps Id 0.
                    var choice = new Filter.Choice { Obj = (Id)0, IsOn = true };
                    if (mLytPane != null)
                        VS.Pop(mLytPane);
                    if (mAssyTree.SelectedAssembly != null) {
                        choice.Obj = mAssyTree.SelectedAssembly.ID;
                    }
                    filter.AllChoices.Add(choice);
                    filter.Apply(query);
                }
                // The old list is unwatched and its handler detached before replacement, so it
                // raises nothing into this page.
                mParts?.Unwatch();
                if (mParts != null)
                    mParts.ItemsLoaded -= OnPartsLoaded;
                var parts = fetchitems ? new Parts(x => new FullPartVM(x), query) : new Parts(query);
                parts.ItemsLoaded += OnPartsLoaded;
                SetItemsSource(Str.Active, mParts = parts);
                parts.Watch(this);
                if (mAssyTree?.SelectedAssembly != null) {
                    mAssyTree.SelectedAssembly.Parts = mParts;
                    var selectedAssy = mAssyTree.SelectedAssembly;
                    // A new layout pane is built for every reload of an assembly that has layouts,
                    // and the list highlights parts found in it.
                    if (!selectedAssy.Lyts.IsBlank()) {
                        mLytPane = new NestsPage(selectedAssy);
                        ItemList.EnablePartsInLayoutHighlight(mLytPane.LytList);
                        ShowLytPane();
                    }
                }
            } finally { miLoadPending = false; }
        }//ReloadParts

        /// <summary>
        /// Links each part back to this page; the JobItem template is used while the selected
        /// assembly has layouts, otherwise mAType.
        /// </summary>
        void OnPartsLoaded(IList<PartVM> parts) {
            parts.ForEach(x => x.List = this);
            var nt = mAType;
            if (mAssyTree?.SelectedAssembly != null) {
                mAssyTree.SelectedAssembly.UpdateQty(parts);
                if (!mAssyTree.SelectedAssembly.Lyts.IsBlank())
                    nt = typeof(JobItem);
            }
            if (nt != mActiveTemplate) {
                mActiveTemplate = nt;
                SetListTemplate(mActiveTemplate);
            }
        }

        /// <summary>
        /// Reads the list's blade width once and caches it; a reading of 0 is not cached and is
        /// read again next time.
        /// </summary>
        double DefaultBladeWidth => mBladeW > 0 ? mBladeW : (mBladeW = BladePanel.GetBladeWidth(ItemList));
        #endregion

        protected override void OnInitialized(EventArgs e) {
            base.OnInitialized(e);
            // Extended selection lets several parts be selected, which OnItemSelected passes on
            // for parent highlighting.
            ItemList.SelectionMode = System.Windows.Controls.SelectionMode.Extended;
            RefreshCmds();
        }

        protected override bool OnCommand(ECmd cmd, object[] args) {
            switch (cmd) {
                case ECmd.EditFilter: {
                    var filter = args.First() as Filter;
                    // Distinct choice titles form the key; when the Unknown title is among them it
                    // is replaced by the titles of choices still needing approval.
                    if (filter.Column == sPartFormings) {
                        var keys = filter.Choices.Select(x => x.Title).Distinct().ToList();
                        if (!keys.IsBlank() && keys.Remove(XLator.XL(Str.Unknown))) {
                            filter.Choices.First(x => Garnish.Unknown.Equals(x.Obj));
                            var pending = filter.AllChoices.Where(x => x.NeedsApproval);
                            keys.AddRange(pending.Select(x => x.Title).Distinct());
                        }
                        var key = keys.ToCSV(",", "\"");
                        // With no titles at all, the key falls back to the prefix "Form-".
                        if (key.IsBlank())
                            key = "Form-";
                        FX.IssueCommand("EDITGARNISHDB", ("ItemKind", (object)"Forming"), ("ItemKey", (object)key));
                        FX.SyncConfig(false);
                        FilterPopup?.RefreshChoices();
                    }
                    // After EditFilter, break still hands the command to the base class.
                    break;
                }
                case ECmd.ExportCSV:
                    DoCSVEXport();
                    return true;
                case ECmd.LicenseChanged:
                case ECmd.ConfigChanged:
                    RefreshCmds();
                    return true;
                case ECmd.Rename: {
                    // Only parts whose name was edited are renamed; with none, the command is
                    // still reported as handled.
                    var renamed = mParts.Fetched.Where(x => x.EditName).ToArray();
                    if (renamed.IsBlank())
                        return true;
                    new TArgs(T.RenameParts, renamed).Apply();
                    return true;
                }
            }
            return base.OnCommand(cmd, args);
        }

        [Shortcut(Key.Enter)]
        bool OnEnterPressed() {
            // Returns false when the selection is not a PartVM, leaving the key unhandled.
            if (!(ItemList.SelectedItem is PartVM part))
                return false;
            ShowPartDetails(part);
            return true;
        }

        protected override void OnItemSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // In assembly mode with no assembly chosen, selected parts highlight their parent
            // assemblies.
            if (mAssyTree != null && mAssyTree.SelectedAssembly == null)
                mAssyTree.HighlightParents(ItemList.SelectedItems.OfType<PartVM>());
            if (!(ItemList.SelectedItem is PartVM part))
                return;
            // Details follow the selection only while the panel is already on show.
            if (VS.Contains(mPartDetails))
                ShowPartDetails(part);
            base.OnItemSelected(sender, e);
        }

        protected override bool OnItemDblClick() {
            if (ItemList == null)
                return false;
            // A selection that is not a PartVM yields null, which closes the details panel.
            ShowPartDetails(ItemList.SelectedValue as PartVM);
            return true;
        }

        [Shortcut(Key.X)]
        void DoCSVEXport() {
            CSVExportDlg.Run(this);
        }

        // REPORTS
        public override IEnumerable<IField> AllFields {
            get {
                // The tooling report gathers printable columns of parts, toolings and the licensed
                // cut and bend toolings plus the error code, then keeps only sToolingColumns, in
                // that order.
                if (Reports[SelectedRep] == ECSVReport.ToolingCSV) {
                    IEnumerable<AuColumn> all = AuType.Get(P.Part).GetAllPrintableColumns();
                    all = all.Concat(AuType.Get(P.Tooling).GetAllPrintableColumns());
                    if (Lic.Cutting)
                        all = all.Concat(AuType.Get(P.CutTooling).GetAllPrintableColumns());
                    if (Lic.Bending)
                        all = all.Concat(AuType.Get(P.BendTooling).GetAllPrintableColumns());
                    all = all.SConcat(sPartErrorCode);
                    return sToolingColumns.Select(x => all.FirstOrDefault(y => y.FName == x)).NonNull();
                } else if (Reports[SelectedRep] == ECSVReport.PartsCSV) {
                    // The parts report adds tooling status and error code to the part columns.
                    return AuType.Get(P.Part).GetAllPrintableColumns().Concat(new[] { sToolingStatus, sPartErrorCode });
                }
                return base.AllFields;
            }
        }

        public override ECSVReport[] Reports => new[] { ECSVReport.PartsCSV, ECSVReport.ToolingCSV };

        public override string DefaultFields => sDefaultFields[SelectedRep].Item1;

        public override string RequiredFields => sDefaultFields[SelectedRep].Item2;

        public override bool IsExtended(IField field) => sExColumns.Contains(field.FName);

        public override IEnumerable<string> GetHeaders(IField field) {
            // Machine columns get one header per available machine, in standard order; other
            // fields give null.
            if (field.FName == _.MachineID)
                return EntityUtils.StdOrderBy(Machine.Available).Select(x => x.Name);
            return null;
        }

        public override IEnumerable<Bag> GetObjects(IEnumerable<IField> fields) {
            var rows = base.GetObjects(fields);
            (List<int> macids, List<E> errors, List<St> states) ct = default;
            //CALC: what filters does the user want...
            ct.macids = null; ct.errors = null; ct.states = null;
            var csvrep = Reports[SelectedRep];
            // Machine, error and state filters are read only for the tooling report filtered by
            // machine; otherwise all stay null and PassesFilters lets every tooling through.
            if (csvrep == ECSVReport.ToolingCSV && Filter.Column.FName == _.MachineID) {
                // States come from choices not tagged Zero, cast through short; machine ids are
                // the int objects and errors the E objects among all choices.
                ct.states = Filter.Choices.Where(x => x.Tag != EChoice.Zero).Select(x => (St)(short)x.Obj).ToList();
                var filters = Filter.Choices.Select(x => x.Obj).ToList();
                ct.macids = filters.OfType<int>().ToList();
                ct.errors = filters.OfType<E>().ToList();
            }
            //
            var fetch = csvrep == ECSVReport.ToolingCSV || fields.Any(x => x.FName == _.MachineID);

            foreach (PartVM entity in rows) {
                if(!entity.IsLoaded && fetch)
                    entity.Refresh(true);
                // The tooling report yields one row per passing tooling instead of the part
                // itself.
                if (csvrep == ECSVReport.ToolingCSV) {
                    using var tlngs = entity.Toolings.GetEnumerator();
                    while (tlngs.MoveNext()) {
                        var tool = tlngs.Current;
                        if (PassesFilters(tool.Item)) {
                            yield return tool;
                        }
                    }
                } else {
                    yield return entity;
                }
            }
            //local functions
            bool PassesFilters(Tooling t) {
                if (t == null) return false;
                if (ct.macids.IsBlank() || ct.macids.Contains(t.MachineID))
                    if (ct.errors.IsBlank() || ct.errors.Contains(t.ErrorCode))
                        return ct.states.IsBlank() || ct.states.Contains(t.Status);
                return false;
            }
        }//GetObjects

        /// <summary>
        /// A part that already has toolings counts as loaded, so GetObjects does not refresh it.
        /// </summary>
        class FullPartVM: PartVM {
            public FullPartVM(Part part) : base(part) {
                IsLoaded = part.Toolings.Count > 0;
            }
        }
    }//LibraryPage
}//ns
