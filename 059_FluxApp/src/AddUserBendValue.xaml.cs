/*
 * A dialog for adding or editing one bend datum under a scenario; it works on mData, the result of
 * datum.Clone(), tied to the scenario Id. The datum's kind decides which boxes show: coin hides
 * the bend angle, and hem also hides DeductionT and shows the hem method list. When adding, angle
 * edits go through OnKeyChanged to Validate, which checks the angle, computes the deductions and
 * inner radius with TBSBendCalc from the scenario and fills the boxes. When editing (a nonzero
 * RowId), Validate hands off to OnKeyChanged2, which reads the boxes back into mData, and OnOK
 * passes mData to mAdder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Flux.App {

	public partial class AddUserBendValue {

		public string UnitLegend => UI.UnitName;

		Action<TBSDatum>      mAdder;
		TBSDatum              mData;
		TBSScenario           mScen;
		double[]              mUsedAngle;
		bool                  mEdit;
		bool                  mLoading;
		bool                  mHem;
		bool                  mCoin;

		private AddUserBendValue(TBSDatum datum, TBSScenario scenario, Action<TBSDatum> adder, int caption, double[] usedAngle, IEnumerable<TBS.EHemMethod> methods) {
			InitializeComponent();
			ALib.InitWindow(this);
			ALib.TranslateCtrls(this, "cOK|129|cCancel|75");
			// Replacing null with an empty array lets Validate call Contains without a null check.
			if (usedAngle == null) usedAngle = Array.Empty<double>();

			mData               = datum.Clone();
			mAdder              = adder;
			mLoading            = true;
			mScen               = scenario;
			mCoin               = mData.Kind == TBS.Kind.Coin;
			mHem                = mData.Kind == TBS.Kind.Hem;
			mData.ScenarioId    = mScen.Id;
			mUsedAngle          = usedAngle;
			mEdit               = datum.RowId != 0;

			SetLabel(lblBAngle , 962, 0);
			SetLabel(lblDeductE, 962, 1);
			SetLabel(lblDeductT, 962, 2);
			SetLabel(lblIRadius, 962, 3);
			SetLabel(lblHemMethod, 8585, 0);
			// Each method is stored as a Key/Value pair; with SelectedValuePath "Key" and
			// DisplayMemberPath "Value", the list shows the text while OnKeyChanged reads the Key.
			methods?.ForEach(m => cHemMethod.Items.Add(new KeyValuePair<TBS.EHemMethod, string>(m, m.XL(8584))));
			cHemMethod.SelectedValuePath = "Key";
			cHemMethod.DisplayMemberPath = "Value";


			cCaption.Text = caption.XL();

			var unitScale = UI.UnitScale; var uiDec = FX.Env.UIDecimals;
			if (mCoin) {
				cBAngle.Visibility = lblBAngle.Visibility = Visibility.Collapsed;
				cDeductE.Focus();
			}
			else if (mHem) {
				// A hem has no inner radius of its own here, so it starts at zero, and the angle
				// and DeductionT boxes are hidden.
				mData.IRadius = 0;
				cBAngle.Hide(); lblBAngle.Hide();
				cDeductT.Hide(); lblDeductT.Hide();
				cDeductE.Focus();
				cHemMethod.Show(); lblHemMethod.Show();
			}
			else {
				cBAngle.Text = mData.BAngle.ToS(uiDec);
				cBAngle.Focus();
			}
			// Only an existing row fills in the deduction and radius boxes; a new one gets them
			// computed in Validate.
			if (mEdit) {
				cDeductE.Text = mData.DeductionES;
				cDeductT.Text = mData.DeductionTS;
				cIRadius.Text = mData.IRadius.ToS(uiDec);
			}
			mLoading = false;

			Validate();
		}

		internal static void Run(TBSDatum datum, TBSScenario scenario, Action<TBSDatum> adder, int title, double[] used = null, IEnumerable<TBS.EHemMethod> hemMethod = null) {
			var dlg = new AddUserBendValue(datum, scenario, adder, title, used, hemMethod);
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

			// DeductionE is used only for angles up to 90; a bend angle of 120 disables it.
			lblDeductE.IsEnabled = cDeductE.IsEnabled = mData.BAngle <= 90;
			var ok = true;
			// Outside hem and coin, the angle must lie between 5 and 175 and not already be in
			// mUsedAngle (90 fails if 90 is used), and a hem needs a chosen method.
			ok &= SetOK(cBAngle, (mData.BAngle.Between(5, 175) || mHem || mCoin) && mUsedAngle.Contains(mData.BAngle) == false && (!mHem || cHemMethod.SelectedIndex > -1));

			var part = new Part { MatlName = mScen.Matl};
			EBendKind kind = mData.Kind switch { TBS.Kind.Bend => EBendKind.Bend, TBS.Kind.Coin => EBendKind.Coin, TBS.Kind.Hem => EBendKind.Hem, _ => EBendKind.Bend };
			// When editing, the user's deduction and radius values are kept and parsed instead of
			// being overwritten by computed ones.
			if (mEdit) {
				OnKeyChanged2(null, null);
				return;
			}
			// The boxes are cleared first so an invalid angle leaves them empty.
			cDeductE.Text = cDeductT.Text = cIRadius.Text = string.Empty;
			if (ok) {
				// The angle is passed in radians; the negated Deduction is divided by fac, which
				// means multiplied by UnitScale, for display, and text longer than 10 characters
				// is dropped.
				var staples = TBSBendCalc.It.GetBendStaples(part, mScen.Thickness, 1000, mData.BAngle.D2R(), mScen.PRadius, 30, mScen.VWidth, mScen.DRadius, mScen.DAngle, kind);
				var uiDec   = FX.Env.UIDecimals; float fac = 1 / (float)UI.UnitScale;
				var s       = (-staples.Deduction / fac).ToS(uiDec);
				if (s.Length > 10) s = string.Empty;
				cDeductE.Text = cDeductE.IsEnabled ? s : string.Empty;
				cDeductT.Text = s;
				cIRadius.Text = (staples.ActualRadius / fac).ToS(uiDec);
			}
			else {
				// Only boxes that are enabled or shown are marked, so a hidden DeductionT is left
				// alone.
				if (cDeductE.IsEnabled) SetOK(cDeductE, false);
				if (!mHem)              SetOK(cDeductT, false);
				SetOK(cIRadius, false);
			}
		}

		void OnGetFocus(object sender, RoutedEventArgs e) {
			(sender as TextBox)?.SelectAll();
		}

		void OnMatlChanged(object sender, SelectionChangedEventArgs e) {
			OnKeyChanged(null, null);
		}

		void OnOK(object sender, RoutedEventArgs e) {
			mAdder(mData);
			Close();
		}

		void OnKeyChanged(object sender, TextChangedEventArgs e) {

			if (mLoading) return;
			float fac  = 1 / (float)UI.UnitScale;

			mData.BAngle = cBAngle.Text.ToFloat();
			// The cast matches the pairs added in the constructor; with nothing selected,
			// HemMethod keeps its old value.
			if (cHemMethod.SelectedIndex > -1) mData.HemMethod = ((KeyValuePair<TBS.EHemMethod, string>)cHemMethod.SelectedItem).Key;
			Validate();
		}

		void OnKeyChanged2(object sender, TextChangedEventArgs e) {

			if (mLoading) return;
			float fac  = 1 / (float)UI.UnitScale;

			// This reverses Validate's display conversion: the box text is negated and multiplied
			// by fac to get back to stored units.
			mData.DeductionE = -cDeductE.Text.ToFloat() * fac;
			mData.DeductionT = -cDeductT.Text.ToFloat() * fac;
			mData.IRadius    =  cIRadius.Text.ToFloat() * fac;

			var boxes        = new List<TextBox> { cBAngle };
			// The angle check is carried over by reading the background that SetOK gave cBAngle in
			// Validate.
			var ok           = boxes.All(static t => t.Background == Brushes.White);
			if (cDeductE.IsEnabled) ok &= SetOK(cDeductE, true);
			if (!mHem             ) ok &= SetOK(cDeductT, true);
			// IRadius must lie between 0.01 and 100 in stored units.
			ok &= SetOK(cIRadius, mData.IRadius.Between(0.01, 100));
			cOK.IsEnabled = ok;
		}

		void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
			// A change of hem method reuses OnKeyChanged, so HemMethod is updated and validation
			// runs again.
			OnKeyChanged(null, null);
		}
	}
}
