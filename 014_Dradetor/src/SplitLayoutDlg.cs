/*
 * Lets the user choose, for each layout, how many copies to move into a new layout. A four-column
 * grid shows the name, the copies that remain, a spin box for the new layout's copies, and the
 * total. Each spin box change updates the remaining count and NewLayouts. If the dialog is
 * cancelled, NewLayouts is emptied, so callers see no split.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static Dradetor.Theme;

using Dradetor.Controls;
namespace Dradetor;
using static Str;

internal class SplitLayoutDlg : PXWindow {
	/// <summary>
	/// Maps a layout ID to the copies chosen for its new layout; each entry starts at 1.
	/// </summary>
	public readonly Dictionary<Id,int> NewLayouts = new();

	public SplitLayoutDlg(IEnumerable<Layout> lyts) {
		EFlag flags = EFlag.DoNotSaveSettings | EFlag.AutoSavePosition | EFlag.CreateTitle | EFlag.CloseButton | EFlag.DialogMode | EFlag.FixedToContent;

		// The layout count is appended to the title in backticks.
		Init(XLator.XL(T.SplitLayout).TrimEnd('.') + $"  `{lyts.Count()}`", flags);

		MaxHeight = PX.ScreenHeight - 30;

		// Children fill the grid row by row, so each layout must add exactly four cells to stay
		// aligned under the four headers.
		var grid = new UniformGrid {
			Columns = 4
		}.SetMargin(5);
		var control_children = grid.Children;

		var titleLayol = UI.MakeTextBlock(Str.Part).SetWeight(FontWeights.SemiBold).Set(HorizontalAlignment.Left);

		var titleOri = UI.MakeTextBlock(Quantity).Set(TextAlignment.Center).SetWeight(FontWeights.SemiBold).Set(HorizontalAlignment.Center);
		var titleNew = UI.MakeTextBlock(NewLayout).SetWeight(FontWeights.SemiBold).Set(HorizontalAlignment.Center);
		var titleTot = UI.MakeTextBlock(Total).SetWeight(FontWeights.SemiBold).Set(HorizontalAlignment.Center);

		control_children.Add(titleLayol);
		control_children.Add(titleOri);
		control_children.Add(titleNew);
		control_children.Add(titleTot);

		foreach (var lyt in lyts.OrderBy(x => x.Name)) {
			control_children.Add( UI.MakeTextBlock(lyt.Name.GetPathWOExtn()).SetMargin(0,5));
			
			// Starts at Copies - 1 to match the default of one copy for the new layout; for
			// example, 5 copies shows 4.
			var originalLay = UI.MakeTextBlock((lyt.Copies - 1).ToString()).Set(HorizontalAlignment.Center).Set(TextAlignment.Center);
			originalLay.SetMargin(0,5);
			control_children.Add(originalLay);

			var newLyt = new PXSpinBox(1, 0, lyt.Copies - 1, 1).SetMargin(0,5).SetWidth(30).Set(HorizontalAlignment.Center);
			control_children.Add(newLyt);
			NewLayouts[lyt.ID] = 1;
			newLyt.ValueChanged += (s,e) => {
				var quantity = (int)newLyt.Value;
				// For example, with 5 copies and a value of 2, the display shows 3 remaining.
				originalLay.Text = (lyt.Copies - quantity).ToString();
				NewLayouts[lyt.ID] = quantity;
			};
			var totCopies = UI.MakeLabel(lyt.Copies).SetMargin(0,5).Set(HorizontalAlignment.Center);
			control_children.Add(totCopies);
		}

		Panel.Add(UI.MakeTextBlock(SplitLayoutDialogNote), Dock.Top);

		var scro = new ScrollViewer();
		scro.Content = grid;
		scro.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; 
		scro.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; 

		Panel.Add(scro, Dock.Top);
	}

	/// <summary>
	/// Emptying the map on cancel keeps callers from acting on values the user abandoned.
	/// </summary>
	protected override void OnClosed(EventArgs e) {
		if (Cancelled)
			NewLayouts.Clear();
		base.OnClosed(e);
	}
}
