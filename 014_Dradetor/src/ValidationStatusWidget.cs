/*
 * Marks a control as invalid by painting it with FBrush.ErrorCell, showing the translated error as
 * its tooltip and setting HasValidationErrors on the owner. The first key press or focus loss
 * calls Detach, as does a text change for a TextBox. Detach unhooks the handlers and puts back the
 * saved background and tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dradetor
{
	internal class ValidationStatusWidget
	{
		#region client API
		public static readonly DependencyProperty	HasValidationErrorsProperty = DependencyProperty.RegisterAttached("HasValidationErrors", typeof(bool), typeof(ValidationStatusWidget), new(false));
		public static bool GetHasValidationErrors(DependencyObject obj) { return (bool)obj.GetValue(HasValidationErrorsProperty); }
		public static void SetHasValidationErrors(DependencyObject obj, bool value) { obj.SetValue(HasValidationErrorsProperty, value); }
		#endregion

		private CtlData	mData;
												// add an error status on a control
		public ValidationStatusWidget(DependencyObject owner, Control ctl, System.Enum err)
		{
			Brush	brBackground = ctl.Background;
			// An editable ComboBox draws its text area inside a Border in its template, so that
			// Border's background is the one saved and recolored.
			if(ctl is ComboBox cbx) {
				if(((ctl as ComboBox).Template.FindName("PART_EditableTextBox", cbx)) is TextBox tbx)
				{
					 Border	b = (Border)tbx.Parent;
					 brBackground = b.Background;
					 b.Background = FBrush.ErrorCell;
				}
			}
			// Originals are saved only when the control is not already showing the error brush, so
			// the error brush is never stored as the one to restore.
			if(brBackground != FBrush.ErrorCell)
				mData = new CtlData { BG = brBackground, Tooltip = ctl.ToolTip };

			ctl.Background = FBrush.ErrorCell;
			// Removing before adding keeps this instance's handlers from being attached twice to
			// the same control.
			ctl.KeyDown -= OnKeyDown;
			ctl.LostFocus -= OnLostFocus;

			if(ctl is TextBox tb) {
				tb.TextChanged -= OnTextChanged;
				tb.TextChanged += OnTextChanged;
			}
			ctl.KeyDown += OnKeyDown;
			ctl.LostFocus += OnLostFocus;
			ctl.ToolTip = XLator.XL(err);
			SetHasValidationErrors(owner, true);
		}
		#region event handling
		private void OnKeyDown(object sender, KeyEventArgs e) { Detach((Control)sender); }
		private void OnLostFocus(object sender, RoutedEventArgs e) { Detach((Control)sender); }
		private void OnTextChanged(object sender, TextChangedEventArgs e) { Detach((Control)sender); }
		private void Detach(Control ctl)
		{											// detach if focus lost, changed by keyboard or text input event
			ctl.KeyDown -= OnKeyDown;
			ctl.LostFocus -= OnLostFocus;
			if(ctl is TextBox tb) {
				tb.TextChanged -= OnTextChanged;
			}
			// With nothing saved, Detach only removes the handlers and leaves the colors and
			// tooltip as they are.
			if(mData != null) {
				ctl.Background = mData.BG;
				ctl.ToolTip = mData.Tooltip;
				if(ctl is ComboBox cbx) {
					if(((ctl as ComboBox).Template.FindName("PART_EditableTextBox", cbx)) is TextBox tbx)
					{
						 Border	b = (Border)tbx.Parent;
						 b.Background = mData.BG;
					}
				}
				mData = null;
			}
		}
		#endregion
		private class CtlData
		{
			public Brush	BG;
			public object	Tooltip;
		}
	}
}
