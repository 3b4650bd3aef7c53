/*
 * Builds the commands shown when several layouts are selected together. A static map of picked
 * attributes is shared by every instance and by LytGlob through SetSelection, and is emptied when
 * the glob host closes. GetUI checks that map against the layouts now in the set. It offers a
 * deselection entry for each pick that still holds and a selection entry for each other attribute
 * on which the layouts differ. Choosing an entry records the value and applies the selection
 * through ItemUIUtils.
 */
namespace Dradetor;

internal class LytsGlob : DocsGlob<LytVM>
{
    #region Fields/Features
    /// <summary>
    /// Keyed by attribute; the value is either the group key string from SelectChoices or the
    /// GetValue result recorded by LytGlob.
    /// </summary>
    static Dictionary<ESelect, object> sPicked = [];
    readonly IDisposable mBatchCache;
    /// <summary>
    /// Part maps to EGTag.None and is skipped when selection entries are built, so this class never
    /// offers a part choice; a part is recorded only through SetSelection.
    /// </summary>
    static readonly (ESelect, EGTag)[] sAllSelections =
    [
        (ESelect.Machine,               EGTag.SelectByLayoutMachine),
        (ESelect.Material,              EGTag.SelectByLayoutMaterial),
        (ESelect.LTTPage,               EGTag.SelectByLayoutLTTPage),
        (ESelect.State,                 EGTag.SelectByLayoutState),
        (ESelect.Sheet,                 EGTag.SelectByLayoutSheet),
        (ESelect.Priority,              EGTag.SelectByLayoutPriority),
        (ESelect.Part,                  EGTag.None),
        (ESelect.Grain,                 EGTag.SelectByGrain),
        (ESelect.OutOfDateLayouts,      EGTag.SelectOutOfDate),
        (ESelect.TwinlineLayouts,       EGTag.SelectByLayoutTwinline),
        (ESelect.Remnant,               EGTag.SelectByRemnant),
    ];

    static LytsGlob()
    {
        // Registered once for the type, so picks persist across instances until the glob host
        // closes.
        GlobHost.GlobClosed += () => sPicked.Clear();
    }

    public LytsGlob(IEnumerable<LytVM> vms) : base(vms)
    {
        // Loads all layouts in one batch and keeps the returned handle until OnAttach disposes it,
        // then refreshes only view models not yet loaded.
        mBatchCache = DB.Load<Layout>(vms.Select(x => x.ID));
        vms.Where(x => !x.IsLoaded).ForEach(vm => vm.Refresh(true));
        
        DB.CanReadWrite(vms.Select(x => x.Item));
    }

    protected override void OnAttach()
    {
        base.OnAttach();
        mBatchCache.Dispose();
    }

    public override void GetUI(List<GElement> set)
    {
        // Returning here skips base.GetUI as well, so when any layout lacks a list or none is
        // selected, the set gets no entries at all.
        if (mVMs.Any(x => x.List.IsNull())) return;
        LytVM? lyt = mVMs.FirstOrDefault(x => x.IsSelected);
        if (lyt == null) return;
        Dictionary<ESelect, EGTag> sels = sAllSelections.ToDict(x => x.Item1, x => x.Item2);
        if (lyt.Item.StaticNest)
        {
            sels.Remove(ESelect.Priority);
        }

        // Selection and deselection entries are built only when something was picked before; with
        // an empty map only the base entries are added.
        if (!sPicked.IsBlank())
        {
            #region Deselect previous attributes
            KeyValuePair<ESelect, object>[] picked = sPicked.ToArray(); // ToArray because the dictionary is cleared and refilled below
            SetSelection(ESelect.None, null);
            foreach ((ESelect sel, object value) in picked)
            {
                // A pick is kept only while every layout shares one value for it. For example, a
                // picked machine where the layouts now use two machines forms two groups, so it is
                // dropped from the map and stays in sels as a choice. Part is kept regardless.
                if (mVMs.GroupBy(x => ItemUIUtils.GetValue(x, sel)).Count() > 1 && sel != ESelect.Part)
                {
                    continue;
                }

                SetSelection(sel,          value);
                switch (sel)
                {
                    case ESelect.Part:
                        set.AddDeselection($"{XLator.XL(Str.Part)} : {value}",              () => Unselect(sel));
                        break;

                    case ESelect.Grain:
                        set.AddDeselection($"{XLator.XL(Str.Grain)} : {value}",             () => Unselect(sel));
                        break;

                    case ESelect.OutOfDateLayouts:
                        set.AddDeselection($"{XLator.XL(Str.Out_Of_Date)} : {value}",       () => Unselect(sel));
                        break;

                    case ESelect.TwinlineLayouts:
                        set.AddDeselection($"{XLator.XL(Str.Twinline)} : {value}",          () => Unselect(sel));
                        break;

                    case ESelect.Remnant:
                        set.AddDeselection($"{XLator.XL(Str.Remnant)} : {value}",           () => Unselect(sel));
                        break;

                    default:
                        set.AddDeselection($"{value}",                                      () => Unselect(sel));
                        break;
                }

                // This stops one attribute from appearing both as a deselection and as a
                // selection.
                sels.Remove(sel);
            }
            #endregion
            #region More than one value attributes
            foreach ((ESelect sel, EGTag tag) in sels)
            {
                IEnumerable<IGrouping<string, LytVM>> grps;
                if (sel == ESelect.Part)
                {
                    continue;
                }
                // The query is deferred, so Count here and each use in SelectChoices regroup mVMs
                // by the string form of the value.
                grps = from x in mVMs group x by $"{ItemUIUtils.GetValue(x, sel)}";
                    
                if (grps.Count() <= 1)
                {
                    continue;
                }
                set.AddSelection(tag, () => SelectChoices(grps, sel));
            }
            #endregion
        }
        base.GetUI(set);
    }

    private void SelectChoices(IEnumerable<IGrouping<string, LytVM>> grps, ESelect sel)
    {
        GlobHost.ShowPinned = true;
        var vals = grps.Select(x => x.Key);
        int curr = UI.PickOne(vals);
        // A negative index means nothing was chosen, and the map stays unchanged.
        if (curr < 0)
        {
            return;
        }

        string?val = vals.ElementAt(curr);
        SetSelection(sel, val);
        // The attribute is recorded before applying, so the keys passed already include it; the
        // first layout of the chosen group supplies the value.
        ItemUIUtils.ApplySelection(grps.ElementAt(curr).First(), sel, sPicked.Keys);
    }

    private void Unselect(ESelect sel)
    {
        GlobHost.ShowPinned = true;
        ItemUIUtils.RemoveSelection(mVMs.First(), sel, sPicked);

    }

    internal static void SetSelection(ESelect sel, object? value)
    {
        // None clears every recorded attribute; any other value adds or overwrites one entry, so
        // each attribute holds at most one value.
        if (sel == ESelect.None)
        {
            sPicked.Clear();
            return;
        }
        sPicked[sel] = value;   
    }
    #endregion
}
