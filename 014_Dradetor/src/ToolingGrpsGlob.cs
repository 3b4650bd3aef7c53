/*
 * Builds the UI for several tooling groups under a header that gives the total tooling count. If
 * the groups belong to different parts, it removes the toolings expander and stops. Otherwise it
 * collects each group's single-group UI in a scratch list.
 */
using System.Windows;

namespace Dradetor;

/// <summary>
/// Glob builder for multiple toolingGroups selection
/// </summary>
internal class ToolingGrpsGlob(IEnumerable<ToolingGrpVM> vms) : Glob(vms)
{
    private readonly IEnumerable<ToolingGrpVM> mVMs = vms;

    public override void GetUI(List<GElement> set)
    {
        set.AddHeader(XLator.XL(Str.Filters_0_Tit, mVMs.Sum(x => x.Toolings.Count())));

        if (mVMs.DistinctBy(x => x.Part).Count() > 1)
        {
            var expander = set.OfType<GExpander>().Where(x => x.Tag == EGTag.Toolings).FirstOrDefault();
            if (!expander.IsNull()) set.Remove(expander);
            return;
        }

        var lst = new List<GElement>();
        mVMs.ForEach(x => new ToolingGrpGlob(x).GetUI(lst));
        var total = mVMs.Sum(x => x.Toolings.Count);
        foreach (var all in lst.OfType<GToolingButton>().GroupBy(x => x.Tag))
        {
            // Tooling buttons are kept only when their tag occurs once per tooling in all groups
            // together.
            if (total == all.Count()) all.ForEach(set.Add);
        }
    }
}
