/*
 * Shows one nesting layout as a split view, with its parts list above its jobs list, a key/value
 * details panel and an optional simulation pane. SetLyt is the entry point: it rebinds both lists,
 * moves the PropertyChanged subscription to the new layout, rebuilds the title and refills the
 * details through FillDetails. Selection is shared across mLyt.Selection, Hub.Active and the two
 * lists. Commands, mouse handlers and shortcut keys all go through Mode and IsSimOpen to decide
 * whether to mount the simulation or open the selected part.
 */
namespace Dradetor;

using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using _S = Str;
using EGrain = Flux.API.EGrain;

/// <summary>Layout details view.</summary>
internal class LytDetails : ItemDetails
{
	/// <summary>
	/// Set only while the delayed Refresh body runs, so a refresh requested during that time
	/// returns at once.
	/// </summary>
	bool mRefreshing;
	LytVM mLyt;
	Grid mGrid;
	Border mJobPane, mPartPane;
	ListBox mPartList, mJobList;

	/// <summary>
	/// The commands mounted on the toolbar, reset to the shared static set on every SetLyt.
	/// </summary>
	ECmd[] mCmds = sCmds;
	static readonly ECmd[] sCmds = { ECmd.SimFit, ECmd.List, ECmd.GotoLyt, ECmd.Imposition, ECmd.LeftFlyout };

	public LytDetails(ItemsPanel owner) : base(owner) { }

	//=========================================================================
	[Shortcut(Key.F5)]
	public override void Refresh()
	{
		// Ignored while a refresh is already running; otherwise the work runs after a 100 ms
		// delay.
		if (mRefreshing) return;

		Act.Delay(() => {
			// Skipped if another view has become the top view during the delay.
			if (VS.Top != this) return;
			try {
				mRefreshing = true;
				// Errors from reloading the layout are swallowed, so the view is still rebuilt
				// from whatever the layout holds.
				try { mLyt.Refresh(); } catch { }
				SetLyt(mLyt);
			} finally {
				mRefreshing = false;
			}
		}, 100);
	}

	//=========================================================================
	public override void Set(IVModel vm) { SetLyt(vm as LytVM); }

	public void SetLyt(LytVM lyt)
	{
		if (lyt == null)
			return;

		base.Set(lyt);
		bool wasOpen = IsSimOpen;

		// A layout with no item cannot be shown: the view moves to the first entry of its list,
		// and if there is no list or that fails it issues GotoLyt.
		if (lyt.Item == null) { //Empty...
			if (lyt.List == null || !lyt.List.GoTo(1))
				PX.IssueCmd(ECmd.GotoLyt);
			return;
		}

		// Unhooks the previous layout first, so its highlight is cleared and its change events no
		// longer refill this view.
		if (mLyt != null) {
			mLyt.Highlight(null);
			mLyt.PropertyChanged -= OnItemUpdated;
		}

		mContent.Child = null;

		mLyt = lyt;

		SetTitle("");
		mCmds = sCmds;

		mPartList.ItemsSource = lyt.Parts;
		mJobList.ItemsSource = lyt.Jobs;

		// The grid is built only on the first call and reused for later layouts.
		mGrid ??= UI.MakeGridWithSplitter(mPartPane, mJobPane, "DradetorApp.Lyts.PartsAndJobs", 0.7, false);

		var jobs = mLyt.Jobs;

		// The pane sizes and command buttons are set only when no pane has been maximized by the
		// user, or when the grid is still empty.
		if (mMaximizedPane is null || mGrid.Children.Count == 0) {
			// With no jobs, the parts pane fills the whole grid.
			if (jobs.Count == 0) {
				UI.MaximizeElem(mGrid, mPartPane);
			} else {
				UI.RestoreElem(mGrid, mPartPane);
				((Jobs)jobs).Watch(this);
			}

			MountCmds(mCmds, ECmd.Graphics);
		}

		mContent.Child = mGrid;

		// For example, a title of "L1" with 3 copies, 5 parts and 15 in total gives "L1`, "
		// followed by the three translated counts, ending in a backtick.
		var ttl = mLyt.Title + "`, "
			+ XLator.XL(_S.CopyCount, mLyt.Copies) + ", "
			+ XLator.XL(_S.PartCount, Parts.Count) + ", "
			+ XLator.XL(_S.TotalCount, mLyt.Item.TotalParts) + "`";

		SetTitle(ttl);

		mLyt.PropertyChanged += OnItemUpdated;

		Hub.Active = mLyt;

		// The value is taken before the switch, so a simulation that was open stays open for the
		// new layout.
		if (wasOpen)
			MountSim(true);

		FillDetails();
	}

	public override void ResizePane(FrameworkElement pane, EPaneSize size)
	{
		if (size == EPaneSize.Maximized)
			UI.MaximizeElem(mGrid, pane);
		else
			UI.RestoreElem(mGrid, pane);
		
		base.ResizePane(pane, size);
	}

	//=========================================================================
	void FillDetails()
	{
		// Refills the panel from scratch on every call; it runs again each time a part is
		// selected, so the selected part's rows take the highlight brush.
		var L = mLyt.Item;
		var dec = PX.Env.UIDecimals;

		mKVP.Clear();

		mKVP.AddHeader(L.Name);

		mKVP.BeginGroup(_S.General);
		mKVP.Add(_S.Created, L.TSCreated.TSToDT().XL());
		mKVP.Add(_S.Author, L.AuthorName);

		// A named raw material takes the place of the material-and-thickness pair; a missing
		// material name shows as "-".
		if (!L.RM.IsBlank())
			mKVP.Add(_S.Material, L.RM);
		else {
			var mtrl = L.Material;
			if (string.IsNullOrEmpty(mtrl))
				mtrl = "-";
			mKVP.Add(_S.Material, mtrl + ", " + L.Thickness.ToSWithUnit());
		}

		if (L.Grain != EGrain.None)
			mKVP.Add(_S.Grain, XLator.XL(L.Grain));

		if (!L.LTTPage.IsBlank())
			mKVP.Add(XLator.XL(_S.Page), L.LTTPage, 170);

		if (L.HasTwinline)
			mKVP.Add(_S.Twinline, _S.Yes);

		if (L.UserEdited)
			mKVP.Add(_S.UserEdit, _S.Yes);

		mKVP.Add(_S.Copies, L.Copies);
		mKVP.Add(_S.Parts, L.Parts.Count);
		mKVP.Add(_S.Total, L.TotalParts);

		mKVP.Add(_S.EstimatedTime, UI.GetConverter(ESemantics.Time).Convert(L.RunTime, null, null));

		if (L.CutLength > 0.0)
			mKVP.Add(_S.CutLength, L.CutLength.ToSWithUnit());

		if (L.Hits > 0)
			mKVP.Add(_S.Hits, L.Hits);

		if (L.PierceCount > 0)
			mKVP.Add(_S.Pierces, L.PierceCount);

		Size2 sheetSize = new(L.Width, L.Height);
		mKVP.Add(_S.SheetSize, L.GetSheetSize());
		Size2 assySize = L.NestBound.Size;
		// Nest bounding area as a share of the sheet, e.g. a 1000×500 nest on a 2000×1000 sheet
		// gives 25%.
		var fill = (assySize.X * assySize.Y * 100 / (sheetSize.X * sheetSize.Y)).ToS(PX.PercentageDecimals);
		mKVP.Add(_S.NestSize, $"{UI.GetConverter(ESemantics.Size)?.Convert(assySize, null, null)}", $"{fill}%");

		mKVP.Add(_S.SheetMargins, UI.GetConverter(ESemantics.Margin)?.Convert(L.SheetMargin, null, null));

		// A clamp value is shown through the clamp converter, unless the layout's machine treats
		// clamps as indexes, in which case it is shown as a comma-separated list.
		if (!L.Clamps.IsNull()) {
			mKVP.Add(_S.Clamps,
				!CutMachine.Get(L.MachineID).ClampIsIndex
					? UI.GetConverter(ESemantics.Clamps)?.Convert(L.Clamps, null, null)
					: L.Clamps.ToCSV(","));
		}

		// Areas are given as a share of the full sheet area, and times as a share of the layout's
		// run time.
		void AddArea(Str name, float value) => AddAreaValue(name, value, L.Width * L.Height, ESemantics.Area);
		void AddTime(Str name, float value) => AddAreaValue(name, value, L.RunTime, ESemantics.Time);

		void AddAreaValue(Str name, float value, float total, ESemantics sem)
		{
			var valueS = UI.GetConverter(sem).Convert(value, null, null)?.ToString() ?? "";
			string percS = null;
			// No percentage is shown for a zero or negative value, or one equal to the total; e.g.
			// a part area of 600 on a 2000 sheet shows 30%.
			if (value > 0 && value != total)
				percS = (value * 100 / (double)total).ToS(PX.PercentageDecimals) + "%";
			mKVP.Add(name, valueS, percS);
		}

		AddArea(_S.Area, L.Width * L.Height);
		AddArea(_S.PartArea, L.PartsArea);
		AddArea(_S.SlugArea, L.SlugsArea);
		AddArea(_S.SheetArea, L.SkeletonArea);

		// Packing is capped at 100%, so 1.2 shows as 100% and 0.834 as 83%.
		var pack = L.RectPacking;
		if (pack > 1)
			pack = 1;

		pack *= 100;
		mKVP.Add(_S.RectPacking, pack.ToS(0) + "%");

		if (L.Dirty)
			mKVP.Add(_S.Dirty, XLator.XL(_S.Yes));

		if (!L.HeatNumber.IsBlank())
			mKVP.Add(_S.HeatNumber, L.HeatNumber);

		if (!L.PkgName.IsBlank())
			mKVP.Add(_S.Tool, L.PkgName);

		var rems = L.Remnants.Count;
		if (rems > 0) {
			// Each remnant shows its size as a header, the layout's copy count and its area
			// relative to the sheet.
			void AddRem(RemnantData x)
			{
				var size = x.Bound.Size;
				mKVP.AddHeader(size.ToUnitS());
				mKVP.Add(_S.Copy, L.Copies);
				AddArea(_S.RemnantArea, size.X * size.Y);
			}

			mKVP.BeginGroup($"{XLator.XL(_S.Remnants)} ({rems})");
			L.Remnants.ForEach(AddRem);
		}

		mKVP.AddWorksteps(mLyt.Parts);

		mKVP.BeginGroup(_S.PartList);
		foreach (PartInLyt p in mLyt.Parts) {
			// Rows for the selected part are drawn with the selection brush; the brush is reset
			// after the loop so later rows are unaffected.
			mKVP.CurFgrd = p.IsSelected ? FBrush.DarkSelectionBrush : null;

			mKVP.AddHeader(p.Title);
			if (p.Item.Grain != Flux.EGrain.None)
				mKVP.Add(_S.Grain, XLator.XL(p.Item.Grain));
			AddTime(_S.EstimatedTime, p.EstimatedTime);
			AddArea(_S.PartArea, p.Area);
			AddArea(_S.BBox, p.SheetArea);

			mKVP.Add(_S.Weight, UI.GetConverter(ESemantics.Weight).Convert(p.Weight, null, null));

			if (p.LytPart.Dirty)
				mKVP.Add(_S.Dirty, XLator.XL(_S.Yes));

			// Counts per part are multiplied by its quantity, giving the total for this layout.
			if (p.PierceCount > 0) //aggregates
				mKVP.Add(_S.Pierces, p.PierceCount * p.Qty);

			if (p.HitCount > 0)
				mKVP.Add(_S.Hits, p.HitCount * p.Qty);
		}

		mKVP.CurFgrd = null;
	}

	internal void HighlightItems(IEnumerable<Guid> items, IChoiceContext ctx)
	{
		// Highlighting works only when the simulation drawing is the pane's content.
		if (mPane.Child is not DorlaNiaDwg sim)
			return;

		sim.Highlight(items, ctx);
	}

	IList<PartVM> Parts => mLyt?.Parts;
	IList<JobVM> Jobs => mLyt?.Jobs;

	protected override void OnInitialized(EventArgs e)
	{
		base.OnInitialized(e);

		//Initialize parts list
		mPartPane = new();
		// Parts allow multiple selection; the details and the highlight follow the list's
		// SelectedItem.
		mPartList = ItemTemplates.MakeList<JobItem>();
		mPartList.SelectionMode = SelectionMode.Multiple;
		mPartList.ItemsSource = Parts;

		mPartList.SelectionChanged += OnPartSelected;
		mPartPane.Child = mPartList;

		//Initialize jobs list
		mJobPane = new();
		mJobList = ItemTemplates.MakeList<Job>();
		mJobList.ItemsSource = Jobs;

		mJobPane.Child = mJobList;
		mJobList.SelectionChanged += OnJobSelected;

		// Left and right clicks share one handler, which tells the buttons apart through
		// ChangedButton.
		mPartList.SetItemEventHandler(MouseLeftButtonUpEvent, OnItemClick);
		mJobList.SetItemEventHandler(MouseLeftButtonUpEvent, OnItemClick);

		mPartList.SetItemEventHandler(MouseRightButtonUpEvent, OnItemClick);
		mJobList.SetItemEventHandler(MouseRightButtonUpEvent, OnItemClick);


		mPartList.SetItemEventHandler(MouseDoubleClickEvent, OnItemDblClick);
		mJobList.SetItemEventHandler(MouseDoubleClickEvent, OnItemDblClick);
	}

	void OnItemDblClick(object sender, MouseButtonEventArgs e)
	{
		// Only a left double-click opens the selected item; marking it handled stops it from going
		// further.
		if (e.ChangedButton != MouseButton.Left)
			return;

		OnEnterPressed();
		e.Handled = true;
	}

	void OnItemClick(object sender, MouseButtonEventArgs e)
	{
		// Ctrl-clicks are left to the list's own multiple-selection handling.
		if (UI.CtrlPressed)
			return;

		if (sender is not ListBoxItem lbi)
			return;

		Hub.Active = lbi.Content;

		if (Hub.Active is IVModel vm)
			mLyt.Selection = vm;

		// A left click reopens the pinned flyout after a short delay, and only when it is already
		// open; a right click goes to entry 0 straight away.
		if (e.ChangedButton == MouseButton.Left) {
			if (GlobHost.IsOpen) {
				Act.Delay(() => {
					GlobHost.ShowPinned = true;
					mLyt.GoTo(0);
				}, 100);
			}
		} else if (e.ChangedButton == MouseButton.Right)
			mLyt.GoTo(0);
	}

	//=========================================================================
	protected override bool OnCommand(ECmd cmd, object[] args)
	{
		if (!IsLoaded)
			return false;

		switch (cmd) {
			case ECmd.Graphics:
				// Graphics closes an open simulation; otherwise the first press sets the mode and
				// a second press in that mode mounts the simulation.
				if (IsSimOpen)
					MountSim(false);
				else {
					if (Mode == cmd)
						MountSim(true);
					Mode = cmd;
				}
				return true;
			case ECmd.List:
				Mode = cmd;
				OpenSelected();
				return true;
			case ECmd.GotoLyt:
				// With the simulation open, GotoLyt only closes it and consumes the command;
				// otherwise it returns false so that other handlers can act on it.
				if (IsSimOpen) {
					MountSim(false);
					return true;
				}
				break;
			case ECmd.Refresh:
				Refresh();
				return true;
		}

		return false;
	}

	protected override void MountSim(bool iMount = true)
	{
		// The selection is read before the base call, so that on unmounting a selected part can be
		// focused again in the parts list.
		var sel = Selected;
		base.MountSim(iMount);
		if (!iMount && sel is PartVM)
			mPartList.FocusItem(Selected, false);
	}

	ITechItem Selected
	{
		get => (ITechItem)mLyt.Selection;
		set { Hub.Active = value; mLyt.Selection = (IVModel)value; }
	}


	public void OpenSelected()
	{
		OnEnterPressed();
	}

	//-------------------------------------------------------------------------
	[Shortcut(Key.Left), Shortcut(Key.Right)]
	bool OnNavigationKeys(ShortcutKey key)
	{
		// Left/Right move through the current list only while the simulation is shown; a selected
		// part chooses the parts list, anything else the jobs list.
		if (!IsSimOpen)
			return false;

		var lst = mJobList;
		var items = (IList)Jobs;
		if (Selected is PartVM) {
			items = (IList)Parts;
			lst = mPartList;
		}

		var index = items.IndexOf((object)Selected);
		if (index < 0)
			return true;

		var delta = (key.Key == Key.Left ? -1 : 1);
		// Adding Count keeps the index non-negative, so the list wraps: with 5 items, Left from
		// index 0 gives (0+5-1)%5 = 4.
		lst.SelectedItem = Selected = (ITechItem)items[(index + items.Count + delta) % items.Count];

		Selected.MountSim(mPane);
		SetTitle(Selected.Label);
		return true;
	}

	[Shortcut(Key.Enter)]
	void OnEnterPressed()
	{
		Hub.Active = Selected;
		if (Selected is null)
			return;

		// In Graphics mode Enter opens the simulation, and in List mode it goes to the selected
		// part, unless the view is minimized.
		if (Mode == ECmd.Graphics) {
			MountSim(true);
		} else if (Mode == ECmd.List && !IsMinimized && Selected is PartVM) {
			ItemDetailsNavigator.GoTo(mPartList);
		}
	}

	void OnJobSelected(object sender, SelectionChangedEventArgs e)
	{
		Hub.Active = mJobList.SelectedItem as JobVM;
	}

	void OnPartSelected(object sender, SelectionChangedEventArgs e)
	{
		var part = mPartList.SelectedItem as PartVM;
		Selected = part;

		// The part's drawing tag is highlighted in the layout, and the details are refilled so
		// that the part's rows are marked.
		if (mLyt != null && part != null)
			mLyt.Highlight(new[] { part.DwgTag });

		FillDetails();
	}
}
