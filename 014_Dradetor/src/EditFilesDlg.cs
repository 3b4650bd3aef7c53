/*
 * A dialog shows a list of names with Add, Remove, Save and Cancel buttons, and can show a
 * thumbnail of the selected entry. Its controls are built only once the window has loaded, so
 * ItemName and HasChanged must cope with running before the buttons exist. Subclasses do the real
 * work through the virtual hooks. AddFiles and Remove change the backing data, GetThumbnail draws
 * the preview, AddControls adds controls to the right column, and CheckPermission gates Add,
 * Remove and Save. Save closes the dialog with DialogResult true and the selected name in
 * ItemName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor {
	class EditFilesDlg: PXWindow {
		protected bool ShowThumbnail = true;

		protected static Size2 sThumbSize = new Size2(96, 96);

		string mName;

		public IList<string> List;

		protected Button BtnDelete;
		protected Button BtnSave;
		protected Border mThumbnail;

		bool mHasChanged;

		public EditFilesDlg(string title, IEnumerable<string> names) {
			// An ObservableCollection, so the ListBox bound to it shows additions and removals
			// without being rebound.
			List = new System.Collections.ObjectModel.ObservableCollection<string>();
			if (names != null)
				List.AddRange(names);

			Init(title,
				flags: PXWindow.EFlag.DefaultDlg,
				permit: default);
			// Height follows the content but stays between MinHeight 300 and MaxHeight 400.
			SizeToContent = SizeToContent.WidthAndHeight;
			MinHeight = 300;
			MaxHeight = 400;
			Loaded += delegate {
				Init();
			};
		}

		protected virtual bool CheckPermission => true;

		public string ItemName {
			get => mName;
			set {
				mName = (value ?? "").Trim();
				// The buttons are null until Loaded has run Init, so before then only the trimmed
				// name is stored.
				if (BtnSave == null)
					return;

				if (mThumbnail != null)
					mThumbnail.Child = null;

				if (value.IsBlank()) {
					BtnDelete.IsEnabled = false;
					return;
				}

				// The lookup uses the untrimmed value; only a name found in List gets a new
				// thumbnail and a Delete button that follows CheckPermission.
				if (List.Contains(value)) {
					if (mThumbnail != null)
						mThumbnail.Child = GetThumbnail(value);

					BtnDelete.IsEnabled = CheckPermission;
				}
			}
		}

		protected bool HasChanged {
			get => mHasChanged;
			set {
				// Only a real change touches the buttons; Save needs both a pending change and
				// permission.
				if (value == mHasChanged)
					return;

				mHasChanged = value;
				BtnSave.IsEnabled = value && CheckPermission;

				CmdRouter.Revalidate();
			}
		}

		void Init() {
			Panel.SetMargin(8, 2);

			var panel = new DockPanel();
			Panel.Add(panel, Dock.Left);

			var pane2 = new DockPanel { LastChildFill = false }
				.Set(HorizontalAlignment.Right)
				.SetMargin(4, 2, 3, 0);
			var wrap2 = new Border { Child = pane2 };
			Panel.Add(wrap2, Dock.Right);

			if (ShowThumbnail) {
				// A size of 102 leaves 96 pixels inside the 3-pixel padding on each side, matching
				// sThumbSize.
				mThumbnail = new Border {
					Background = Theme.ScreenBgrd.ToBrush(true),
					Width = 102,
					Height = 102,
				}.SetMargin(2).SetPadding(3);
				pane2.Add(mThumbnail, Dock.Top);
			} else {
				pane2.Set(VerticalAlignment.Top);
			}
			AddControls(pane2);

			var btnCancel = UI.MakeButton(EGTag.Cancel, false)
				.SetMargin(2).SetWidth(80);
			// DockPanel stacks Dock.Bottom children upward in the order they are added, so Cancel
			// sits at the very bottom with Save above it.
			pane2.Add(btnCancel, Dock.Bottom);
			btnCancel.IsCancel = true;

			var btnOK = BtnSave = UI.MakeButton(EGTag.Save)
				.SetMargin(2).SetWidth(80);
			pane2.Add(btnOK, Dock.Bottom);
			btnOK.TabIndex = 2;
			btnOK.IsEnabled = false;

			var pane31 = new StackPanel { Orientation = Orientation.Horizontal }
				.SetMargin(2);
			panel.Add(pane31, Dock.Bottom);
			var btnAdd = UI.MakeButton(EGTag.Add, false)
				.SetMargin(0, 4, 0, 0).SetWidth(80);
			pane31.Add(btnAdd);
			btnAdd.IsEnabled = CheckPermission;

			var btnDel = BtnDelete = UI.MakeButton(EGTag.Remove, false)
				.SetMargin(4, 4, 0, 0).SetWidth(80);
			pane31.Add(btnDel);
			btnDel.IsEnabled = false;

			var list = new ListBox { Background = FBrush.CtrlBgrd, ItemsSource = List }
				.SetBorder().SetMargin(4);
			panel.Add(list, Dock.Top);

			list.SelectionChanged += delegate {
				ItemName = list.SelectedItem as string;
				FocusListBoxItem(list);
			};
			list.Loaded += delegate {
				list.FocusItem(List.FirstOrDefault());
			};

			btnDel.Click += delegate {
				if (!Hook.Ask(XLator.XL(EGTag.Delete), XLator.XL(EGTag.Confirm2, XLator.XL(EGTag.Delete).ToLowerInvariant(), XLator.XL(EGTag.Texture).ToLowerInvariant(), ItemName)))
					return;

				// The index is taken before removal; the Remove hook runs before the entry leaves
				// List, and HasChanged is set whatever Remove returns.
				var ix = List.IndexOf(ItemName);
				HasChanged = true;
				Remove(ItemName);
				List.Remove(ItemName);
				// Selects the entry before the deleted one and wraps to the end: deleting index 0
				// of three leaves two and selects (0+2-1)%2 = 1, the last.
				if (List.Count > 0)
					list.SelectedItem = List.ElementAtOrDefault((ix + List.Count - 1) % List.Count);
			};
			btnAdd.Click += delegate {
				// HasChanged is set when AddFiles returns true; an add that returns false keeps the
				// earlier changed state.
				BtnSave.IsEnabled = HasChanged = AddFiles() || HasChanged;
				// The last entry is selected even when AddFiles added nothing.
				list.SelectedItem = List.LastOrDefault();
			};
			btnOK.Click += delegate {
				// Reads the selection again so ItemName matches the list at the moment of saving.
				ItemName = list.SelectedItem as string;
				DialogResult = true;
				Close();
			};
		}

		protected virtual bool AddFiles() => false;

		protected virtual void AddControls(DockPanel panel) {
		}

		protected virtual bool Remove(string name) => false;

		protected virtual void FocusListBoxItem(ListBox box) {
		}

		protected virtual UIElement GetThumbnail(string name) => null;
	}
}
