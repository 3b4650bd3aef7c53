/*
 * A dialog edits a list of names, with a text box for the current name beside a list box of
 * existing names and Delete, Save and Cancel buttons. Picking an entry copies it into the text
 * box, and typing updates ItemName, which turns the buttons on or off. Delete removes entries from
 * List directly, and Save closes with DialogResult true and the trimmed text as ItemName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor {
	public class EditNamesDlg: PXWindow {
		string mName;

		public IList<string> List;

		Button BtnDelete;
		Button BtnSave;
		bool HasChanged;

		public EditNamesDlg(string title, IEnumerable<string> names) {
			Width = 300;
			Height = 400;
			List = new System.Collections.ObjectModel.ObservableCollection<string>();
			if (names != null)
				List.AddRange(names);

			Init(title,
				flags: PXWindow.EFlag.DefaultDlg,
				permit: default);
			Loaded += delegate {
				Init();
			};
		}

		public string ItemName {
			get => mName;
			set {
				mName = (value ?? "").Trim();
				// The buttons exist only after Loaded has built them; until then only the trimmed
				// name is kept.
				if (BtnSave == null)
					return;

				// A blank name disables Delete, and Save stays on only after something was
				// deleted.
				if (value.IsBlank()) {
					BtnDelete.IsEnabled = false;
					BtnSave.IsEnabled = HasChanged;
					return;
				}

				// Any non-blank name enables Save; Delete turns on only for a name already in
				// List, compared untrimmed.
				if (List.Contains(value))
					BtnDelete.IsEnabled = true;
				BtnSave.IsEnabled = true;
			}
		}

		void Init() {
			Panel.SetMargin(8, 2);
			var panel = new StackPanel { Orientation = Orientation.Vertical }
				.Set(HorizontalAlignment.Right).Set(VerticalAlignment.Top)
				.SetMargin(4, 0);
			var wrap = new Border { Child = panel };
			Panel.Add(wrap, Dock.Right);

			var btnOK = BtnSave = UI.MakeButton(EGTag.Save)
				.SetMargin(2).SetWidth(80);
			panel.Add(btnOK);
			btnOK.TabIndex = 2;
			btnOK.IsEnabled = false;

			var btnCancel = UI.MakeButton(EGTag.Cancel, false)
				.SetMargin(2).SetWidth(80);
			panel.Add(btnCancel);
			btnCancel.IsCancel = true;


			var wing2 = new DockPanel();
			Panel.Add(wing2, Dock.Right);

			var pane3 = new DockPanel().Set(VerticalAlignment.Top)
				.SetMargin(4, 0);
			wing2.Add(pane3, Dock.Top);

			var lbl = new Label { Content = XLator.XL(EGTag.Name) + ": " }
				.ZeroMargin().ZeroPadding();
			pane3.Add(lbl.SetMargin(0, 2, 2, 2), Dock.Left);

			var txtName = new TextBox { Background = FBrush.CtrlBgrd, TabIndex = 1, MinWidth = 80 }
				.Set(VerticalAlignment.Center).SetMargin(2, 2, 0, 2);
			lbl.Target = txtName;
			pane3.Add(txtName, Dock.Left);

			var pane32 = new StackPanel { Orientation = Orientation.Horizontal }
				.SetMargin(2);
			wing2.Add(pane32, Dock.Bottom);
			var btnDel = BtnDelete = UI.MakeButton(EGTag.Delete, false)
				.SetMargin(0, 4, 0, 0).SetWidth(80);
			pane32.Add(btnDel);
			btnDel.IsEnabled = false;

			var list = new ListBox { Background = FBrush.CtrlBgrd, ItemsSource = List }
				.SetBorder().SetMargin(4);
			wing2.Add(list, Dock.Top);

			panel.Loaded += delegate {
				txtName.Focus();
			};
			list.SelectionChanged += delegate {
				ItemName = list.SelectedItem as string;
				// Setting the text raises TextChanged, which sets ItemName again to the same
				// trimmed name.
				txtName.Text = ItemName;
			};
			btnDel.Click += delegate {
				// HasChanged is a plain field here; it affects Save only the next time ItemName is
				// set to a blank name.
				HasChanged = true;
				List.Remove(ItemName);
			};
			txtName.TextChanged += delegate {
				ItemName = txtName.Text;
			};
			btnOK.Click += delegate {
				ItemName = txtName.Text.Trim();
				DialogResult = true;
				Close();
			};
		}
	}
}
