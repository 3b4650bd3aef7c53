/*
 * Re-nests existing layouts more compactly, through four steps from picking layouts to saving
 * results. On the machine step it groups replannable work by machine, ranks machines by remaining
 * quantity, and removes each raw material from any machine holding less of it than the machine
 * with the most. Each selection change rebuilds the parts-to-do list from the picked machines'
 * items. Nesting then runs one compact job per machine, covering only raw materials no earlier
 * machine has handled.
 */
using Flux;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dradetor
{
    internal class AdaptCompactWizard : RedoLayoutsWizard
    {
        public AdaptCompactWizard(IEnumerable<Layout> lyts) : base(lyts, sSteps, Str.SEmpty) { mCanDeleteResults = true; }

        protected override async Task<bool> OnNextStep(EGTag to, bool apply)
        {
            switch(to)
            {
                case EGTag.SelectMachineAndMaterial:
                    // Without applying, the step is reachable only when there are source layouts.
                    if (!apply) return mSrcLayouts.Count > 0;
                    var rpls = Planning.GetReplannables(mSrcLayouts.Select(x => x.ID));
                    mMachines.Clear();
                    var machines = from x in rpls group x by x.MachineID into g
                                   select (mc: Machine.Get(g.Key), rms: g.AsEnumerable());
                    // Machines with the most remaining work come first; ties go to the higher
                    // nestable quantity, and a null runtime sorts last.
                    mMachines.AddRange((from x in machines select new MacVM(x.mc, x.rms))
                                            .OrderByDescending(x => x.All.Sum(y => y.Todo))
                                            .ThenByDescending(x => x.Runtime?.NestableQty));
                    if (mMachines.Count > 0)
                    {
                        // The top-ranked machine is picked by default.
                        mMachines[0].IsPicked = true;
                        // For each material name this keeps the entry with the highest quantity
                        // across all machines; with steel at 5 on machine A and 8 on B, B's entry
                        // wins and A loses steel below.
                        var best = mMachines.SelectMany(x => x.RawMaterials).OrderByDescending(x => x.Qty).GroupBy(x => x.Name).Select(x => x.First()).ToArray();
                        for (var i = 0; i < mMachines.Count; i++)
                        {
                            var mc = mMachines[i];
                            foreach (var maxnode in best)
                            {
                                var cur = mc.RawMaterials.FirstOrDefault(x => x.Name == maxnode.Name);
                                string rm = cur.Name; int qty = cur.Qty;
                                // A blank name means no match on this machine, so nothing is
                                // removed.
                                if (!rm.IsBlank() && qty < maxnode.Qty)
                                    mc.Remove(rm);
                            }
                        }
                    }
                    MacVM.EnableUniqueOptionPicking(mMachines);
                    // Each machine gets its status refreshed and is watched for material picks.
                    mMachines.ForEach(x => { UpdateMachineWorkStatus(x); x.PropertyChanged += OnMCMaterialPicked; });
                    var ret = await base.OnNextStep(to, apply);
                    MCSelectionChanged();
                    UpdateMachineWorkStatus(null);
                    return ret;
                case EGTag.NestAndReview:
                    // Nesting needs at least one picked machine, whether or not the step is
                    // applied.
                    if (!mMachines.Any(x => x.IsPicked)) return false;
                    if (apply) { BlankPage(); Show(MachineList); }
                    break;
            }
            return await base.OnNextStep(to, apply);
        }

        protected override bool OnPrevStep(EGTag to)
        {
            // Going back to layout selection drops the machines so they are rebuilt from the new
            // layouts.
            if (to == EGTag.SelectLayouts) mMachines.Clear();
            if (to == EGTag.SelectMachineAndMaterial) UpdateMachineWorkStatus(null);
            return base.OnPrevStep(to);
        }

        protected override Nesting.NestActivity CreateNestJob() => new Nesting.CompactLayouts(SelectedLyts.Select(x => x.ID), mMeter);
        protected override async Task DoNesting()
        {
            var job = (Nesting.CompactLayouts)mNestJob;
            // Raw materials already nested for an earlier machine are skipped for later ones.
            var done = new HashSet<string>();
            var shts = SheetVMs.Where(x => x.IsPicked).Select(x => x.NS).ToList();
            // With no sheets picked, every visible sheet is offered instead.
            if (shts.IsBlank()) shts.AddRange(SheetVMs.Where(x => x.IsVisible).Select(x => x.NS));
            foreach (var mac in mMachines)
            {
                var todo = mac.Selected.Where(x => !done.Contains(x.RM)).ToArray();
                if (todo.IsBlank()) continue;
                var rms = todo.Select(x => x.RM).Distinct();
                done.AddRange(rms);
                Dictionary<string, PageRef> ltts = null;
                rms.ForEach(x => mac.GetLTTPage(x, ref ltts));
                job.AddNestSheets(shts.Where(x => rms.Contains(x.RM)));
                job.SetParts(mac.Mac as CutMachine, todo);
                job.SetLTTs(ltts);
                await job.DoAsync();
            }
        }

        protected override void MCSelectionChanged()
        {
            var selected = mMachines.SelectMany(x => x.Selected);
            var todo = selected.Select(z => z.JobItem).Distinct().ToList();
            var pas = mSrcLayouts.SelectMany(x => x.Parts);
            pas = pas.Distinct().ToList();
            pas = (from x in pas.Select(x => (ItwPri: todo.IndexOf(x.JobItem.ID), vm: x))
                   where x.ItwPri >= 0
                   orderby x.ItwPri
                   select x.vm);
            mPartsTodo.Clear();
            mPartsTodo.AddRange(pas.Select(vm => new PartVM(vm.Item, vm.JobItem, vm.Job)
            {
                Qty = selected.Where(x => x.JobItem == vm.JobItem.ID).Sum(x => x.Todo),
                EditQty = true,
                NoReload = true,
            }.With(a =>
            {
                var st = PX.Clone(a.JobItemStatus);
                st.InCutQ -= a.Qty;
                st.Ordered -= st.Todo;
                st.Todo = a.Qty;
                a.Set(st);
            })));

            mActiveParts = mPartsTodo;
        }

        protected override void UpdateSummary()
        {
            // Nothing is summarized until the results grid is loaded.
            if (mResGrid?.IsLoaded != true) return;
            mMachines.Where(x => x.IsPicked).ForEach(UpdateMachineWorkStatus);
            var grid = mResGrid;
            var tags = mPartsTodo.Select(x => x.DwgTag).ToArray();
            var nAdded = 0;
            // Results are highlighted by the drawing tags of the parts to do.
            mResults.ForEach(l => { l.Highlight(tags); nAdded += l.Highlighted * l.Copies; });
            UpdateTitle(grid, Str.SNested, mResults.Count.ToString());
            PX.PumpMessages();
        }
        
        /// <summary>
        /// Order of the wizard's steps, passed to the base wizard.
        /// </summary>
        static readonly EGTag[] sSteps = {
            EGTag.SelectLayouts,
            EGTag.SelectMachineAndMaterial,
            EGTag.NestAndReview,
            EGTag.SaveResults
        };
    }
}
