/*
 * Dialog that either creates a new nesting job or edits the cutting configuration of an existing
 * one, chosen by whether a job is passed in. The constructor fills the combos first and only then
 * attaches change handlers, so the initial fill fires no handler. Later changes to machine,
 * material, thickness, film or treatment rebuild the laser-page list. A machine change first
 * reloads mBook, which both the material and page lists read. OnOK checks that a laser page is
 * selected, then either builds a job via CreateJob and passes it to Hub.Edit, or updates the
 * existing job's config in place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Flux.App {
	public partial class NewJobDlg : Window {
		/// <summary>
		/// Laser database for the current machine. When null, the page list stays empty and the
		/// material list falls back to Material.All.
		/// </summary>
		LaserDBBook mBook;
		NestJob mJob;
		float mScale;

		public NewJobDlg(NestJob job = null) {
			mJob = job;

			InitializeComponent();
			SetUIStrings();

			ALib.InitWindow(this, job == null ? NC.New : NC.Edit);
			mScale = (float)UI.UnitScale;

			// Must run before SetMaterialCombo and SetLaserPageCombo because it sets mBook. With
			// no item selected yet, CurrentMachine falls back to the job's machine or the default.
			SetMachineCombo();
			SetMaterialCombo();
			SetFilmCombo();
			SetTreatmentCombo();
			SetValdanoJobNo();

			cGroupHeader.Background = FBrush.GroupDivBgrd;
			cGroupHeader.SetValue(TextBlock.ForegroundProperty, FBrush.GroupDivText);

			if (job != null) {
				cThickness.Text = UI.WithUnit(job.Config.Thickness);
				SetLaserPageCombo();
				cThickness.TextChanged += (a, b) => { SetLaserPageCombo(); };

				// When editing, the name cannot be changed, so its label and box are hidden.
				lblName.Visibility = cName.Visibility = Visibility.Collapsed;
				cCaption.Text = 2613.XL();
			}
			else {
				cThickness.Text = UI.WithUnit(FX.Env.RecentThickness);
				SetLaserPageCombo();
				cThickness.TextChanged += (a, b) => { SetLaserPageCombo(); };

				cName.Focus();
			}

			cMachine .SelectionChanged += (a, b) => { mBook = LaserDBBook.Get(CurrentMachine); SetMaterialCombo(); SetLaserPageCombo(); SetValdanoJobNo(); };
			cMaterial.SelectionChanged += (a, b) => { SetLaserPageCombo(); };
			cFilm    .Click            += (a, b) => { SetLaserPageCombo(); };
			cTreatment.SelectionChanged+= (a, b) => { SetLaserPageCombo(); };
			cName    .TextChanged      += (a, b) => { SetValdanoJobNo(); };
		}
		internal void Run() {
			this.RunDialog();
		}
		void SetUIStrings() {
			UI.TranslateCtrls(this, "NewJobDialog");
		}

		//----------------------------------------------------------------------

		public NestJob CreateJob() {
			// Besides building the job, this stores the recent material, thickness and default
			// machine, and saves them at the end.
			var matl = CurrentMaterialName;
			FX.Env.RecentMatl = matl;

			var thk = ParseMatlThickness();
			FX.Env.RecentThickness = thk;

			var machine = CutMachine.Get(CurrentMachine);
			CutMachine.Default = machine;

			var cfg = new CutConfig(matl, thk, machine, CurrentFilm, CurrentTreatment);
			cfg.LaserPage = (cLaserPage.SelectedItem as ComboBoxItem)?.Tag as LaserDBPage;

			var job = new NestJob(cName.Text, cfg);

			// 1枚シートを１つ作る
			var a = job.Config.Settings.Layout.Sheet;
			// A new job starts with one sheet taken from the layout settings, with priority 1 and
			// quantity 100.
			job.Sheets.Add(new NestSheet() { Size = a.SheetSize, Margin = a.SheetMargin, Priority = 1, Qty = 100 });

			FX.SaveSettings();
			job.Config.LaserPage.Used();
			return job;
		}
		public string UnitLegend {
			get { return UI.UnitName; }
		}
		void OnOK(object sender, RoutedEventArgs e) {
			if (mJob == null) {
				if (cLaserPage.SelectedIndex < 0) {
					FX.Out(EOut.Warning, 6140);  //※ レーザページ条件がありません
					cLaserPage.Focus();
					return;
				}

				// The dialog is closed before the new job is handed to Hub.Edit.
				DialogResult = true;
				Close();

				Hub.Edit(CreateJob());
			}
			else {
				LaserDBPage page = (cLaserPage.SelectedItem as ComboBoxItem)?.Tag as LaserDBPage;
				if (page == null) {
					FX.Out(EOut.Warning, 6140);  //※ レーザページ条件がありません
					cLaserPage.Focus();
					return;
				}

				// Applies only if the job already has patterns and the new page's part gap exceeds
				// the job's bridge. Cancel aborts with nothing changed, Button1 also clears the
				// patterns, and any other answer keeps them. The ABW key is removed in both
				// non-cancel cases.
				if (mJob.Patterns.Any()) {
					double gap = new NestSettings(page).PartGap;
					double bridge = mJob.Bridge;
					if (gap > bridge) {
						var a = MsgBox.Display(MsgBox.EStyle.Info | MsgBox.EStyle.CustomWidth, 6055.XL(), 6056.XL(), this);  // 旧生成パターンのABW幅は？
						if (a == MsgBox.EResult.Cancel)
							return;

						if (a == MsgBox.EResult.Button1) {
							mJob.Patterns.Clear();
						}
						mJob.Config.RemoveKey(SH.NestSetABW);
					}
				}

				var cfg = mJob.Config;
				if (cfg.MaterialName != CurrentMaterialName) { cfg.MaterialName = CurrentMaterialName; }
				if (cfg.Machine.Id   != CurrentMachine)      { cfg.Machine = CutMachine.Get(CurrentMachine); }
				var thk = ParseMatlThickness();
				if (cfg.Thickness != thk) { cfg.Thickness = thk; }
				cfg.SurfaceTreatment = CurrentTreatment;
				cfg.Film = CurrentFilm;
				if (cfg.LaserPage.Id != page.Id) { cfg.LaserPage = page; }

				// Parts recheck their material after the config has changed.
				foreach (var a in mJob.Parts) {
					a.FixPartMaterial(false);
				}

				DialogResult = true;
				Close();

				if (JobBar.It?.Job == mJob) {
					JobBar.It.UpdateInfoTab();
				}
			}
		}
		/// <summary>
		/// Returns millimetres. For example, "3mm" gives 3 and "0.125\"" gives 0.125 × 25.4 =
		/// 3.175. Text with no suffix is divided by UI.UnitScale.
		/// </summary>
		double ParseMatlThickness() {
			string text = cThickness.Text;
			double mscale = 1.0 / UI.UnitScale;
			if (text.EndsWith("mm")) {
				text = text[..^2];
				mscale = 1.0;
			}
			else if (text.EndsWith("\"")) {
				text = text[..^1];
				mscale = 25.4;
			}
			return text.ToDouble() * mscale;
		}
		void SetFilmCombo() {
			cFilm.IsChecked = mJob != null && mJob.Config.Film != 0;
		}
		void SetMachineCombo() {
			// The id is read before the items are cleared, because afterwards the selection is
			// restored only by matching it.
			var currId = CurrentMachine;
			cMachine.Items.Clear();

			var machines = MCIndex.Installed.Where(a => a.Type == "Cut").OrderBy(a => a.Id).ToList();
			foreach (var m in machines) {
				cMachine.Items.Add(new ComboBoxItem() { Content = m.Id + ". " + m.Name, IsSelected = m.Id == currId, Tag = m.Id });
			}
			mBook = LaserDBBook.Get(currId);
		}
		void SetMaterialCombo() {
			// The current name is captured first so it can be reselected, if present, after the
			// list is replaced.
			var text = CurrentMaterialName;
			cMaterial.ItemsSource = null;
			cMaterial.ItemsSource = (mBook?.SupportedMaterial ?? Material.All).SelectMany(a => a.AltNames).Sorted();
			cMaterial.SelectedItem = text;
		}
		void SetTreatmentCombo() {
			cTreatment.ItemsSource = FX.GetEnumNames(typeof(Sheaf.ETreatment));
			// Selects by translated name, the same form that CurrentTreatment maps back from.
			cTreatment.SelectedItem = (mJob?.Config.SurfaceTreatment ?? Sheaf.ETreatment.None).XL();
		}
		void SetLaserPageCombo() {
			cLaserPage.Items.Clear();
			if (mBook == null) { return; }
			
			var thk = (float)ParseMatlThickness();
			var film = CurrentFilm;
			var treat = CurrentTreatment;
			var existPage = mJob?.Config.LaserPage;
			// An existing job's page takes priority over the book's default page.
			var defPage = existPage ?? mBook.GetDefaultPage(CurrentMaterial, thk, film, treat);

			bool b = false;
			var newpages = mBook.GetLenientPagesFor(CurrentMaterial, thk, film, treat, out var preset);
			foreach (var page in newpages) {
				ComboBoxItem item = new ComboBoxItem() { Tag = page };
				item.Content = CutUILib.MakeComparativeTextControl(page, thk, film, treat, preset);
				if (page == defPage) {
					item.IsSelected = b = true;
				}
				cLaserPage.Items.Add(item);
			}
			// If the preferred page is not among the results, the first page is selected; an empty
			// list leaves nothing selected.
			if (!b && cLaserPage.Items.Count > 0) {
				cLaserPage.SelectedIndex = 0;
			}
		}
		void SetValdanoJobNo() {
			// && binds tighter than ||, so the six-digit rule applies to both new and edited jobs.
			// For example, "123456" qualifies, but "12345" does not.
			if (mJob == null && CurrentMachine == "97" ||
				CurrentMachine?.StartsWith("1") == true && CurrentMachine.TakeWhile(a => a != '.').Count() == 6) {
				cJobNo.Visibility = Visibility.Visible;
				cJobNo.Text = ValdanoLaserCodeGenerator.ToProgramNo(cName.Text);
			}
			else {
				cJobNo.Visibility = Visibility.Collapsed;
			}
		}
		string CurrentMachine {
			get {
				// Falls back to the job's machine, then the default machine, and returns null if
				// neither is found.
				if (cMachine.SelectedItem is ComboBoxItem a) { return (string)a.Tag; }

				var b = CutMachine.Get(mJob?.Config.Machine.Id ?? CutMachine.Default?.Id);
				if (b == null) { return null; }

				return b.Id;
			}
		}
		string CurrentMaterialName {
			get {
				if (cMaterial.SelectedIndex >= 0) { return cMaterial.SelectedItem.ToString(); }
				// Falls back to the recent material for a new job, or to the job's own material
				// when editing.
				if (mJob == null) { return FX.Env.RecentMatl; }
				return mJob.Config.MaterialName;
			}
		}
		Material CurrentMaterial {
			get { return Material.Find(CurrentMaterialName); }
		}
		Sheaf.EFilm CurrentFilm {
			get { return cFilm.IsChecked == true ? Sheaf.EFilm.TwoSides : Sheaf.EFilm.None; }
		}
		Sheaf.ETreatment CurrentTreatment {
			get {
				if (cTreatment.SelectedItem == null) {
					return Sheaf.ETreatment.None;
				}

				var a = Enum.GetValues(typeof(Sheaf.ETreatment)).Cast<Sheaf.ETreatment>();
				// Matches by translated name; if nothing matches, the enum's default value is
				// returned.
				return a.FirstOrDefault(a => a.XL() == cTreatment.SelectedItem.ToString());
			}
		}
	}
}
