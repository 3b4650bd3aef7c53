/*
 * A dialog for entering a bend scenario: the constructor fills the material list and text boxes
 * from mData, the result of scenario.Clone(), with lengths multiplied by UI.UnitScale. Each
 * material or text edit goes to OnKeyChanged, which parses every box back into mData and calls
 * Validate. Validate checks value ranges and duplicates against mScenarios and turns the OK button
 * on or off. Only OnOK passes mData to mAdder, and mLoading keeps the handlers from running while
 * the constructor fills the boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Flux.App {

	public partial class AddUserBendScenario {

		public string UnitLegend => UI.UnitName;

		Action<TBSScenario>  mAdder;
		TBSScenario          mData;
		List<TBSScenario>    mScenarios;
		bool                 mLoading;

		private AddUserBendScenario(TBSScenario scenario, Action<TBSScenario> adder, List<TBSScenario> usedScenarios, int caption) {
			InitializeComponent();
			ALib.InitWindow(this);
			ALib.TranslateCtrls(this, "cOK|129|cCancel|75");
			cCaption.Text = caption.XL();

			mData      = scenario.Clone();
			mAdder     = adder;
			mLoading   = true;
			mScenarios = usedScenarios;

			cMaterial.ItemsSource  = FBoost.MatlNames;
			cMaterial.SelectedItem = mData.Matl;
			// A material that is not in FBoost.MatlNames leaves SelectedIndex at -1, so the first
			// entry is picked instead.
			if (cMaterial.SelectedIndex == -1) cMaterial.SelectedIndex = 0;

			SetLabel(lblMaterial , 961, 0);
			SetLabel(lblThickness, 961, 1);
			SetLabel(lblPRadius  , 961, 2);
			SetLabel(lblVWidth   , 961, 3);
			SetLabel(lblDRadius  , 961, 4, true);
			SetLabel(lblDAngle   , 961, 5, true);

			// Stored lengths are multiplied by unitScale for display, and OnKeyChanged divides
			// them back; with a scale of 2, a thickness of 1.5 shows as "3".
			var unitScale = UI.UnitScale;
			var uiDec     = FX.Env.UIDecimals;
			cThickness.Text          = (mData.Thickness * unitScale).ToS(uiDec);
			cPRadius.Text            = (mData.PRadius * unitScale).ToS(uiDec);
			cVWidth.Text             = (mData.VWidth * unitScale).ToS(uiDec);
			// A zero DRadius or DAngle leaves its box empty, which marks these optional values as
			// unset.
			if (!mData.DRadius.IsZero()) cDRadius.Text = (mData.DRadius * unitScale).ToS(uiDec);
			if (!mData.DAngle.IsZero())  cDAngle.Text  = mData.DAngle.ToS(uiDec);
			mLoading = false;

			// This runs once after loading so the OK button starts in the state the loaded values
			// call for.
			Validate();
		}

		internal static void Run(TBSScenario datum, Action<TBSScenario> adder, List<TBSScenario> usedScenarios, int caption) {
			var dlg = new AddUserBendScenario(datum, adder, usedScenarios, caption);
			BA.RunDialog(dlg);
		}

		void SetLabel(Label label, int n, int i, bool option = false) {
			var legend = n.XLSplit()[i];
			if (option) legend += " " + 967.XL();
			label.Content = legend;
		}

		bool SetOK(TextBox tb, bool ok) {
			tb.Background = ok ? Brushes.White : FBrush.CtrlErrBgrd;
			return ok;
		}

		void Validate() {

			// If any used scenario compares equal to mData, every box is marked as an error, so a
			// duplicate can't be added.
			bool noDupes = !mScenarios.Any(s => s.CompareTo(mData) == 0);
			bool ok      = true;
			ok &= SetOK(cThickness, mData.Thickness.Between(0.1, 25) && noDupes);
			ok &= SetOK(cPRadius  , mData.PRadius.Between(0.1, 500) && noDupes);
			ok &= SetOK(cVWidth   , mData.VWidth.Between(1, 500) && noDupes);
			ok &= SetOK(cDRadius  , mData.DRadius.Between(0, 50)) && noDupes;
			// A DAngle of zero means unset and passes; otherwise it must lie between 25 and 170,
			// so 20 fails and disables OK.
			ok &= SetOK(cDAngle   , (mData.DAngle.Between(25, 170) || mData.DAngle.IsZero()) && noDupes);
			cOK.IsEnabled = ok;
		}

		void OnGetFocus(object sender, RoutedEventArgs e) {
			(sender as TextBox)?.SelectAll();
		}

		void OnMatlChanged(object sender, SelectionChangedEventArgs e) {
			// Passing nulls lets a material change reuse the text handler, so Matl and every
			// number are read again.
			OnKeyChanged(null, null);
		}

		void OnOK(object sender, RoutedEventArgs e) {
			mAdder(mData);
			Close();
		}

		void OnKeyChanged(object sender, TextChangedEventArgs e) {

			if (mLoading) return;
			float fac  = 1 / (float)UI.UnitScale;

			mData.Matl      = cMaterial.SelectedItem.ToString();
			// Multiplying by fac (1 / UnitScale) undoes the display scaling; DAngle is an angle
			// and is not scaled.
			mData.Thickness = cThickness.Text.ToFloat() * fac;
			mData.PRadius   = cPRadius.Text.ToFloat() * fac;
			mData.VWidth    = cVWidth.Text.ToFloat() * fac;
			mData.DRadius   = cDRadius.Text.ToFloat() * fac;
			mData.DAngle    = cDAngle.Text.ToFloat();
			Validate();
		}

		Part Part => new Part {
			MatlName = cMaterial.SelectedItem.ToString(),
		};
	}
}
