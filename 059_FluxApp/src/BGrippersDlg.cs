/*
 * Shows a dialog listing grippers as a grid of tiles, filtered by enabled state, machine flag and
 * name search, and sorted by a chosen key; picking a tile shows a larger render and a key/value
 * description. The filter and sort choices live in static fields, so they carry over between
 * openings, and each property setter calls Refill. Refill hands the finished list to
 * BGrippersPanel. The panel's timer builds every tile on its first tick, then renders up to eight
 * thumbnails per tick into a static cache. Closing the dialog saves cup grippers and priorities,
 * so tile edits made in the panel are persisted then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Flux.Controls;

namespace Flux.App;

[PStatic]
public partial class BGrippersDlg : Window
{
	/// <summary>
	/// These are indices into SortBys and MCFilters; being static, they restore the last choices
	/// when the dialog reopens.
	/// </summary>
	[PStatic] static int  sSortBy;
	[PStatic] static int  sMCFilter;
	[PStatic] static bool sShowAll;

	readonly BGrippersPanel  mPanel;
	readonly FXSearchBox     mSearch = new();

	BGrippersDlg (BGripper selectGripper)
	{
		InitializeComponent();
		DataContext = this;
		FX.SetWindowPositionFromTopLeft(this,96,96);
		this.InitWindow(FXWindow.EFlag.CloseButton|FXWindow.EFlag.Moveable|FXWindow.EFlag.Transparent);

		// The background is translucent unless BoostCmd equals DATAMANAGEMENT, ignoring case.
		if (!BA.BoostCmd.EqualsIC("DATAMANAGEMENT"))
			Background = FBrush.TranslucentBgrd;

		Closing += (_,_) => OnClosing();

		bdrSearchBox.Child = mSearch;
		mSearch.TextBox.TextChanged += (_,_) => Refill();

		cList.Child = mPanel = new BGrippersPanel(OnGripperSelected);

		this.TranslateCtrls(@"cCaption|4458|cLMachine|4459|cLSort|4460|cImport|4461|cExport|4462|cReset|4463");
		this.TranslateCtrls(@"includeAll|4464|cLSelected|4465");

		// The initial gripper is stored by the panel and highlighted once its tiles exist.
		Refill(selectGripper);
	}

	public static void Run (BGripper gripper=null) => BA.RunDialog(new BGrippersDlg(gripper));

	public int MCFilter
	{
		get => sMCFilter;
		set
		{
			sMCFilter = value;
			Refill();
		}
	}

	/// <summary>
	/// The order matches the sMCFilter cases: 0 keeps all, 1 requires the BM60 flag, 2 requires
	/// BM150.
	/// </summary>
	public static string[] MCFilters => new[] {@"*ANY".XL(), "BM60", "BM150"};

	public bool ShowAll
	{
		get => sShowAll;
		set
		{
			sShowAll = value;
			Refill();
		}
	}

	public int SortBy
	{
		get => sSortBy;
		set
		{
			sSortBy = value;
			Refill();
		}
	}

	public static string[] SortBys => @"Name;Area;Priority;BBOX_Area;BBOX_Length;Capacity;CupCount;MFG;Payload".XLSplit();

	void Refill (BGripper select=null)
	{
		// Steps run in this order: enabled filter, machine filter, sort, then name search, so the
		// count label reflects all filters.
		var list = BGripper.GetAll();

		if (!sShowAll)
			list = list.Where(a => a.IsEnabled).ToList();

		switch (sMCFilter)
		{
		case 1: list.RemoveIf(a => !a.Flags.HasFlag(BCellItem.EFlags.BM60)); break;
		case 2: list.RemoveIf(a => !a.Flags.HasFlag(BCellItem.EFlags.BM150)); break;
		}

		// Index 3 (BBOX_Area) sorts by footprint X and 4 (BBOX_Length) by Y; index 5 (Capacity)
		// sorts by cup type, then cup count. Name 7 in SortBys falls to sorting by name.
		list = sSortBy switch
		{
			1       => list.OrderBy(a => FootprintOf(a).Area).ThenBy(a => a.Name).ToList(),
			2       => list.OrderBy(a => a.Priority        ).ThenBy(a => a.Name).ToList(),
			3       => list.OrderBy(a => FootprintOf(a).X  ).ThenBy(a => a.Name).ToList(),
			4       => list.OrderBy(a => FootprintOf(a).Y  ).ThenBy(a => a.Name).ToList(),
			5       => list.OrderBy(CupTypeOf).ThenBy(CupCount).ThenBy(a => a.Name).ToList(),
			6       => list.OrderBy(CupCount).ThenBy(a => a.Name).ToList(),
			8       => list.OrderBy(a => a.GetPayload(FX.Settings.Bend.Cell)).ThenBy(a => a.Name).ToList(),
			_       => list.OrderBy(a => a.Name).ToList(),
		};

		// Non-cup grippers count as zero cups, so they come first under the Capacity and CupCount
		// sorts.
		int CupCount (BGripper grip) => grip is BCupGrip c ? c.NCups : 0;

		// The search is case-insensitive on the name; the box shows an error only when non-blank
		// text matches nothing.
		if (!mSearch.Text.IsBlank())
		{
			list = list.Where(a => a.Name.ContainsIC(mSearch.Text)).ToList();
			mSearch.Error = list.Count==0;
		}
		else
		{
			mSearch.Error = false;
		}

		lblGrippers.Text = @"Grippers".XL()+@" ("+list.Count+")";
		// Setting Source clears the tiles and restarts the timer; a selection set right after is
		// re-applied once Repaint builds the tiles.
		mPanel.Source = list;
		if (select!=null) mPanel.SelectedGripper = select;
	}

	/// <summary>
	/// Only the first CupType entry is used; non-cup grippers get an empty string and sort before
	/// cup grippers.
	/// </summary>
	static string CupTypeOf (BGripper grip) => grip is BCupGrip c ? c.CupType[0] : "";

	/// <summary>
	/// Jaw grippers use width by length and cup grippers their FPSize; any other kind is 0×0 and
	/// leads ascending footprint sorts.
	/// </summary>
	static Size2 FootprintOf (BGripper grip)
	{
		if (grip is BJawGrip jaw)
			return new Size2(jaw.Width, jaw.Length);
		if (grip is BCupGrip cup)
			return cup.FPSize;
		return new Size2(0,0);
	}

	void OnGripperSelected (BGripper grip)
	{
		// This preview is rendered fresh at 480×360 on every selection and is not taken from the
		// thumbnail cache.
		imgSelected.Source = grip.RenderThumbnail(480,360,Viewpoint.Isometric,Color32.Transparent,null).Bitmap;
		var (k,v) = grip.Describe();
		selKeys.Text = string.Join("\n",k);
		selVars.Text = string.Join("\n",v);
		// The exact type is compared, so export is enabled only for BCupGrip itself, never for a
		// subclass.
		cExport.IsEnabled = typeof(BCupGrip) == mPanel.SelectedGripper?.GetType();
	}

	void OnExport (object sender, RoutedEventArgs args)
	{
		if (mPanel.SelectedGripper?.GetType() == typeof(BCupGrip))
		{
			var grip = (BCupGrip)mPanel.SelectedGripper;

			// The user chooses only when the gripper can open/close and has a build plan;
			// otherwise an assembly is exported. Any other pick matches no case and saves nothing.
			var asmType = grip.Flags.HasFlag(BCellItem.EFlags.CanOpenClose) && grip.HasBuildPlan ?
								UI.PickOne(EGTag.GripperAssembly, EGTag.GripperBuildPlan) : EGTag.GripperAssembly;

			switch (asmType)
			{
			case EGTag.GripperAssembly:
				if (FX.GetSaveFilename(this,FileDialog.EPath.Assemblies,out var gripFilename,grip.Name))
					grip.SaveAs(gripFilename);
				break;

			case EGTag.GripperBuildPlan:
				if (FX.GetSaveFilename(this,FileDialog.EPath.BuildPlans,out var planFilename,grip.Name))
					grip.SaveBuildPlan(planFilename);
				break;
			}
		}
	}

	void OnImport (object sender, RoutedEventArgs args)
	{
		// After the import dialog closes, focus returns here and the list is refilled so imported
		// grippers appear.
		BGripperImportDlg.Run();
		Focus();
		Refill();
	}

	void OnReset (object sender, RoutedEventArgs args)
	{
		// Separator and Cancel match no case, so choosing them does nothing.
		var action = UI.PickOne(EGTag.EnableAll, EGTag.DisableAll, EGTag.DeleteUnused, EGTag.Separator, EGTag.Cancel);
		switch (action)
		{
		case EGTag.EnableAll:
		case EGTag.DisableAll:
			// The change is saved at once, not only on closing.
			BGripper.GetAll().ForEach(a=> a.IsEnabled=action==EGTag.EnableAll);
			BCupGrip.SaveAll();
			BGripper.SavePriority();
			Refill();
			break;

		case EGTag.DeleteUnused:
			// Only disabled grippers among BCupGrip.Visible are counted, and this count is shown
			// in the confirmation.
			var count = BCupGrip.Visible.Count(a => !a.IsEnabled);
			if (count == 0)
				MsgBox.Display(MsgBox.EStyle.OK,"Delete unused Grippers".XL(),@"No matches found".XL(),this);
			else
			{
				var res = MsgBox.Display(MsgBox.EStyle.OKCancel,"Delete unused Grippers".XL(),@"The function will delete {0} unused grippers. Continue?".XL(count),this);
				if (res == MsgBox.EResult.OK)
				{
					BCupGrip.DeleteUnused();
					Refill();
				}
			}
			break;
		}
	}

	static void OnClosing ()
	{
		BCupGrip.SaveAll();
		BGripper.SavePriority();
	}
}

// BGrippersPanel

class BGrippersPanel : ScrollViewer
{
	readonly WrapPanel mPanel = new();
	/// <summary>
	/// The timer starts disabled; the Source setter enables it and OnUnloaded stops it.
	/// </summary>
	readonly DispatcherTimer mTimer = BA.MakeTimer(1,false);
	BGripper mSelectedGripper;

	static readonly Brush brEmpty = BA.Clr(180,180,188).ToBrush();

	readonly Action<BGripper> mSelChanged;

	/// <summary>
	/// Each Item ties a gripper to its tile controls; ThumbnailDone tells Repaint and
	/// UpdateFewThumbnails to skip it.
	/// </summary>
	class Item { public BGripper Gripper; public Border PriorityUI; public Image Image; public TextBlock Text; public bool ThumbnailDone;
		public void UpdatePriorityUI ()
		{
			if (PriorityUI != null)
			{
				var panel = (StackPanel)PriorityUI.Child;
				var tbNum = (TextBlock)panel.Children[0];
				var on = Gripper.IsEnabled;
				// A disabled tile gets a 1-px border offset by a −1 margin, so the tile keeps its
				// size.
				panel.Margin = new Thickness(on ? 0 : -1);
				PriorityUI.BorderThickness = new Thickness(!on?1d:0d);
				// Priority runs from 1 to 5 (clamped in OnAdjustPriority) and picks
				// Colors[Priority-1].
				PriorityUI.Background = on? BToolPanel.Colors[Gripper.Priority-1] : brEmpty;
				Image.Opacity = on ? 1 : 0.25;
				Text.Opacity = on ? 1 : 0.5;
				PriorityUI.ToolTip = (on?"Click to adjust".XL():"Ctrl-click to enable".XL());
				// The "-" and "+" mark the halves OnAdjustPriority uses to lower or raise the
				// priority.
				tbNum.Text = on ? "-  " + Gripper.Priority + "  +" : "";
			}
		}
	}

	List<Item> mItems;

	public BGrippersPanel (Action<BGripper> selChanged)
	{
		mTimer.Tick += Repaint;
		this.SetFont(Theme.EFont.Small);
		Focusable = false;
		Content = mPanel;
		Unloaded += (_,_) => OnUnloaded();
		mSelChanged = selChanged;
	}

	public IEnumerable<BGripper> Source
	{
		set
		{
			mItems = value.Select(a => new Item { Gripper = a }).ToList();
			mPanel.Children.Clear();
			mTimer.IsEnabled = true;
		}
	}

	public BGripper SelectedGripper
	{
		get => mSelectedGripper;
		set
		{
			// The callback and highlight run only when BA.Set reports a change and tiles exist;
			// before the first tick the value is just stored.
			if (BA.Set(ref mSelectedGripper, value) && mPanel.Children.Count>0)
			{
				mSelChanged(mSelectedGripper);
				foreach (var panel in mPanel.Children.OfType<StackPanel>())
				{
					if ((BGripper)panel.Tag == value)
					{
						panel.Background = FBrush.DlgBgrd;
						panel.BringIntoView();
					}
					else
						panel.Background = Brushes.Transparent;
				}
			}
		}
	}

	/// <summary>
	/// The cache is static and keyed by gripper, so later panels reuse renders instead of drawing
	/// again.
	/// </summary>
	static readonly Dictionary<BGripper,BitmapSource> sThumbnails = new();

	void OnUnloaded ()
	{
		mTimer.IsEnabled = false;
	}

	void Repaint (object sender, EventArgs e)
	{
		// The first tick after Source is set builds every tile; later ticks only fill in
		// thumbnails.
		if (mPanel.Children.Count > 0)
			UpdateFewThumbnails();
		else
		{
			// A size of 240 gives 120×90 image slots.
			var size = 240;

			foreach (var item in mItems)
			{
				var gripper = item.Gripper;

				var panelText = new StackPanel { Orientation = Orientation.Vertical }
					.Add(new TextBlock { TextAlignment = TextAlignment.Center, Margin = Geo.Thk(0,0,0,1) });

				var panelUP = new Border { CornerRadius = new CornerRadius(5), Width = 64, Tag = item, Child = panelText};
				panelUP.MouseDown += OnAdjustPriority;
				item.PriorityUI = panelUP;

				var ui = item.Image = new Image
				{
					Width = size * 120 / 240,
					Height = size * 90 / 240,
					Tag = item,
				};
				if (sThumbnails.TryGetValue(gripper,out var img))
				{
					ui.Source = img;
					item.ThumbnailDone = true;
				}

				ui.MouseDown += OnSelectDeselect;

				var faceName = gripper.Name+"\n"+gripper.GetPayload(FX.Settings.Bend.Cell).ToS(1)+" kg";
				var text = item.Text = new TextBlock
				{
					Text = faceName,
					HorizontalAlignment = HorizontalAlignment.Center,
					TextAlignment = TextAlignment.Center,
					Margin = Geo.Thk(2,-1,2,12),
				};

				var panel = new StackPanel { Orientation = Orientation.Vertical, Margin=Geo.Thk(4), Tag=gripper }
					.Add(ui)
					.Add(panelUP)
					.Add(text);

				// Clicking anywhere on the tile selects it.
				panel.MouseDown += (_,_) => SelectedGripper = gripper;

				item.UpdatePriorityUI();

				mPanel.Children.Add(panel);
			}
			// Clearing the field first forces BA.Set to see a change, so the callback and
			// highlight run now that tiles exist.
			if (mSelectedGripper != null)
			{
				var g = mSelectedGripper;
				mSelectedGripper = null;
				SelectedGripper = g;
			}
		}
	}

	static void OnSelectDeselect (object sender, MouseButtonEventArgs e)
	{
		var ui = (Image)sender;
		var item = (Item)ui.Tag;
		var grip = item.Gripper;

		// Only a Ctrl-click on the image toggles enabled; a plain click goes on to the tile's
		// handler and selects.
		if (UI.CtrlPressed)
		{
			grip.IsEnabled = !grip.IsEnabled;
			item.UpdatePriorityUI();
		}
	}

	void OnAdjustPriority (object sender, MouseButtonEventArgs e)
	{
		var ui = (Border)sender;
		var item = (Item)ui.Tag;
		var grip = item.Gripper;

		// A disabled gripper is enabled first; Ctrl-click disables it; otherwise the left half
		// lowers and the right half raises priority, e.g. a right click at 5 stays at 5.
		if (!grip.IsEnabled)
			grip.IsEnabled = true;
		else
		if (UI.CtrlPressed)
			grip.IsEnabled = false;
		else
		{
			var left = e.GetPosition(ui).X < (ui.ActualWidth / 2);
			grip.Priority = (grip.Priority + (left ? -1 : 1)).Clamp(1,5);
		}
		item.UpdatePriorityUI();
		SelectedGripper = item.Gripper;
	}

	/// <summary>
	/// This spreads rendering over ticks, at most eight per tick, and stops the timer on the first
	/// tick that finds nothing left.
	/// </summary>
	void UpdateFewThumbnails ()
	{
		int count = 0;
		foreach (var item in mItems)
		{
			if (!item.ThumbnailDone)
			{
				var img = item.Gripper.RenderThumbnail(240,180,Viewpoint.Isometric,Color32.Transparent,null).Bitmap;
				sThumbnails[item.Gripper] = img;
				item.Image.Source = img;
				item.ThumbnailDone = true;
				// With 20 pending grippers, ticks render 8, 8 and 4; the fourth tick renders none
				// and disables the timer.
				if (++count == 8) break;
			}
		}
		if (count == 0)
			mTimer.IsEnabled = false;
	}
}
