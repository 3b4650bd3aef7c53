/*
 * Shows a list of item view-models in a wrapping ListBox stacked in a BladePanel, under a header
 * with title, item count, sort chips, filter chips and a search box. Per-view state (command mode,
 * saved views, the working ViewSet, the filter name) lives in a static dictionary keyed by the
 * runtime type's full name, so it outlives any one panel instance. The search, sort and view menus
 * edit the working ViewSet, and RefreshFilters rebuilds the chips and calls the virtual Refresh so
 * a subclass reloads its data, typically using ApplyFilters on its query and SetItemsSource on the
 * result. OnInitialized builds the visual tree and must run before PrepareUI, which needs
 * ItemList, VS and SummaryPanel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Dradetor.Controls;

namespace Dradetor
	{
	/// <summary>
	/// Base for list views: a subclass supplies data by overriding Refresh and calling
	/// SetItemsSource, and may override the click hooks, summary members, choice-context members
	/// and OnCommand.
	/// </summary>
	[PStatic]
	internal class ItemsPanel : Border, IVList, IVElement, IChoiceContext, ICSVSource
		{
		/// <summary>
		/// tModel is kept as mAType and later selects the item template and the filterable columns.
		/// CmdHost must exist before OnInitialized, which takes its Panel for the header.
		/// </summary>
		public ItemsPanel(Type tModel)
			{
			ShortcutRouter.Register(this);
			mAType=tModel;
			CmdHost=new CmdHost();
			}

		/// <summary>
		/// Exposes the selected command of the mounted command bar directly, without going through
		/// Mode, so setting it here neither stores it per view nor triggers Refresh.
		/// </summary>
		public ECmd TBCmd						 { get=> CmdHost.SelectedCmd; set => CmdHost.SelectedCmd=value; }

		public virtual void Refresh()			{}

		/// <summary>
		/// Mode is persisted in the per-view bag. The setter compares against CmdHost rather than
		/// the stored value, so assigning the command already shown does nothing and does not call
		/// Refresh.
		/// </summary>
		protected virtual ECmd Mode				 { get=> GetSField<ECmd>(nameof(Mode)); set
			{
			if(CmdHost.SelectedCmd==value)
				return;
			SetSField(nameof(Mode), value);
			CmdHost.SelectedCmd=value;
			Refresh();
			} }

		/// <summary>
		/// Moves the selection by at places with wrap-around and republishes it to Hub. Example: 5
		/// items, index 4, at=1 gives (5+5)%5=0, the first item; at=0 with nothing selected gives
		/// (-1+5)%5=4, the last item. Returns false when the source is not a non-empty IList.
		/// </summary>
		public bool GoTo(int at)
			{
			int idx = ItemList.SelectedIndex;
			if(ItemList.ItemsSource is IList l && l.Count>0)
				{
				idx+=at; idx=(idx+l.Count)%l.Count;
				ItemVM ivm = (ItemVM)l[idx];
				// Items reached this way get their back-link to this panel if they lack one.
				if(ivm!=null && ivm.List==null)
					ivm.List=this;
				if(!ivm.IsSelected)
					ItemList.SelectedItem=ivm;
				// Hub receives the list of selected items when more than one is selected,
				// otherwise just the item navigated to.
				List<object> its = Selections.Cast<object>().ToList();
				Hub.Selection=its.Count>1 ? its : ivm;
				return true;
				}
			return false;
			}

		/// <summary>
		/// Mounts the command set with OnCommand as handler. A Mode stored from a different command
		/// set is replaced by issuing defCmd.
		/// </summary>
		protected void MountCmds(ECmd[] cmds, ECmd defCmd)
			{
			CmdHost.MountCmds(cmds, OnCommand, defCmd);
			if(!cmds.Contains(Mode))
				PX.IssueCmd(defCmd);
			}

		/// <summary>
		/// Dispatches on the element type of the current source; only PartVM, JobVM and LytVM lists
		/// are handled, any other list is ignored.
		/// </summary>
		public virtual void Select(IVModel vm, ESelect flags=ESelect.None)
			{
			if(!(ItemList.ItemsSource is IList list))
				return;
			if(list.IsListOf(out IList<PartVM> lpvm))
				lpvm.Select(vm, flags);
			if(list.IsListOf(out IList<JobVM> ljvm))
				ljvm.Select(vm, flags);
			if(list.IsListOf(out IList<LytVM> llvm))
				llvm.Select(vm, flags);
			}

		/// <summary>
		/// C republishes the current selection by moving zero places.
		/// </summary>
		[Shortcut(Key.C)]
		public void RunInfoPanel()
			{
			GoTo(0);
			}

		public IVModel Selection						=> ItemList.SelectedItem as IVModel;
		public IEnumerable<IVModel> Selections			=> ItemList.SelectedItems.OfType<IVModel>();

		/// <summary>
		/// The title Str goes into mTitle.Tag because UpdateTitle and CountChanged read it from
		/// there later. Selection is cleared before the source is swapped, then the old item is
		/// looked up in the new list via IndexOf; if absent, the first item is selected. No
		/// reselection happens while GlobHost is open or the list is empty.
		/// </summary>
		protected void SetItemsSource(Str title, IEnumerable collection)
			{
			if(ItemList==null)
				return;
			mTitle.Tag=title;
			object old = ItemList.SelectedItem as IVModel;
			ItemList.SelectedItem=null;
			ItemList.ItemsSource=collection;
			if(collection is INotifyPropertyChanged npc)
				{
				// Unsubscribing first keeps at most one CountChanged subscription when the same
				// collection is set again.
				npc.PropertyChanged-=CountChanged;
				npc.PropertyChanged+=CountChanged;
				}
			if(collection is IList list)
				{
				UpdateTitle(list);
				if(!GlobHost.IsOpen && list.Count>0)
					{                                                   // try to maintain last selected item
					if(old!=null)
						{
						int newNdx = list.IndexOf(old);
						old=newNdx>=0 ? list[newNdx] : null;
						}
					if(old==null)                                       // if not found - take first
						{
						ItemList.SelectedIndex=0;
						old=ItemList.SelectedItem;
						}
					if(old!=null)
						ItemList.FocusItem(old, false);
					}
				}
			}

		/// <summary>
		/// Reacts only to a "Count" change on a non-empty list. With the search filter switched on,
		/// the chips are rebuilt and the view reloaded; otherwise only the title is updated and
		/// ItemsCountChanged is raised.
		/// </summary>
		private void CountChanged(object sender, PropertyChangedEventArgs e)
			{
			if(sender is IList list && list.Count>0 && e.PropertyName=="Count")
				{
				if(mSearch.Filter.IsOn)
					RefreshFilters();
				else
					{
					UpdateTitle(list);
					ItemsCountChanged?.Invoke();
					}
				}
			}

		/// <summary>
		/// Builds a Markdown title: the localized title in asterisks (unless it already starts with
		/// one), then the filter name in underscores when filtered, then the count in backticks.
		/// Example: "Parts", filtered as "Late", 12 items gives "*Parts* - _Late_ ` 12`".
		/// </summary>
		private void UpdateTitle(IList list)
			{
			if(list==null)
				return;
			string txt = ((Str)mTitle.Tag).XL();
			if(!txt.StartsWith("*"))
				txt=$"*{txt}*";
			if(IsFiltered)
				txt+=$" - _{CurrentFilterName}_";
			txt+=$" ` {list.Count}`";
			mTitle.Child=Markdown.Render(txt, Theme.EFont.Label);
			}

		/// <summary>
		/// Layout: a header row docked top with the filter UI on the right and menu icon plus title
		/// on the left, the command panel docked right, the summary docked bottom, and VS filling
		/// the rest. ItemList is created before PrepareUI because PrepareUI pushes it onto VS.
		/// </summary>
		protected override void OnInitialized(EventArgs e)
			{
			DockPanel root = new DockPanel { LastChildFill=true }.SetMargin(5);
			Child=root;
			Border topPan = new Border();
			root.Add(topPan, Dock.Top);
			DockPanel titlePan = new DockPanel();
			topPan.Child=titlePan;
			// mFilterUI is created here so PrepareSearchUI fills this instance instead of creating
			// one that is not in the tree.
			titlePan.Add(mFilterUI =new StackPanel { Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center }, Dock.Right);
			mTitleMenu=new HoverImage("menu", 32).SetWidth(24).Set(HorizontalAlignment.Left).Set(VerticalAlignment.Center).SetMargin(0, 1, 1, 1);
			mTitleMenu.Name="ViewFilterMenuOption";
			mTitleMenu.SetTooltip("ECmd.View.Tooltip".EnglishName());
			titlePan.Add(mTitleMenu);
			mTitleMenu.MouseLeftButtonDown+=(s, ev) =>
				{
				LoadViews();
				ev.Handled=true;
				};
			mTitle=new Border().SetPadding(1);
			titlePan.Add(mTitle);
			CmdPanel display = CmdHost.Panel.SetMargin(2, 20, 2, 2).Set(VerticalAlignment.Top).Set(HorizontalAlignment.Center);
			root.Add(display, Dock.Right);
			root.Add(SummaryPanel=new Border { BorderThickness=Geo.Thk(0), HorizontalAlignment=HorizontalAlignment.Right, Margin=new Thickness(0, 3, 0, 0), Background=Brushes.Transparent, Padding=new Thickness(3) }, Dock.Bottom);

			// VS is capped just below the main rectangle height of PX.RCMain.
			VS=new BladePanel { MaxHeight=PX.RCMain.Height-5 };
			root.Add(VS);
			// Uses the default 285 by 115 cell until SetListTemplate replaces it with the
			// template's own size.
			ItemList=new ListBox { Background=Brushes.Transparent, Focusable=false }.SetBorder(0).SetVWrapPanel(ItemWidth, ItemHeight).EnsureContainerStyle();
			ScrollViewer.SetHorizontalScrollBarVisibility(ItemList, ScrollBarVisibility.Hidden);
			ScrollViewer.SetVerticalScrollBarVisibility(ItemList, ScrollBarVisibility.Hidden);
			ItemList.GotKeyboardFocus+=OnKeyboardFocus;
			ItemList.SelectionChanged+=OnItemSelected;
			// Both mouse buttons go to HandleItemClick, which separates them by ChangedButton.
			ItemList.SetItemEventHandler(MouseRightButtonUpEvent, HandleItemClick);
			ItemList.SetItemEventHandler(MouseLeftButtonUpEvent, HandleItemClick);
			ItemList.SetItemEventHandler(Control.MouseDoubleClickEvent, HandleDoubleClick);
			PrepareUI();
			Focusable=false;
			this.WatchFactoryData(OnCoredataChange);
			PX.AddCmdHandler(OnCommand);
			// Each Loaded pushes VS onto the UI stack; Unloaded closes inspectors.
			Loaded+=(a,c) =>
				{
				Net.DBEvents.Watch(P.Any);
				UI.PushStack(VS);
				};
			Unloaded+=(a,c) =>
				{
				UI.KillInspectors();
				};
			}

		public virtual bool HasSummaryInfo		 => false;

		public virtual void UpdateSummary()		{}

		public event System.Action ItemsCountChanged;

		/// <summary>
		/// The search UI is rebuilt only when ViewFilterKey differs from the last one built (the
		/// first call, or a new ViewTab), and the cached ViewSet is dropped so View reloads from
		/// the new key. Template setup and the push onto VS happen only while VS does not yet hold
		/// ItemList.
		/// </summary>
		public virtual void PrepareUI()
			{
			if(mLastFilterKey!=ViewFilterKey)
				{
				mLastFilterKey=ViewFilterKey;
				mViewSet =null;
				PrepareSearchUI();
				}
			SummaryPanel.Visibility=HasSummaryInfo ? Visibility.Visible : Visibility.Collapsed;
			if(VS.Contains(ItemList))
				return;
			SetListTemplate(mAType);
			VS.Push(ItemList);
			}

		protected void SetListTemplate(Type type)
			{
			// Assign item template as early as possible so that item 
			// container ref has been created before first items has been added
			ItemList.ItemTemplate=ItemTemplates.ForType(type, out var width, out var height);
			// The template's size drives both the wrap panel cell and the blade width.
			ItemWidth=width;ItemHeight=height;
			ItemList.SetVWrapPanel(ItemWidth, ItemHeight);
			BladePanel.SetBladeWidth(ItemList, width);
			}

		/// <summary>
		/// Cached column list for filter, sort and CSV menus, rebuilt when empty or when the
		/// model's table profile differs from the cached one. Extra computed columns are added per
		/// profile, then the list is sorted by localized name and only one column per localized
		/// name is kept. If no columns are found the cache stays blank, so the next access tries
		/// again.
		/// </summary>
		public List<AuColumn> AllFilterFields
			{
			get {
				if(mFilterFields.IsBlank() || AuType.Get(mAType).Table.Profile!=mFilterProfile)
					{
					AuType at = AuType.Get(mAType);
					List<AuColumn> cols = at.GetAllPrintableColumns().ToList();
					if(at.Table.Profile==P.JobItem)                        // if operating for Part order - append compatible Part and Job columns
						{
						IEnumerable<AuColumn> partCols = AuType.Get(P.Part).GetAllPrintableColumns();
						// The name test is a substring check against the pipe-separated string.
						cols.AddRange(partCols.Where(x => x.Table.Profile==P.Document)
							.Where(x => "Name|TSModified|StateID|CheckedOut".Contains(x.Name)));        // only take compatible columns
						cols.AddRange(AuType.Get(P.Job).GetAllPrintableColumns().Where(x => x.Table.Profile==P.Job));
						cols.AddRange(partCols.Where(x => x.Table.Profile==P.Part && x.Name!="RM"));
						cols.Add(sJobItemRMColumn);
						cols.Add(sJobItemMaterialColumn);
						cols.Add(sJobItemNestStatusColumn);
						}
					if(at.Table.Profile==P.Layout)                        // if operating for Layouts - append Layout columns
						{
						cols.Add(sLytPartsColumn);
						cols.Add(sLytCustomerColumn);
						cols.Add(sLytJobIDColumn);
						cols.Add(sLytJobRefColumn);
						cols.Add(sLytPriorityColumn);
						cols.Add(sLytDuedateColumn);
						cols.Add(sLytUniquePartsColumn);
						cols.Add(sLytUniqueJobsColumn);
						cols.Add(sLytUsedTools);
						cols.Add(sLytSheetID);
						cols.Add(sJobItemPONumberColumn);
						}
					if(at.Table.Profile==P.Job)                            // if operating for Orders - append compatible Part columns
						{
						cols.Add(sJobPartsColumn);
						cols.Add(sJobPartState);
						cols.Add(sJobPriorityColumn);
						cols.Add(sJobDuedateColumn);
						cols.Add(sJobRMColumn);
						cols.Add(sJobMCColumn);
						cols.Add(sJobLytColumn);
						cols.Add(sJobLytState);
						cols.Add(sJobUniquePartsColumn);
						cols.Add(sJobTotalPartsColumn);
						cols.Add(sJobUniqueSheetsColumn);
						cols.Add(sJobActiveSheetsColumn);
						cols.Add(sJobCompletedSheetsColumn);
						cols.Add(sJobItemPONumberColumn);
						}
					if(at.Table.Profile==P.Part)                            // if operating for Parts - append Part columns
						{
						cols.Add(sToolingStatus);
						cols.Add(sPartFormings);
						// The bend-mounts column is offered only when the Bending licence flag is
						// set.
						if(Lic.Bending)
							cols.Add(sPartBendMounts);
						cols.Add(sPartUsedTools);
						}
					if(cols.Count>0)
						{
						mFilterProfile=at.Table.Profile;
						cols.Sort((x,y) => x.FName.XL().CompareTo(y.FName.XL()));
						mFilterFields=cols.DistinctBy(x => x.FName.XL()).ToList();
						}
					}
				return mFilterFields;
				}
			}

		public Filter Filter					 => mSearch.Filter;
		public FrameworkElement SearchTarget	=> mSearch;

		protected string SearchText						 => mSearch.Text;

		/// <summary>
		/// Lazily loads the working ViewSet from the per-view bag under ViewFilterKey. That entry
		/// is a dictionary of named ViewSets, whose DefaultKey entry is the working one; the
		/// dictionary and the entry are created and stored when missing.
		/// </summary>
		protected ViewSet View {
				get {
					if(mViewSet!=null)
						return mViewSet;
					Dictionary<string, ViewSet> lastGoodFilters = GetSField<Dictionary<string, ViewSet>>(ViewFilterKey);
					if(lastGoodFilters==null)
						SetSField(ViewFilterKey, lastGoodFilters=new Dictionary<string, ViewSet>());
					if(!lastGoodFilters.TryGetValue(DefaultKey, out mViewSet))
						mViewSet=lastGoodFilters[DefaultKey]=new ViewSet();
					return mViewSet;
					}
			}

		/// <summary>
		/// While filtered with non-blank search text, the name reads as the localized ANYTEXT;
		/// otherwise it is the stored name, or ANYTEXT when none is stored. The setter stores a
		/// trimmed name, with null stored as "".
		/// </summary>
		protected string CurrentFilterName				 {
			get {
				if(IsFiltered && SearchText.Trim().Length>0)
					return Str.ANYTEXT.XL();
				string name = GetSField<string>(NamedFilterKey);
				if(name.IsBlank())
					name=Str.ANYTEXT.XL();
				return name;
				}
			set {
				string name=(value??"").Trim();
				SetSField(NamedFilterKey, name);
				}
			}

		protected IList<SortField> OrderBy		 => View?.SortBy;

		/// <summary>
		/// Writes the view's sort order and filters into qb. A copy of View.FilterBy is used so the
		/// live search filter replaces a saved filter on the same column, or is appended, without
		/// changing the saved view. IsFiltered ends true only when at least one where clause was
		/// added.
		/// </summary>
		protected void ApplyFilters(QueryBuilder qb)
			{
			qb.SetOrderBy(OrderBy);
			IsFiltered=false;
			List<Filter> filters = View.FilterBy.ToList();
			if(FilterExtensions.IsOn(mSearch.Filter))
				{
				int ndx = filters.IndexOf(x => x.ColumnName==mSearch.Filter.ColumnName);
				if(ndx>=0)
					filters[ndx]=mSearch.Filter;
				else
					filters.Add(mSearch.Filter);
				}
			if(filters.IsBlank())
				return;
			foreach(Filter f in filters)
				f.Apply(qb);
			IsFiltered=qb.Wheres.Count>0;
			}

		/// <summary>
		/// Key of the working ViewSet in the view dictionary; it is left out of the saved-view
		/// names offered in LoadViews and SaveFilter.
		/// </summary>
		private const string DefaultKey			="--default--";

		/// <summary>
		/// Builds the sort segment (sort icon plus mSortPanel chips) and the filter segment
		/// (mFilterPanel chips, search box, filter icon). A new mSearch is made on every rebuild;
		/// its handlers are attached on Loaded and detached on Unloaded, so a replaced box removed
		/// by Children.Clear stops reaching this panel.
		/// </summary>
		private StackPanel PrepareSearchUI()
			{
			if(mFilterUI==null)
				mFilterUI=new StackPanel { Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center };
			mFilterUI.Children.Clear();
			mFilterUI.SetFont(Theme.EFont.Base);
			StackPanel sp = new StackPanel { Orientation=Orientation.Horizontal }.Set(VerticalAlignment.Center);
			Label sortButton;
			sortButton=new Label { Content=new Image { Width=24, Height=16, Source=UI.GetUIIcon("sort"), Name="SortButton" }.ZeroMargin(),
				BorderThickness=new Thickness(0), Background=Brushes.Transparent }.ZeroPadding();
			sp.Add(sortButton);
			sortButton.MouseLeftButtonDown+=(a,c) =>
				{
				RunSortMenu();
				};
			Border bd = new Border { BorderBrush=FBrush.CtrlBorder }.SetBorder(1, 1, 2, 1).SetCorner(12, 0).SetMargin(1, 2, 1, 2).SetPadding(1);
			sortButton.Name=bd.Name="SortButton";
			bd.Child=sp;
			mFilterUI.Add(bd);
			mSortPanel=new StackPanel() { Orientation=Orientation.Horizontal }.Set(VerticalAlignment.Center);
			sp.Add(mSortPanel);
			Border bd1 = new Border { BorderBrush=FBrush.CtrlBorder }.SetBorder(2, 1, 1, 1).SetCorner(0, 12).SetMargin(1, 2, 1, 2).SetPadding(1);
			bd1.Name="FilterButton";
			mFilterUI.Add(bd1);
			StackPanel sp2 = new StackPanel { Orientation=Orientation.Horizontal }.Set(VerticalAlignment.Center);
			bd1.Child=sp2;
			mFilterPanel=new StackPanel { Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center };
			sp2.Add(mFilterPanel);
			mSearch=new PXSearchBox { Width=250, VerticalAlignment=VerticalAlignment.Center, BorderThickness=Geo.Thk(0,0,1,0) };
			mSearch.TextBox.Set(VerticalAlignment.Center);
			mSearch.TextBox.Prompt=Str.SEARCH;
			mSearch.Background=FBrush.CtrlBgrd;
			mSearch.Name=mSearch.TextBox.Name="SearchBox";
			sp2.Add(mSearch);
			mSearch.Loaded+=(a, c) =>
				{
				mSearch.TextBox.TextChanged+=OnSearchTextChanged;
				mSearch.FilterChanged+=OnSearchFilterChanged;
				mSearch.SearchIconClicked+=Search_SearchIconClicked;
				mSearch.SearchTextKeyDown+=SearchBox_KeyDown;
				};
			mSearch.Unloaded+=(a, c) =>
				{
				mSearch.TextBox.TextChanged-=OnSearchTextChanged;
				mSearch.FilterChanged-=OnSearchFilterChanged;
				mSearch.SearchIconClicked-=Search_SearchIconClicked;
				mSearch.SearchTextKeyDown-=SearchBox_KeyDown;
				};
			sp=new StackPanel { Orientation=Orientation.Horizontal }.Set(VerticalAlignment.Center);
			Label filterButton = new Label { Content=sp, BorderThickness=new Thickness(0), Background=Brushes.Transparent }.SetPadding(0).Set(VerticalAlignment.Center);

			sp.Add(new Image { Width=24, Height=16, Source=UI.GetUIIcon("filter"), Name="FilterButton" });
			filterButton.Name="FilterButton";

			sp2.Add(filterButton);
			filterButton.MouseLeftButtonDown+=(a, c) =>
				{
				RunFilterMenu();
				};
			// Builds chips and picks a search column without reloading the list.
			RefreshFilters(false);
			return mFilterUI;
			}

		/// <summary>
		/// Recreates the sort chips from OrderBy and the filter chips from View.FilterBy, skipping
		/// entries whose column no longer resolves. If the search box has no column yet,
		/// LastFilter's column is restored when still offered, otherwise Documents.Name. Every chip
		/// handler calls back here to rebuild.
		/// </summary>
		private void RefreshFilters(bool iRefreshView = true)
			{
			mSortPanel.Children.Clear();
			foreach(SortField sf in OrderBy)
				{
				if(sf.Column==null)
					continue;
				PXFilterButton f=new PXFilterButton(sf).SetPadding(2, 0, 2, 0).SetBorder(1, 0, 0, 0);
				f.Background=Brushes.Transparent;
				f.IsTabStop=false;
				f.Click+=(x,y) =>
					{
					SortField sf1 = (x as PXFilterButton)?.Data as SortField;
					if(sf1==null)
						return;
					int ndx2 = OrderBy.IndexOf(sf1);
					if(ndx2<0)
						return;
					// Clicking a sort chip flips its direction.
					OrderBy[ndx2].Desc=!OrderBy[ndx2].Desc;
					RefreshFilters();
					};
				f.CloseClicked+=data =>
					{
					OrderBy.Remove((SortField)data);
					RefreshFilters();
					};
				mSortPanel.Add(f);
				}
			mFilterPanel.Children.Clear();
			int ndx = 0;
			foreach(Filter f in View.FilterBy)
				{
				if(f.Column==null)
					continue;
				// The first filter chip gets no left border and each later one gets a one-unit
				// divider.
				PXFilterButton b = new PXFilterButton(f) { Background=Brushes.Transparent, Tag=f, IsTabStop=false }.SetPadding(2, 0, 2, 0).Set(VerticalAlignment.Center).SetBorder(ndx, 0, 0, 0);
				ndx=1;
				mFilterPanel.Add(b);
				b.Click+=(s,e) =>
					{
					Filter f = ((s as Button)?.Tag as Filter);
					// A clone goes into the search box so editing it does not change the saved
					// chip.
					SetSearchColumn(f.Column, f.Text, f.Clone());
					};
				b.CloseClicked+=data =>
					{
					Filter f = data as Filter;
					View.Remove(f);
					// Removing a chip on the search column also switches off its choices and
					// clears the text, so the removed condition is not still applied through the
					// live search filter.
					if(f.ColumnName==mSearch.Filter.ColumnName) // if filter was applied - remove filters
						{
						mSearch.Filter.Choices.ForEach(x => x.IsOn=false);
						mSearch.Text="";
						}
					RefreshFilters();
					// The view no longer matches a saved name once a chip is removed.
					CurrentFilterName="";
					};
				}
			if(SearchField==null)
				{
				AuColumn col = null;
				if(LastFilter==null || (col=AllFilterFields.FirstOrDefault(x => x.FullName==LastFilter.ColumnName))==null)
					col=AuColumn.Get("Documents.Name");
				SetSearchColumn(col, "", LastFilter);
				}
			if(iRefreshView)
				Refresh();
			}

		/// <summary>
		/// Esc closes the choice popup only when the text can be applied as a filter or is empty.
		/// Up/Down open the popup or move within it. F, O, R, S and + type normally (after
		/// committing a temporary column) unless Ctrl is held: Ctrl+S saves, Ctrl+R clears, Ctrl+O
		/// sorts, Ctrl+F opens the filter menu, Ctrl++ adds the condition.
		/// </summary>
		private void SearchBox_KeyDown(object sender, KeyEventArgs e)
			{
			switch(e.Key)
				{
				case Key.Escape:
					if(IsFilterPopupOpen)
						{
						if(this.Filter.CanApplyTextFilter || SearchText.IsBlank())
							e.Handled=KillFilterOptions();
						}
					break;
				case Key.Down:
				case Key.Up:
					if(!IsFilterPopupOpen)
						RunFilterChoices();
					else
						FilterPopup.FocusItem(e.Key==Key.Down);
					e.Handled=true;
					break;
				case Key.F:
				case Key.O:
				case Key.R:
				case Key.S:
				case Key.OemPlus:
					if(!UI.CtrlPressed)
						{
						SetTempSearchColumn();
						return;
						}
					else
						{
						if(e.Key==Key.S)
							{
							SaveFilter();
							}
						else
						if(e.Key==Key.R)
							{
							ClearFilter();
							}
						else
						if(e.Key==Key.O)
							{
							RunSortMenu();
							}
						else
						if(e.Key==Key.F)
							{
							RunFilterMenu();
							}
						else
							AddCondition();
						e.Handled=true;
						}
					break;
				}
			// With text typed, any key commits the temporary column. With an empty box, Left/Right
			// browse columns instead, and other keys commit.
			if(mSearch.Text.Length>0)
				SetTempSearchColumn();
			else
				{
				if(e.Key==Key.Right || e.Key==Key.Left)
					{
					List<AuColumn> cols = AllFilterFields.Where(f => !(f is AuCompositeColumn)).ToList();
					int delta = e.Key==Key.Left ? -1 : 1;
					// The first Left/Right press starts from the current search column without
					// moving; later presses step by delta with wrap-around.
					int ndx = cols.IndexOf(mTempField);
					if(ndx<0)
						ndx=cols.IndexOf(mTempField=SearchField);
					else
						{
						ndx+=delta;
						mTempField=cols[(ndx+cols.Count)%cols.Count];
						}
					// Shows up to four columns starting one before the current one. Example with
					// 10 columns and ndx=0: indexes 9, 0, 1, 2.
					IEnumerable<AuColumn> seq = Enumerable.Range(0, Math.Min(4, cols.Count)).Select(i => cols[(ndx+i+cols.Count-1)%cols.Count]);
					string txt = string.Join(", ", seq.Select((F, n) => FName(F, n)));
					// The prompt is cut to 36 characters and any trailing separator is trimmed.
					if(txt.Length>=36)
						txt=txt.Substring(0, 36).TrimEnd(',', ' ');
					mSearch.TextBox.CanResizePrompt=false;
					mSearch.TextBox.PromptText=txt;
					// set callback to change temp search field after some seconds
					Act.Delay(SetTempSearchColumn, 3000, int.MaxValue);
					}
				else
					SetTempSearchColumn();
				}
			}

		/// <summary>
		/// Shortens the first name in the browse window to its last 12 characters ("Modification
		/// date" becomes "ication date") and stars the column being browsed.
		/// </summary>
		private string FName(AuColumn f, int n)
			{
			string name = f.XL();
			if(n==0 && name.Length>12)
				name=name.Substring(name.Length-12, 12).Trim();
			if(f==mTempField)
				name=$"*{name}*";
			return name;
			}

		private void Search_SearchIconClicked(object sender, EventArgs e)
			{
			RunFilterChoices();
			}

		// Call this method or update any filter after underlying collection has been changed
		public event System.Action FilterContextUpdated;

		/// <summary>
		/// Default passes the choices through unchanged; a subclass can narrow them to its current
		/// items.
		/// </summary>
		public virtual IEnumerable<Filter.Choice> ApplyContext(IEnumerable<Filter.Choice> choices)
			{
			return choices;
			}
		/// <summary>
		/// Default returns null, so OnSearchTextChanged adds no extra choices.
		/// </summary>
		public virtual List<Filter.Choice> EnumerateChoices()
			{
			return null;
			}

		public virtual void HighlightItems(IEnumerable<object> items)
			{}

		protected void OnFilterContextUpdated()
			{
			FilterContextUpdated?.Fire();
			}

		private bool IsFilterPopupOpen						 => FilterPopup?.IsOpen==true;

		/// <summary>
		/// The popup is created once, and the window handlers are attached only then, so they are
		/// never added twice. It is closed when the main window deactivates or moves.
		/// </summary>
		private void RunFilterChoices()
			{
			if(FilterPopup==null)
				{
				FilterPopup=new PXFilterPopup();
				PX.MainWin.Deactivated+=(s, e) =>
					{
					if(PX.MainWin.WindowState!=WindowState.Minimized) // kill filters only when not minimizing program because it steeles focus from other window after RDP login!
						KillFilterOptions();
					};
				PX.MainWin.LocationChanged+=(s,e) =>
					{
					KillFilterOptions();
					};
				}
			FilterPopup.Run(this);
			}

		/// <summary>
		/// Returns true only when it actually closed the popup, so callers can use the result as
		/// Handled.
		/// </summary>
		private bool KillFilterOptions()
			{
			if(FilterPopup?.IsOpen==true)
				{
				FilterPopup.IsOpen=false;
				return true;
				}
			return false;
			}

		/// <summary>
		/// Menu layout: action entries (AND-condition only when the search filter is on), a
		/// separator, then columns not already used by a saved filter, with the current search
		/// column starred. tagCnt counts the separator, so with 3 actions tagCnt is 4 and picking
		/// entry 5 selects cols[1].
		/// </summary>
		private void RunFilterMenu()
			{
			KillFilterOptions();
			List<EGTag> tags = new List<EGTag>() { EGTag.ANDCondition, EGTag.ClearFilter, EGTag.SaveFilter };
			if(!FilterExtensions.IsOn(mSearch.Filter))
				tags.RemoveAt(0);
			List<string> opts = tags.Select(x => ((Enum)x).XL()).ToList();
			opts.Add("---");
			int tagCnt = opts.Count;
			AuType at = AuType.Get(mAType);
			List<AuColumn> filters = View.FilterBy.Select(x => x.Column).NonNull().ToList();  // dont specify currently applied filters
			// The column being searched stays offered even when a saved chip uses it.
			filters.Remove(mSearch.Filter?.Column);
			List<AuColumn> cols = AllFilterFields.Where(f => !(f is AuCompositeColumn) && !filters.Contains(f)).ToList();
			int ndxCur = cols.IndexOf(x => x==SearchField);
			if(ndxCur<0)
				ndxCur=0;
			for(int c = 0;c<cols.Count;c++)
				{
				string fname = ((c==ndxCur) ? "*" : "")+cols[c].XL();
				opts.Add(fname);
				}
			int idx = UI.PickOne(opts);
			if(idx<0)
				return;
			if(idx>=tagCnt)
				{
				idx-=tagCnt;
				// Picking the column already searched keeps the current filter and text.
				if(mSearch.Filter.Column!=cols[idx])      // is changed ?
					SetSearchColumn(cols[idx], "");
				return;
				}
			switch(tags[idx])
				{
				case EGTag.ANDCondition:
					AddCondition();
					break;
				case EGTag.ClearFilter:
					ClearFilter();
					break;
				case EGTag.SaveFilter:
					SaveFilter();
					break;
				default:
					break;
				}
			}

		/// <summary>
		/// Offers clear-sort and the multi-sort toggle (starred when on), a separator, then
		/// sortable columns, each starred when already sorted. In single-sort mode without Ctrl,
		/// picking a column replaces the whole sort; otherwise the column's old entry is removed,
		/// so it moves to the end with its default direction.
		/// </summary>
		private void RunSortMenu()
			{
			KillFilterOptions();
			List<EGTag> tags = new List<EGTag>() { EGTag.ClearSort, EGTag.MultiSort };
			List<string> opts = new List<string>();
			opts.AddRange(tags.Select(tag => ((int)tag==(int)EGTag.MultiSort && siMultiSort ? "*" : "")+((Enum)tag).XL()));
			opts.Add("---");
			int tagCnt = opts.Count;
			List<AuColumn> cols = AllFilterFields.Where(x => x.Field!=null).ToList();
			List<AuColumn> filters = OrderBy.Select(x => x.Column).ToList();
			int ndxCur = cols.IndexOf(x => x==SearchField);
			if(ndxCur<0)
				ndxCur=0;
			opts.AddRange(cols.Select(x => (filters.Contains(x) ? "*" : "")+x.XL()));
			int idx = UI.PickOne(opts);
			if(idx<0)
				return;
			if(idx<tagCnt)
				{
				EGTag tag = tags[idx];
				if(tag==EGTag.ClearSort)
					{
					OrderBy.Clear();
					RefreshFilters();
					}
				else if(tag==EGTag.MultiSort)
					siMultiSort=!siMultiSort;
				return;
				}
			idx-=tagCnt;
			string strField = cols[idx].FullName;
			if(!siMultiSort && !UI.CtrlPressed)
				OrderBy.Clear();
			else
				{                                                       // remove first matching
				// filters was taken from OrderBy in the same order, so its index addresses the
				// matching OrderBy entry.
				int ndx = filters.FindIndex(x => x.FullName==strField);
				if(ndx>=0)
					OrderBy.RemoveAt(ndx);
				}
			// now add sort field
			View.Add(new SortField() { ColumnName=cols[idx].FullName, Desc=cols[idx].DefaultSortOrder().IsDescending() });
			RefreshFilters();
			}

		/// <summary>
		/// Moves the live search filter into the saved view as a chip and gives the search box a
		/// fresh filter on the same column. Does nothing when the search filter is not on.
		/// </summary>
		private void AddCondition(bool iRefreshView = true)
			{
			if(!FilterExtensions.IsOn(mSearch.Filter))
				return;
			View.Add(mSearch.Filter);
			mSearch.Filter=Filter.GetFor(SearchField);
			RefreshFilters(iRefreshView);
			}

		/// <summary>
		/// Resets the working view and its name, then seeds the sort.
		/// </summary>
		private void ClearFilter(bool iRefreshFilter = true)
			{
			CurrentFilterName="";
			View.Clear();
			View.SortBy.Add(new SortField("-Documents.TSModified")); // bypass INDEX SEEK on modifications
			if(iRefreshFilter)
				RefreshFilters();
			}

		/// <summary>
		/// Lists "current view" (which clears the filters), then per-view saved views only when the
		/// permission check returns false, then stored views whose names are not yet listed
		/// (compared ignoring case). The chosen view is cloned into the working slot so edits do
		/// not touch the saved copy; an unknown name still sets the name. LastFilter is reset so
		/// the search box gets a fresh filter from the default column.
		/// </summary>
		[Shortcut(Key.V)]
		public void LoadViews()
			{
			List<EGTag> tags = new List<EGTag>() { EGTag.CurrentView };
			List<string> opts = tags.Select(x => ((Enum)x).XL()).ToList();
			int tagCnt = opts.Count;
			Dictionary<string, ViewSet> lastGoodFilters = GetSField<Dictionary<string, ViewSet>>(ViewFilterKey);
			if((Vault.CheckPermissions(EFactoryData.OtherRights, false)==false))
				{
				List<string> keys = lastGoodFilters.Where(x => x.Key!=DefaultKey).Select(x => x.Key).ToList();
				if(keys.Count>0)
					{
					opts.Add("---");
					opts.AddRange(keys);
					}
				}
			Dictionary<string, ViewSet> filters = Filters.Get(SaveFilterKey);
			if(filters.Keys.Any(x => !opts.ContainsIC(x)))
				{
				opts.Add("---");
				opts.AddRange(filters.Keys.Where(x => !opts.ContainsIC(x)).ToArray());
				}
			int idx = UI.PickOne(opts, -1, true);
			if(idx<0)
				return;
			if(idx<tagCnt)      // clear filters option
				ClearFilter(false);
			else
				{
				string key = opts[idx];
				if(lastGoodFilters.TryGetValue(key, out ViewSet viewSet) || filters.TryGetValue(key, out viewSet))
					lastGoodFilters[DefaultKey]=mViewSet=viewSet.Clone();
				LastFilter=null;
				CurrentFilterName=key;
				}
			mSearch.Filter=LastFilter;
			RefreshFilters();
			}

		/// <summary>
		/// When the permission check passes, views are saved to the shared store (if it returns a
		/// dictionary) and persisted with SaveAll; otherwise they go into the per-view bag. Names
		/// removed in the dialog are deleted even if no new name was entered.
		/// </summary>
		private void SaveFilter()
			{
			Dictionary<string, ViewSet> views = GetSField<Dictionary<string, ViewSet>>(ViewFilterKey);
			Dictionary<string, ViewSet> lastGoodFilters = views;
			bool lPersonal = Vault.CheckPermissions(EFactoryData.OtherRights, false);
			if(lPersonal)
				{
				Dictionary<string, ViewSet> v = Filters.Get(SaveFilterKey);
				if(v!=null)
					views=v;
				}
			List<string> names = views.Keys.Where(x => x!=DefaultKey).ToList();
			EditNamesDlg dlg = new EditNamesDlg(Str.NEWNAME.XL(), names);
			if(!PX.RunDialog(dlg))
				return;
			ViewSet filter = View;
			if(!dlg.ItemName.IsBlank() && filter!=null)
				{
				ViewSet viewSet = filter.Clone();
				// A switched-on LastFilter is folded into the filter list of the copy and cleared,
				// so the saved view keeps it as a chip.
				if(FilterExtensions.IsOn(viewSet.LastFilter))
					viewSet.Add(viewSet.LastFilter);        // store it so that it persist through saving
				viewSet.LastFilter=null;
				views[dlg.ItemName]=viewSet;
				CurrentFilterName=dlg.ItemName;
				lastGoodFilters[DefaultKey]=filter;
				RefreshFilters(false);
				}
			List<string> oldFilters = names.Except(dlg.List).ToList();
			if(oldFilters.Count>0)
				oldFilters.ForEach(key => views.Remove(key));
			if(lPersonal)
				Filters.SaveAll();
			}

		/// <summary>
		/// A null column clears the search filter. A given filter on the same column is reused with
		/// its choices re-enumerated; otherwise a new filter is made for the column. The result
		/// becomes LastFilter so later rebuilds restore it, then the view reloads and the popup
		/// closes.
		/// </summary>
		private void SetSearchColumn(AuColumn col, string term, Filter filter = null)
			{
			if(col==null)
				{
				mSearch.Filter=null;
				return;
				}
			if(filter?.ColumnName==col.FullName)
				{
				mSearch.Filter=filter;
				filter.EnumerateChoices(true);
				}
			else
				mSearch.Filter=Filter.GetFor(col);
			LastFilter=mSearch.Filter;
			Refresh();
			KillFilterOptions();
			}

		/// <summary>
		/// Commits the column browsed with Left/Right and clears mTempField, so repeated or delayed
		/// calls become no-ops.
		/// </summary>
		private void SetTempSearchColumn()
			{
			if(mTempField==null)
				return;
			mSearch.TextBox.CanResizePrompt=true;
			SetSearchColumn(mTempField, "");
			mTempField=null;
			}

		protected AuColumn SearchField			 => mSearch.Filter?.Column;

		[Shortcut(EModifiers.Ctrl, Key.F)]
		protected void OnSeachTrigger()
			{
			// Sets both logical and keyboard focus on the search text box.
			mSearch.TextBox.Focus();
			Keyboard.Focus(mSearch.TextBox);
			}

		/// <summary>
		/// The first Esc closes the popup, the next clears the text. Returns whether anything was
		/// done.
		/// </summary>
		[Shortcut(Key.Escape)]	// handle ESC key to clear search text
		protected bool OnEscapeKey()
			{
			if(IsFilterPopupOpen)
				{
				KillFilterOptions();
				return true;
				}
			if(!SearchText.IsBlank())
				{
				mSearch.Text="";
				return true;
				}
			return false;
			}

		/// <summary>
		/// Copies the text into the filter, adds any subclass choices, and shows the popup only
		/// when the filter matches choices by text or extra choices exist and some remain to show.
		/// Errors in this part are ignored; the reload is scheduled only when the text can be
		/// applied as a filter.
		/// </summary>
		private async void OnSearchTextChanged(object sender, TextChangedEventArgs e)
			{
			try
				{
				if(mSearch.Filter!=null)
					mSearch.Filter.Text=mSearch.Text;
				List<Filter.Choice> choices = EnumerateChoices();
				bool lDropList = mSearch.Filter.FilterChoicesMatchingSearchText || !choices.IsBlank();
				if(choices!=null)
					mSearch.Filter.AddChoices(choices);
				if(lDropList)
					{
					if(choices.IsBlank() && mSearch.Filter?.EnumeratedChoices(true).IsBlank()!=false)
						KillFilterOptions();
					else
						RunFilterChoices();
					}
				else
					KillFilterOptions();
				}
			catch(Exception )
				{
				// guard against unexpected errors
				}
			if(!Filter.CanApplyTextFilter)
				return;
			await PX.BgrdUIExec(OnSearchFilterChanged);
			}

		private void OnSearchFilterChanged()
			{
			// Defers Refresh by 100 ms through Act.Delay.
			Act.Delay(Refresh, 100, int.MaxValue);
			}

		/// <summary>
		/// Stored on the working view. The getter creates a filter on the current search column, or
		/// on the type's default search field, when none is stored.
		/// </summary>
		private Filter LastFilter
			{
			get {
				Filter fi = View.LastFilter;
				AuColumn col = SearchField??AuColumn.Get(DefaultSearchField);
				if(fi==null)
					View.LastFilter=fi=Filter.GetFor(col);
				return fi;
				}
			set {
				View.LastFilter=value;
				}
			}

		/// <summary>
		/// Jobs search by job number by default; every other type uses Documents.Name.
		/// </summary>
		private string DefaultSearchField		 => sDefaultSearchFields.TryGetValue(mAType, out string name) ? name : "Documents.Name";

		/// <summary>
		/// Keys get the tab appended when ViewTab is set: "ViewFilters2" with no tab,
		/// "ViewFilters2.Late" for tab "Late". SaveFilterKey uses the type's full name, so stored
		/// views are per panel type and tab.
		/// </summary>
		private string SaveFilterKey			 => CombineKeys(ViewName, ViewTab); // view identifier for saving/loading
		private string ViewFilterKey			 => CombineKeys(ViewFilterKeyBase, ViewTab);
		private string NamedFilterKey			 => CombineKeys("NamedFilter", ViewTab);

		private const string ViewFilterKeyBase	 ="ViewFilters2";

		public ListBox ItemList;
		public BladePanel VS;
		private readonly CmdHost CmdHost;
		protected bool RefreshOnSettingsUpdate;
		private string mLastFilterKey;
		protected Type mAType;
		private Border mTitle;
		private Image mTitleMenu;
		public Border SummaryPanel;
		private List<AuColumn> mFilterFields;
		private P mFilterProfile;

		protected bool IsFiltered = false;
		protected double ItemWidth=285;
		protected double ItemHeight=115;
		/// <summary>
		/// A subclass sets this to keep separate views per tab; PrepareUI notices the change
		/// through ViewFilterKey.
		/// </summary>
		protected string ViewTab="";
		private ViewSet mViewSet;

		private StackPanel mFilterUI;
		private StackPanel mFilterPanel;
		private StackPanel mSortPanel;
		public PXFilterPopup FilterPopup;
		protected AuColumn mTempField;

		private PXSearchBox mSearch;
		/// <summary>
		/// Cached reference to this type's bag in SData.Bags.
		/// </summary>
		private Dictionary<string, object> mStatic;

		/// <summary>
		/// Bags keyed by panel type name, shared by all instances of the same panel type.
		/// </summary>
		[PStatic]
		private static class SData
			{
			[PStatic]	// Static Per View data
			public static Dictionary<string, Dictionary<string, object>> Bags=new Dictionary<string, Dictionary<string, object>>();
			}

		private static string CombineKeys(string str1, string str2)
			{
			return str2.IsBlank() ? str1: $"{str1}.{str2}";
			}

		/// <summary>
		/// Commands not mounted on CmdHost: AddFilter and RemoveFilter, with an optional Type
		/// argument that limits them to panels of that model type; anything else returns false.
		/// Mounted commands: Back pops a blade when more than one is shown, and any other mounted
		/// command becomes Mode.
		/// </summary>
		protected virtual bool OnCommand(ECmd cmd, object[] args)
			{
			if(!CmdHost.Contains(cmd))
				{
				switch(cmd)
					{
					case ECmd.AddFilter:                        // AddFilter ( string strColumn, string strFilter )
																// AddFilter ( string strColumn, string strFilter, System.Type type )
						{
						if(args.Length<2)
							return false;
						if(args.Length == 3)
							{
							System.Type t = args[2] as System.Type;
							if(t!=null && t!=mAType)
								return false;
							}
						string strCol = args[0]?.ToString()??"";
						AuColumn col = AllFilterFields.FirstOrDefault(x => x.FullName==strCol);
						if(col==null)
							return false;
						mSearch.Filter=Filter.GetFor(col);
						string term = args[1]?.ToString()??"";
						// Terms are split on '|' and each one matching a choice name switches that
						// choice on. A single term also becomes the search text, except the
						// localized ANYTEXT, which becomes empty. "Open|Late" switches on two
						// choices and sets no text.
						string[] terms = term.Split('|', StringSplitOptions.RemoveEmptyEntries);
						if(!mSearch.Filter.AllChoices.IsBlank())
							foreach(string t in terms)
								{
								Filter.Choice c = mSearch.Filter.AllChoices.FirstOrDefault(x => x.FName==t);
								if(c!=null)
									c.IsOn=true;
								}
						if(terms.Length==1)
							mSearch.Filter.Text=term.EqualsIC(((Enum)EChoice.ANYTEXT).XL()) ? "" : term;
						AddCondition();
						return true;
						}
					case ECmd.RemoveFilter:
						if(args.Length<1)
							return false;
						if(args.Length == 2)
							{
							System.Type t = args[1] as System.Type;
							if(t!=null && t!=mAType)
								return false;
							}
						string strCol1 = args[0]?.ToString()??"";
						AuColumn col1 = AllFilterFields.FirstOrDefault(x => x.FullName==strCol1);
						if(col1==null)
							return false;
						// A filter built for the column is what identifies the saved filter to
						// remove.
						View.Remove(Filter.GetFor(col1));
						RefreshFilters();
						return true;
					default:
						return false;
					}
				}
			bool rep;
			if(cmd==ECmd.Back)
				{
				if(VS.Count <= 1)
					return false;
				// If a list item has keyboard focus, focus moves to the selected item before the
				// blade above it is popped.
				if(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.ListBoxItem && ItemList!=null)
					ItemList.FocusItem(ItemList.SelectedItem);
				rep=VS.Pop();
				if(rep)
					{
					OnFilterContextUpdated();                   // force views to refresh on back command
					ItemList?.Items.Refresh();
					}
				}
			else
				{
				Mode=cmd;
				rep=true;
				}
			return rep;
			}

		protected virtual void HandleDoubleClick(object sender, MouseButtonEventArgs e)
			{
			if(e.ChangedButton==MouseButton.Left)
				OnItemDblClick();
			}

		/// <summary>
		/// A left click runs OnItemClick; while GlobHost is open, the info host is pinned and the
		/// selection republished after 100 ms. A right click runs OnMenuClick; other buttons are
		/// ignored.
		/// </summary>
		protected virtual void HandleItemClick(object sender, MouseButtonEventArgs e)
			{
			if(e.ChangedButton==MouseButton.Left)
				{
				OnItemClick();
				if(GlobHost.IsOpen)
					Act.Delay(() =>
						{
						GlobHost.ShowPinned=true;
						GoTo(0);
						}, 100);
				}
			else
				if(e.ChangedButton==MouseButton.Right)
				OnMenuClick();
			}
		protected virtual bool OnMenuClick()
			{
			GoTo(0);
			return true;
			}
		/// <summary>
		/// Publishes the selected value as Hub's active object; returning false leaves further
		/// handling to overrides.
		/// </summary>
		protected virtual bool OnItemClick()
			{
			Hub.Active=ItemList.SelectedValue;
			return false;
			}
		protected virtual bool OnItemDblClick()
			{
			return false;
			}

		protected virtual void OnItemSelected(object sender, SelectionChangedEventArgs e)
			{}

		/// <summary>
		/// Reloads, deferred 100 ms, on job, jobs or sheets data changes, and on settings changes
		/// only when a subclass sets RefreshOnSettingsUpdate.
		/// </summary>
		protected virtual void OnCoredataChange(EFactoryData fd, object sender, object prop)
			{
			if(fd.HasFlag(EFactoryData.JobChanged, EFactoryData.Jobs, EFactoryData.Sheets)
				|| (RefreshOnSettingsUpdate && fd.HasFlag(EFactoryData.Settings)))
				Act.Delay(Refresh, 100, int.MaxValue);
			}

		protected virtual void OnKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
			{
			}

		/// <summary>
		/// Returns default(T) when the bag is unavailable or has no value under name.
		/// </summary>
		protected T GetSField<T>(string name)
			{
			T val = default(T);
			if(Static==null)
				return val;
			Static.TryGet(name, ref val);
			return val;
			}

		protected void SetSField(string name, object value)
			{
			if(Static!=null)
				Static[name]=value;
			}

		/// <summary>
		/// Finds or creates this type's bag in SData.Bags on first use and caches it in mStatic.
		/// </summary>
		private Dictionary<string, object> Static	 => mStatic??(!SData.Bags.TryGetValue(ViewName, out mStatic) ? (mStatic=SData.Bags[ViewName]=new Dictionary<string, object>()): mStatic);

		private string ViewName					 => GetType().FullName;

		/// <summary>
		/// CSV export identifies by panel type, offers no reports by default, and takes its field
		/// list from AllFilterFields.
		/// </summary>
		public virtual string CSVSiteID			 => ViewName;
		public virtual ECSVReport[] Reports		 => BlankReps;
		private static readonly ECSVReport[] BlankReps={};
		public int SelectedRep						 {get;set;}
		public virtual IEnumerable<IField> AllFields	 => AllFilterFields;
		public virtual bool IsExtended(IField field) { return false; }
		public virtual IEnumerable<string> GetHeaders(IField field) { return null; }
		public virtual string DefaultFields			 => "Name";
		public virtual string RequiredFields		 => "Name";
		/// <summary>
		/// Ignores fields and yields the items of the current source as Bags.
		/// </summary>
		public virtual IEnumerable<Bag> GetObjects(IEnumerable<IField> fields)
			{
			foreach(Bag bag in ItemList.ItemsSource)
				yield return bag;
			}

		private static readonly Dictionary<Type, string> sDefaultSearchFields = new Dictionary<Type, string>()
			{
			{typeof(Job),"Jobs.JobNumber"}
			};

		// get list of most often used states/errorcodes for selected profile
		protected static List<S> GetStates(P profile)
			{
			// Returns up to 50 distinct StateIDs of documents in the given profile.
			return DB.QueryCol<S>("SELECT DISTINCT TOP 50 StateID FROM Documents WHERE ProfileID={0}", profile);
			}

		protected static List<S> GetOrderPartStates()
			{
			// States of parts referenced by any job item; the next query limits this to job items
			// of Job.OrderID.
			return DB.QueryCol<S>("SELECT DISTINCT TOP 50 Documents.StateID FROM JobItems, Documents WHERE ProfileID="+((int)P.Part)+" AND JobItems.PartID=Documents.ID");
			}

		protected static List<S> GetOrdersPagePartStates()
			{
			return DB.QueryCol<S>("SELECT DISTINCT TOP 50 Documents.StateID FROM JobItems, Documents WHERE ProfileID="+((int)P.Part)+" AND JobItems.PartID=Documents.ID AND JobItems.JobID={0}", Job.OrderID);
			}
		protected static List<E> GetErrorCodes(P profile)
			{
			return DB.QueryCol<E>("SELECT DISTINCT TOP 50 ErrorCode FROM Documents WHERE ProfileID={0}", profile);
			}

		/// <summary>
		/// Tries one bulk load; if it throws, loads the ids one by one and skips each id that
		/// fails, so the result may be shorter than ids.
		/// </summary>
		protected static IList<T> LoadItems<T>(IEnumerable<Id> ids) where T:Document
			{
			try
				{
				using(DB.ItemCache objs = DB.Load<T>(ids))
					{
					return objs.OfType<T>().ToList();
					}
				}
			catch
				{
				List<T> objs = new List<T>();
				foreach(Id id in ids)
					try
						{
						objs.Add(DB.Load<T>(id));
						}
					catch
						{ }
				return objs;
				}
			}

		/// <summary>
		/// Computed columns added to the filter and sort lists by AllFilterFields for the matching
		/// profile.
		/// </summary>
		protected static AuColumn sJobPartsColumn = new AuColumn("Part", "string", AuType.Get(typeof(Job)).Table, Str.Parts, ESemantics.None);
		protected static AuColumn sJobLytColumn = new AuColumn("Layout", "string", AuType.Get(typeof(Job)).Table, Str.Layout, ESemantics.None);
		protected static AuColumn sJobRMColumn = new AuColumn("RM", "string", AuType.Get(typeof(Job)).Table, Str.RMaterial, ESemantics.None);
		protected static AuColumn sJobMCColumn = new AuColumn("MachineID", "int", AuType.Get(typeof(Job)).Table, Str.MachName, ESemantics.Machine);
		protected static AuColumn sJobPriorityColumn = new AuColumn("Priority", "int", AuType.Get(typeof(Job)).Table, Str.Priority, ESemantics.Priority);
		protected static AuColumn sJobDuedateColumn = new AuColumn("DueDate", "int", AuType.Get(typeof(Job)).Table, Str.DueDate, ESemantics.DueDate);
		protected static AuColumn sJobPartState = new AuColumn("PartState", "string", AuType.Get(typeof(Job)).Table, Str.PartState, ESemantics.State);
		protected static AuColumn sJobLytState = new AuColumn("LayoutState", "string", AuType.Get(typeof(Job)).Table, Str.LytState, ESemantics.State);
		protected static AuColumn sJobUniqueSheetsColumn = new AuColumn("UniqueSheets", "int", AuType.Get(typeof(Job)).Table, Str.UniqueSheets, ESemantics.Number);
		protected static AuColumn sJobActiveSheetsColumn = new AuColumn("SheetsTodo", "int", AuType.Get(typeof(Job)).Table, Str.UniqueNotCmpSheets, ESemantics.Number);
		protected static AuColumn sJobCompletedSheetsColumn = new AuColumn("SheetsCompleted", "int", AuType.Get(typeof(Job)).Table, Str.UniqueCmpSheets, ESemantics.Number);
		protected static AuColumn sJobUniquePartsColumn = new AuColumn("UniqueParts", "int", AuType.Get(typeof(Job)).Table, Str.KindOfParts, ESemantics.Number);
		protected static AuColumn sJobTotalPartsColumn = new AuColumn("TotalParts", "int", AuType.Get(typeof(Job)).Table, Str.TotalParts, ESemantics.Number);
		protected static AuColumn sJobItemPONumberColumn = new AuColumn("PartOrder", "string", AuType.Get(typeof(JobItem)).Table, Str.PONumber, ESemantics.None);
		protected static AuColumn sJobItemRMColumn = new AuColumn("RM", "string", AuType.Get(typeof(JobItem)).Table, Str.RMaterial, ESemantics.None);
		protected static AuColumn sJobItemMaterialColumn = new AuColumn("Material", "string", AuType.Get(typeof(JobItem)).Table, Str.Material, ESemantics.None);
		protected static AuColumn sJobItemNestStatusColumn = new AuColumn("NestStatus", "string", AuType.Get(typeof(JobItem)).Table, Str.NestStatus, ESemantics.JobItemStatus);
		protected static AuColumn sPartUsedTools = new AuColumn("UsedTools", "string", AuType.Get(typeof(Part)).Table, Str.Tools, ESemantics.None);
		protected static AuColumn sPartBendMounts = new AuColumn("BendMounts", "string", AuType.Get(typeof(Part)).Table, Str.Mounts, ESemantics.None);
		protected static AuColumn sToolingStatus = new AuColumn("ToolingStatus", "string", AuType.Get(typeof(Part)).Table, Str.ToolingStatus, ESemantics.ToolingStatus);
		protected static AuColumn sPartAssemblies = new AuColumn("Assemblies", "string", AuType.Get(typeof(Part)).Table, Str.Assemblies, ESemantics.None);
		protected static AuColumn sPartFormings = new AuColumn("Formings", "string", AuType.Get(typeof(Part)).Table, Str.Formings, ESemantics.None);
		protected static AuColumn sPartErrorCode = new AuColumn("ErrorNumber", "", AuType.Get(P.Part).Table, Str.ErrorDetail, ESemantics.ErrorCode);
		protected static AuColumn sLytUsedTools = new AuColumn("UsedTools", "string", AuType.Get(typeof(Layout)).Table, Str.Tools, ESemantics.None);
		protected static AuColumn sLytPartsColumn = new AuColumn("Part", "string", AuType.Get(typeof(Layout)).Table, Str.Parts, ESemantics.None);
		protected static AuColumn sLytJobIDColumn = new AuColumn("JobNumber", "string", AuType.Get(typeof(Layout)).Table, Str.OrderID, ESemantics.None);
		protected static AuColumn sLytJobRefColumn = new AuColumn("JobRef", "string", AuType.Get(typeof(Layout)).Table, Str.JobReference, ESemantics.None);
		protected static AuColumn sLytCustomerColumn = new AuColumn("Customer", "string", AuType.Get(typeof(Layout)).Table, Str.CustomerID, ESemantics.Customer);
		protected static AuColumn sLytPriorityColumn = new AuColumn("Priority", "int", AuType.Get(typeof(Layout)).Table, Str.Priority, ESemantics.Priority);
		protected static AuColumn sLytDuedateColumn = new AuColumn("DueDate", "int", AuType.Get(typeof(Layout)).Table, Str.DueDate, ESemantics.DueDate);
		protected static AuColumn sLytUniquePartsColumn = new AuColumn("UniqueParts", "int", AuType.Get(typeof(Layout)).Table, Str.KindOfParts, ESemantics.Number);
		protected static AuColumn sLytUniqueJobsColumn = new AuColumn("UniqueJobs", "int", AuType.Get(typeof(Layout)).Table, Str.UniqueJobs, ESemantics.Number);
		protected static AuColumn sLytSheetID = new AuColumn("SheetID", "int", AuType.Get(typeof(Layout)).Table, Str.SheetID, ESemantics.None);

		/// <summary>
		/// Shared by all panels and toggled in the sort menu; while true, picking a sort column
		/// adds to the sort instead of replacing it.
		/// </summary>
		[PStatic]
		private static bool siMultiSort = true;
		}
	}
