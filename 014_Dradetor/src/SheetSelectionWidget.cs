/*
 * Adds picking behaviour to sheet lists. For a panel of sheet tiles, it hooks mouse handlers while
 * the panel is loaded and unhooks them on unload. For a list box, it keeps each SheetVM's IsPicked
 * in step with the selection. A plain click picks only the clicked tile and a Ctrl click toggles
 * it. A right click offers select-all or deselect-all over every tile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dradetor
{
	internal class SheetSelectionWidget
	{
		private FrameworkElement mElem;

		private SheetSelectionWidget(FrameworkElement elem)
		{
			mElem = elem;
		}
		
		public static void Attach(Panel panel)
		{
			var widget = new SheetSelectionWidget(panel);
			// A panel that is already loaded won't raise Loaded first, so the handlers are hooked
			// at once.
			if (panel.IsLoaded)
				widget.Attach();
			panel.Loaded += (_,_) => widget.Attach();
			panel.Unloaded += (_,_) => widget.Detach();
		}
		
		public static void Attach(ListBox list)
		{
			list.SelectionChanged += (s, e) =>
			{
				if (!(s is ListBox box)) return;
				// If any sheet hides its checkbox, picks are left unchanged.
				if (box.ItemsSource.OfType<SheetVM>().Any(x => !x.IsCheckBoxVisible)) return;
				
				if (!UI.CtrlPressed)
				{
					// Without Ctrl, all picks are cleared and the selected sheet is toggled, which
					// after the clear picks it.
					box.ItemsSource.OfType<SheetVM>().ForEach(x => x.IsPicked = false);
					if (box.SelectedItem is SheetVM sel) 
						sel.IsPicked = !sel.IsPicked;
				}
				else
				{
					box.SelectedItems.OfType<SheetVM>().ToList().ForEach(x => x.IsPicked = true);
					box.Items.OfType<SheetVM>().Except(box.SelectedItems.OfType<SheetVM>())
						.ForEach(x => x.IsPicked = false);
				} 
			};
		}
	
		private void OnClicked(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is Panel list)) return;
			var tile = (e.Source as FrameworkElement)?.Tag as FactoryDlg.SheetTile;
			if (tile == null) return;
			// The owner's edit state is refreshed before the selected tile changes.
			tile.Owner.RefreshEdit();
			tile.Owner.Selected = tile;
			
			
			if (UI.CtrlPressed)
				tile.ShtVM.IsPicked = !tile.ShtVM.IsPicked;
			else
			{
				list.Children.OfType<FactoryDlg.SheetTile>().Where(x => x.ShtVM.IsPicked)
					.ForEach(x => x.ShtVM.IsPicked = false);
				tile.ShtVM.IsPicked = true;
			}
		}

		private void OnRightClicked(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is Panel panel)) return;
			
			var lt = new List<EGTag>{EGTag.SelectAll, EGTag.DeselectAll};
			var cmd = UI.PickOne(lt);
			// Dismissing the menu still marks the click handled.
			if (cmd == EGTag.None)
			{
				e.Handled = true;
				return;
			}
			panel.Children.OfType<FactoryDlg.SheetTile>().ForEach(x =>
			{
				x.ShtVM.IsPicked = cmd == EGTag.SelectAll;
				x.Refresh();
			});
			e.Handled = true;
		}
		
		private void Attach()
		{
			mElem.MouseRightButtonDown += OnRightClicked;
			mElem.MouseDown += OnClicked;
		}

		private void Detach()
		{
			mElem.MouseRightButtonDown -= OnRightClicked;
			mElem.MouseDown -= OnClicked;
		}
	}
}
