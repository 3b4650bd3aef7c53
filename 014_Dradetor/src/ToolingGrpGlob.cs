/*
 * Builds the tips and the UI for one tooling group. The tips show each tooling's status icon,
 * machine and error code. The UI offers the workflow transitions that apply to every tooling, one
 * button per tooling, and navigation up to the part and to the previous and next group. A
 * property-change subscription schedules a delayed rebuild when a tooling item changes while the
 * group is selected and the host is open.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor;

/// <summary>
/// Glob for single toolingGroup selection.
/// </summary>
internal class ToolingGrpGlob(ToolingGrpVM vm) : Glob(vm)
{
    /// <summary>
    /// Static, so it is shared by every instance. It records which current glob a pending reload
    /// belongs to.
    /// </summary>
    static Glob? mPendingReload;
    private ToolingGrpVM mVM = vm;

    public override void GetTips(List<GElement> set)
    {
        set.AddHeader(mVM.Title);
        for (int i = 0; i < mVM.Toolings.Count; i++)
        {
            var tool = mVM.Toolings[i];
            var img = new Image()
            {
                Margin = new Thickness(2.0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = 14,
                Height = 14,
                Source = mVM.Tech.GetBitmap(tool.Status),
            };
            // User-edited toolings get the manually-fixed brush.
            set.AddToolingInfo(img, XLator.XL(tool.Machine), tool.ErrorCode, tool.UserEdited ? FBrush.ManuallyFixedBrush : null);
        }
    }

    public override void GetUI(List<GElement> set)
    {
        // When the hub selection is a list that contains toolings, the selection is reset to null
        // and then set to this group.
        if (Hub.Selection is IList all)
        {
            var children = all.OfType<ToolingVM>();
            if (children.Any())
            {
                Hub.Selection = null;
                Hub.Selection = mVM;
            }
        }

        // Unsubscribing here and subscribing again at the end keeps repeated GetUI calls from
        // attaching the handler more than once.
        mVM.PropertyChanged -= OnGroupRefreshed;
        List<TArgs> mArgs = [];
        foreach (var tol in mVM.Toolings)
        {
            if (tol == null || tol.Item.IsNull()) continue;
            var item = tol.Item;
            var args = PX.Workflow.GetTransitions(item).Select(t => new TArgs(t, item, tol)).Where(x => x.Transition.CanApply(x));
            // Transitions flagged NoActionInMultiMode are excluded.
            mArgs.AddRange(args.Where(arg => !arg.Transition.Flags.HasFlag(TFlag.NoActionInMultiMode)));
        }
        var total = mVM.Toolings.Count;

        foreach (var all1 in mArgs.GroupBy(x => x.TId))
        {
            // A transition is offered only when it has an argument for every tooling. For example,
            // 3 toolings need 3 arguments with the same TId, and these are merged into one TArgs.
            if (total == all1.Count())
            {
                TArgs args = new(all1.ToList());
                set.AddButton(args, ApplyTransition);
            }
        }

        set.AddHeader(XLator.XL(Str.Filters_0_Tit, mVM.Toolings.Count()));
        set.Expander(EGTag.Toolings);

        mVM.Toolings.ForEach(x => set.AddButton(x, _ => Load(x), x.Status));

        set.AddNavigate(GNavigate.EDir.Up, EGTag.Part, () => SetSelection(mVM.Part));
        set.AddNavigate(GNavigate.EDir.Next, EGTag.Next, () => Goto(1));
        set.AddNavigate(GNavigate.EDir.Prev, EGTag.Prev, () => Goto(-1));

        mVM.PropertyChanged += OnGroupRefreshed;
    }

    void Goto(int delta)
    {
        var list = mVM.Part.ToolingsGrp;
        var index = list.IndexOf(x => x.SelectedItem(mVM));
        var item = list[index.Wrap(list.Count, delta)];
        item.IsSelected = true;
        mVM.IsSelected = false;
        SetSelection(item);
    }

    protected void SetSelection(object? obj) { GlobHost.ShowPinned = true; Hub.Selection = obj; }
    void Load(ToolingVM vm)
    {
        GlobHost.IsPinned = true;
        Hub.SetSelection(vm, Hub.Modifiers);
    }

    void OnGroupRefreshed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ToolingVM.Item)) return;
        if (mVM.IsSelected && GlobHost.IsOpen)
        {
            // Each change cancels any scheduled reload and schedules a new one 500 ms later, so a
            // burst of changes leads to a single refresh.
            mPendingReload = Current;
            Act.Cancel(Reload);
            Act.Delay(Reload, 500);
        }
    }

    static void Reload()
    {
        if (!GlobHost.IsOpen) return;
        // The reload is skipped if the host has closed or another glob has become current since it
        // was scheduled.
        if (mPendingReload != Current) return;
        mPendingReload = null;
        Refresh();
    }

    void ApplyTransition(TArgs args)
    {
        if (mVM.Obj == null) return;
        // Runs of more than 10 items call Display(null) first. After a successful application,
        // these runs and transitions flagged NoGlobRefresh clear the hub selection.
        bool progress = args.Items.Count > 10;
        if (progress) GlobHost.Display(null);
        var applied = FSM.ApplyTransition(args);
        if (applied) if (progress || args.Transition.Flags.HasFlag(TFlag.NoGlobRefresh)) Hub.Selection = null;
        if (args.RefreshAfter)
        {
            mVM.Refresh();
            // When the refresh leaves the group with no object, the selection is cleared.
            if (mVM.Obj == null) Hub.Selection = null;
            ItemUIUtils.DoRefresh();
        }
    }
}
