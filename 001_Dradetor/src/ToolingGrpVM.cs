/*
 * Groups one part's ToolingVMs for machines that share a technology, and in brand mode also a
 * brand. Its status takes the members' statuses in order of priority: any Failed wins, then any
 * Complete, then any Processing, otherwise Queued.
 */
using System.Linq;
using System.Collections.Generic;

namespace Dradetor
{
    public partial class ToolingGrpVM : ItemVM
    {
        public ETech Tech;
        public readonly List<Machine> Machines;
        public readonly PartVM Part;
        public readonly List<ToolingVM> Toolings;

        public override Id ID => !Toolings.IsNull() ? Toolings.FirstOrDefault().ID : 0;

        public override string Title
        {
            get
            {
                string title = XLator.XL(Tech);
                if (PX.Env.ToolingGroup == EToolingGroup.BRAND)
                    title += " • " + Machines.FirstOrDefault().Brand;
                // The title is the technology, then the first machine's brand in brand mode, then
                // the translated count of the group's toolings.
                title += " • " + XLator.XL(Str.Items, Toolings.Count);
                return title;
            }
        }

        public override Bag Obj => Toolings?.FirstOrDefault();

        public St Status
        {
            get
            {
                return Toolings.Any(x => x.Status == St.Failed)
                    ? St.Failed
                    : Toolings.Any(x => x.Status == St.Complete)
                    ? St.Complete
                    : Toolings.Any(x => x.Status == St.Processing)
                    ? St.Processing
                    : St.Queued;
            }
        }

        public Tooling Item => Part.Item?.Toolings?.FirstOrDefault();

        public override void Refresh(bool silent)
        {
            Part.Refresh(silent);

            Changed(nameof(Item));
        }

        public bool SelectedItem(ToolingGrpVM vm)
        {
            if (PX.Env.ToolingGroup == EToolingGroup.TECH)
                return Tech == vm.Tech;
            // In brand mode two groups match when their technologies are equal and this group has
            // a machine with the brand of the other group's first machine.
            return Tech == vm.Tech && !Machines.FirstOrDefault(x => x.Brand == vm.Machines.FirstOrDefault().Brand).IsNull();
        }
    }
}
