/*
 * Builds the UI for several selected toolings. PreAttach batch-loads the parts, reads the tooling
 * items and refreshes unloaded view models. PostAttach releases the batch handle, so PreAttach
 * must run first. A static list of picked criteria outlives rebuilds until the host closes. Each
 * rebuild clears the list and re-adds the criteria that all toolings still share. It then offers
 * the other criteria that split the toolings into groups.
 */
using System.Collections;
using System.Windows.Controls;

namespace Dradetor;

/// <summary>
/// Glob builder for multiple toolings selection
/// </summary>
internal class ToolingsGlob(IEnumerable<ToolingVM> vms) : Glob(vms)
{
    /// <summary>
    /// Unlike JobsGlob, only the criteria are stored here, not their values.
    /// </summary>
    private static List<ESelect> sPicked = [];
    private readonly IEnumerable<ToolingVM> mVMs = vms;
    private IDisposable mBatchCache;
    static readonly (ESelect select, EGTag tag)[] sToolingSelection =
    [
        (ESelect.Layout, EGTag.SelectByLayoutState),
        (ESelect.Machine, EGTag.SelectByLayoutMachine),
        (ESelect.ErrorCode, EGTag.SelectByErrorCode),
        (ESelect.SimilarToolings, EGTag.SelectBySimilarToolings),
        (ESelect.ManualFix, EGTag.SelectByToolingUserEdited),
    ];

    static ToolingsGlob()
    {
        GlobHost.GlobClosed += () => sPicked.Clear();
    }

    public override void PreAttach()
    {
        var vms = mVMs;
        mBatchCache = DB.Load<Part>(vms.Where(x => !x.IsLoaded).Select(x => x.Part.ID).Distinct());
        DB.ReadItems<Tooling>(vms.Where(x => x.Item != null).Select(x => x.Item!).ToArray());
#pragma warning disable CS8600
        vms.Where(x => !x.IsLoaded).ForEach((ToolingVM vm) => vm.Refresh());
#pragma warning restore CS8600
        DB.CanReadWrite(vms.Select(x => x.Item));
        DB.CanReadWrite(vms.Select(x => x.Part).Distinct().Select(x => x.Item));
    }

    public override void PostAttach() => mBatchCache.Dispose();

    public override void GetUI(List<GElement> set)
    {
        var first = mVMs.FirstOrDefault(x => x.IsSelected);
        if (first == null) return;

        var all = sToolingSelection.ToDict(x => x.select, x => x.tag);

        if (!sPicked.IsBlank())
        {
            var picked = sPicked.ToArray();
            SetSelection(default);
            List<ESelect> selects = [ESelect.Layout, ESelect.Machine, ESelect.ErrorCode];
            foreach (var sel in picked)
            {
                selects.ForEach(x =>
                {
                    // A recorded value may combine flags. Layout, Machine and ErrorCode are each
                    // checked on their own, and no other criterion is re-added here.
                    if (sel.HasFlag(x)) AddPicked(x);
                });
            }

            foreach (var (select, tag) in all)
            {
                // Similar toolings is skipped once any criterion has been re-added.
                if (select == ESelect.SimilarToolings && sPicked.Count > 0) continue;

                // For the error-code criterion, toolings with error code 0 are left out of the
                // grouping.
                var grps = select == ESelect.ErrorCode ? mVMs.Where(x => x.Item.ErrorCode != 0).GroupBy(x => ItemUIUtils.GetValue(x, select)) : mVMs.GroupBy(x => ItemUIUtils.GetValue(x, select));
                // Single-group criteria are skipped, and the similar-toolings tag is never offered
                // here.
                if (grps.Count() <= 1 || tag == EGTag.SelectBySimilarToolings) continue;

                if (select == ESelect.ManualFix)
                    grps = grps.Where(x => !x.Key.EqualsIC(XLator.XL(EChoice.ToolingEdited)));

                set.AddSelection(tag, () => SelectChoices(grps, select));
            }
        }

        set.AddHeader(XLator.XL(Str.Filters_0_Tit, mVMs.Count()));

        void AddPicked(ESelect sel)
        {
            var grps = mVMs.GroupBy(x => ItemUIUtils.GetValue(x, sel));
            // When the first group's key is the no-error-code label, the criterion is not kept.
            if (sel == ESelect.ErrorCode && grps.First().Key == XLator.XL(S.NoErrorCode)) return;
            if (grps.Count() == 1)
            {
                SetSelection(sel);
                set.AddDeselection(ItemUIUtils.GetValue(first, sel), () => Unselect(sel));
                all.Remove(sel);
            }
        }
    }

    private void SelectChoices(IEnumerable<IGrouping<string, ToolingVM>> grps, ESelect sel)
    {
        GlobHost.ShowPinned = true;
        var keys = grps.Select(x => x.Key).ToArray();

        // A single key is taken without asking the user.
        int i = keys.Length == 1 ? 0 : UI.PickOne(keys);
        if (i < 0) return;
        SetSelection(sel);
        var first = grps.ElementAt(i).First();
        ItemUIUtils.RemoveSelection(first, sel, sPicked);
    }

    void Unselect(ESelect sel)
    {
        GlobHost.ShowPinned = true;
        ItemUIUtils.RemoveSelection(mVMs.First(), sel, sPicked, true);
    }

    /// <summary>
    /// Passing default clears the list, and duplicate criteria are ignored.
    /// </summary>
    internal static void SetSelection(ESelect sel)
    {
        if (sel == default)
        {
            sPicked.Clear();
            return;
        }

        if (sPicked.Contains(sel)) return;
        sPicked.Add(sel);
    }
}
