/*
 * A window for managing machine installations: it builds a searchable tree of machines from a
 * manifest, a grid of installed machines, and a settings pane for the selected machine. Settings
 * changes are written to that machine's options.ini as they happen. With an id passed to Run, the
 * window hides both lists and shows only that machine's settings; otherwise it fills both lists.
 * LoadMCSettings rebuilds the pane and clears mOptions. Each Add* helper records its starting
 * value there, the change handlers overwrite entries, and SaveOptions writes every entry for
 * mIDSel. After the modal dialog returns, Run raises Hub.ConfigChanged only if mChanged was set by
 * a save, install, removal or unloader change.
 */
using Flux.API;
using Flux.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Xml.Linq;

namespace Flux.App
{
	public partial class MachineDBDlg : Window
	{
		/// <summary>
		/// mToolMap comes from the second machine load in LoadMCSettings and mToolMap0 from the
		/// first. The editor gets mToolMap0 as its reference, and SaveOptions rewrites the ToolMap
		/// section only when the two differ; the material pair below works the same way.
		/// </summary>
		private Dictionary<string, string> mToolMap = null;
		private Dictionary<string, string> mToolMap0 = null;
		private Dictionary<string, string> mMaterialMap = null;
		private Dictionary<string, string> mMaterialMap0 = null;
		private readonly System.Windows.Media.Imaging.BitmapSource mFull = UI.GetUIIcon("filled-circle", 16);
		private readonly System.Windows.Media.Imaging.BitmapSource mPartial = UI.GetUIIcon("hollow-circle", 16);
		private readonly FXSearchBox mSearch = new FXSearchBox();
		/// <summary>
		/// Maps each clickable text block, in either list, to its machine id; HighlightTextBlock
		/// walks it to colour the selected id and OnTBMouseDown uses it to find which machine to
		/// load.
		/// </summary>
		private readonly Dictionary<TextBlock, string> mTBId = new Dictionary<TextBlock, string>();
		private readonly System.Windows.Media.Brush mSelBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 153, 255));
		private BendMachine mBMC = null;
		/// <summary>
		/// Option name to value for the machine in the settings pane; SaveOptions writes every
		/// entry, bools as 1 or 0, and LoadMCSettings clears it before rebuilding.
		/// </summary>
		private readonly Dictionary<string, object> mOptions = new Dictionary<string, object>();
		/// <summary>
		/// Machine id to the nickname text block in the installed grid, used to check that a typed
		/// nickname is unique and to show a rename at once.
		/// </summary>
		private readonly Dictionary<string, TextBlock> mNicknames = new Dictionary<string, TextBlock>();
		/// <summary>
		/// Limits the restart warning to the first OpenHeight edit per dialog.
		/// </summary>
		private bool mWarnUserStart = true;
		private const int WarningMsgId = 4289;
		/// <summary>
		/// Option key that SaveOptions writes to the MacDim section instead of Data.
		/// </summary>
		private const string OpenHeight = "OpenHeight";

		/// <summary>
		/// Grid holding one combo per bend aid slot; OnComboChanged searches it for sibling combos.
		/// </summary>
		private Grid mBendAidFrame = null;
		/// <summary>
		/// Set by any save or installation change, so Run can signal a configuration change after
		/// the dialog closes.
		/// </summary>
		private bool mChanged = false;
		/// <summary>
		/// Id of the machine whose settings are shown; it is the default target of SaveOptions and
		/// the subject of ConfirmOperation.
		/// </summary>
		private string mIDSel;

		// ---

		private MachineDBDlg(string? idConfigure, System.ComponentModel.CancelEventHandler? onClosingDialogHandler = null)
		{
			InitializeComponent();
			ALib.InitWindow(this, FXWindow.EFlag.NoMinButton);
			Translate();
			cSearchHolder.Child = mSearch;
			// Every keystroke in the search box rebuilds the available tree from the manifest.
			mSearch.TextBox.TextChanged += (_, _) => FillAvailable();
			// Freezes the selection brush through a local alias; the same brush is shared by many
			// text blocks and the tree resources.
			System.Windows.Media.Brush dummy = mSelBrush;
			dummy.Freeze();

			Window wnd = this;
			if (onClosingDialogHandler != null)
				wnd.Closing += onClosingDialogHandler;

			// A non-blank id selects the single machine configuration mode; a blank id shows the
			// full manager.
			if (!idConfigure.IsBlank()) {
				ConfigureMC(idConfigure);
				// ConfigureMC minimizes the main window when no part editor is open; in that same
				// case, unloading this dialog closes the main window.
				Unloaded += (_, _) => {
					if (PartEditor.Current is null)
						MainWindow.It.Close();
					};
			} else {
				FillInstalled();
				FillAvailable();
				MinHeight = 250;
			}
		}

		/// <summary>
		/// Shows the dialog modally and signals a configuration change only when something was
		/// saved or installed.
		/// </summary>
		public static void Run(string? idConfigureMC = null, System.ComponentModel.CancelEventHandler? onClosingDialogHandler = null)
		{
			MachineDBDlg dlg = new MachineDBDlg(idConfigureMC, onClosingDialogHandler);
			BA.RunDialog(dlg);
			if(dlg.mChanged)
				Hub.ConfigChanged();
		}

		// ---

		private bool ConfirmOperation(int idMessage, int idHeader)
		{
			// Returns false without prompting when mIDSel is not installed.
			MCIndex mci = MCIndex.Installed.FirstOrDefault(a => a.Id == mIDSel);
			if (mci == null)
				return false;
			string text = idMessage.XL(mci.NCName);
			// Adds a nickname line only when the nickname is set and differs from the NC name; the
			// question text always ends the message, and the first button counts as yes.
			if (!(mci.Name.IsBlank() || mci.Name == mci.NCName))
				text = $"{text}\n{765.XL(mci.Name)}";
			text = $"{text}\n\n{64.XL()}";
			return MsgBox.Display(MsgBox.EStyle.YesNoOption, idHeader.XL(), text, this) == MsgBox.EResult.Button1;
		}

		private void ConfigureMC(string idConfigure)
		{
			// Hides both lists and their buttons so only the settings pane remains.
			FrameworkElement[] unvisible = new FrameworkElement[] { cLAvailable, cInstall, cAvailable, cLInstalled, cInstalled, cInstalledFrame, cRemove, cNewInstance };
			foreach(var e in unvisible)
				e.Hide();
			cSettingsFrame.MinWidth = 300;
			cRightHalf.Margin = Geo.Thk(0);

			// If installation fails the settings pane is left empty.
			if (!Machine.Install(idConfigure, false))
				return;
			Machine mc = Machine.Get(idConfigure, false, false, false, false);
			// mIDSel is set before loading so that later edits save to this machine.
			LoadMCSettings(mIDSel = idConfigure);
			cLSettings.Content = mc.NCName;
			cCaption.Text = 18503.XL();
			if(PartEditor.Current is null)
				MainWindow.It.WindowState = WindowState.Minimized;
		}

		// UI

		private TextBox AddTextBox(int idText, string optionName, string value, double maxwid = 0, int topmargin = 1)
		{
			// Puts the label in a new row and the text box in the same row. The starting value is
			// recorded with Dictionary.Add, so one option name may be added only once per
			// LoadMCSettings pass.
			int nRow = AddLabel(idText);
			TextBox tb = new TextBox() { HorizontalAlignment = HorizontalAlignment.Stretch, Text = value, Margin = Geo.Thk(4, topmargin, 4, 4), Tag = optionName };
			// A positive maxwid gives a fixed-width, left-aligned box; otherwise the box
			// stretches.
			if(maxwid > 0) {
				tb.HorizontalAlignment = HorizontalAlignment.Left;
				tb.Width = maxwid;
			}
			tb.TextChanged += OnTextChanged;
			mOptions.Add(optionName, value);
			cSettingsFrame.Add(tb, nRow);
			return tb;
		}

		private void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			string text = tb.Text.Trim();
			string tag = (string)tb.Tag;
			// Blank text or text over 128 characters is neither stored nor saved, so the last
			// accepted value stays in the file.
			if (text.IsBlank() || text.Length > 128)
				return;
			switch (tag) {
			case "Name":
				// Nicknames must be unique case-insensitively among listed machines. A clash with
				// another machine marks the box red and skips saving, while retyping the selected
				// machine's own name is allowed.
				var found = mNicknames.FirstOrDefault(a => a.Value.Text.EqualsIC(text));
				if(found.Key != null && found.Key != mIDSel) {
					SetError(tb, true, 3035.XL(text));
					return;
				}
				SetError(tb, false);
				if (mNicknames.TryGetValue(mIDSel, out var nick)) nick.Text = text;
				mOptions["Name"] = text;
				MCIndex.Flush();
				break;
			case "NCId":
			case "BGName":
			case OpenHeight:
				mOptions[tag] = text;
				if(tag == OpenHeight)
					WarnUserToRestart();
				break;
			case "TandemGap":
				// Out-of-range gaps are clamped before storing, e.g. typing 75 stores 60 and
				// typing 5 stores 20; the box itself keeps the typed text.
				double t = text.ToDouble().Clamp(20, 60);
				mOptions["TandemGap"] = t.ToS(1);
				break;
			}
			// Every accepted edit rewrites the whole option set.
			SaveOptions();
		}

		private static void SetError(System.Windows.Controls.Control ctl, bool error, string? msg = null)
		{
			ctl.Background = error ? FBrush.CtrlErrBgrd : System.Windows.Media.Brushes.White;
			ctl.ToolTip = msg;
		}

		private void AddCheckbox(int idText, string optionName, bool check)
		{
			// Adds a full-row checkbox; both Checked and Unchecked go to one handler, which stores
			// the new state.
			int nRow = cSettingsFrame.RowDefinitions.Count;
			cSettingsFrame.AddRow(double.NaN);
			CheckBox cb = new CheckBox() { Content = idText.XL(), IsChecked = check, Margin = Geo.Thk(4, 0, 4, 2), Tag = optionName};
			cSettingsFrame.Add(cb, nRow);
			mOptions.Add(optionName, check);
			cb.Checked += OnCheckboxChanged;
			cb.Unchecked += OnCheckboxChanged;
		}

		/// <summary>
		/// Returns the new row index so the caller can put its control beside the right-aligned
		/// label.
		/// </summary>
		private int AddLabel(int id)
		{
			TextBlock label = new TextBlock { Text = id.XL(), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = Geo.Thk(8, 0, 4, 2) };
			int nRow = cSettingsFrame.RowDefinitions.Count;
			cSettingsFrame.AddRow(double.NaN);
			cSettingsFrame.Add(label, nRow, 0);
			return nRow;
		}

		/// <summary>
		/// Places the control in the row at the current count and then adds that row, which ends
		/// the same as the other helpers.
		/// </summary>
		private void AddControl(UIElement ctl)
		{
			int nRow = cSettingsFrame.RowDefinitions.Count;
			cSettingsFrame.Add(ctl, nRow);
			cSettingsFrame.AddRow(double.NaN);
		}

		private void DoInstall(object sender, RoutedEventArgs e)
		{
			// cInstall is only enabled by OnAvailableChanged or OnTBMouseDown, which check the
			// selection first.
			TreeViewItem tvi = (TreeViewItem)cAvailable.SelectedItem;
			string idMC = (string)tvi.Tag;
			if(Machine.Install(idMC, setAsDefault: true)) {
				// Clears any deleted marks on the machine's local files so they count as present
				// again.
				Machine.LocalFiles.ForEach(file => FBoost.SetDeleted($"Machine/{idMC}/{file}", false));

				// Rebuilds the installed grid and selects the new machine, which also loads its
				// settings.
				FillInstalled(idMC);
				tvi.IsEnabled = false;
				mChanged = true;
			}
			// Recomputes the install button state for the tree's current selection.
			OnAvailableChanged(null, null);
		}

		private void DoRemove(object sender, RoutedEventArgs e)
		{
			if (!ConfirmOperation(764, 763))
				return;

			try {
				// The NC name is read before uninstalling, because the index entry is gone
				// afterwards.
				string nc = MCIndex.Installed.First(a => a.Id == mIDSel).NCName;
				Machine.Uninstall(mIDSel);
				Machine.UnloadAll();
				MCIndex.Flush();
				cNewInstance.IsEnabled = cRemove.IsEnabled = false;

				// Marks the machine's local files as deleted.
				Machine.LocalFiles.ForEach(file => FBoost.SetDeleted($"Machine/{mIDSel}/{file}", true));

				FillInstalled();
				FX.Out(EOut.Ok, 766, nc);
				// Loading settings for a blank id clears the settings pane and the stored option
				// values.
				LoadMCSettings("");
				// Re-enables the removed machine in the available tree so it can be installed
				// again.
				foreach(TreeViewItem tvi in cAvailable.EnumItems()) {
					if(tvi.Tag is string s && s == mIDSel)
						tvi.IsEnabled = true;
				}
				if (cAvailable.SelectedItem != null)
					((TreeViewItem)cAvailable.SelectedItem).IsSelected = false;
				OnAvailableChanged(null, null);
				mChanged = true;
			}
			catch(Exception) {
			}
		}

		private void DoNewInstance(object? sender, RoutedEventArgs? e)
		{
			if (!ConfirmOperation(4452, 4453))
				return;

			// Create the new instance
			int core = mIDSel.ToInt();
			// Instance numbers are taken from the list's last element; e.g. for instances [1, 2]
			// the new id is "core.3", and an empty list gives instance 1.
			var instances = Machine.GetInstances(core);
			int next = instances.LastOrDefault() + 1;
			string newId = $"{core}.{next}";
			// Instance 1 is stored under the plain core id and others under "core.n"; the base
			// nickname comes from the first listed instance, not from the selected one.
			MCIndex mci = MCIndex.Installed.First(a => a.Id == (instances[0] == 1 ? core.ToString() : $"{core}.{instances[0]}"));
			Machine.Install(newId, true);

			// Set a unique name
			while(true) {
				string name = $"{mci.Name} - {next}";
				mOptions["Name"] = name;
				if (MCIndex.Installed.FirstOrDefault(a => a.Name.EqualsIC(name)) == null) 
					break;
				++next;
			}
			// Writes the displayed machine's options, now carrying the new nickname, into the new
			// instance's file.
			SaveOptions(newId);
			MCIndex.Flush();

			Machine.LocalFiles.ForEach(file => FBoost.SetDeleted($"Machine/{newId}/{file}", false));

			// Refresh
			FillInstalled(newId);
			mChanged = true;
		}

		private void EditToolMap(string caption, Dictionary<string, string> map, Dictionary<string, string> reference)
		{
			// SaveOptions runs whatever the editor result is; it writes a map only when it differs
			// from its reference.
			BA.RunDialog(new ToolMapEditor(caption, map, reference) { Owner = this });
			SaveOptions();
		}

		private void FillAvailable()
		{
			cAvailable.Items.Clear();
			// Search terms are whitespace-separated; a machine row is kept only if each term
			// appears, case-insensitively, in one of its first three fields.
			string[] ss = mSearch.Text.Split().Where(a => !a.IsBlank()).ToArray();
			var stack = new List<TreeViewItem>();
			var lines = MiscExtensions1.ReadAllLines(BA.OpenRead("mc:manifest.txt"));

			var installed = MCIndex.Installed;
			int nListed = 0;
			foreach(string line in lines) {
				// The leading whitespace count gives the tree depth of the manifest line.
				int indent = line.Length - line.TrimStart().Length;
				string[] words = line.Trim().SplitCSV(',');
				if(words.Length < 1)
					continue;
				string sidMC = words[0].Trim();
				int idMC = sidMC.ToInt();
				var item = new TreeViewItem();
				EPost epost;
				switch(words.Length) {
					// Rows with 4 to 14 fields have their post type in field 3, rows with 15 or
					// more in field 14, and shorter rows are plain header nodes without a tag.
					case >= 4 and < 15: // Uninstallable
						if(!Enum.TryParse(words[3], out epost) || !Permit.IsMCInstallable(idMC, epost))
							continue; // Ignore this machine

						if(ss.Length > 0 && ss.All(t => words.Take(3).Any(w => w.ContainsIC(t))) == false)
							continue; // Skip unwanted machine text

						++nListed;
						if (installed.Any(a=>a.Id==sidMC))
							item.IsEnabled = false;
						item.Header = MakeMCName(sidMC, epost, words[1]);
						item.Tag = sidMC;
						break;
					case >= 15: // Installable
						if(!Enum.TryParse(words[14], out epost))
							continue;

						// Ids in this range are listed only when the search equals the id, or
						// starts with "B" or "EHT" and field 1 ends with the search text.
						if (idMC.Between(320001, 320999)) {
							bool found = mSearch.Text == sidMC;
							found |= (mSearch.Text.StartsWith("B") || mSearch.Text.StartsWith("EHT")) && words[1].EndsWith(mSearch.Text); // Model search
							if (!found)
								continue;
						}

						if(!Permit.IsMCInstallable(idMC, epost))
							continue; // Ignore this machine

						if(ss.Length > 0 && ss.All(t => words.Take(3).Any(w => w.ContainsIC(t))) == false)
							continue; // Skip unwanted machine text

						++nListed;
						if(installed.Any(a=>a.Id == sidMC))
							item.IsEnabled = false;
						item.Header = MakeMCName(sidMC, epost, words[1]);
						item.Tag = sidMC;
						break;
					default: // Plain text
						item.Header = words[0];
						break;
				}

				item.IsExpanded = false;
				// stack keeps the latest item at each depth, so an item at depth n is added under
				// the last item seen at depth n-1.
				while(stack.Count <= indent)
					stack.Add(null!);
				stack[indent] = item;
				if(indent == 0) {
					cAvailable.Items.Add(item);
					// Only the first top-level node starts expanded.
					if(cAvailable.Items.Count == 1)
						item.IsExpanded = true;
				} else
					stack[indent - 1].Items.Add(item);
			}

			// Prune now empty tree nodes
			bool done = false;
			// Header nodes without machines are removed. Removing a child can leave its parent
			// empty, so the scan repeats until a pass removes no nested node.
			while(!done) {
				done = true;
				foreach(TreeViewItem tvi in cAvailable.EnumItems().ToList()) {
					if(tvi.Tag == null && tvi.Items.Count <= 0) {
						if(tvi.Parent is TreeViewItem parent) {
							parent.Items.Remove(tvi);
							done = false;
						} else
							cAvailable.Items.Remove(tvi);
					}
				}
			}

			// With fewer than 20 machines listed, the whole tree is expanded.
			if (nListed < 20)
				cAvailable.EnumItems().ForEach(a => a.IsExpanded = true);

			// The machine text block shows field 1 but is tagged and registered with the id, so
			// clicking it selects that machine.
			StackPanel MakeMCName(string id, EPost post, string name) => new StackPanel { Orientation = Orientation.Horizontal }.Add<StackPanel>(
				MakeLicenseIcon(Permit.IsMCValid(id.ToInt(), post))
				).Add<StackPanel>(MakeTextBlock(id, name, noLeftMargin: true));
		}

		private void FillInstalled(string? idSel = null)
		{
			TextBlock? tbSel = null;
			// Installed machines are sorted by NC name and shown in three columns: right-aligned
			// id, licence icon with nickname, and NC name with underscores shown as spaces.
			var mcs = MCIndex.Installed.OrderBy(a => a.NCName).ToList();
			cInstalled.Children.Clear();
			cInstalled.RowDefinitions.Clear();
			mNicknames.Clear();

			for (int i = 0; i < mcs.Count; i++) {
				MCIndex m = mcs[i];
				string s = m.Id;
				// Bend and fold machines are always shown, and cut machines only when laser use is
				// permitted.
				if (m.Type == "Bend" || m.Type == "Fold" || (m.Type == "Cut" && Permit.Laser)) {
					int nRow = cInstalled.RowDefinitions.Count;
					cInstalled.AddRow(double.NaN);
					TextBlock tb = MakeTextBlock(s, s, TextAlignment.Right);
					if(s == idSel)
						tbSel = tb;
					cInstalled.Add(tb, nRow, 0);
					tb = MakeTextBlock(s, m.Name, noLeftMargin:true);
					StackPanel sp = new StackPanel { Orientation=Orientation.Horizontal }.Add<StackPanel>(MakeLicenseIcon(Permit.IsMCValid(m.Id.ToInt(), m.EPost))).Add<StackPanel>(tb);
					cInstalled.Add(sp, nRow, 1);
					mNicknames[s] = tb;
					tb = MakeTextBlock(s, m.NCName.Replace("_", " "));
					cInstalled.Add(tb, nRow, 2);
				}
			}
			// Selecting works by calling the click handler, which loads the settings.
			tbSel?.Let(a => OnTBMouseDown(a, null));
		}

		private void LoadMCSettings(string idMC)
		{
			Button MakeButton(int ta) => new Button { Content = ta.XL(), Margin = Geo.Thk(0, 0, 4, 0), Padding = Geo.Thk(8,0,8,0), Background=FBrush.CtrlBgrd, MinWidth = 100 };

			Grid frame = cSettingsFrame;
			// Clears the option values before the Add helpers register the new machine's values.
			mOptions.Clear();
			Machine.UnloadAll();
			// mc (bmc0 below) decides which settings the machine offers, and mcUnlocked (bmc)
			// supplies the values shown and saved.
			Machine? mc = Machine.Get(idMC, true, true, true, false);
			Machine.UnloadAll();
			Machine? mcUnlocked = Machine.Get(idMC, true, false, true, false);
			frame.Children.Clear();
			frame.RowDefinitions.Clear();
			// Resets the maps so SaveOptions cannot write the previous machine's maps.
			mToolMap = mToolMap0 = mMaterialMap = mMaterialMap0 = null;
			cNewInstance.IsEnabled = false;
			if (mc != null) {
				TextBox tbNickname = AddTextBox(750, "Name", mcUnlocked.Name, topmargin: 4);
				if (!BA.BoostCmd.IsBlank())
					tbNickname.IsEnabled = false;
				if (mc is BendMachine bmc0) {
					BendMachine bmc = mBMC = (BendMachine)mcUnlocked;

					// Bend specific
					if (bmc0.EPost is EPost.BySafety or EPost.BySafety2) {
						AddLabel(1064);
						string[] options = new string[] {452.XL(), 1065.XL(), 1066.XL() };
						ComboBox scb = new ComboBox() { ItemsSource = options, Margin = Geo.Thk(4, 1, 4, 4), Padding = Geo.Thk(8, 1, 8, 1), Background = System.Windows.Media.Brushes.White };
						if(bmc.HasBendGuard == false)
							scb.SelectedIndex = 0;
						else
							scb.SelectedIndex = bmc.HasPilzSafety ? 2 : 1;
						scb.Tag = "Safety";
						scb.SelectionChanged += OnComboChanged;
						// AddLabel added the last row, so the combo goes into column 1 of that
						// row.
						frame.Add(scb, frame.RowDefinitions.Count - 1, 1);
					} else if (bmc0.HasBendGuard)
						AddCheckbox(751, "BendGuard", bmc.HasBendGuard);
					if(bmc0.HasACBClassic)
						AddCheckbox(754, "ACBClassic", bmc.HasACBClassic);
					if(bmc0.HasACBWireless)
						AddCheckbox(755, "ACBWireless", bmc.HasACBWireless);
					if(bmc0.HasACBLaser && Experimental.ACBLaser)
						AddCheckbox(bmc0.HasLCBVariants ? 3036 : 756, "ACBLaser", bmc.HasACBLaser);
					if(bmc0.ECell is Sheaf.EBendCell.None)
						if (bmc0.IsTouchPoint || bmc0.IsTasc6000)
							AddCheckbox(830, "FastPressSpeed", bmc.CanBendFast);
					bmc0.Set(BendMachine.EFlags.IsROF, true);
					if (bmc0.CanBGMoveDiagonal)
						AddCheckbox(4573, "BGDiagonalMove", bmc.CanBGMoveDiagonal);
					if (bmc0.CanHaveToolmaster)
						AddCheckbox(4579, "Toolmaster", bmc.HasToolmaster);

					BendAidDef.EKind[] allBAKinds = bmc0.AllBAKinds;
					// One combo per bend aid slot, each selecting an index into allBAKinds and
					// tagged BendAid0, BendAid1 and so on; slot values are recorded up front.
					if(allBAKinds.Length > 1 && Experimental.BendAid) {
						AddLabel(4516);
						Grid bag = new Grid();
						bag.AddRow(double.NaN);
						for(int i = 0; i < mBMC.BAKind.Length; ++i) {
							string tag = $"BendAid{i}";
							BendAidDef.EKind kind = mBMC.BAKind[i];
							ComboBox cbb = new ComboBox() { ItemsSource = allBAKinds.Select(static a => a.XL()), Padding = Geo.Thk(8, 1, 8, 1), Margin = Geo.Thk(4, 2, 4, 4), Background = System.Windows.Media.Brushes.White, Tag = tag, SelectedIndex = allBAKinds.IndexOf(kind) };
							cbb.SelectionChanged += OnComboChanged;
							mOptions[tag] = kind;
							bag.AddColumn(1, GridUnitType.Star).Add(cbb, 0, i);
						}
						frame.Add(mBendAidFrame = bag, frame.RowDefinitions.Count - 1, 1);
					}

					if (bmc0.HasLCBVariants && bmc0.HasACBLaser && Experimental.ACBLaser) {
						CheckBox cb = frame.Children.OfType<CheckBox>().FirstOrDefault(a => a.Tag.ToString() == "ACBLaser")!;
						AddLabel(4287);
						// The label AddLabel just added is the frame's last child; it and the
						// laser combo are bound to the ACBLaser checkbox and shown only while it
						// is checked.
						TextBlock tbLaser = (TextBlock)frame.Children[frame.Children.Count - 1];
						tbLaser.SetBinding(UIElement.VisibilityProperty, new Binding("IsChecked") {
							Source = cb,
							Converter = new BooleanToVisibilityConverter()
						});
						string[] cbOptions = 4288.XLSplit();
						ComboBox cbLaser = new ComboBox() {
							ItemsSource = cbOptions,
							Margin = Geo.Thk(4, 1, 4, 4),
							Padding = Geo.Thk(8, 1, 8, 1),
							Background = System.Windows.Media.Brushes.White,
							SelectedIndex = bmc.HasBlueLCB ? 1 : 0,
							Tag = "BlueLCB"
						};
						cbLaser.SelectionChanged += OnComboChanged;
						cbLaser.SetBinding(UIElement.VisibilityProperty, new Binding("IsChecked") {
							Source = cb,
							Converter = new BooleanToVisibilityConverter()
						});
						frame.Add(cbLaser, frame.RowDefinitions.Count - 1, 1);
					}

					if (bmc0.MaxIAxisType > 0) {
						AddLabel(757);
						// Shows only the choices up to the machine's maximum, e.g. MaxIAxisType 1
						// leaves the first two options.
						string[] options = new string[] { 452.XL(), 758.XL(), 759.XL() }.Take(bmc0.MaxIAxisType+1).ToArray();
						ComboBox cb = new ComboBox() { ItemsSource = options, Margin = Geo.Thk(4, 1, 4, 4), Padding = Geo.Thk(8, 1, 8, 1), Background = System.Windows.Media.Brushes.White, SelectedIndex = bmc.IAxisType, Tag = "IAxis" };
						cb.SelectionChanged += OnComboChanged;
						frame.Add(cb, frame.RowDefinitions.Count-1, 1);
						mOptions.Add("IAxis", bmc.IAxisType);
					}

					// CNC specifics
					string ncExt = bmc0.NCExtension.ToUpper();
					if (ncExt == "DLD" || ncExt == "XNC" || bmc0.IsVSeries) {
						// Without a stored NCId the default is the nickname for VARIOPRESS NC
						// names, or "1" otherwise.
						string ncId = bmc.NCName.StartsWithIC("VARIOPRESS") ? bmc.Name : "1";
						AddTextBox(1089, "NCId", bmc.Extra.SafeGet("NCId", ncId), 120, 1);
					}
					if(bmc0.NCExtension.EqualsIC("DLD") && bmc0.IsValdano)
						AddTextBox(4525, "BGName", bmc.Extra.SafeGet("BGName", ""), 240, 1);
					if(bmc0.IsTandem)
						AddTextBox(4007, "TandemGap", bmc.TandemGap.ToS(), 120, 1);
					// ncExt is reused here to hold the brand name.
					ncExt = bmc0.Brand.ToUpper();
					if(ncExt.Equals("EUROMAC") || ncExt.Equals("JFY"))
						AddTextBox(5500, OpenHeight, bmc.OpenHeight.ToS(), 120, 1);

					StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = Geo.Thk(4, 1, 4, 4) };
					int mRow = cSettingsFrame.RowDefinitions.Count;
					cSettingsFrame.AddRow(double.NaN);
					cSettingsFrame.Add(sp, mRow, 1);

					Button btn = MakeButton(831);
					mToolMap0 = bmc0.ToolMap;
					mToolMap = bmc.ToolMap;
					btn.Click += (_, _) => EditToolMap(831.XL(), mToolMap, mToolMap0);
					sp.Add(btn);

					// True whenever the material map exists, since a count is never negative.
					if(bmc0.MaterialMap?.Count >= 0) {
						btn = MakeButton(832);
						mMaterialMap0 = bmc0.MaterialMap;
						mMaterialMap = bmc.MaterialMap;
						btn.Click += (_, _) => EditToolMap(832.XL(), mMaterialMap, mMaterialMap0);
						sp.Add(btn);
					}

					switch(bmc0.ECell) {
						case Sheaf.EBendCell.Corrugate:
						case Sheaf.EBendCell.ROF3:
							btn = MakeButton(4256);
							// The settings are reloaded after the axis limits dialog so the pane
							// reflects its changes.
							btn.Click += (_, _) => { CellAxisLimits.Run(bmc); LoadMCSettings(bmc.Id); };
							sp.Add(btn);
							break;
					}
					if(bmc0.NCExtension == "beldavex") {
						btn = MakeButton(4013);
						btn.Click += (_, _) => EditCMFunctions(bmc);
						sp.Add(btn);
					}
					cNewInstance.IsEnabled = true;
				} else if (mcUnlocked is CutMachine cmc) {
					// Work machine specifics
					if(cmc.Cut is not null) {
						bool ACL = cmc.Name.StartsWithIC("L99");
						bool ensis = cmc.Name.StartsWithIC("TCL3030");
						// Proteck machines and some L99 DIN lasers get only a Proteck import.
						// Other non-L99 Valdano lasers get cutting options, automation and optics
						// settings, and any other cut machine gets the XML import.
						if(cmc.Brand == "Proteck" || (cmc.IsValdanoLaser && ACL && cmc.Name.ContainsIC("DIN"))) {
							Button btn = MakeButton(6329); // Import LaserDB
							btn.Tag = cmc;
							AddControl(btn);
							btn.Click += (s, _) => ImportProteckLaserDB((s as FrameworkElement)?.Tag as CutMachine);
						} else if(cmc.IsValdanoLaser && !ACL) {
							AddCheckbox(6145, "PierceLine", cmc.Cut.PierceLine);
							AddCheckbox(6378, "DetectLine", cmc.Cut.DetectLine);
							if (Experimental.MagicCut)
								AddCheckbox(6337, "MagicChamfer", cmc.Cut.MagicChamfer);
							if (ensis) {
								Button btn = MakeButton(6329); // Import LaserDB
								btn.Tag = cmc;
								AddControl(btn);
								btn.Click += (s, _) => ImportLaserDB((s as FrameworkElement)?.Tag as CutMachine);
							}
							DockPanel valdanoAutomation = CreateTruLaserAutomationUI(cmc);
							frame.Add(valdanoAutomation, AddLabel(6297));
							ListBox? excludedFocalLengths = CreateTruLaserLenseBox(cmc);
							if(excludedFocalLengths != null)
								frame.Add(excludedFocalLengths, AddLabel(6428)); // Disallowed optics
						} else {
							Button btn = MakeButton(6329); // Import LaserDB
							btn.Tag = cmc;
							AddControl(btn);
							btn.Click += (s, _) => ImportLaserDB((s as FrameworkElement)?.Tag as CutMachine);
						}
					}
					cNewInstance.IsEnabled = true;
				} else if (mcUnlocked is FoldMachine) {
					cNewInstance.IsEnabled = true;
				}
			}

			// If no machine setting was added, a single message row is shown instead.
			if (frame.Children.Count == 0) {
				frame.AddRow(double.NaN);
				frame.Add(new TextBlock() { Text = 578.XL(), Margin = Geo.Thk(4) }, 0, 0);
			}

		}

		private System.Windows.Controls.Image MakeLicenseIcon(bool full) => full ? mFull.ToImage(14).SetMargin(3, 0, 0, 0).SetTooltip(1083.XL()) : mPartial.ToImage(14).SetMargin(3, 0, 0, 0).SetTooltip(1084.XL());
		private void EditCMFunctions(BendMachine bmc)
		{
			if(CMFunctions.Run(this, bmc)) {
				// After a confirmed edit, CMFunc1 to CMFunc4 are copied from the machine's extra
				// values; blank ones are dropped from the option set.
				for(int i = 1; i <= 4; ++i) {
					string key = $"CMFunc{i}";
					string? value = bmc.Extra.SafeGet($"CMFunc{i}");
					if(value.IsBlank())
						mOptions.Remove(key);
					else
						mOptions[key] = value;
				}
				SaveOptions();
			}
		}

		private TextBlock MakeTextBlock(string id,  object data, TextAlignment ta = TextAlignment.Left, bool noLeftMargin = false)
		{
			// The empty tooltip is replaced on opening by OnTooltipOpening. A blank id leaves the
			// block unregistered, so it cannot be clicked.
			TextBlock tb = new TextBlock() { Text = data.ToString(), Margin = new Thickness(1, 1, 0, 1), TextAlignment = ta, Tag = id, ToolTip = "", Padding = new Thickness(noLeftMargin ? 3 : 6, 0, 12, 0) };
			if (!id.IsBlank()) {
				mTBId[tb] = id;
				tb.MouseDown += OnTBMouseDown;
				tb.ToolTipOpening += OnTooltipOpening;
			}
			return tb;
		}

		private void OnAvailableChanged(object? sender, RoutedPropertyChangedEventArgs<object>? e)
		{
			TreeViewItem? tvi = cAvailable.SelectedItem as TreeViewItem;
			cInstall.IsEnabled = false;
			cInstall.ToolTip = null;
			// A machine node hides the tree's own highlight and is marked through
			// HighlightTextBlock; a header or empty selection restores the blue tree highlight and
			// unmarks all blocks.
			if (tvi?.Tag != null) {
				string id = (string)tvi.Tag;
				if (MCIndex.Installed.Any(a => a.Id == id))
					cInstall.ToolTip = (760.XL());
				else
					cInstall.IsEnabled = true;
				cAvailable.Resources[System.Windows.SystemColors.HighlightBrushKey] = System.Windows.Media.Brushes.Transparent;
				cAvailable.Resources[System.Windows.SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.Black;
				HighlightTextBlock(id);
			} else {
				HighlightTextBlock("");
				cAvailable.Resources[System.Windows.SystemColors.HighlightBrushKey] = mSelBrush;
				cAvailable.Resources[System.Windows.SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
			}
		}

		private void OnCheckboxChanged(object? sender, RoutedEventArgs? e)
		{
			CheckBox cb = (CheckBox)sender!;
			string key = (string)cb.Tag;
			// An indeterminate state is stored as false.
			mOptions[key] = cb.IsChecked ?? false;
			SaveOptions();
		}

		private void OnComboChanged(object? sender, SelectionChangedEventArgs? e)
		{
			var combo = (ComboBox)sender!;
			string option = (string)combo.Tag;
			int index = combo.SelectedIndex;
			switch(option) {
				case "Safety":
					mOptions["BendGuard"] = index > 0;
					mOptions["PilzSafety"] = index == 2;
					break;
				case "BendAid0":
				case "BendAid1":
				case "BendAid2":
				case "BendAid3": {
					BendAidDef.EKind kind = mBMC.AllBAKinds[index];
					mOptions[option] = kind;
					if (kind != BendAidDef.EKind.NIL) {
						// A non-NIL bend aid kind is copied to the other slots whose index is not
						// 0. For the XY pair and the ZY undercut pair, slots already holding a
						// kind from the same pair keep it. Each copied selection raises that
						// combo's own change event, which stores and saves it.
						var fb = mBendAidFrame.Children.OfType<ComboBox>().Where(a => a != combo && a.SelectedIndex != 0 && a.Tag is string s && s.StartsWith("BendAid"));
						switch(kind) {
							case BendAidDef.EKind.XYPinBleed:
							case BendAidDef.EKind.XYZRotate:
								fb = fb.Where(a => mBMC.AllBAKinds[a.SelectedIndex] is not (BendAidDef.EKind.XYPinBleed or BendAidDef.EKind.XYZRotate));
								break;
							case BendAidDef.EKind.ZYundercut:
							case BendAidDef.EKind.ZYundercutBleed:
								fb = fb.Where(a => mBMC.AllBAKinds[a.SelectedIndex] is not (BendAidDef.EKind.ZYundercut or BendAidDef.EKind.ZYundercutBleed));
								break;
						}
						fb.ForEach(a => a.SelectedIndex = index);
					}
				}
				break;
				default:
					// Other combos, such as IAxis, store their raw index.
					mOptions[option] = index;
					break;
			}
			// Changes to the laser colour or a bend aid slot display the warning message each
			// time.
			if (option.OneOf("BlueLCB", "BendAid0", "BendAid1", "BendAid2", "BendAid3"))
				FX.Out(EOut.Warning, WarningMsgId.XL());
			SaveOptions();
		}

		private void OnTBMouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs? e)
		{
			TextBlock tb = (TextBlock)sender!;
			string id = mTBId[tb];
			HighlightTextBlock(id);

			if (MCIndex.Installed.Any(a => a.Id == id)) {
				cInstall.ToolTip = (760.XL());
				cInstall.IsEnabled = false;
			} else
				cInstall.IsEnabled = true;

			// LoadMCSettings then disables new-instance again for machine types it does not
			// handle.
			cNewInstance.IsEnabled = cRemove.IsEnabled = true;
			LoadMCSettings(mIDSel = id);
		}

		private void HighlightTextBlock(string id)
		{
			// Colours the block whose id matches and scrolls it into view; a blank id clears every
			// highlight.
			foreach(var I in mTBId) {
				TextBlock tb = I.Key;
				string s = I.Value;
				if(s == id) {
					// Selected textblock
					tb.Background = mSelBrush;
					tb.Foreground = System.Windows.Media.Brushes.White;
					tb.BringIntoView();
				} else {
					// Normal textblock
					tb.Background = null;
					tb.Foreground = tb.IsEnabled ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Gray;
				}
			}
		}

		private static void OnTooltipOpening(object sender, ToolTipEventArgs e)
		{
			var tb = (TextBlock)sender;
			string sidMC = (string)tb.Tag;
			var gels = new List<GElement>();
			// Shows the machine's display info as the tooltip; ids not among available machines
			// keep the empty tooltip.
			var mci = Machine.Available.FirstOrDefault(x => x.Id == sidMC);
			if (mci is null) 
				return;
			foreach ((string exp, string val) in mci.DisplayInfo) 
				gels.Add(new GInfo(exp, val));
			tb.ToolTip = new TooltipPanel(gels);
		}

		private void SaveOptions(string? id = null)
		{
			if(id.IsBlank())
				id = mIDSel;
			// The ini section in use carries over to later Set calls, so OpenHeight switches to
			// MacDim and then back to Data.
			using(IniFile ini = new IniFile(FX.DataDir + "/Machine/"+id+"/options.ini", "") { DelayedWrite = true }) {
				ini["Data"].Set("Version", 4);
				foreach(var I in mOptions) {
					object value = I.Value;
					if(value is bool)
						value = (bool)value ? 1 : 0;
					if(I.Key == OpenHeight) {
						ini["MacDim"].Set(OpenHeight, value);
						ini.SetSection("Data");
					} else
						ini.Set(I.Key, value);
				}
				// A changed map has its section deleted and rewritten in full, so removed entries
				// disappear.
				if (mMaterialMap != null && !mMaterialMap.EQ(mMaterialMap0!)) {
					ini.DeleteSection("MaterialMap");
					ini.Section = "MaterialMap";
					foreach (var item in mMaterialMap) 
						ini.Set(item.Key, item.Value);
				}
				if (mToolMap != null && !mToolMap.EQ(mToolMap0!)) {
					ini.DeleteSection("ToolMap");
					ini.Section = "ToolMap";
					foreach(var item in mToolMap)
						ini.Set(item.Key, item.Value);
				}
				ini.Set("BendAidLeft", null).Set("BendAidRight", null);
			}
			// Clears the deleted mark on the options file, then reloads the machine so the new
			// options take effect.
			FBoost.SetDeleted($"Machine/{mIDSel}/options.ini", false);
			Machine.UnloadAll();
			Machine.Reload(id);
			mChanged = true;
		}

		private void Translate()
		{
			// Warning: If ConfigureMC is used then cInstall (=772) and cNewInstance could be invisble
			ALib.TranslateCtrls(this, "cCaption|767|cLInstalled|768|cLAvailable|769|cLSettings|770");
			ALib.TranslateCtrls(this, "cRemove|771|cInstall|772|cNewInstance|4451");
		}

		private void WarnUserToRestart()
		{
			// Only the first call per dialog shows the warning.
			if(mWarnUserStart) {
				FX.Out(EOut.Warning, WarningMsgId.XL());
				mWarnUserStart = false;
			}
		}

		// TruLaser




		private DockPanel CreateTruLaserAutomationUI(CutMachine cmc)
		{
			IUnloader? automation = cmc.Unloader;
			DockPanel result = new DockPanel() { HorizontalAlignment = HorizontalAlignment.Stretch };
			Button backupConfigurationButton = new Button() { Content = 6298.XL(), Margin = Geo.Thk(0, 0, 4, 0), Padding = Geo.Thk(8, 0, 8, 0), Background = FBrush.CtrlBgrd, Tag = cmc, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
			backupConfigurationButton.Click += ConfigureUnloaderClick;
			result.Add(backupConfigurationButton, Dock.Right);
			ComboBox automationList = new ComboBox() { Margin = Geo.Thk(2, 0, 4, 0), Padding = Geo.Thk(8, 0, 8, 0), Background = FBrush.CtrlBgrd, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Stretch, Tag = cmc };
			// The first entry, tagged 0, stands for no unloader and is selected when none is
			// installed.
			automationList.Items.Add(new ComboBoxItem { Content = 6296.XL(), Tag = 0, IsSelected = automation == null });
			using(Stream file = BA.OpenRead("unloader:TLiftsManifest.csv")) {
				var lifts = new List<VTuple<int, string>>();
				// The manifest's first line is skipped, and rows need an integer id and a name;
				// the list is sorted by name.
				foreach(string line in MiscExtensions1.ReadAllLines(file).Skip(1)) {
					string[] words = line.SplitCSV(',');
					if(words.Length <= 1 || !int.TryParse(words[0], out int id))
						continue;
					lifts.Add(new VTuple<int, string>(id, words[1].Trim()));
				}
				foreach(var I in lifts.OrderBy(a => a.Item2)) {
					ComboBoxItem cbi = new ComboBoxItem() { Content = I.Item2, Tag = I.Item1 };
					if(automation != null && automation.Id == I.Item1)
						cbi.IsSelected = true;
					automationList.Items.Add(cbi);
				}
			}
			// The handler is attached after the initial selection is set, so building the list
			// does not install anything.
			automationList.SelectionChanged += TruLaserAutomationChanged;
			result.Add(automationList, Dock.Left);
			return result;
		}

		private void ConfigureUnloaderClick(object sender, RoutedEventArgs e)
		{
			// Only a LiftMaster unloader opens the configuration dialog; its settings are saved
			// back to the machine only when the dialog is confirmed.
			if(sender is Button btn)
				if(btn.Tag is CutMachine cmc)
					if(cmc.Unloader is LiftMaster) {
						string url = $"mc:{cmc.Id}/unloader.curl";
						LiftMaster lm = (LiftMaster)AuCurl.Load(url);
						var lmcd = new LiftMasterConfigureDlg(lm, cmc);
						if(BA.RunDialog(lmcd)) {
							AuCurl.Save(lm, url);
							cmc.Unloader = lm;
							mChanged = true;
						}
						Machine.UnloadAll();
					}
		}

		private ListBox? CreateTruLaserLenseBox(CutMachine cmc)
		{
			// Fewer than two distinct focal lengths give no choice, so no list is shown. Selected
			// items are allowed lengths, and unselected ones are excluded.
			float[] focal = LaserDBBook.Get(cmc.Id).Pages.Select(a => a.FocalLength).Distinct().OrderBy(a => a).ToArray();
			if(focal.Length < 2)
				return null;
			var result = new ListBox {
				SelectionMode = SelectionMode.Multiple,
				Margin = new Thickness(2),
				Tag = focal,
				ItemsPanel = Resources["TwoColumnPanel"] as ItemsPanelTemplate,
				ItemContainerStyle = Resources["CheckedListBoxItem"] as Style,
				ItemsSource = focal
			};
			foreach(float f in focal.Except(cmc.Cut.ExcludedFocalLengths))
				result.SelectedItems.Add(f);
			result.SelectionChanged += LenseSelectionChanged;
			return result;
		}

		private void LenseSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if(sender is ListBox lb)
				if(lb.Tag is float[] focal) {
					// Excluded lengths are the full list minus the selection, e.g. lengths 150,
					// 200 and 250 with 150 and 250 selected exclude 200.
					mOptions["ExcludedFocalLengths"] = focal.Except(lb.SelectedItems.Cast<float>()).ToCSV(",", "'");
					SaveOptions();
				}
		}

		private void ImportProteckLaserDB(CutMachine cmc)
		{
			if(cmc is null)
				return;

			var fd = new FileDialog(FileDialog.Mode.Open) { Filters = new string[] { "Laser Master|*.config" } };
			if(fd.Run(this)) {
				try {
					// The chosen file is converted and saved as the machine's laser book;
					// unloading the cached book makes the next Get read the new one.
					var vss = new VulcanLaserDB(XElement.Load(fd.FileName));
					vss.ToFluxLaserDB(cmc.Id).Save();
					LaserDBBook.Unload(cmc.Id);
					FX.Out(EOut.Ok, 6331, cmc.Id, cmc.Name);
				}
				catch(Exception ex) {
					FX.Out(EOut.Error, 6330, ex.Message);
				}
			}
		}

		private void ImportLaserDB(CutMachine cmc)
		{
			if(cmc is null)
				return;

			var fd = new FileDialog(FileDialog.Mode.Open) { Filters = new string[] { "Laser tables|*.xml" } };
			if(fd.Run(this)) {
				try {
					// The current book is passed to the importer and the result is saved; any
					// failure is reported with its message.
					LaserDBBook book = LaserDBExchange.FromXML(fd.FileName, cmc.Id, LaserDBBook.Get(cmc.Id));
					book.Save();
					LaserDBBook.Unload(cmc.Id);
				}
				catch(Exception ex) {
					FX.Out(EOut.Error, 6330, ex.Message);
				}
			}
		}

		private void TruLaserAutomationChanged(object sender, SelectionChangedEventArgs e)
		{
			if(sender is ComboBox box)
				if(box.SelectedItem is ComboBoxItem cbi)
					if(box.Tag is CutMachine cmc) {
						// With an unloader installed the user must confirm. Answering with the
						// second button reloads the settings, which rebuilds the list with the old
						// selection.
						if(!(cmc.Unloader is null) && MsgBox.Display(MsgBox.EStyle.YesNoOption, 6299.XL(), 6300.XL(), this) == MsgBox.EResult.Button2) {
							LoadMCSettings(mIDSel);
							return;
						}
						// The tag holds the lift id, and 0 is the no-unloader entry.
						cmc.InstallUnloader((int)cbi.Tag);
						Machine.UnloadAll();
						mChanged = true;
					}
		}
	}
}
