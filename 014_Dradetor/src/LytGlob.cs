/*
 * Builds the commands for one layout: navigation up to its job and down to its parts, plus "select
 * same" entries that pick other layouts sharing one attribute with this one. Each entry runs
 * SelectOptions, which applies the selection and then records the attribute and its value in
 * LytsGlob's shared picked map through SetSelection.
 */
using EGrain = Flux.API.EGrain;
namespace Dradetor;

internal class LytGlob(LytVM vm) : DocGlob<LytVM>(vm)
{
    public override void GetUI(List<GElement> set)
    {
        base.GetUI(set);
        IVList? vlist = mVM.List;
        // The upward link is offered only when the layout's list is a job; other list types get no
        // Up entry.
        if (vlist is JobVM job)
        {
            set.AddNavigate(GNavigate.EDir.Up, EGTag.Job, () => SetSelection(job));
        }

        set.AddNavigate(GNavigate.EDir.Down, EGTag.Parts, OpenParts);
        // Without an owning list there is nothing to select among, so only the navigation entries
        // are added.
        if (!mVM.List.IsNull())
        {
            set.AddSelection(EGTag.SelectSameLayoutMachine, () => SelectOptions(ESelect.Machine));
            set.AddSelection(EGTag.SelectSameLayoutMaterial, () => SelectOptions(ESelect.Material));
            // The conditional entries follow this layout's own state: LTT page only when it has
            // one, priority only for non-static nests, grain only when set, out-of-date only when
            // dirty, twinline only when present.
            if (!mVM.Item.LTTPage.IsBlank())
            {
                set.AddSelection(EGTag.SelectSameLayoutLTTPage, () => SelectOptions(ESelect.LTTPage));
            }

            if (!mVM.Item.StaticNest)
            {
                set.AddSelection(EGTag.SelectSameLayoutPriority, () => SelectOptions(ESelect.Priority));
            }

            set.AddSelection(EGTag.SelectSameLayoutState,       () => SelectOptions(ESelect.State));
            set.AddSelection(EGTag.SelectSameLayoutSheet,       () => SelectOptions(ESelect.Sheet));
            set.AddSelection(EGTag.SelectSamePart,              () => SelectOptions(ESelect.Part));
            set.AddSelection(EGTag.SelectSameRemnant,           () => SelectOptions(ESelect.Remnant));
            if (mVM.Item.Grain != EGrain.None)
            {
                set.AddSelection(EGTag.SelectSameGrain,         () => SelectOptions(ESelect.Grain));
            }

            if (mVM.Item.Dirty)
            {
                set.AddSelection(EGTag.SelectOutOfDate,         () => SelectOptions(ESelect.OutOfDateLayouts));
            }

            if (mVM.Item.HasTwinline)
            {
                set.AddSelection(EGTag.SelectLayoutTwinline,    () => SelectOptions(ESelect.TwinlineLayouts));
            }
        }
    }

    private void SelectOptions(ESelect sel)
    {
        GlobHost.ShowPinned = true;
        // For a part the user first picks one of this layout's parts, with PickOne's callback
        // highlighting each candidate's drawing tag; a null result clears the highlight and
        // abandons the selection without recording anything.
        if (sel == ESelect.Part)
        {
            mVM.Parts.ForEach(x => x.IsHighlighted = false);
            PartVM? part = ItemUIUtils.PickOne(mVM.Parts, prt => mVM.Highlight([prt.DwgTag]));
            if (part == null)
            {
                mVM.Highlight(null);
                return;
            }

            part.IsHighlighted = true;
        }
        
        ItemUIUtils.ApplySelection(mVM, sel);
        // Clearing first leaves this one attribute as the only recorded pick, with the value
        // GetValue returns for this layout.
        LytsGlob.SetSelection(ESelect.None, null);
        LytsGlob.SetSelection(sel, ItemUIUtils.GetValue(mVM, sel));
    }

    private void OpenParts() => mVM.GoTo(0);
}
