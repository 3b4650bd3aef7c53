using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Flux.Controls
{
	/// <summary>A search field: a text box with a cue, turning red when nothing matches.</summary>
	public class FXSearchBox : Border
	{
		public TextBox TextBox { get; } = new TextBox { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };

		public FXSearchBox()
		{
			BorderThickness = new Thickness(1);
			BorderBrush = Brushes.Gray;
			Child = TextBox;
		}

		public string Text
		{
			get => TextBox.Text;
			set => TextBox.Text = value;
		}

		/// <summary>Marks the search as matching nothing.</summary>
		public bool Error
		{
			get => mError;
			set { mError = value; TextBox.Background = value ? UI.FBrush.CtrlErrBgrd : Brushes.White; }
		}
		bool mError;
	}

	/// <summary>A text box that can warn when left blank.</summary>
	public class FXTextBox : TextBox
	{
		readonly bool mWarnIfBlank;

		public FXTextBox(bool warnIfBlank = false)
		{
			mWarnIfBlank = warnIfBlank;
			TextChanged += (s, e) => Check();
		}

		/// <summary>True when the text is acceptable.</summary>
		public bool IsValid => !mWarnIfBlank || !Text.IsBlank();

		void Check() => Background = IsValid ? Brushes.White : UI.FBrush.CtrlErrBgrd;
	}

	/// <summary>
	/// A numeric entry in the display unit: the value is kept in millimetres, limited to min..max,
	/// and NaN (blank) is allowed only when asked.
	/// </summary>
	public class FNumericEdit : TextBox
	{
		readonly double mMin, mMax;
		readonly int mDecimals;
		readonly bool mIsLength;
		double mValue;

		public bool NanOK { get; }

		public FNumericEdit(double value, double width, double height, double min, double max, int decimals, bool isLength, object tag, bool nanOK = false)
		{
			mMin = min;
			mMax = max;
			mDecimals = decimals;
			mIsLength = isLength;
			NanOK = nanOK;
			Tag = tag;
			if (!double.IsNaN(width)) Width = width;
			if (!double.IsNaN(height)) Height = height;
			VerticalContentAlignment = VerticalAlignment.Center;
			Value = value;
			LostFocus += (s, e) => Accept(Text);
		}

		/// <summary>The value in millimetres (NaN when blank).</summary>
		public double Value
		{
			get => mValue;
			set { mValue = value; Text = Format(value); }
		}

		double Scale => mIsLength ? UI.UI.UnitScale : 1;

		string Format(double v) => double.IsNaN(v) ? "" : (v * Scale).ToString(mDecimals < 0 ? "G" : "F" + mDecimals, CultureInfo.CurrentCulture);

		/// <summary>Take typed text as the value; false (and marked) when refused.</summary>
		public bool Accept(string text)
		{
			double v;
			if (text.IsBlank())
				v = double.NaN;
			else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
				return Refuse();
			else
				v /= Scale;
			if (double.IsNaN(v) ? !NanOK : (!double.IsNaN(mMin) && v < mMin) || (!double.IsNaN(mMax) && v > mMax))
				return Refuse();
			mValue = v;
			Background = Brushes.White;
			return true;
		}

		bool Refuse()
		{
			Background = UI.FBrush.CtrlErrBgrd;
			return false;
		}
	}
}
