/*
 * Base for wizards that repack existing layouts. The constructor wraps the given layouts, sorted
 * by RM, as view models that can delete themselves. Layout selection shows them and rebuilds the
 * parts list from their parts. Nest-and-review clears earlier results, shows source and result
 * lists side by side with cross-highlighting, creates the derived class's nest job, wires its
 * result events, and awaits DoNesting under a progress display. Going back to machine and material
 * selection clears the results and refreshes each machine's work status.
 */
using Dradetor.Nesting;


namespace Dradetor;


/// <summary>
/// Base wizard for redoing existing layouts.
/// </summary>
abstract class RedoLayoutsWizard : NestingWizard
{
	/// <summary>
	/// Called before DoNesting.
	/// </summary>
	protected override async Task<bool> OnNextStep(EGTag to, bool apply)
	{
		switch (to)
		{
			case EGTag.SelectLayouts: // select layouts, load parts
				if (!apply)
					return true;

				LytList = ItemTemplates.MakeList<Layout>().SetWrapPanel().GroupBy("Item.RM"); // group by RM

				// With more than five source layouts, the blade width is doubled.
				if (mSrcLayouts.Count > 5)
				{
					var w = Dradetor.Controls.BladePanel.GetBladeWidth(LytList);
					Dradetor.Controls.BladePanel.SetBladeWidth(LytList, 2 * w);
				}

				LytList.ItemsSource = mSrcLayouts;
				Push(LytList, Str.NestsToRepack, mSrcLayouts.Count);

				SetEditMode(mSrcLayouts, DeleteSourceLayout);
				// LoadParts runs after LytList is assigned because it hooks part highlighting to
				// that list.
				LoadParts();
				if (PartsList.SelectedItem != null)
					PartsList.FocusItem(PartsList.SelectedItem, false);
				return true;

			case EGTag.NestAndReview: // do nesting, review results
				if (!apply)
				{
					// Before applying, the step counts as a single progress unit.
					mWizard.StepProgressSize = 1;
					return true;
				}

				ResetNestResults();
				// Any previous job is disposed before a new one replaces it.
				mNestJob?.Dispose();

				var srcList = ItemTemplates.MakeList<Layout>().SetWrapPanel();
				srcList.LostFocus += (s, e) => srcList.SelectedItem = null;
				// Source thumbnails show only the layouts whose RM matches a chosen sheet, drawn
				// at scale 0.08.
				srcList.ItemsSource = SelectedLyts.Select(x => new LytVM(x.Item) { DrawToScale = 0.08 });

				var dstList = ItemTemplates.MakeList<Layout>().SetWrapPanel();
				dstList.ItemsSource = mResults;
				srcList.EnableLayoutInLayoutHighlight(dstList);
				if (!RepackList.IsNull())
				{
					RepackList.EnablePartsInLayoutHighlight(dstList, false, false);
					RepackList.LostFocus += (s, e) => RepackList.SelectedItem = null;
				}
				mResGrid = UI.MakeGridWithSplitter(srcList, dstList, "RepackLayoutsDlg.Results");
				Push(mResGrid, Str.OKToNest);

				// Pending UI messages are processed so the results panel appears before nesting
				// starts.
				PX.PumpMessages();

				// There is one progress unit per source layout, plus the unit reported right after
				// the job is created; 4 layouts give 5.
				mWizard.StepProgressSize = mSrcLayouts.Count + 1;
				StartProgress();
				try
				{
					mNestJob = CreateNestJob();
					mNestJob.NestResultsAdded += OnNestResultsAdded;
					mNestJob.NestResultsAdded += a => UpdateSummary();
					mWizard.ReportOne();
					await DoNesting();
					UpdateSummary();
				}
				finally
				{
					// Progress is stopped even if job creation or nesting throws.
					StopProgress();
				}
				return true;
		}

		return await base.OnNextStep(to, apply);
	}


	/// <summary>
	/// Hook override to DoNestAsync.
	/// </summary>
	protected virtual Task DoNesting() => mNestJob.DoAsync();


	protected override bool OnPrevStep(EGTag to)
	{
		switch (to)
		{
			case EGTag.SelectLayouts: // redo from selected layout(s)
				SetEditMode(mSrcLayouts, DeleteSourceLayout);

				if (PartsList.SelectedItem != null)
					PartsList.FocusItem(PartsList.SelectedItem, false);
				return true;

			case EGTag.SelectMachineAndMaterial:
				ResetNestResults();
				mActiveParts = mPartsTodo; // for the filters
				mMachines.ForEach(UpdateMachineWorkStatus);
				break;
		}

		return base.OnPrevStep(to);
	}


	protected readonly System.Collections.ObjectModel.ObservableCollection<LytVM> mSrcLayouts = new();
	protected System.Windows.Controls.ListBox? LytList;
	protected System.Windows.Controls.ListBox? PartsList;
	protected System.Windows.Controls.ListBox? RepackList;
	protected System.Windows.Controls.Grid? mResGrid;


	protected RedoLayoutsWizard(IEnumerable<Layout> lyts, EGTag[] steps, Str title)
		: base(XLator.XL(title), steps)
	{
		// Each wrapper's DeleteCB is wired to DeleteSourceLayout, so removing a layout updates the
		// title and reloads the parts.
		mSrcLayouts.AddRange(lyts.OrderBy(x => x.RM).Select(x => new LytVM(x) { DeleteCB = DeleteSourceLayout }));
	}


	void DeleteSourceLayout(object obj)
	{
		if (obj is not LytVM lyt)
			return;

		mSrcLayouts.Remove(lyt);
		UpdateTitle(LytList, Str.NestsToRepack, $"{mSrcLayouts.Count}");
		LoadParts();
	}


	/// <summary>
	/// When sheets are set, only layouts whose RM matches any sheet are returned; otherwise all
	/// source layouts are returned.
	/// </summary>
	protected IEnumerable<LytVM> SelectedLyts => !mSheets.IsBlank() ? mSrcLayouts.Where(x => mSheets.Any(y => y.RM == x.Item.RM)) : mSrcLayouts;


	protected virtual void UpdateSummary()
	{
		// called from mNestJob.NestResultsAdded
	}


	/// <summary>
	/// Resets the parts list in the left panel from source layouts's LytVM
	/// </summary>
	protected virtual void LoadParts()
	{ // attach parts from all the source layouts to the left panel

		mParts.Clear();
		mParts.AddRange(mSrcLayouts.SelectMany(x => x.Parts));

		// The list is created once and bound to mParts, so later Clear and AddRange calls refresh
		// it without rebinding.
		if (PartsList == null)
		{
			PartsList = ItemTemplates.MakeList<JobItem>().SetWrapPanel().GroupBy("RM");
			PartsList.ItemsSource = mParts;
			PartsList.SelectionMode = System.Windows.Controls.SelectionMode.Extended;
		}
		Push(PartsList, Str.PartsToNest, mParts.Count);

		// The first part is selected, or nothing is selected when the list is empty.
		PartsList.SelectedItem = mParts.FirstOrDefault();
		PartsList.EnablePartsInLayoutHighlight(LytList, true, true);
	}
}
