/*
 * Lists the nesting layouts that hold any of an assembly's parts, sorted by title, under a header
 * that gives their count. The database returns the layout IDs whose layout parts belong to the
 * assembly's direct BOM entries for those parts, and the assembly's own layouts are filtered to
 * these IDs. Selecting a layout sets the assembly's selection and Hub.Active.
 */
namespace Dradetor;

using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using _S = Str;

/// <summary>A list of nestings for a given assembly.</summary>
internal class NestsPage : DockPanel
{

	internal readonly ListBox	LytList;
	LytVM						mSelected;
	readonly AssyVM				mAssy;

	public NestsPage(AssyVM assy)
	{
		LastChildFill = true;
		mAssy = assy;

		var count = 0;
		LytList = ItemTemplates.MakeList<Layout>();
		LytList.SelectionMode = SelectionMode.Multiple;

		if (!mAssy.Parts.IsBlank()) {
			// Only BOM rows whose parent is this assembly and whose item is one of its listed
			// parts are matched.
			List<Id> lytIDs = DB.QueryCol<Id>(
				"SELECT LytID FROM Lytparts WHERE JobItemID IN ({0})",
				mAssy.Item.BOM
					.Where(x => x.ParentID == assy.ID
						&& mAssy.Parts.Any(y => x.ItemID == y.ID))
					.Select(x => x.ID));

			// A deferred query: Count() below runs it once for the header, and the list runs it
			// again when it binds.
			var lyts = assy.Lyts.Where(y => lytIDs.Contains(y.ID))
				.OrderBy(x => x.Title);
			LytList.ItemsSource = lyts;
			count = lyts.Count();
		} else {
			LytList.ItemsSource = null;
		}

		((Layouts)assy.Lyts).Watch(this);

		var header = new Border().SetPadding(1);
		header.Child = Markdown.Render($"*{_S.Nestings}* ` {count}`", Theme.EFont.Heading);
		this.Add(header, Dock.Top);
		this.Add(LytList, Dock.Top);

		LytList.SelectionChanged += OnLytSelected;

		LytList.SetItemEventHandler(MouseLeftButtonUpEvent, OnItemClick);
		LytList.SetItemEventHandler(MouseRightButtonUpEvent, OnItemClick);
	}

	LytVM Selected {
		get => mSelected;
		set {
			mSelected = value;
			mAssy.Selection = value;
			Hub.Active = value;
		}
	}

	void OnLytSelected(object sender, SelectionChangedEventArgs e)
	{
		// A cleared selection is ignored, so the last chosen layout stays selected.
		if (LytList.SelectedItem == null)
			return;

		Selected = LytList.SelectedItem as LytVM;
	}

	void OnItemClick(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton == MouseButton.Left) {
			if (GlobHost.IsOpen) {
				// A left click reopens the pinned flyout only when it is already open; a right
				// click goes to entry 0 straight away.
				Act.Delay(() => { //Delay to let the click event propagate...
					GlobHost.ShowPinned = true;
					mAssy.GoTo(0);
				}, 100);
			}
		} else if (e.ChangedButton == MouseButton.Right)
			mAssy.GoTo(0);

		// Sets the selected layout as the active item again after the click.
		if (Selected != null)
			Hub.Active = Selected;
	}
}
