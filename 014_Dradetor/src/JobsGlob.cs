/*
 * Builds the UI for several selected jobs. A static map records picked criteria, each with its
 * value, and keeps them across rebuilds until the glob host closes. Each rebuild empties the map
 * and writes back only the criteria that all current jobs still share, showing each one as a
 * deselection entry. It then offers the remaining non-Part criteria that split the jobs into more
 * than one group.
 */
namespace Dradetor;

/// <summary>
///  Glob builder for multiple jobs selection.
/// </summary>
internal class JobsGlob : DocsGlob<JobVM>
{
    /// <summary>
    /// Static so it outlives any one instance. JobGlob also writes it through SetSelection.
    /// </summary>
    private static Dictionary<ESelect, object?> sPicked = [];
    static readonly (ESelect select, EGTag tag)[] sAllSelections =
    [
        (ESelect.Customer, EGTag.SelectByJobItemCustomer),
        (ESelect.Part, EGTag.None),
    ];

    /// <summary>
    /// The constructor opens this batch-load handle and OnAttach disposes it.
    /// </summary>
    private readonly IDisposable mBatchCache;

    static JobsGlob()
    {
        GlobHost.GlobClosed += () => sPicked.Clear();
    }

    public JobsGlob(IEnumerable<JobVM> vms) : base(vms)
    {
        mBatchCache = DB.Load<Job>(vms.Select(x => x.ID));
        vms.Where(x => !x.IsLoaded).ForEach((JobVM vm) => vm.Refresh());
        DB.CanReadWrite(vms.Select(x => x.Item));
    }

    public override void GetUI(List<GElement> set)
    {
        if (mVMs.Any(x => x.List.IsNull())) return;
        if (mVMs.FirstOrDefault(x => x.IsSelected) == null) return;

        var all = sAllSelections.ToDict(x => x.select, x => x.tag);

        if (!sPicked.IsBlank())
        {
            // Take a snapshot and then clear, so that only criteria that still hold are written
            // back below.
            var picked = sPicked.ToArray();
            SetSelection(default, null);
            foreach (var kv in picked)
            {
                var sel = kv.Key;
                var grp = mVMs.GroupBy(x => ItemUIUtils.GetValue(x, sel));
                // A criterion is dropped when the jobs differ on it. For example, jobs from two
                // customers give two groups.
                if (grp.Count() > 1) continue;

                SetSelection(sel, kv.Value);
                switch (sel)
                {
                    case ESelect.Customer:
                        set.AddDeselection($"{XLator.XL(J.SupplierName)} : {kv.Value}", () => Unselect(sel)); break;
                    case ESelect.Part:
                        set.AddDeselection($"{XLator.XL(J.PartNr)} : {kv.Value}", () => Unselect(sel)); break;
                    default: set.AddDeselection(kv.Value?.ToString() ?? "", () => Unselect(sel)); break;
                }

                all.Remove(sel);
            }

            foreach (var (select, tag) in all)
            {
                // Part is never offered here as a new choice.
                if (select == ESelect.Part) continue;

                var grps = mVMs.GroupBy(x => ItemUIUtils.GetValue(x, select));
                if (grps.Count() <= 1) continue;

                set.AddSelection(tag, () => SelectChoices(grps, select));
            }
        }

        base.GetUI(set);
    }

    private void SelectChoices(IEnumerable<IGrouping<string, JobVM>> grps, ESelect sel)
    {
        GlobHost.ShowPinned = true;
        var keys = grps.Select(x => x.Key);

        int i = UI.PickOne(keys);
        // A negative index means the pick was cancelled.
        if (i < 0) return;
        var key = keys.ElementAt(i);
        SetSelection(sel, key);
        ItemUIUtils.ApplySelection(grps.ElementAt(i).First(), sel);
    }

    protected override void OnAttach()
    {
        base.OnAttach();
        mBatchCache.Dispose();
    }

    void Unselect(ESelect sel)
    {
        GlobHost.ShowPinned = true;
        ItemUIUtils.RemoveSelection(mVMs.First(), sel, sPicked);
    }

    /// <summary>
    /// Passing default clears every criterion instead of storing one.
    /// </summary>
    internal static void SetSelection(ESelect sel, object? value)
    {
        if (sel == default)
        {
            sPicked.Clear();
            return;
        }
        sPicked[sel] = value;
    }
}
