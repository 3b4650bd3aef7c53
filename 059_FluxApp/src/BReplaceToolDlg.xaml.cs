/*
 * Lets the user pick a replacement tool for the selected bend mounts, previewing each candidate in
 * the setup and keeping the one that is selected. Run picks the op that holds the first selected
 * mount and opens the window. The constructor snapshots the setup's mounts and fills the candidate
 * items through GatherAllTools. Sort, filter, search and gamut changes restart a timer whose tick,
 * DoRefresh, rebuilds the visible list. Previews and selections in the tool panel go through
 * OnToolChanged into ReplaceTools, and a selection closes with commit shortly after. Any other
 * close restores the snapshot, the shifted mount points and the earlier dirty flag.
 */
using Flux.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Flux.App
{
	[PStatic]
	public partial class BReplaceToolDlg : Window
	{
		/// <summary>
		/// Passed to ReplaceTools: adapters the machine can use, by ascending height, followed by
		/// portable ones that only a usable adapter can hold.
		/// </summary>
		List<BAdapter>						mAdapters = new List<BAdapter>();
		List<BToolPanel.Item>				mAllItems = new List<BToolPanel.Item>();
		/// <summary>
		/// mOldDirty holds the tech's CodeDirty at open and is put back on an uncommitted close.
		/// mLocked blocks further replacements once a tool is selected. mCommitted tells OnClosed
		/// whether to roll back.
		/// </summary>
		bool								mOldDirty, mLocked, mCommitted;
		BToolList							mInventory;
		int									mnKind;

		/// <summary>
		/// Mounts made by ReplaceTools so far. It stays null until the first preview or selection,
		/// and both Close and OnClosed test it to tell whether anything changed.
		/// </summary>
		BendMount[]							mMadeMounts;
		BendMount[]							mMounts;
		/// <summary>
		/// Indexed by tool kind cast to int, so one sort choice is remembered per kind across
		/// windows.
		/// </summary>
		[PStatic] static int[]				sGroupBy = new int[4];
		[PStatic] static bool				sOnlyUsable = true;

		BendMount[]							mAdapterMounts;
		BendSetup							mSetup;
		BendTech							mTech;
		BendOp								mOp;
		BToolSearchFilter					mSFilter = new BToolSearchFilter("");
		/// <summary>
		/// Copy of the setup's mount list taken at open, restored on an uncommitted close.
		/// </summary>
		BendMount[]							mSnapshot;
		/// <summary>
		/// Mount points recorded by ReplaceTools, written back to their mounts on an uncommitted
		/// close.
		/// </summary>
		Dictionary<BendMount, Point3>		mShifted = new Dictionary<BendMount, Point3>();
		FXSearchBox							mSearch;
		/// <summary>
		/// Refresh starts this timer instead of rebuilding at once, so a burst of changes ends in
		/// one DoRefresh, which stops it again.
		/// </summary>
		DispatcherTimer						mTimer = BA.MakeTimer(50, false);
		[PStatic] public static double		sScale = 0.75;
		BToolTree							mTree;
		BToolPanel							mList;

		public static void		Run(Part part)
		{
			var tech = part.BendTech;
			var op = tech.SimOp;
			var sels = op.Setup.Mounts.Where(a => a.IsSelected).ToArray();
			if(sels.Length == 0)  return;
			var mount = sels[0];
			// This parses as (hem op with an I0 hem die) or (mount not among the op's dies). If
			// the mount is not among the op's punches either, the first op of the tech holding it
			// as die or punch is used. Otherwise the simulated op stays.
			if(op.IsHem && mount.Tool.IsI0HemDie || !op.DieMounts.Contains(mount))
				if(!op.PunchMounts.Contains(mount))
					if(tech.Ops.FirstOrDefault(a => a.DieMounts.Contains(mount) || a.PunchMounts.Contains(mount)) is { } o)
						op = o;
			BA.RunDialog(new BReplaceToolDlg(tech.Inventory, sels, op));
		}
		BReplaceToolDlg(BToolList inventory, BendMount[] mounts, BendOp op)
		{
			InitializeComponent();
			mMounts     = mounts;
			mSetup		= mounts[0].Setup;
			mTech		= mSetup.Owner;
			mOldDirty	= mTech.CodeDirty;
			mSnapshot   = mSetup.Mounts.ToArray();
			mAdapterMounts = mMounts.SelectMany(a => mSetup.GetAdapterMounts(a)).ToArray();
			mInventory	= inventory;
			mnKind		= (int)mounts[0].Tool.Kind;
			mOp			= op;
			mTech.IsToolPreviewing = true;

			mTimer.Tick	+= DoRefresh;
			GatherAllTools();

			FX.SetWindowPositionFromTopLeft(this, 96, 96);
			ALib.InitWindow(this, FXWindow.EFlag.ScaleX);
			this.Background = FBrush.TranslucentBgrd;
			this.AllowsTransparency = true;

			cCloseBtn2.SetTooltip(175).Child = UI.Icon("cancel");
			cCloseBtn2.MouseDown += (s, e) => Close(false);

			Translate();

			//..................gamut
			var list = BToolLists.All.Select(a => a.Name).ToList();
			if(list.Count == 0)
			{ 
				cLGamut.Hide();
				cGamut.Hide();

			}else{ 
				list.Insert(0, MiscExtensions.XL(1061));
				// Index 0 of the combo is the inserted entry, so the list at All[k] gets combo
				// index k+1. For example, an inventory named like All[1] gives i = 2, which the
				// Inventory getter turns back into All[1].
				var i = list.IndexOf(inventory?.Name);  if(i != -1)  sGamut = i;
				cGamut.ItemsSource = list;
				cGamut.SelectedIndex = sGamut;
				cGamut.SelectionChanged += (s, e) => GamutChanged();
			}

			//..................sort
			var sort = MiscExtensions.XLSplit(1142);
			var sortChoices = new List<Tuple<string, BToolPanel.ESort>>();
			foreach(var a in Enum.GetValues(typeof(BToolPanel.ESort)))
				sortChoices.Add(new Tuple<string, BToolPanel.ESort>(sort[(int)a], (BToolPanel.ESort)a));

			// Sort choices that don't apply to the tool kind are dropped, so a punch list offers
			// no Radius entry.
			var skips = new List<BToolPanel.ESort>();
			switch(mMounts[0].Tool.Kind)
			{
			case BTool.EKind.Die:			skips.Add(BToolPanel.ESort.Height);			break;
			case BTool.EKind.Punch:			skips.Add(BToolPanel.ESort.Radius);			break;
			case BTool.EKind.Hem:
			case BTool.EKind.SpringHem:		skips.AddM(BToolPanel.ESort.Height, BToolPanel.ESort.Radius, BToolPanel.ESort.Angle);	break;
			}

			cSort.ItemsSource = sortChoices.Where(a => !skips.Contains(a.Item2));
			cSort.DisplayMemberPath = "Item1";
			// The stored value is an index into the filtered choice list, not an ESort value.
			cSort.SelectedIndex = sGroupBy[mnKind];
			cSort.SelectionChanged		+= (s, e) => Refresh();

			//..................filter
			cFilter.IsChecked = sOnlyUsable;
			cFilter.Checked += (s, e) => Refresh();
			cFilter.Unchecked += (s, e) => Refresh();

			//..................search
			cSearchBox.Child = mSearch = new FXSearchBox();
			mSearch.TextBox.TextChanged += (s, e) => SearchChanged();

			//..................scale, and list
			cScale.Value = sScale;
			// Also saves the scale in the static field, so the next window opens with it.
			cScale.ValueChanged += (s, e) => mList.Scaling = sScale = cScale.Value;

			cTree.Child = mTree = new BToolTree(mAllItems.Select(a => a.Tool));
			mTree.PWatch(OnToolTreeChanged);

			cTools.Child = mList = new BToolPanel{ Margin = Geo.Thk(8), Scaling = sScale };
			mList.PWatch(OnToolChanged);
			// The tree and list were built from the inventory passed in; a remembered gamut past
			// the first entry rebuilds them from that list.
			if(cGamut.HasItems  &&  sGamut > 0)  GamutChanged();
			DoRefresh(null, null);
		}
		void			Close(bool iCommit)
		{
			mCommitted = iCommit;
			mTech.IsToolPreviewing = false;
				
			// When no mount was made, a commit only closes.
			if(iCommit && mMadeMounts != null)
			{
				mTech.UpdateFlexKFactors();
				mMadeMounts.ForEach(a => mSetup.AdjustLockedMount(a));
				mMadeMounts.ForEach(a => a.IsSelected = false);
				BHub.ClearSelection();
				// Each valid op whose state shares a flag with these has its gauges repositioned;
				// a spring hem die adds Bref.
				var status = EBStatus.Gauging|EBStatus.Structure|EBStatus.Section;
				if(mMadeMounts.Any(a => a.Tool.IsSpringHemDie))
					status |= EBStatus.Bref;
				foreach(var i in mOp.Owner.ValidOps)
					if((i.State&status) != 0)
						i.DoPositionGauges();
			}
			Close();
		}
		void			DoRefresh(object sender, EventArgs e)
		{
			mTimer.IsEnabled = false;

			var list		= new List<BToolPanel.Item>();
			var tsels		= mTree.SelectedTools.ToHashSet();
			// Persists the sort and filter choices for the next window.
			sGroupBy[mnKind]= cSort.SelectedIndex;
			sOnlyUsable		= cFilter.IsChecked == true;
			foreach(BToolPanel.Item i in mAllItems)
			{ 
				var t		= i.Tool;
				// An item is shown only if it has no issue (while the filter is on), its tool is
				// selected in the tree, and it matches the search.
				if(sOnlyUsable && i.Issue != 0)  continue;
				if(tsels.Contains(t) && mSFilter.Matches(t))  list.Add(i);
			}
			var sort		= ((cSort.SelectedItem as Tuple<string, BToolPanel.ESort>)!).Item2;
			list.Sort(new BToolPanel.ItemComparer(sort));
			// Marks the search box when text is typed but nothing matches.
			mSearch.Error	= mSearch.Text != "" && list.Count == 0;
			mList.Items		= list;
		}
		void			GatherAllTools()
		{ 
			var bmc			= mSetup.BMachine;
			mAllItems.Clear();
			var all			= Inventory.Tools.ToList();
			
			this.mAdapters	= all.OfType<BAdapter>().Where(a => bmc.CanUse(a)).OrderBy(a => a.Height).ToList();
			mAdapters.AddRange(all.OfType<BAdapter>().Where(a => !bmc.CanUse(a) && mAdapters.Any(a1 => a1.CanHold(a))));	//portable, non fitting adapters that can be carried by usable adapters

			var used		= mMounts[0].Tool;
			// For a double-V die the op's used die stands in, so the selected mark falls on the
			// die actually in use.
			if(used.IsDoubleVDie)  used = mOp.UsedDie;	//to show in list
			foreach(var tup in mSetup.GetReplacementTools(Inventory, mMounts, mOp))
			{ 
				// Each tuple pairs a tool with its issue code. IsAlreadyUsed maps double-V dies
				// the same way.
				var item	= new BToolPanel.Item(tup.Item1){ Issue=tup.Item2, IsSelected=used == tup.Item1, IsAlreadyUsed = mSetup.Mounts.Any(a => (a.Tool.IsDoubleVDie? mOp.UsedDie : a.Tool) == tup.Item1)};
				mAllItems.Add(item);
			}
		}
		protected override void OnClosed(EventArgs e)
		{
			//..................old state, on every close but a commit
			if(!mCommitted && mMadeMounts != null)
			{
				// Rebuilding from the snapshot drops mounts made by previews and brings back the
				// replaced ones.
				mSetup.Mounts.Clear();
				mSetup.Mounts.AddRange(mSnapshot);
				foreach(var a in mShifted)
					a.Key.MountPt = a.Value;
				UpdateTech(false);
			}
			if(!mCommitted)
				BA.After(1, () => mTech.CodeDirty = mOldDirty);
			mTech.IsToolPreviewing = false;
			mTimer.Tick -= DoRefresh;
			mTimer.IsEnabled = false;
			mTree.PUnwatch(OnToolTreeChanged);
			mList.PUnwatch(OnToolChanged);
		}
		void			OnToolTreeChanged(object sender, EProp prop)
		{
		    // Clearing the text can change the search filter; Refresh still covers the case where
		    // it was already empty.
		    mSearch.TextBox.Text = "";
			Refresh();
		}
		void			OnToolChanged(object obj, EProp prop)
		{
			if(prop == EProp.SelectedTool || prop == EProp.PreviewTool)
				if(!mLocked)
				{
					// A preview calls ReplaceTools with its last argument true; a selection calls
					// it with false.
					var tool			  = prop == EProp.SelectedTool? mList.SelectedTool : mList.PreviewTool;
					var made			  = new List<BendMount>{};
					// ReplaceTools receives the mounts made by earlier calls, and the list after
					// the call becomes the new set.
					if(mMadeMounts != null)  made.AddRange(mMadeMounts);
					mSetup.ReplaceTools(mMounts, mAdapters, made, mAdapterMounts, mShifted, tool, prop == EProp.PreviewTool);
					mMadeMounts			  = made.ToArray();

					UpdateTech(prop == EProp.SelectedTool);
					if(prop == EProp.SelectedTool)
					{ 
						// Locking keeps later preview events from replacing the chosen tool during
						// the 200 delay before Close(true).
						mLocked = true;
						BA.After(200, () => Close(true));
					}
				}

		}
		protected override void OnKeyDown(KeyEventArgs e)  {if  (e.Key == Key.Escape)  Close(false);}
		void			Refresh()						  {mTimer.IsEnabled = true;}
		void			SearchChanged()					  
		{ 
			var filter = new BToolSearchFilter(mSearch.Text);
			// Only a changed filter restarts the timer.
			if(!mSFilter.EQ(filter))
			{ 
				mSFilter = filter;
				Refresh();
			}
		}
		BToolList		Inventory
		{
			get
			{
				// GamutChanged clears the field to force a new lookup. An sGamut of n picks
				// All[n-1] when Between accepts it; otherwise, as with 0, the machine's inventory
				// is used.
				if(mInventory == null)
					if(sGamut.Between(1, BToolLists.All.Length))
						 mInventory = BToolLists.All[sGamut - 1];
					else mInventory = mTech.BMachine.Inventory;
				return mInventory;
			}
		}
		void			GamutChanged()
		{
			mInventory = null;
			sGamut = cGamut.SelectedIndex;
			GatherAllTools();
			// The tree gets the new tool set; the list follows on the next timer tick.
			mTree.Tools = mAllItems.Select(a => a.Tool);
			Refresh();
		}
		void			ScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The slider can fire before mList is created.
			if(mList != null)
				mList.Scaling = BToolPanel.sScale = cScale.Value;
		}
		void			Translate()
		{
			cCaption.Text = MiscExtensions.XL(523);
			ALib.TranslateCtrls(this, "cLSort|512|cLScale|514|cLGamut|1060|cFilter|524");
		}
		void			UpdateTech(bool commit)
		{
			// A selection marks the code dirty so it is rebuilt; a preview only redraws.
			if(commit)
				mTech.CodeDirty  = true;	//force constructing and redrawing
			else
				mTech.Redraw();
		}
			/// <summary>
			/// Shared by all windows: the index in the gamut combo, where 0 is the inserted first
			/// entry.
			/// </summary>
			static int sGamut = 0;
	}
}
