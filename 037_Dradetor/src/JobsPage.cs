/*
 * Shows one of three lists chosen by Mode: jobs, layouts still waiting for preparation, or job
 * parts not yet done. Each list is loaded through a QueryBuilder into a watched collection that
 * becomes the item source. Refresh rebuilds the UI when the mode has changed, reloads the matching
 * list and refreshes any detail panel on the VS stack. Selecting or opening an item pushes a
 * detail panel or a simulation pane onto VS. For filters, EnumerateChoices runs a suggestion-only
 * reload whose ItemsLoaded handler fills mFilterSuggestions, while ApplyContext and HighlightItems
 * narrow the choices and mark the matching items.
 */
using PaxCore.UI.Machines;
using Machine = Dradetor.Machine;
using I = Dradetor.Str;
using ST = Dradetor.Str;

namespace Dradetor; 

/// <summary>
/// Item list page whose item type (mAType), tab, commands and detail panels all follow the current
/// Mode.
/// </summary>
[PStatic]
internal class JobsPage : ItemsPanel {
    /// <summary>
    /// Set while Refresh runs, so that a nested call, such as the one ReloadJobs makes, returns at
    /// once.
    /// </summary>
    bool              mRefreshing;
    /// <summary>
    /// The Mode that PrepareUI last built the UI for. Refresh compares it with Mode to decide
    /// whether the UI must be rebuilt first.
    /// </summary>
    ECmd              mCurrentMode;
    /// <summary>
    /// Set for the length of a reload and cleared in its finally block, so a reload started from
    /// inside another one returns without querying.
    /// </summary>
    bool              mLoadPending;
    /// <summary>
    /// The detail panels are created lazily by ShowDetails and set to null by PrepareUI, so a new
    /// mode starts with fresh ones.
    /// </summary>
    JobDetails?       mJobDetails;
    PartDetails?      mPartDetails;
     LytDetails?       mLytDetails;
     /// <summary>
     /// Kept so the previous collection can be unwatched before a reload replaces it.
     /// </summary>
     Jobs?             mJobs;
     Layouts?          mLyts;
     /// <summary>
     /// Non-null only while EnumerateChoices runs. The AddSuggesion methods add choices only while
     /// it is set.
     /// </summary>
     List<Filter.Choice?>? mFilterSuggestions = null;
    /// <summary>
    /// The Fetched items of the collection loaded last. The summary, highlighting and command code
    /// read their items from it.
    /// </summary>
    IEnumerable<DocVM?>? mFetched    = null;
    /// <summary>
    /// Holds a collection loaded for suggestions. The next normal reload shows it instead of
    /// querying again, then clears it.
    /// </summary>
    IList?            mItemSrc    = null;
    /// <summary>
    /// Maximum number of distinct IDs each AddSuggesion call turns into choices.
    /// </summary>
    const int         SuggetionLimit = 15;
    DocVM?            mSelected;
    /// <summary>
    /// Non-null exactly while a simulation pane opened by ToggleSim is on the VS stack.
    /// </summary>
    SimPane?          mSimPanel;
    ECmd              mPage;

    /// <summary>
    /// Starts with Job as the item type. Every change in the item count rebuilds the summary.
    /// </summary>
    public JobsPage() : base(typeof(Job))
    {
        RefreshOnSettingsUpdate =  true;
        ItemsCountChanged       += UpdateSummary;
    }

    /// <summary>
    /// Clears JobStatus before reloading, so job statuses come only from the new list's ItemsLoaded
    /// handler.
    /// </summary>
    [Shortcut(Key.F5)]
    public override void Refresh()
    {
        if (mRefreshing) return;

        try {
            mRefreshing = true;
            JobStatus.Reset();
            if (mCurrentMode != Mode) PrepareUI();
            if (Mode == ECmd.JobsPage_Layouts)
                ReloadLayouts();
            else if (Mode == ECmd.JobsPage_Parts) ReloadParts();
            else ReloadJobs();

            // Only panels that are currently on the VS stack are refreshed. Panels created earlier
            // but not shown are left as they are.
            if (VS.Contains(mJobDetails!)) mJobDetails.Refresh();
            if (VS.Contains(mLytDetails!)) mLytDetails.Refresh();
            if (VS.Contains(mPartDetails)) mPartDetails.Refresh();
        }
        finally {
            mRefreshing = false;
        }
    }

    /// <summary>
    /// Allows multi-select, which EditSelected and OptimizePacking rely on. If no mode has been
    /// set, the page opens on the jobs list.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        ItemList!.SelectionMode =  SelectionMode.Extended;
        if (Mode == ECmd.None) Mode = ECmd.JobsPage_Jobs;
    }

    /// <summary>
    /// Resets the page for the current Mode. It stops watching the old source, empties the VS stack
    /// and drops the detail panels, then picks the item type. The jobs view keeps an empty ViewTab.
    /// mCurrentMode is set last, so the UI counts as built for that mode only after base.PrepareUI
    /// has run.
    /// </summary>
    public override void PrepareUI()
    {
        if (ItemList != null) {
            ItemList.SelectedItem = null;
            (ItemList.ItemsSource as  IObservableItems)?.Unwatch();
        }
        ViewTab        = "";
        VS.Clear();
        mJobDetails    = null;
        mLytDetails    = null;
        mPartDetails   = null;
        ItemList!.ItemTemplate = null;

        switch (Mode) {
            case ECmd.JobsPage_Jobs:
                mAType = typeof(Job);
                break;
            case ECmd.JobsPage_Layouts:
                mAType = typeof(Layout);
                ViewTab        = mAType.Name;
                break;
            case ECmd.JobsPage_Parts:
                mAType         = typeof(JobItem);
                ViewTab        = mAType.Name;
                break;
        }
        MountCmds(Mode);
        base.PrepareUI();
        mCurrentMode = Mode;
    }

    /// <summary>
    /// Opening job details first closes an open simulation pane through ToggleSim. The item is
    /// refreshed before it is handed to the panel. Scrolling is deferred with PX.After so that it
    /// runs after the panel change.
    /// </summary>
    void ShowDetails(JobVM? job) {
        if (job == null) return;
        if (mSimPanel != null) ToggleSim();
        mJobDetails ??= new JobDetails(this);
        VS.Push(mJobDetails);
        job.Refresh();
        mJobDetails.SetJob(job);
        if (ItemList != null) PX.After(() => ItemList.ScrollIntoView(job));
    }

    /// <summary>
    /// Same order as the job overload: create the panel if needed, push it, refresh the part, set
    /// it, then scroll later.
    /// </summary>
    void ShowDetails(PartVM? part) {
        if (part == null) return;
        mPartDetails ??= new PartDetails(this);
        VS.Push(mPartDetails);
        part.Refresh();
        mPartDetails.SetPart(part);
        if (ItemList != null) PX.After(() => ItemList.ScrollIntoView(part));
    }

    void ShowDetails(LytVM? lyt) {
        if (lyt == null) return;
        if (mLytDetails == null) mLytDetails = new LytDetails(this);
        VS.Push(mLytDetails);
        lyt.Refresh();
        mLytDetails.SetLyt(lyt);
        if (ItemList != null) PX.After(() => ItemList.ScrollIntoView(lyt));
    }

    /// <summary>
    /// Lists job items that still have quantity left (Qty &gt; QtyDone), excluding those whose
    /// JobID equals Job.OrderID. The Part and Document tables are both joined on PartID and the Job
    /// table on JobID. Each loaded batch gets this page as its List and has its worksteps filled
    /// in. Unlike the other reloads, this one never sets up suggestions.
    /// </summary>
    void ReloadParts() {
        if (mLoadPending) return;
        try {
            mLoadPending = true;
            var builder = new QueryBuilder<JobItem>();
            builder.Join(AuType.Get(P.Part).Table, AuColumn.Get("JobItems.PartID"));
            builder.Join(AuType.Get(P.Document).Table, AuColumn.Get("JobItems.PartID"));
            builder.Join(AuType.Get(P.Job).Table, AuColumn.Get("JobItems.JobID"));
            builder.AppendWhere($"JobItems.Qty > JobItems.QtyDone AND JobItems.JobID != {Job.OrderID}");
            ApplyFilters(builder);
            var parts = new JobItems(builder);
            mFetched = parts.Fetched;
            parts.ItemsLoaded += list => {
                list.ForEach(x => x.List = this);
                list.FillWorksteps();
            };
            SetItemsSource((Str)175, parts);
            parts.Watch(this);
        }
        finally {
            mLoadPending = false;
        }
    }

    /// <summary>
    /// Only the layouts view has a summary.
    /// </summary>
    public override bool HasSummaryInfo => Mode == ECmd.JobsPage_Layouts;

    /// <summary>
    /// Builds a row of totals for layouts that are not completed. It prefers mFetched and falls
    /// back to the ItemList source. The IDs go to the ProductionSummary query, and each value of
    /// the returned row becomes one label. When there are no open layouts, the panel stays empty
    /// because its Child was already cleared.
    /// </summary>
    public override void UpdateSummary()
    {
        if (!HasSummaryInfo) return;
        SummaryPanel.Child = null;

        if (Mode == ECmd.JobsPage_Layouts) {
            var fetched = !mFetched.IsBlank() ? mFetched?.OfType<LytVM>().Where(x => x.WorkState != S.Completed) : ItemList?.ItemsSource.OfType<LytVM>().Where(x => x.WorkState != S.Completed);
            if (fetched.IsBlank()) return;
            var panel = new StackPanel { Orientation = Orientation.Horizontal }.SetMargin(1);
            var items = DB.QueryRow(Queries.Get("ActiveLayouts.ProductionSummary"), fetched!.Select(x => x.ID), P.Layout);
            for (int idx = 0; idx < items.Count; idx++) {
                var val = items[idx];
                AddToPanel(panel, val, idx);
            }
            SummaryPanel.Child = panel;
        }

        // The column index picks the label: 0 is TOTAL_AVAILABLE, 1 TOTAL_TO_PREPARE, 2
        // TOTAL_TO_END and 3 CLOSE. Null values are skipped, but the labels keep their index.
        // Index 3 gets a right margin of 20 instead of 2, which closes the row.
        static void AddToPanel(StackPanel panel, object? val, int idx) {
            if (val.IsNull()) return;
            var tag = new List<Str> { I.TOTAL_AVAILABLE, I.TOTAL_TO_PREPARE, I.TOTAL_TO_END, ST.CLOSE }[idx];
            panel.Children.Add(Markdown.Render(XLator.XL(tag, tag.Semantic() != ESemantics.None ? GetValueBySemantics(tag.Semantic(), val) : val), Theme.EFont.Strong).Set(HorizontalAlignment.Left).SetFont(Theme.EFont.Mono).SetMargin(20, 1, idx == 3 ? 20 : 2, 1));
        }

        // Null values become an empty string. DStamp and Time values go through the matching UI
        // converter, and other values are returned unchanged.
        static object? GetValueBySemantics(ESemantics semantics, object? val)
        {
            if (val.IsNull()) return "";
            switch (semantics) {
                case ESemantics.DStamp:
                    return UI.GetConverter(ESemantics.DStamp).Convert(val, null, null);
                case ESemantics.Time:
                    return UI.GetConverter(ESemantics.Time).Convert(val, null, null);
                default:
                    return val;
            }
        }
    }

    /// <summary>
    /// When a suggestion reload has left a collection in mItemSrc, a normal call shows that
    /// collection and returns without querying. forSuggestion loads skip this branch and always
    /// query.
    /// </summary>
    void ReloadLayouts(bool forSuggestion = false) {
        if (mItemSrc != null && !forSuggestion) {
            SetItemsSource((Str)456, mItemSrc);
            mItemSrc = null;
            return;
        }
        if (mLoadPending) return;
        try {
            mLoadPending = true;
            var builder = new QueryBuilder<Layout>();
            // Only layouts that have a Works row with BatchID 0, ItemType Layout and Process
            // Prepare are listed.
            builder.AppendWhere("Layouts.ID IN (SELECT ItemID FROM Works WHERE BatchID=0 AND ItemType={0} AND Process={1})", P.Layout, EProcess.Prepare);
            // Completed layouts are hidden unless the active filter, or any filter in the view, is
            // on Documents.StateID.
            if (Filter!.ColumnName != "Documents.StateID") {
                if (!View.FilterBy.Any(x => x.ColumnName == "Documents.StateID")) builder.AppendWhere("Documents.StateID != {0}", S.Completed);
            }
            ApplyFilters(builder);
            if (UseBatchLoad) builder.FetchItemsCB = ItemsPanel.LoadItems<Layout>;
            mLyts?.Unwatch(this);
            var lyts = mLyts = new Layouts(builder) {
                LoadLayoutParts = PX.Env.ShowLayoutPriorityAndDue
            };
            mFetched = lyts.Fetched;
            // The handler always sets List on each item, but adds suggestions only during
            // EnumerateChoices. The parts column needs search text before it suggests anything.
            // The job ID and job reference columns suggest even with empty text, newest job number
            // first.
            lyts.ItemsLoaded += list => {
                list.ForEach(x => x.List = this);
                if (mFilterSuggestions == null) return;
                if (SearchField == sLytPartsColumn) {
                    if (SearchText.IsBlank()) return;
                    var parts = list.SelectMany(x => x.Parts.Where(a => a.Title.ContainsIC(SearchText)));
                    AddSuggesion(parts);
                }
                else if (SearchField == sLytJobIDColumn || SearchField == sLytJobRefColumn) {
                    var jobs = list.SelectMany(x => x.Parts).OfType<PartInLyt>().Select(x => x.Job).Distinct();
                    if (!SearchText.IsBlank()) {
                        if (SearchField == sLytJobIDColumn) jobs = jobs.Where(x => x!.Name.ContainsIC(SearchText));
                        else jobs = jobs = jobs.Where(x => x!.JobRef.ContainsIC(SearchText));
                    }
                    AddSuggesion(jobs.OrderByDescending(x => x!.JobNumber));
                }
            };

            // A suggestion load keeps the collection in mItemSrc without showing it.
            if (forSuggestion) mItemSrc = lyts;
            else SetItemsSource((Str)456, lyts);
            UpdateSummary();
            lyts.Watch(this);
        }
        finally {
            mLoadPending = false;
        }
    }

    /// <summary>
    /// Follows the same reuse, guard and suggestion pattern as ReloadLayouts. Here suggestions are
    /// taken from Filter.Column and Filter.Text rather than SearchField and SearchText.
    /// </summary>
    void ReloadJobs(bool forSuggestion = false) {
        if (mItemSrc != null && !forSuggestion) {
            SetItemsSource((Str)174, mItemSrc);
            mItemSrc = null;
            return;
        }
        if (mLoadPending) return;
        try {
            mLoadPending = true;

            var builder = new QueryBuilder<Job>();
            ApplyFilters(builder);
            if (UseBatchLoad) builder.FetchItemsCB = ItemsPanel.LoadItems<Job>;
            mJobs?.Unwatch(this);
            var jobs = mJobs = new Jobs(builder);
            mFetched = jobs.Fetched;
            jobs.ItemsLoaded += list => {
                list.ForEach(x => x.List = this);
                // Statuses are loaded for at most the first 25 jobs. BeginInvoke queues this on
                // the dispatcher instead of running it inside the handler.
                Dispatcher.BeginInvoke(()=> {
                    JobStatus.Load(list.Select(x => x.ID).Take(25));
                });
                // Suggestions need non-blank filter text here. For example, with an empty filter
                // text the parts and layouts columns add nothing.
                if (Filter is null || Filter.Text.IsBlank() || mFilterSuggestions == null) return;
                var key = Filter.Text;
                if (Filter!.Column == sJobPartsColumn) {
                    var parts = list.SelectMany(x => x.Parts.Where(a => a.Title.ContainsIC(key)));
                    AddSuggesion(parts);
                }
                else if (Filter!.Column == sJobLytColumn) {
                    var lyts = list.SelectMany(x => x.Lyts.Where(a => a.Title.ContainsIC(key)));
                    AddSuggesion(lyts);
                }
            };
            if (forSuggestion) mItemSrc = jobs;
            else SetItemsSource((Str)174, jobs);

            jobs.Watch(this);
            // Calls Refresh from inside a normal load. mLoadPending is still set, so if Refresh
            // leads back here, the guard returns at once instead of loading again.
            if (!forSuggestion) Refresh();
        }
        finally {
            mLoadPending = false;
        }
    }


    /// <summary>
    /// Batch loading is always used for jobs. For layouts it is used only when the search field is
    /// one of the layout part, priority, due date, job ID or job reference columns, or has the
    /// OrderID name.
    /// </summary>
    bool UseBatchLoad => Mode == ECmd.JobsPage_Jobs || SearchField == sLytPartsColumn || SearchField == sLytPriorityColumn || SearchField == sLytDuedateColumn || SearchField == sLytJobIDColumn || SearchField == sLytJobRefColumn || SearchField.FName == Str.OrderID;
    
    /// <summary>
    /// Narrows the filter choices to those that fit the current data. A choice that is already on
    /// always stays included.
    /// </summary>
    public override IEnumerable<Filter.Choice> ApplyContext(IEnumerable<Filter.Choice> choices)
    {
        if (SearchField.Name == "StateID") {
            var type = AuType.Get(mAType!).Table.Profile;
            // For job items the order-part states apply, and every other type uses its own state
            // list.
            var states = type == P.JobItem ? GetOrderPartStates() : GetStates(type);
            choices.ForEach(x => x.Included = x.IsOn || states.Contains((S)x.Obj));
        }
        if (SearchField.Name == "ErrorCode") {
            var errs = GetErrorCodes(AuType.Get(mAType!).Table.Profile);
            // If the type has no error codes, the ErrorCode choices are left untouched.
            if (errs.Any()) choices.ForEach(x => x.Included = x.IsOn || (x.Obj is E err && errs.Contains(err)));
        }
        if (SearchField.Name == "PartState") {
            var states = GetOrderPartStates();
            choices.ForEach(x => x.Included = x.IsOn || states.Contains((S)x.Obj));
        }
        if (SearchField.Name == "LayoutState") {
            var states = GetStates(P.Layout);
            choices.ForEach(x => x.Included = x.IsOn || states.Contains((S)x.Obj));
        }

        // On choices with a non-None Tag count as statuses. On choices with a None Tag whose Obj
        // is not an E count as machine IDs. The query takes up to 50 distinct error codes from the
        // 10000 newest Toolings rows, filtered by those values. For example, with only statuses it
        // reads "... FROM Toolings WHERE Status IN (...)  ORDER BY ID DESC) T". Choices that are
        // off and not among those codes are excluded.
        if (SearchField.Name == "ToolingStatus") {
            var status = choices.Where(x => x is { IsOn: true, Tag: not EChoice.None }).Select(x => x.Obj).ToArray();
            var machID = choices.Where(x => x is { IsOn: true, Tag: EChoice.None, Obj: not E }).Select(x => x.Obj).ToArray();
            var errQry = new QueryBuilder("SELECT DISTINCT TOP 50 ErrorCode FROM (SELECT TOP 10000 ErrorCode FROM Toolings");
            if (!status.IsBlank() || !machID.IsBlank()) {
                errQry.Append(" WHERE ");
                if (!status.IsBlank()) {
                    errQry.AppendParams("Status IN ({0}) ", status);
                    if (!machID.IsBlank()) errQry.Append(" AND ");
                }
                if (!machID.IsBlank()) errQry.AppendParams("MachineID IN ({0})", machID);
            }
            errQry.Append(" ORDER BY ID DESC) T");
            if (DB.QueryCol<E>(errQry) is { } errors) choices.ForEach(x => x.Included = x.IsOn || (x.Obj is E err && errors.Contains(err)));
        }

        // Maps tool or garnish IDs to display text for the part or layout shown now. Duplicate IDs
        // keep the text of the last entry.
        var items = new Dictionary<object?, string>();
        if (SearchField == sPartBendMounts) {
            var mc = mPartDetails?.SimPart?.Machine;
            // If the simulated machine is a bend machine with its own tooling, only that tooling's
            // mounts are used. Otherwise the mounts of every bend tooling of the part are used.
            if (mc is BendMachine bmc && mPartDetails.SimPart.Item.Toolings.FirstOrDefault(x => x.MachineID == bmc.ID) is BendTooling { Mounts: not null } tooling) tooling.Mounts.ForEach(bm => items[bm.ToolID] = bm.XL());
            else if (mPartDetails?.SimPart != null) {
                var mounts = mPartDetails.SimPart.Item.Toolings.OfType<BendTooling>().Where(x => x.Mounts != null).SelectMany(x => x.Mounts).ToList();
                if (!mounts.IsBlank()) mounts.ForEach(x => items[x.ToolID] = x.XL());
            }
        }
        else if (SearchField == sPartUsedTools) {
            var mc = mPartDetails?.SimPart?.Machine;
            // Same rule for punch cut machines and their used tools.
            if (mc is CutMachine cmc && cmc.IsPunch() && mPartDetails.SimPart.Item.Toolings.FirstOrDefault(x => x.MachineID == cmc.ID) is CutTooling { UsedTools: not null } tooling) tooling.UsedTools.ForEach(used => items[used.ToolID] = used.XL());
            else if (mPartDetails?.SimPart != null) {
                var used = mPartDetails.SimPart.Item.Toolings.OfType<CutTooling>().Where(x => !x.UsedTools.IsBlank()).SelectMany(x => x.UsedTools).ToList();
                if (!used.IsBlank()) used.ForEach(x => items[x.ToolID] = x.XL());
            }
        }
        else if (SearchField == sPartFormings) {
            if (mPartDetails?.SimPart?.Item.Garnishes is { } forming) {
                if (!forming.IsBlank()) forming.ForEach(x => items[x.GarnishID] = x.XL());
            }
        }
        else if (SearchField == sLytUsedTools) {
            if (mSelected is LytVM { Machine: CutMachine mach } lyt && mach.IsPunch() && lyt.Item.UsedTools != null) lyt.Item.UsedTools.ForEach(used => items[used.ToolID] = used.XL());
        }
        // A choice is in context when its Obj is a key of the map, and its context text is then
        // filled from the map. An empty map puts every choice out of context.
        if (items.IsBlank()) choices.ForEach(x => x.IsInContext = false);
        else choices.ForEach(x => x.IsInContext = items.TryGetValue(x.Obj, out x._CTXInfo));
        return choices;
    }

    /// <summary>
    /// Each filter column has its own way of marking matching items. The column checks are
    /// independent ifs, so a blank result inside one returns from the whole method.
    /// </summary>
    public override void HighlightItems(IEnumerable<object> items)
    {
        if (Filter!.Column == sJobPartsColumn) {
            // The part lists come from ExObj, which AddSuggesion set to every PartVM sharing the
            // chosen ID. Each job selects and highlights only its first matching part.
            var parts = Filter.AllChoices.Where(x => x.ExObj != null && (x.IsOn || x.IsHighlighted)).SelectMany(x => x.ExObj as IEnumerable<PartVM?>).NonNull().Distinct().ToList();
            if (parts.IsBlank()) return;
            mFetched!.OfType<JobVM>().ForEach(job => {
                var part = job.Parts.FirstOrDefault(x => parts.Any(y => x.Equals(y)));
                if (part != null) {
                    job.Selection = part;
                    job.Highlight(part);
                }
            });
        }
        if (Filter!.Column == sLytPartsColumn) {
            var parts = Filter.AllChoices.Where(x => x.ExObj != null && (x.IsOn || x.IsHighlighted)).SelectMany(x => x.ExObj as IEnumerable<PartVM?>).NonNull().Select(x => x.DwgTag).ToList();
            mFetched!.OfType<LytVM>().ForEach(lyt => lyt.Highlight(parts!));
        }
        if (Filter!.Column == sLytPriorityColumn) {
            // Choices whose Obj is not an EPriority become null, and None is removed, so those
            // priorities never mark parts.
            var priorities = Filter.AllChoices.Where(x => x.IsOn || x.IsHighlighted).Select(x => x.Obj as EPriority?).ToList();
            priorities.Remove(EPriority.None);
            var lyts = mFetched!.OfType<LytVM>();
            if (lyts.IsBlank()) return;
            var tags = lyts.SelectMany(x => x.Parts.OfType<PartInLyt>().Where(a => priorities.Contains(a.JobItem?.Priority)).Select(c=> c.DwgTag)).Distinct().ToArray();
            lyts.ForEach(lyt => lyt.Highlight(tags!));
        }
        if (Filter!.Column == sLytDuedateColumn) {
            // Tags other than None are turned into date ranges. A part is marked when its job
            // item's due date falls inside any range.
            var dues = Filter.AllChoices.Where(x => x.IsOn || x.IsHighlighted).Select(x => x.Tag).Where(x => x != EChoice.None).GetDateRanges().Select(x => new NRange(x.Item1, x.Item2)).ToList();
            if (dues.IsBlank()) return;
            var lyts = mFetched!.OfType<LytVM>();
            if (lyts.IsBlank()) return;
            var tags = lyts.SelectMany(x => x.Parts.OfType<PartInLyt>().Where(a => dues.Any(y => y.Contains(a.JobItem.DueDate))).Select(c=> c.DwgTag)).Distinct().ToArray();
            lyts.ForEach(lyt => lyt.Highlight(tags!));
        }
        if (Filter!.Column == sLytUsedTools) {
            // Tool Guids go to the simulation pane when one is open. Otherwise they go to the
            // layout details, and only while those are visible.
            if (mSimPanel != null) mSimPanel.Highlight(items?.OfType<Guid>().ToHashSet()!, this);
            else {
                if (mLytDetails?.IsVisible != true) return;
                mLytDetails.HighlightItems(items?.OfType<Guid>().ToHashSet()!, this);
            }
        }
        if (Filter.Column.FName == Str.OrderID) {
            // Obj is cast to Id, so this path expects OrderID choices to carry Id values. Layouts
            // highlight drawing tags of matching job items, and jobs select their first matching
            // part.
            var pos = Filter.AllChoices.Where(x => x.IsOn || x.IsHighlighted).Select(x=> (Id)x.Obj).ToList();
            if (pos.IsBlank()) return;
            if (Mode == ECmd.JobsPage_Layouts) {
                var lyts = mFetched!.OfType<LytVM>().ToList();
                if (lyts.IsBlank()) return;
                var tags = lyts.SelectMany(x => x.Parts.Where(a => pos.Any(y => y == a.JobItem.ID)).Select(x => x.DwgTag)).Distinct().ToArray();
                lyts.ForEach(lyt => lyt.Highlight(tags!));
            }else if (Mode == ECmd.JobsPage_Jobs) {
                var jobs = mFetched!.OfType<JobVM>().ToList();
                if (jobs.IsBlank()) return;
                jobs.ForEach(job => {
                    var part = job.Parts.FirstOrDefault(x => pos.Contains(x.JobItem!.ID));
                    if (part != null) {
                        job.Selection = part;
                        job.Highlight(part);
                    }
                });
            }
        }
        if (Filter.Column.FName == Str.PKG_Name) {
            var pkgs = Filter.AllChoices.Where(x => x.IsOn || x.IsHighlighted).Select(x => (string)x.Obj).ToList();
            if (pkgs.IsBlank()) return;
            var lyts = mFetched!.OfType<LytVM>().ToList();
            if (lyts.IsBlank()) return;
            // All drawing highlights are cleared first. Then layouts whose package name matches,
            // ignoring case, are flagged.
            lyts.ForEach(x => x.Dwg?.Highlight(null));
            var filtered = lyts.Where(x => pkgs.ContainsIC(x.PkgName));
            if (!filtered.IsBlank()) filtered.Where(x => x.Dwg != null).ForEach(x => x.Dwg!.IsHighlighted = true);
        }
    }

    /// <summary>
    /// Suggestions are produced only for the listed columns, whose check creates the list. A reload
    /// with forSuggestion fills the list through ItemsLoaded, then the list is returned and the
    /// field reset. In the parts view no reload runs, so those columns get an empty list.
    /// </summary>
    public override List<Filter.Choice>? EnumerateChoices()
    {
        mItemSrc = null;
        if (Filter?.Column == null) return null;
        if (Filter.Column == sJobPartsColumn || Filter.Column == sJobLytColumn || Filter.Column == sLytPartsColumn || Filter.Column.FName == Str.OrderID || Filter.Column == sLytJobIDColumn || Filter.Column == sLytJobRefColumn) mFilterSuggestions = [];
        if (mFilterSuggestions == null) return null;
        if (Mode == ECmd.JobsPage_Jobs) ReloadJobs(forSuggestion: true);
        else if (Mode == ECmd.JobsPage_Layouts) ReloadLayouts(forSuggestion: true);
        var choices = mFilterSuggestions;
        mFilterSuggestions = null;
        return choices;
    }

    /// <summary>
    /// Groups parts by ID and keeps the first 15 groups. Groups with no job are skipped. For
    /// example, a part appearing in jobs 12, 7 and 12 gets the job count 2 and the text "7  12".
    /// ExObj keeps every PartVM of the group for HighlightItems.
    /// </summary>
    void AddSuggesion(IEnumerable<PartVM> parts)
    {
        if (mFilterSuggestions == null) return;
        var grouped = parts.GroupBy(x => x.ID).Take(SuggetionLimit);
        grouped.ForEach(g => {
            var part = g.First();
            var jobs = g.Where(a => !a.Job.IsNull()).Select(y => y.Job.JobNumber).Distinct().OrderBy(x => x).ToList();
            if (jobs.Any()) {
                var choice = new Filter.Choice {
                    FName = part.Title, ExObj = g.ToList(), Obj = g.Key, Icon = DB.GetThumbnail(part.Item),
                    Desc = XLator.XL(I.JOBS, jobs.Count) + ": " + string.Join("  ", jobs), IsOn = false,
                };
                mFilterSuggestions.Add(choice);
            }
        });
    }

    /// <summary>
    /// One choice per layout ID, up to 15. The description shows material, machine, size and
    /// copies.
    /// </summary>
    void AddSuggesion(IEnumerable<LytVM> lyts)
    {
        if (mFilterSuggestions == null) return;
        var grouped = lyts.GroupBy(x => x.ID).Take(SuggetionLimit);
        grouped.ForEach(g => {
            var lyt = g.First();
            var desc = $"{lyt.Item.RM} • {lyt.Machine.Name}{Environment.NewLine}{lyt.Item.Width.ToUnit(-1)} × {lyt.Item.Height.ToUnit(-1)} • {XLator.XL(I.QTY, lyt.Copies)}";
            var choice = new Filter.Choice {
                FName = lyt.Title, Obj = lyt.ID, Desc = desc, IsOn = false,
            };
            mFilterSuggestions.Add(choice);
        });
    }

    /// <summary>
    /// A choice's value is the job number. On the job reference column, the reference becomes both
    /// value and name, and the number moves into the description.
    /// </summary>
    void AddSuggesion(IEnumerable<Job> jobs)
    {
        if (mFilterSuggestions == null) return;
        var grouped = jobs.GroupBy(x => x.ID).Take(SuggetionLimit);
        grouped.ForEach(g => {
            var job = g.First();
            var choice = new Filter.Choice {
                FName = job.JobNumber.ToString(), Obj = job.JobNumber, Desc = $"{job.JobRef}, {job.Customer}", IsOn = false
            };
            if (SearchField == sLytJobRefColumn) {
                choice.Obj = job.JobRef;
                choice.FName = job.JobRef;
                choice.Desc = $"{job.JobNumber}, {job.Customer}";
            }
            mFilterSuggestions.Add(choice);
        });
    }

    protected override bool OnCommand(ECmd cmd, object[] args)
    {
        switch (cmd) {
            case ECmd.EditSelected:
                EditSelected();
                return true;
            case ECmd.RefreshList:
                Refresh();
                return true;
            // Uses only the first selected job and the first available bend machine. The last
            // argument is true only when the first command argument is exactly false.
            case ECmd.OptimizePacking: {
                var jobs = Selections.OfType<JobVM>().ToArray();
                if (jobs.Length == 0) return false;
                var id = jobs[0].ID;
                Dbg.BendOptimize(id, Machine.Available.OfType<BendMachine>().FirstOrDefault(), (bool?)args.FirstOrDefault() == false);
                return true;
            }
            // In the jobs view this command is not handled here and falls through to the base.
            case ECmd.ShowSimulation:
                if (Mode != ECmd.JobsPage_Jobs) {
                    ToggleSim();
                    return true;
                }
                break;
            case ECmd.CSVExport:
                DoCSVExport();
                return true;
            case ECmd.Properties or ECmd.ListSelectionAction:
                MountCmds(Mode);
                return true;
            case ECmd.EditLayoutName: {
                // Returns false when no fetched layout is waiting for a name edit.
                var lyts = mFetched?.OfType<LytVM>().Where(x => x.EditName);
                if (lyts.IsBlank()) return false;
                FSMExtensions.Apply(new TArgs(T.EditLayoutName, lyts!.ToArray<IVModel>()));
                return true;
            }
        }
        return base.OnCommand(cmd, args);
    }

    /// <summary>
    /// Does nothing without a current item. Each selected item is loaded first if needed, and is
    /// refreshed again when the Edit transition applies.
    /// </summary>
    void EditSelected()
    {
        if (mSelected == null) return;
        foreach (DocVM item in ItemList!.SelectedItems) {
            if (!item.IsLoaded) item.Refresh();
            if (FSMExtensions.Apply(T.Edit, item.Obj as IWorkItem)) item.Refresh();
        }
    }

    [Shortcut(Key.X)]
    void DoCSVExport() => CSVExportDlg.Run(this);

    [Shortcut(Key.Enter)]
    bool OnEnterPressed()
    {
        if (ItemList == null) return false;
        ShowDetails();
        return true;
    }

    /// <summary>
    /// Items with a nil ID are ignored. Detail panels are only updated if one is already open, and
    /// an open simulation pane is re-plugged with the new item.
    /// </summary>
    protected override void OnItemSelected(object sender, SelectionChangedEventArgs e)
    {
        var item = ItemList!.SelectedItem as DocVM;
        mSelected = item;
        if (item == null || item.ID.IsNil()) return;
        ShowDetails(onlyUpdate: true);
        if (mSimPanel != null && VS.Contains(mSimPanel)) if (item is ITechItem tech) mSimPanel.Plug(tech);
        base.OnItemSelected(sender, e);
    }

    /// <summary>
    /// All three overloads are called. Only the one matching the selected item's type does
    /// anything, because the others receive null and return.
    /// </summary>
    void ShowDetails(bool onlyUpdate = false) {
        if (onlyUpdate && !VS.Contains(mJobDetails) && !VS.Contains(mPartDetails) && !VS.Contains(mLytDetails)) return;
        ShowDetails(ItemList!.SelectedItem as JobVM);
        ShowDetails(ItemList.SelectedItem as PartVM);
        ShowDetails(ItemList.SelectedItem as LytVM);
        OnFilterContextUpdated();
    }

    /// <summary>
    /// Closes the pane if it is open, and otherwise mounts one for the selected technical item. If
    /// MountSim returns null, nothing is pushed and mSimPanel stays null.
    /// </summary>
    void ToggleSim()
    {
        if (mSimPanel != null) {
            VS.Pop(mSimPanel);
            mSimPanel = null;
        }
        else if (mSelected is ITechItem tech && (mSimPanel = tech.MountSim()) != null) VS.Push(mSimPanel);

        if (ItemList != null) PX.After(() => ItemList.ScrollIntoView(mSelected));
        OnFilterContextUpdated();
    }

    /// <summary>
    /// Only job items update mSelected on focus.
    /// </summary>
    protected override void OnKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        if (ItemList!.SelectedItem is  JobVM job) mSelected = job;
    }

    /// <summary>
    /// When layout details are already open, a double click opens the selected entry inside them
    /// instead of showing the layout again.
    /// </summary>
    protected override bool OnItemDblClick()
    {
        if (ItemList == null) return false;
        ShowDetails(ItemList?.SelectedValue as JobVM);
        ShowDetails(ItemList?.SelectedValue as PartVM);
        if (VS.Contains(mLytDetails)) mLytDetails.OpenSelected();
        else ShowDetails(ItemList?.SelectedValue as LytVM);
        return true;
    }

    protected override ECmd Mode {
        get => base.Mode;
        set {
            // Switching to a different mode drops the job details panel.
            if (value != Mode) mJobDetails = null;
            base.Mode = mPage = value;
        }
    }

    /// <summary>
    /// The job command set does not include EditSelected.
    /// </summary>
    static readonly ECmd[] sJobCmds = [ECmd.SearchToggle, ECmd.ListFilter, ECmd.RefreshList, ECmd.CSVExport, ECmd.Properties, ECmd.ListSelectionAction];
    static readonly ECmd[] sNonJobCmds = [ECmd.SearchToggle, ECmd.ListFilter, ECmd.RefreshList, ECmd.CSVExport, ECmd.EditSelected, ECmd.Properties, ECmd.ListSelectionAction];

    /// <summary>
    /// In views other than jobs, EditLayoutName is added when any fetched layout is waiting for a
    /// name edit.
    /// </summary>
    void MountCmds(ECmd cmd)
    {
        if (cmd == ECmd.JobsPage_Jobs) MountCmds(sJobCmds, cmd);
        else {
            var cmds = sNonJobCmds;
            if (!mFetched.IsBlank() && mFetched.OfType<LytVM>().Any(x => x.EditName)) cmds = cmds.Append(ECmd.EditLayoutName).ToArray();
            MountCmds(cmds, cmd);
        }
    }
}
