/*
 * Shows a warning dialog that lists the given layouts grouped by the sheet they are assigned to.
 * Each group is an expander whose header gives the sheet size, the sheet quantity and the total
 * copies, and whose body is a two-column grid of layout names and copy counts. Sheets are loaded
 * once for all distinct RM values, and each group then looks up its own sheet by ID. A checkbox,
 * which F5 also toggles, opens or closes every expander and stores the choice in a static field,
 * so later dialogs open the same way. Run shows the dialog, clears Hub.Selection and returns true
 * unless the dialog was cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Dradetor.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Dradetor.Theme;
using Brushes = System.Windows.Media.Brushes;

namespace Dradetor;

/// <summary>
/// Dialog to inform user that there aren't enough sheets for the layouts.
/// </summary>
[PStatic] public class InsufficientSheetsDlg : PXWindow {
	/// <summary>
	/// Shared by all instances: read when the checkbox and each expander are created, and written
	/// whenever the checkbox changes.
	/// </summary>
	[PStatic] static bool sExpandAll = true;

	/// <summary>
	/// Kept so KeyWatch can flip the checkbox; the checkbox's change handler does the actual
	/// expanding.
	/// </summary>
	PXCheckBox mExpandAllCB;

	public InsufficientSheetsDlg(List<Layout> lyts) {
		WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

		EFlag flags = EFlag.DoNotSaveSettings | EFlag.CreateTitle | EFlag.CloseButton | EFlag.DialogMode | EFlag.FixedToContent;

		Init(XLator.XL(Str.Warning), flags);

		MaxWidth = 450;

		DockPanel mainDock = new DockPanel();

		// main panel
		DockPanel mainStack = new DockPanel().SetMargin(2);
		ScrollViewer mainScoll = new ScrollViewer { MaxHeight = 600 };

		var note = UI.MakeTextBlock(XLator.XL(Str.InsufficientSheetsNote)).Set(HorizontalAlignment.Left);
		note.TextWrapping = TextWrapping.Wrap;

		mainDock.Add(note, Dock.Top);

		var cbExpandAll = mExpandAllCB = UI.MakeCheckBox(XLator.XL(Str.ExpandAll)).Set(HorizontalAlignment.Left).SetMargin(0, 5, 0, 5);
		cbExpandAll.IsChecked = sExpandAll;

		mainDock.Add(cbExpandAll, Dock.Top);

		cbExpandAll.IsCheckedChanged += (s, e) => {
			sExpandAll = cbExpandAll.IsChecked;

			// Finds the expanders by walking Panel: the first Border, then its ScrollViewer, then
			// the DockPanel inside it. If that nesting changes, the pattern fails to match and no
			// expander changes.
			if (Panel.Children.OfType<Border>().FirstOrDefault()?.Child is ScrollViewer { Content: DockPanel stack })
				stack.Children.OfType<Expander>().ForEach(x => x.IsExpanded = sExpandAll);
		};

		// main border
		Border mainBorder = new Border {
			Child = mainScoll,
			BorderThickness = new Thickness(1),
			BorderBrush = FBrush.CtrlBorder
		};

		// layouts are split by sheets
		var sheets = Sheet.GetAll(lyts.Select(x => x.RM).Distinct()); // load sheets that layout uses
		var env = PX.Env;

		// One expander per SheetID, holding every layout that uses that sheet.
		foreach (var lyt in lyts.GroupBy(l => l.SheetID)) {
			var sheet = sheets.Where(x => x.ID == lyt.Key).FirstOrDefault(); // layout group sheet

			// A group whose sheet is not among the loaded sheets gets no expander.
			if (sheet.IsNull())
				continue;

			// For example, layouts with 2 and 3 copies give a total of 5.
			int copiesTot = lyt.Select(x => x.Copies).Sum();

			// layout group sheet header
			var header = new DockPanel { MinWidth = 370 };

			header.Add(new TextBlock { Text = sheet.XL(env.Unit, (int)env.UIDecimals).Replace('x', '×') }, Dock.Left); // sheet size
			header.Add(Markdown.Render(XLator.XL(Str.SheetQty, sheet.Qty) ?? "").SetMargin(2, 0, 2, 0).Set(HorizontalAlignment.Right), Dock.Right); // sheet qty
			header.Add(Markdown.Render(XLator.XL(Str.TotalLayoutQty, copiesTot) ?? "").SetMargin(2, 0, 5, 0).Set(HorizontalAlignment.Right), Dock.Right); // total layout qty content

			var expander = new Expander { Header = header, IsExpanded = sExpandAll }.SetMargin(0, 5, 0, 0);

			var content = new DockPanel(); // nest info content

			var baseBorder = new Border {
				Margin = new(0, 2, 0, 2),
				BorderThickness = Geo.Thk(1),
				BorderBrush = Brushes.Black,
				SnapsToDevicePixels = true,
				Background = FBrush.CtrlBgrd
			};

			content.Add(baseBorder, Dock.Top);

			var scrollViewer = new ScrollViewer {
				MaxHeight = 300,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
				VerticalAlignment = VerticalAlignment.Stretch,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto
			};

			baseBorder.Child = scrollViewer;

			// The star widths split the grid 30:70 between the name column and the quantity
			// column.
			var nestinfoGrid = new Grid().AddColumn(new GridLength(30, GridUnitType.Star)).AddColumn(new GridLength(70, GridUnitType.Star)); // nest info content

			scrollViewer.Content = nestinfoGrid;

			// A left cell adds a new row, and a right cell goes into the last existing row, so
			// calls must alternate left then right. Only row 0, the header, gets a bottom line.
			// Left cells get a right line that acts as the column divider, and the -0.5 margin
			// makes the borders of neighbouring cells overlap.
			void AddCell(string txt, bool left = false) {
				if (left)
					nestinfoGrid.AddRow();

				var r = nestinfoGrid.RowDefinitions.Count - 1;
				var bottom = r == 0 ? 1 : 0;

				var c = new Border {
					BorderBrush = Brushes.Gray,
					BorderThickness = left ? new(0, 0, 1, bottom) : new(0, 0, 0, bottom),

					Child = UI.MakeTextBlock(txt).SetMargin(4)
				}.SetMargin(-0.5);

				nestinfoGrid.Add(c, r, left ? 0 : 1);
			}

			//header
			AddCell(XLator.XL(Str.Layout), true);
			AddCell(XLator.XL(Str.Quantity));

			lyt.ForEach(x => {
				AddCell(x.Name.GetNameWOExtn(), true);
				AddCell(x.Copies.ToString());
			});

			expander.Content = content;

			mainStack.Add(expander, Dock.Top);
		}

		// add to dialog
		mainScoll.Content = mainStack;

		Panel.Add(mainDock, Dock.Top);
		Panel.Add(mainBorder, Dock.Top);
	}

	/// <summary>
	/// F5 toggles the expand-all checkbox, which triggers its change handler; all other keys go to
	/// the base handler.
	/// </summary>
	protected override bool KeyWatch(Key key) {
		if (key == Key.F5) {
			mExpandAllCB.IsChecked = !mExpandAllCB.IsChecked;
			return true;
		}

		return base.KeyWatch(key);
	}

	/// <summary>
	/// Runs the dialog.
	/// </summary>
	/// <returns>False if the user pressed cancel.</returns>
	internal static bool Run(List<Layout> lyts) {
		var d = new InsufficientSheetsDlg(lyts);

		PX.RunDialog(d);
		// The selection is cleared whether or not the dialog was cancelled.
		Hub.Selection = null;

		return !d.Cancelled;
	}
}
