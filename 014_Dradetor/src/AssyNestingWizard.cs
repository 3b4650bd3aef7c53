/*
 * Limits interactive nesting to the metal-assembly parts of one assembly's bill of materials, and
 * only to plannable work on cutting machines. The constructor collects the IDs of BOM lines with
 * the metal assembly profile, turns them into plannables through the same cutting-machine filter,
 * and hands them to the base wizard. At part selection it loads the parts those plannables refer
 * to and lists them. At quantity entry it builds editable copies of the picked BOM parts, ordered
 * by the machine picks, with quantities summed from the picked work.
 */
using Dradetor.Nesting;


namespace Dradetor;


/// <summary>
/// Nesting wizard for assemblies only.
/// </summary>
class AssyNestingWizard : InteractiveNestingWizard
{
	protected override NestActivity CreateNestJob()
	{
		return new AssyNesting(mAssy, mMeter);
	}


	protected override IEnumerable<Plannable> GetPlannables(Id[] itemids)
	{
		return DoGetPlannables(itemids);
	}


	static IEnumerable<Plannable> DoGetPlannables(IEnumerable<Id> itemids)
	{
		// Plannables whose machine is not in sCutMacs are dropped, so work on other processes
		// never reaches the wizard.
		return Planning.GetAssyPlannables(itemids).Where(x => sCutMacs.Contains(x.MachineID));
	}


	public AssyNestingWizard(Assy assy)
		: base(DoGetPlannables(assy.BOM.Where(x => x.ProfileID == EProfile.ASSEMBLY_METAL).Select(x => x.ID)).ToList())
	{
		mAssy = assy;
	}


	/// <summary>
	/// Static and readonly, so it is built once from Machine.All when the class is first used.
	/// </summary>
	static readonly List<int> sCutMacs = Machine.All.Where(x => x.Process == EProcess.Cutting).Select(x => x.ID).ToList();
	Assy mAssy;


	protected override async Task<bool> OnNextStep(EGTag to, bool apply)
	{
		switch (to)
		{
			case EGTag.SelectParts:
				// Before applying, the step is offered only when there is at least one plannable;
				// a null mAll compares as false.
				if (!apply)
					return mAll?.Count > 0;

				mParts.Clear();
				var partids = mAll.Select(x => x.PartID).Distinct().ToList();
				// One BOMPart is made per matching BOM line, so a part that appears on two
				// metal-assembly lines is listed twice.
				var soas = mAssy.BOM.Where(x => x.ProfileID == EProfile.ASSEMBLY_METAL && partids.Contains(x.ItemID));
				var db = new DBSet(true);
				db.Parts.Load(soas.Select(x => x.ItemID));
				mParts.AddRange(soas.Select(x => new BOMPart(db.Parts[x.ItemID], x)));

				PartsList ??= ItemTemplates.MakeList<JobItem>().SetWrapPanel().GroupBy("RM");
				PartsList.ItemsSource = mParts;
				Push(PartsList, Str.PartsToNest, mParts.Count);
				System.Windows.Forms.Application.DoEvents();

				if (PartsList.SelectedItem != null)
					PartsList.FocusItem(PartsList.SelectedItem, false);

				mMachines.Clear();
				TSLatest = mParts.Max(x => x.Item.TSModified);
				return true;

			case EGTag.SetPartQty:
				if (!apply)
					return mMachines.Any(x => x.IsPicked);

				var srcs = mParts.OfType<BOMPart>();
				var all = mMachines.SelectMany(x => x.Selected);
				var todo = all.Select(z => z.JobItem).Distinct().ToList();
				srcs = mParts.OfType<BOMPart>().Select(x => (todo.IndexOf(x.JobItemID), x)).Where(x => x.Item1 >= 0).OrderBy(x => x.Item1).Select(x => x.x);
				srcs.Where(x => !x.IsLoaded).RefreshAll();

				mPartsTodo.Clear();
				new DBSet(true).Assy.Load(srcs.Select(x => x.BOM.ParentID));
				mPartsTodo.AddRange(srcs.Select(vm =>
				{
					var copy = new BOMPart(vm.Item, vm.BOM) { Qty = all.Where(x => x.JobItem == vm.BOM.ID).Sum(x => x.Todo) };
					copy.EditQty = true;
					copy.NoReload = true; // from nesting wizard, cf JobItem.Cleanup()
					return copy;
				}));

				// If nothing is left after the filter, the step is refused.
				if (mPartsTodo.Count == 0)
					return false;

				PushNestSheetTile();

				var ed = new BOMItemData(mPartsTodo) { NestingPage = true };
				var pxt = new PXTable(ed);
				Push(pxt, Str.QtyToNest, mPartsTodo.Count);

				mActiveParts = mPartsTodo; // for the filters
				Show(MachineList);
				return true;
		}

		return await base.OnNextStep(to, apply);
	}
}
