/*
 * Shows a modal dialog to edit, copy or remove a page of the laser book, then applies the result.
 * The constructor builds a grid with three columns: label, editor and current value. Run reads the
 * fields back, checks the tree for a clashing page, writes through the machine's book and then
 * updates the page tree to match. Only raw-material pages get thickness and description fields, so
 * Run reads those fields only for that kind.
 */
using System.Windows;
using System.Windows.Controls;
using Dradetor.Controls;
using PanelXpress.Laser;
using Microsoft.WindowsAPICodePack.DirectX.Controls;
using static Dradetor.Geo;
using System.Linq;

namespace Dradetor;

class PageEditDlg : PXWindow
{
    readonly EGTag mCmd;
    readonly PageNode mPage;
	readonly ComboBox mMachine;
	readonly ComboBox mMaterial;

	readonly PXSpinBox mThickness;
	readonly TextBox mPageDesc;

	static CutMachine sLastMachine;

	public PageEditDlg(PageNode page, EGTag cmd)
    {
        Init(cmd.XL(), EFlag.Dialog | EFlag.Closable | EFlag.SizeToContent);

		// A default ComboBox style in the window resources gives both combo boxes the same margin,
		// width and alignment.
		var s = new Style(typeof(ComboBox));
		s.Setters.Add(new Setter(MarginProperty, Thk(2)));
		s.Setters.Add(new Setter(WidthProperty, 140.0));
		s.Setters.Add(new Setter(PaddingProperty, Thk(2)));
		s.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
		s.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
		Resources[typeof(ComboBox)] = s;

        mPage = page;
		MaxHeight = 600;
        mCmd = cmd;

		var grid = new Grid().AddColumn().AddColumn().AddColumn();

		// For removal the grid is shown disabled, and every hint below is null, so no
		// current-value column is filled.
		if (cmd == EGTag.RemovePage)
		{
			Panel.Add(UI.MakeLabel(Str.DeleteLayer).SetMargin(2, 0, 2, 8), Dock.Top);
			grid.IsEnabled = false;
		}
		else
		{
			var lbl = UI.MakeLabel(Str.Property).SetWeight(FontWeights.SemiBold);
			var val = UI.MakeLabel(Str.Value).SetWeight(FontWeights.SemiBold);
			AddRow(grid, "", lbl, val);
		}
		Panel.Add(grid, Dock.Top);
		var cb = mMachine = new ComboBox();
		var mac = Machine.Available.Where(x => x.IsMCAMLaser()).ToList();
		cb.ItemsSource = mac;
		cb.SelectedItem = page.Machine;
		AddRow(grid, XLator.XL(Str.Machine) + ":", cb, cmd == EGTag.RemovePage ? null : XLator.XL((object)page.Machine));

		cb = mMaterial = new ComboBox();
		var mcam = Material.MCAM;
		cb.ItemsSource = mcam;
		cb.SelectedItem = page.Material;
		AddRow(grid, XLator.XL(Str.Material) + ":", cb, cmd == EGTag.RemovePage ? null : page.Material);

		// Only raw-material pages get a thickness or description field, so mThickness and
		// mPageDesc stay null for other kinds.
		if (page.Kind == PageNode.EKind.RawMaterial)
		{
			var spb = mThickness = new PXSpinBox(page.Thickness, 0, 25, 0.1, UI.UnitScale).Set(HorizontalAlignment.Left).SetMargin(2);
			spb.Width = 80;
			AddRow(grid, XLator.XL(Str.Thickness) + ":", spb, cmd == EGTag.RemovePage ? null : page.Thickness.ToSWithUnit());

			var tb = mPageDesc = new PXTextBox().SetMargin(2);
			tb.Text = page.Desc;
			AddRow(grid, XLator.XL(Str.Description) + ":", tb, cmd == EGTag.RemovePage ? null : tb.Text);
		}
	}

    private void AddRow(Grid grid, string label, UIElement ui, object hint = null)
    {
		var r = grid.AddRow();
		grid.Add(UI.MakeTextBlock(label).SetMargin(2), r, 0);
		grid.Add(ui, r, 1);
		if (hint != null)
		{
			// A hint that is already a FrameworkElement is placed as is; any other hint is shown
			// as text in the third column.
			var f = hint as FrameworkElement ?? UI.MakeTextBlock(hint + "").Set(VerticalAlignment.Center).SetMargin(4, 2);
			grid.Add(f, r, 2);
		}
	}

    public static bool Run(PageNode node, EGTag cmd)
    {
		var dlg = new PageEditDlg(node, cmd);
		PX.RunDialog(dlg);
		if (dlg.Cancelled)
			return false;
		// If the dialog is cancelled or no machine is selected, nothing changes and Run returns
		// false.
		if (dlg.mMachine.SelectedItem is not CutMachine mac)
			return false;
		var mtl = -1;
		var thk = 0.0F;
		var desc = "";
		if (dlg.mPage.Kind != PageNode.EKind.Machine)
				mtl = dlg.mMaterial.SelectedIndex;
		if (dlg.mPage.Kind == PageNode.EKind.RawMaterial)
		{
			// The thickness is rounded to four decimals, and a raw-material page with zero or
			// negative thickness is rejected.
			thk = (float)Math.Round(dlg.mThickness.Value, 4);
			if (thk <= 0)
				return false;
			desc = dlg.mPageDesc.Text;
		}
		// Machine pages keep mtl at -1, so they end at 0. Otherwise the zero-based combo index
		// becomes the one-based material ID, so index 2 becomes ID 3, which PageNode.Material maps
		// back to MCAM[2].
		mtl++;
		// The book is loaded for the node's current machine, not for the machine chosen in the
		// dialog.
		var db = MCAM.LoadMachine(dlg.mPage.DB, node.Machine.ID);
		if(cmd == EGTag.RemovePage)
		{
			// thk is still 0 for machine and material nodes, so only a raw-material page passes
			// false here.
			if (!db.Remove(dlg.mPage.PageRef.ID, thk == 0))
				return false;
			node.Parent.Children.Remove(node);
			node.Deleted = true;
			return true;
		}

		PageNode mn = (node.GetRoot() as PageRoot).Find(mac);
		PageNode pn = mn.Find(mtl), existing = null;
		if (pn != null)
		{
			// A single page is checked by its new thickness. A material node checks each of its
			// pages' thicknesses and stops at the first hit.
			if(thk > 0)
				existing = pn.Find(thk);
			else
			{
				foreach(var pageNode in node.Children.OfType<PageNode>())
				{
					existing = pn.Find(pageNode.Thickness);
					if (existing != null)
						break;
				}
			}
		}

		if (existing != null)
		{
			// Editing a page onto itself needs no confirmation; any other clash asks the user
			// first.
			if (cmd != EGTag.EditPage || existing != node)
			{
				if (!Hook.Ask(cmd.XL(), Str.DifferentPageExists.XL()))
					return false;
			}
		}

		// CopyTo returns the resulting pages, and an empty list counts as failure.
		var lst = db.CopyTo(dlg.mPage.PageRef, (mac.ID, mtl, thk, desc), cmd == EGTag.EditPage);
		if (!lst.IsBlank())
		{
			// An edit that keeps the machine and material only relabels the node in place; otherwise
			// the new pages are added under the target machine and an edited node is removed from
			// its old place.
			if(cmd == EGTag.EditPage && thk > 0 && mac.ID == node.Machine.ID && lst.First().Material == node.MaterialID)
				node.Update(lst.FirstOrDefault());
			else
			{
				mn.AddPages(lst);
				if (cmd == EGTag.EditPage)
				{
					node.Deleted = true;
					node.Parent.Children.Remove(node);
				}
			}
			sLastMachine = mac;
			return true;
		}
		return false;
    }
}
