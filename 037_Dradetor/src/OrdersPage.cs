/*
 * Lists the job items of the order job that still have quantity to produce. It loads them with a
 * query that joins parts, documents and jobs and then applies the panel's filters. Selecting or
 * activating an item shows one shared PartDetails view on VS; a plain selection change only
 * updates that view if it is already on the stack. While the page is loaded, Delete is registered
 * as the workflow's delete callback, and it removes only items of the order job that are not
 * checked out.
 */
using static Dradetor.DB;
using static Dradetor.FSMExtensions;
using C = Dradetor.ECmd;

namespace Dradetor;

/// <summary>
/// Lists the order items that are still to be produced.
/// </summary>
internal class OrdersPage : ItemsPanel
{
    public OrdersPage()
    : base(typeof(Part))
    {
        // mAType is the item type that ApplyContext resolves to a table profile, while the base
        // panel is given Part.
        mAType = typeof(JobItem);
        Loaded += (a, c) =>
        {
            // The callback is added on Loaded and removed on Unloaded, so workflow deletes reach
            // this page only while it is loaded.
            PX.Workflow.AddCallback(T.DELETE, Delete);
        };
        Unloaded += (a,c) =>
        {
            PX.Workflow.RemoveCallback(T.DELETE, Delete);
        };
        RefreshOnSettingsUpdate = true;
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        ItemList.SelectionMode = SelectionMode.Extended;

        //Override filters
        List<AuColumn> filterFields = AllFilterFields;
        // The query restricts every item to the order job, so the job filter columns are dropped
        // from the list returned by AllFilterFields.
        filterFields.Remove(AuColumn.Get("Jobs.Customer"));
        filterFields.Remove(AuColumn.Get("Jobs.JobNumber"));
        filterFields.Remove(AuColumn.Get("Jobs.JobRef"));
        filterFields.Remove(AuColumn.Get("JobItems.NestStatus"));
    }

    protected override bool OnItemDblClick()
    {
        if (ItemList == null)
            return false;

        ShowDetails(false);
        return true;
    }

    public override IEnumerable<Filter.Choice> ApplyContext(IEnumerable<Filter.Choice> choices)
    {
        // For the state filter only, a choice stays included if it is already on or its state is
        // valid for the table profile; the JobItem profile uses the orders page part states.
        if(SearchField.Name == "StateID")
        {
            P table = AuType.Get(mAType).Table.Profile;
            List<S> states = table == P.JobItem ? GetOrdersPagePartStates() : GetStates(table);
            choices.ForEach(x => x.Included = x.IsOn || states.Contains((S)x.Obj));
        }
        return base.ApplyContext(choices);
    }

    /// <summary>
    /// Clears and fills items listing based on current filter. 
    /// </summary>
    [Shortcut(Key.F5)]
    public override void Refresh()
    {
        // mRefreshing is set only after PrepareUI. Re-entry from ReloadParts or the details
        // refresh therefore returns at once, but a call from within PrepareUI does not.
        if (mRefreshing)
            return;
        try
        {
            PrepareUI();
            mRefreshing = true;
            JobStatus.Reset();
            ReloadParts();
            // The details view is refreshed only while it is on the view stack.
            if (VS.Contains(mPartDetails))
                mPartDetails.Refresh();
        }
        finally
        {
            mRefreshing = false;
        }
    }

    private bool mRefreshing;
    private PartDetails mPartDetails;

    private bool mLoadPending;

    private void ReloadParts()
    {
        if (mLoadPending)
            return;
        try
        {
            mLoadPending = true;
            var builder = new QueryBuilder<JobItem>();
            builder.Join(AuType.Get(P.Part).Table, AuColumn.Get("JobItems.PartID"));
            builder.Join(AuType.Get(P.Document).Table, AuColumn.Get("JobItems.PartID"));
            builder.Join(AuType.Get(P.Job).Table, AuColumn.Get("JobItems.JobID"));
            // This keeps only rows with outstanding quantity. For example, Qty 5 with QtyDone 3 is
            // listed, but 5 with 5 is not.
            builder.AppendWhere("JobItems.Qty > JobItems.QtyDone");
            builder.AppendWhere($"JobItems.OrderID > 0 AND JobItems.JobID='{Job.OrderID}'");
            ApplyFilters(builder);
            JobItems src = new(builder);
            // Each load, including reloads, points every loaded item's List back at this page.
            src.ItemsLoaded += list => list.ForEach(x => x.List = this);
            SetItemsSource(Str.Parts, src);
            src.Watch(this);
        }
        finally
        {
            mLoadPending = false;
        }
    }

    [Shortcut(Key.Enter)]
    private bool OnEnterPressed()
    {
        if (ItemList == null)
            return false;
        ShowDetails(false);
        return true;
    }

    protected override void OnItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ItemList.SelectedItem is not DocVM theItem || theItem.ID.IsNil())
            return;

        ShowDetails(true);
        base.OnItemSelected(sender, e);
    }

    private void ShowDetails(bool onlyUpdate = false)
    {
        object item = ItemList.SelectedItem;
        if (item is not PartVM part)
            return;

        // A selection change uses onlyUpdate, so the details view opens only through Enter or a
        // double click.
        if (onlyUpdate && !VS.Contains(mPartDetails))
            return;

        // The details view is created once and reused for every later item.
        if (mPartDetails == null)
            mPartDetails = new PartDetails(this);

        VS.Push(mPartDetails);
        part.Refresh();
        mPartDetails.SetPart(part);
        if (ItemList != null)
        {
            PX.After(() =>
            {
                ItemList.ScrollIntoView(part);
            });
        }
        OnFilterContextUpdated();
    }


    private bool Delete(TArgs args)
    {
        IEnumerable<PartVM> parts = args.VMs.OfType<PartVM>().Where(x => x.JobItem != null && x.JobItem.JobID == Job.OrderID);
        // The whole request is refused when no item belongs to the order job or any matching part
        // is checked out.
        if (!parts.Any() || parts.Any(x => (x).Item.CheckedOut == true))
            return false;

        // When ApplyNow is false, true only reports that the delete may proceed; nothing is
        // deleted.
        if (!args.ApplyNow)
            return true;

        // Success means at least one JobItems row was deleted, and the list is then reloaded.
        bool ok = 0 < DB.Exec("DELETE FROM JobItems WHERE ID IN ({0})", parts.Select(x => x.JobItemID));
        if (ok)
            Refresh();
        return ok;
    }
}
