/*
 * Builds the UI for one selected job. It offers a downward navigation and two "select same"
 * actions. A chosen criterion replaces every criterion recorded in JobsGlob's shared static state.
 */
namespace Dradetor;

/// <summary>
/// Glob for single job selection.
/// </summary>
internal class JobGlob(JobVM vm) : DocGlob<JobVM>(vm)
{
    public override void GetUI(List<GElement> set)
    {
        base.GetUI(set);

        // The navigation goes to the layouts whenever the job has any, and to the parts otherwise.
        if (!mVM.Lyts.IsBlank()) set.AddNavigate(GNavigate.EDir.Down, EGTag.Layouts, OpenLayouts);
        else set.AddNavigate(GNavigate.EDir.Down, EGTag.Parts, OpenParts);

        set.AddSelection(EGTag.SelectSameCustomer, () => SelectOptions(ESelect.Customer));
        set.AddSelection(EGTag.SelectSamePart, () => SelectOptions(ESelect.Part));
    }

    void OpenParts()
    {
        mVM.Selection = mVM.Parts.FirstOrDefault();
        mVM.GoTo(0);
    }

    void OpenLayouts()
    {
        mVM.Selection = mVM.Lyts.FirstOrDefault();
        mVM.GoTo(0);
    }

    void SelectOptions(ESelect sel)
    {
        GlobHost.ShowPinned = true;

        if (sel == ESelect.Part)
        {
            // Candidate parts are highlighted while the user picks. A cancelled pick (null) clears
            // the highlight and changes nothing.
            var item = mVM.Parts.PickOne(prt => mVM.Highlight(prt));
            if (item == null) { mVM.Highlight(null); return; }
            mVM.Parts.ForEach(x => x.IsHighlighted = false);
            item.IsHighlighted = true;
        }

        ItemUIUtils.ApplySelection(mVM, sel);

        // Clearing first leaves this criterion as the only one recorded.
        JobsGlob.SetSelection(default, null);
        JobsGlob.SetSelection(sel, ItemUIUtils.GetValue(mVM, sel));
    }
}
