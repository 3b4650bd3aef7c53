/*
 * Builds an abstract WPF dialog that lists the parts that can still be added to one layout, shown
 * as tiles in a wrapping list next to a key-value panel of that layout's figures. The constructor
 * only builds the controls; the parts are loaded when the window's Loaded event fires, and that
 * step also attaches the search filter to the list's default collection view. Two sources feed the
 * list: pending job items for the layout's material and machine, or, for a static nest, the
 * remaining BOM lines of the layout's assembly. Search text, the sort and group-by combos and the
 * checked-out checkbox each re-sort, regroup or refresh that view. Subclasses supply the
 * unique-part count and the click handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;
using Flux.API;
using Flux.UI;
using Dradetor.Core;
using StdGardatia;
using StdUI;
using XLat;
using PerfKit;
using Dradetor.Controls;
using CtrlLib = System.Windows.Controls;
using DockPanel = System.Windows.Controls.DockPanel;
using Border = System.Windows.Controls.Border;
using Label = System.Windows.Controls.Label;
using ComboBox = System.Windows.Controls.ComboBox;
using Input = System.Windows.Input;
using TBox = System.Windows.Controls.TextBox;
using System.Windows;
using System.Windows.Data;
using StdUI.Dialog;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using StockStr = Dradetor.Str;

namespace Dradetor
{
	[PStatic]
	public abstract class InsertPartDlg : PXWindow
	{
		/// <summary>
		/// Static, so the chosen sort, grouping and checkbox state carry over from one dialog to
		/// the next.
		/// </summary>
		[PStatic]
		static EJobItemSort sSort = EJobItemSort.Priority;
		[PStatic]
		static EJobItemGroupBy sGroupBy = EJobItemGroupBy.JobRef;
		[PStatic]
		static bool sShowCheckoutParts = false;

		private KVPanel mKVP;
		private CollectionView mView;
		/// <summary>
		/// Maps each sort choice to a property path on the list items and a direction. Priority
		/// sorts descending, so higher values come first; the others sort ascending.
		/// </summary>
		private readonly Dictionary<EJobItemSort, (string pN, bool pAsc)> mSortKVPair = new Dictionary<EJobItemSort, (string, bool)>
		{
			[EJobItemSort.DueDate] = ("JobItem.DueDate", true),
			[EJobItemSort.Priority] = ("JobItem.Priority", false),
			[EJobItemSort.Qty] = ("Qty", true),
			[EJobItemSort.JobID] = ("JobItem.JobID", true),
			[EJobItemSort.FlatSize] = ("Item.Size2D", true),
		};

		/// <summary>
		/// Group-by property paths. None has no entry, so RefreshView passes a null group key for
		/// it.
		/// </summary>
		private readonly Dictionary<EJobItemGroupBy, string> mGroupByKVPair = new Dictionary<EJobItemGroupBy, string>
		{
			[EJobItemGroupBy.Priority] = "JobItem.Priority",
			[EJobItemGroupBy.JobRef] = "Job.JobRef",
			[EJobItemGroupBy.Customer] = "Job.Customer"
		};

		protected ListBox PartsList;
		protected PXSearchBox SearchBox;
		protected Label LblLytWarn;
		protected StackPanel BottomControlsPanel;
		protected CutMachine CutMac;

		private PXCheckBox shCB;
		/// <summary>
		/// Checked-out parts found at load time, kept so the checkbox can add them to Parts or take
		/// them out again without a new query.
		/// </summary>
		private List<PartVM> mCheckedoutParts;

		public InsertPartDlg(Layout lyt)
		{
			// A non-null layout is reloaded from the database by its ID, so the dialog works on
			// the stored record rather than the instance it was given.
			Lyt = lyt;
			if (lyt != null)
				Lyt = DB.Load<Layout>(lyt.ID);
			
			Init(XLator.XL(561), EFlag.DefaultDlg);
			// Set here and cleared again in OnDlgUnloaded.
			GlobHost.SuppressView = true;
			Machine m = Machine.Get(Lyt.MachineID);
			CutMac = m as CutMachine;

			ItemTemplates.Register<JobItem, PartTileX>();

			DockPanel win = new DockPanel().SetMargin(12, 0);
			win.LastChildFill = true;

			StackPanel sp = new StackPanel();
			sp.Width = 250;
			sp.Add(mKVP = new KVPanel());

			Border bdr = new Border
			{
				BorderBrush = FBrush.CtrlBorder,
			};
			bdr.SetBorder(0, 0, 2, 0);

			PartsList = ItemTemplates.MakeList<JobItem>()
				.SetWrapPanel()
				.EnsureContainerStyle();

			PartsList.SetItemEventHandler(UIElement.MouseLeftButtonUpEvent, (Input.MouseButtonEventHandler)OnItemClicked);
			PartsList.SetItemEventHandler(CtrlLib.Control.MouseDoubleClickEvent, (Input.MouseButtonEventHandler)OnItemDblClicked);
			bdr.Child = PartsList;

			DockPanel search = new DockPanel().SetMargin(2);
			SearchBox = new PXSearchBox
			{
				Width = 250,
				VerticalAlignment = VerticalAlignment.Center,
				BorderThickness = Geo.Thk(0, 0, 1, 0),
			};
			SearchBox.SetMargin(12, 0, 0, 0);
			SearchBox.TextBox.Set(VerticalAlignment.Center);
			SearchBox.TextBox.PromptText = string.Format(XLator.XL("Search_{0}..."), StockStr.Jobs);
			(SearchBox.TextBox as TBox).TextChanged += (object a, TextChangedEventArgs b) =>
			{
				RefreshCollectionView();
			};
			SearchBox.HorizontalAlignment = HorizontalAlignment.Right;
			SearchBox.Background = FBrush.CtrlBgrd;

			LblLytWarn = MakeLabel();
			LblLytWarn.Content = "";
			LblLytWarn.Foreground = FBrush.ErrorText;
			LblLytWarn.ToolTip = LblLytWarn.Content;
			LblLytWarn.HorizontalAlignment = HorizontalAlignment.Left;

			// Right-docked children stack inward from the right edge in the order they are added:
			// search box, sort combo and label, group combo and label, then the warning label.
			search.Add(SearchBox, Dock.Right);

			if (!Lyt.StaticNest)
			{
				// sort
				Label lbl = MakeRLabel(XLator.XL("Sort")).SetMargin(12, 0, 4, 0).SetPadding(0);
				ComboBox cb = UI.MakeCombo<EJobItemSort>().SetWidth(100);
				// The enum's numeric value is used as the item index, so the combo's items must
				// follow the enum's declaration order.
				cb.SelectedIndex = (int)sSort;
				cb.SelectionChanged += (object s, SelectionChangedEventArgs e) =>
				{
					sSort = (cb.SelectedItem as Tuple<EJobItemSort, string>).Item1;
					RefreshView();
				};
				search.Add(cb, Dock.Right);
				search.Add(lbl, Dock.Right);

				// group by combo box
				Label grpbyLabel = MakeRLabel(XLator.XL("GroupBy")).SetMargin(12, 0, 4, 0).SetPadding(0);
				ComboBox grpbyCombo = UI.MakeCombo<EJobItemGroupBy>().SetWidth(100);
				grpbyCombo.SelectedIndex = (int)sGroupBy;
				grpbyCombo.SelectionChanged += (object s, SelectionChangedEventArgs e) =>
				{
					sGroupBy = (grpbyCombo.SelectedItem as Tuple<EJobItemGroupBy, string>).Item1;
					RefreshView();
				};

				search.Add(grpbyCombo, Dock.Right);
				search.Add(grpbyLabel, Dock.Right);
			}

			DockPanel sh = new DockPanel().SetMargin(2);
			shCB = UI.MakeCheckBox(XLator.XL("ShowCheckoutParts")).SetMargin(0, 2).Set(HorizontalAlignment.Left);
			if (sShowCheckoutParts)
				shCB.IsChecked = true;
			shCB.IsCheckedChanged += (object a, RoutedEventArgs b) =>
			{
				// The assignment stores the new state in the static field and also decides which
				// branch runs. The view is refreshed afterwards because Parts is a plain List, and
				// the view does not see items added or removed on its own.
				if (sShowCheckoutParts = shCB.IsChecked)
					mCheckedoutParts.ForEach((copart) => Parts.Add(copart));
				else
					mCheckedoutParts.ForEach((copart) => Parts.Remove(copart));
				
				RefreshCollectionView();
			};


			search.Add(LblLytWarn, Dock.Right);
			win.Add(search, Dock.Top);

			sh.Add(shCB, Dock.Left);
			win.Add(sh, Dock.Top);

			win.Add(sp, Dock.Right);

			BottomControlsPanel = new StackPanel { Orientation = Orientation.Horizontal }.SetMargin(2, 4);
			win.Add(BottomControlsPanel, Dock.Bottom);

			// Added last, so with LastChildFill the parts list takes all the remaining space.
			win.Add(bdr, Dock.Top);
			Panel.Add(win, Dock.Top);

			Loaded += (object a, RoutedEventArgs b) =>
			{
				OnDlgLoaded();
			};

			Unloaded += (object a, RoutedEventArgs b) =>
			{
				OnDlgUnloaded();
			};

			// Ctrl+F moves keyboard focus to the search box.
			KeyDown += (object s, Input.KeyEventArgs e) =>
			{
				if (e.Key == Input.Key.F)
				{
					if (UI.CtrlPressed)
					{
						SearchBox.TextBox.Focus();
						Input.Keyboard.Focus(SearchBox.TextBox);
					}
				}
			};
		}

		private void AddArea(Str name, float value, ref AreaContext a)
		{
			AddAreaValue(name, value, a.L.Width * a.L.Height, ESemantics.Area, ref a);
		}

		private struct AreaContext
		{
			public Layout L;
			public InsertPartDlg Dlg;
		}

		/// <summary>
		/// Formats the value with the converter for its semantics. A percent of the total is added
		/// only when the value is positive and not equal to the total. Example: a 1000 x 500 sheet
		/// and a parts area of 125000 give "(25%)", while the total-area row itself gets no
		/// percent.
		/// </summary>
		private void AddAreaValue(Str name, float value, float total, ESemantics sem, ref AreaContext a)
		{
			string s = UI.GetConverter(sem).Convert(value)?.ToString() ?? "";

			if (value > 0 && value != total)
				s += " (" + (value * 100d / total).ToS(0) + "%)";

			mKVP.Add(name, s);
		}

		private enum EJobItemGroupBy { None, JobRef, Priority, Customer }
		private enum EJobItemSort { Priority, DueDate, Qty, JobID, FlatSize }

		public Layout Lyt { get; protected set; }
		public List<PartVM> Parts { get; private set; }

		private void LoadParts()
		{
			JobStatus.Reset(0);
			Parts = new List<PartVM>();

			if (Lyt.StaticNest)
				LoadAssyParts();
			else
				LoadActiveParts();

			// Checked-out parts are collected before the filter below, so they can be shown later.
			// The checkbox is hidden when there are none.
			mCheckedoutParts = Parts.Where(x => ((DocVM<Part>)x).Item.CheckedOut).ToList();
			if (mCheckedoutParts.IsBlank())
				shCB.Visibility = Visibility.Collapsed;

			if (!sShowCheckoutParts)
				Parts = Parts.Where(x => !((DocVM<Part>)x).Item.CheckedOut).ToList();
			
			PartsList.ItemsSource = Parts;
			UpdateTitle(Parts.Count);
			// The sort and grouping are applied before the filter is attached to the same default
			// view.
			RefreshView();
			mView = System.Windows.Data.CollectionViewSource.GetDefaultView(PartsList.ItemsSource) as CollectionView;
			mView.Filter = ApplyFilters;
		}

		private void LoadActiveParts()
		{
			// If the query returns nothing, Parts stays as the empty list made by LoadParts.
			List<Bag> bags = DB.Query(Queries.Get("PendingItemsByMaterialAndMachine"),
					new string[] { Lyt.RM }, new int[] { Lyt.MachineID }, Job.OrderID).ToBags();

			if (bags.IsBlank())
				return;

			List<Id> ids = bags.Select(x => x.GetID("ID")).ToList();

			List<Bag> inprs = DB.Query(Queries.Get("JobItemInProcess"), ids).ToBags();
			if (!inprs.IsBlank())
			{
				for (int i = 0; i < bags.Count; i++)
				{
					Bag bag = bags[i];
					Bag inpr = inprs.FirstOrDefault(q => q.GetID("ID") == bag.GetID("ID"));
					if (inpr is null)
						continue;

					// A job item is dropped when everything still pending is already in process.
					// Example: Pending 5 with InProcess 5 is removed, but Pending 5 with InProcess
					// 3 stays, and its quantity is not reduced here.
					if (bag.GetN("Pending") <= inpr.GetN("InProcess"))
						ids.Remove(bag.GetID("ID"));
				}
			}

			if (!ids.IsBlank())
			{
				var sel = new QueryBuilder<JobItem>();
				sel.AppendWhere("JobItems.ID IN ({0})", ids);
				// query for item
				var t = AuType.Get(P.Part).Table;
				sel.Join(t, t.IDColumn, AuColumn.Get("JobItems.PartID"));
				// item.ID is not necessary anyway, since we search by JobItemIDs
				sel.AppendOrderBy(AuColumn.Get("JobItems.Priority"), true)
					.AppendOrderBy(AuColumn.Get("JobItems.DueDate"), false)
					.AppendOrderBy(AuColumn.Get("JobItems.JobID"), false);
				// Replaces Parts only when some IDs survive; otherwise the empty list stays.
				Parts = new JobItems(sel).ToList<PartVM>();
			}
		}

		private void LoadAssyParts()
		{
			var o = Lyt.Parts.First();
			// The assembly is found through the parent of the BOM line of the layout's first part.
			Id asmid = DB.Query<Id>("SELECT TOP 1 ParentID FROM BOMItems WHERE ID={0}", o.JobItemID);

			List<Bag> bags = DB.Query(Queries.Get("Assy.NestableItemsByMaterialAndMachine"),
				new string[] { Lyt.RM }, new int[] { Lyt.MachineID }, asmid).ToBags();

			List<Id> ids = bags.Select(x => x.GetID("ID")).ToList();

			if (bags.IsBlank())
				return;

			List<Bag> inprs = DB.Query(Queries.Get("Assy.NestedItems"), ids).ToBags();
			if (!inprs.IsBlank())
			{
				// Walks backwards because RemoveAt shifts later indices. Unlike the active-parts
				// path, the pending count is reduced by what is already in process. Example:
				// Pending 5 with InProcess 3 keeps the row with Pending 2, while InProcess 5
				// removes it.
				for (int i = bags.Count - 1; i >= 0; i--) //note reversed looping below
				{
					Bag bag = bags[i];
					Bag inpr = inprs.FirstOrDefault(q => q.GetID("ID") == bag.GetID("ID"));
					if (inpr is null)
						continue;
					
					int a = bag.GetN("Pending") - inpr.GetN("InProcess");
					if (a <= 0)
						bags.RemoveAt(i);
					else
						bag.Set("Pending", a);
				}
			}

			if (bags.IsBlank())
				return;

			var DBSet = new DBSet(true);
			var aid = DBSet.Assy[asmid];
			// Loads the distinct part records of every Part-profile BOM line in one call, so the
			// loop below can index DBSet.Parts directly.
			DBSet.Parts.Load(
				aid.BOM
				.Where(x => x.ProfileID == P.Part)
				.Select(x => x.ItemID)
				.Distinct()
				);

			foreach (var x in bags)
			{
				// Result rows with no matching BOM line in the loaded assembly are skipped.
				var b = aid.BOM.FirstOrDefault(y => y.ID == x.GetID("ID"));
				if (b == null)
					continue;

				BOMPart pp = new BOMPart(DBSet.Parts[b.ItemID], b);
				pp.Qty = x.GetN("Pending"); //since this is a quantity not a constraint like b.Qty
				Parts.Add(pp);
			}
		}

		/// <summary>
		/// Rebuilds the side panel from the current layout. Cut length, hits and pierce count
		/// appear only when positive, and clamps only when set.
		/// </summary>
		public void UpdateLytDetails()
		{
			var o = Lyt;
			mKVP.Clear();
			mKVP.AddHeader(o.Name);

			string mat = o.Material;
			if (string.IsNullOrEmpty(mat))
				mat = "-";

			mKVP.Add(StockStr.Material, o.RM.IsBlank() ? $"{mat}, {o.Thickness.ToSWithUnit()}" : o.RM);
			mKVP.Add(StockStr.NoOfCopies, o.Copies);
			mKVP.Add(StockStr.PartsCount, GetUniquePartCount());
			mKVP.Add(StockStr.TotalParts, o.TotalParts);
			mKVP.Add(StockStr.RunTime, UI.GetConverter(ESemantics.NestDur).Convert(o.RunTime));

			if (o.CutLength > 0)
				mKVP.Add(StockStr.CutLength, o.CutLength.ToSWithUnit());

			if (o.Hits > 0)
				mKVP.Add(StockStr.Hits, o.Hits);

			if (o.PierceCount > 0)
				mKVP.Add(StockStr.PierceCount, o.PierceCount);

			// size
			Size2 sh = new Size2(o.Width, o.Height);
			mKVP.Add(StockStr.SheetSize, sh.ToUnitS());

			//usage area
			Size2 usedSh = o.NestBound.Size;
			// Nest bound area as a percent of the sheet. Example: 800 x 400 used on a 1000 x 500
			// sheet gives 320000 * 100 / 500000 = 64.
			string s1 = (usedSh.X * usedSh.Y * 100 / (sh.X * sh.Y)).ToS(0);
			mKVP.Add(StockStr.Usage, $"{UI.GetConverter(ESemantics.Size)?.Convert(usedSh)} ({s1}%)");

			mKVP.Add(StockStr.SheetMargin, UI.GetConverter(ESemantics.NumberList)?.Convert(o.SheetMargin));
			if (!o.Clamps.IsNull())
				mKVP.Add(StockStr.Clamps, UI.GetConverter(ESemantics.Points)?.Convert(o.Clamps));

			AreaContext area;
			area.Dlg = this;
			area.L = o;
			AddArea(StockStr.TotalArea, o.Width * o.Height, ref area);
			AddArea(StockStr.PartsArea, o.PartsArea, ref area);
			AddArea(StockStr.SlugsArea, o.SlugsArea, ref area);
			AddArea(StockStr.SkeletonArea, o.SkeletonArea, ref area);

			//packing Density
			float d = o.RectPacking;
			// Packing density is capped at 1 before being shown as a percent, so 1.2 displays as
			// 100%.
			if (d > 1)
				d = 1;
			d *= 100;
			mKVP.Add(StockStr.RectPacking, d.ToS(0) + "%");
		}

		/// <summary>
		/// Supplied by subclasses and shown as the parts-count row.
		/// </summary>
		public abstract int GetUniquePartCount();

		public void UpdateTitle(int count)
		{
			string s = XLator.XL(561);

			// Any non-blank search text adds a marker to the caption, and the count always follows
			// it.
			if (!SearchBox.Text.Trim().IsBlank())
				s += " - _" + XLator.XL(194) + "_";

			s += $" ` {count}`";

			Caption = s;
		}

		protected virtual void OnDlgLoaded()
		{
			// Parts are loaded here, not in the constructor, so mView is only available once the
			// window has loaded.
			LoadParts();
		}

		protected virtual void OnDlgUnloaded()
		{
			GlobHost.SuppressView = false;
		}

		/// <summary>
		/// Empty hooks that subclasses override to react to tile clicks and double-clicks.
		/// </summary>
		protected virtual void OnItemClicked(object sender, Input.MouseButtonEventArgs e)
		{
		}

		protected virtual void OnItemDblClicked(object sender, Input.MouseButtonEventArgs e)
		{
		}

		protected virtual void RefreshCollectionView()
		{
			mView.Refresh();
			// The title count comes from the view, so it shows how many items pass the filter, not
			// the full Parts count.
			UpdateTitle(mView.Count);
		}

		private bool ApplyFilters(object item)
		{
			// Blank search text lets every item through; otherwise the part name must contain the
			// text, ignoring case.
			if (SearchBox.Text.IsBlank())
				return true;

			var i = item as PartVM;
			return ((DocVM<Part>)i).Item.Name.Contains(SearchBox.Text, StringComparison.OrdinalIgnoreCase);
		}

		private void RefreshView()
		{
			// Static nests get neither grouping nor sorting; their combos are never created.
			if (Lyt.StaticNest)
				return;

			mGroupByKVPair.TryGetValue(sGroupBy, out string pG);
			PartsList.GroupBy(pG);
			if (!mSortKVPair.TryGetValue(sSort, out var pUA))
				return;

			// Ties under the chosen key are broken by priority descending, then due date and job
			// ID ascending.
			PartsList.SortBy(pUA.pN, pUA.pAsc).ThenBy("JobItem.Priority", false).ThenBy("JobItem.DueDate", true).ThenBy("JobItem.JobID", true); //just to be sure we sort as well
		}
	}
}
