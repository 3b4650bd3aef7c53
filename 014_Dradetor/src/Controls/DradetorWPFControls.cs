using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
#if BLEND
using Dradetor.Blend;
#endif

namespace Dradetor.Controls
{
	public sealed class PXSpinBox : Border, IDisposable
	{
		public bool InDataToScreen	= false;

		private double								mValue;
		private Repeater							mRepeater;
		private System.Windows.Controls.TextBox		mTBox;
		private double								mMin;
		private double								mMax;
		private double								mStep;
		private int									mDecimals;
		private double								mScale;
		private bool								mInTextUpdate;
		private static System.Windows.Media.Imaging.BitmapSource	sBmpUp;
		private static System.Windows.Media.Imaging.BitmapSource	sBmpDown;

		public PXSpinBox(double value, double min, double max, double step, double scale=1, bool indeterminate=false, int decimals=-1, EGTag tag=EGTag.None, bool instantUpdate=false)
		{
			Background		= FBrush.CtrlBgrd;
			mScale			= scale;
			MinWidth		= 50;
			BorderThickness	= Geo.Thk(1);
			BorderBrush		= FBrush.CtrlBorder;
			mDecimals		= (decimals == -1) ? PX.Env.UIDecimals : decimals;
			SnapsToDevicePixels	= true;

			if (sBmpDown == null)
			{
				sBmpDown	= UI.GetUIIcon("spindown", 12, UI.EIconStyle.Normal);
				sBmpUp		= UI.GetUIIcon("spinup", 12, UI.EIconStyle.Normal);
			}

			var maskPanel = new System.Windows.Controls.Primitives.UniformGrid
								{
									Rows	= 2,
									Columns	= 1,
									Width	= 16
								};
			for (int n = 0; n < 2; ++n) {
				Border lBtn = new Border { Child		= (n == 0 ? sBmpUp : sBmpDown).ToImage(),
											Background	= FBrush.CtrlBgrd,
											Tag			= n == 0 ? 1 : -1 };
				lBtn.MouseEnter					+= (s,e) => lBtn.Background = FBrush.CtrlMouseoverBgrd;
				lBtn.MouseLeave					+= (s,e) => lBtn.Background = FBrush.CtrlBgrd;
				lBtn.MouseDown					+= OnMouseDown;
				lBtn.MouseUp					+= OnMouseUp;
				lBtn.LostMouseCapture			+= OnLostMouseCapture;
				maskPanel.Children.Add(lBtn);
			}
			mTBox = new System.Windows.Controls.TextBox
			{
				Background				= null,
				BorderThickness			= Geo.Thk(0),
				SnapsToDevicePixels		= true,					
				Padding					= Geo.Thk(2,0,1,0),
				Text					= ((mValue = value) * mScale).ToS(mDecimals),
				Tag						= tag,
			};
			mTBox.PreviewMouseWheel += (object x, MouseWheelEventArgs y) => {
				if (System.Windows.Input.Keyboard.FocusedElement != mTBox) {
					return;
				}
				AdjustValue(y.Delta > 0 ? 1 : -1);
				y.Handled = true;
			};
			if (indeterminate || mValue.IsNaN()) {
				mTBox.Text = "";
			}
			mMin							= min;
			mMax							= max;
			mStep							= step;
			mTBox.GotKeyboardFocus			+= (s, e) => mTBox.SelectAll();
			mTBox.LostKeyboardFocus			+= (s,e) => UpdateValue();
			if (instantUpdate) {
				mTBox.TextChanged				+= (s, e) => {
					mInTextUpdate = true;
					try { UpdateValue(); } finally { mInTextUpdate = false; }
				};
			}
			DockPanel b = new DockPanel().Add(maskPanel, Dock.Right).Add(mTBox, Dock.Left);

			if (UI.InchDebug) {
				if (scale == (1.0/25.4) || scale == (1.0/(25.4*25.4))) {
					Background = FBrush.InchBgrd;
				}
			}
			Child = b;
		}

		public System.Windows.UIElement FocusTarget => mTBox;

		public bool AcceptsReturn {
			get { return mTBox.AcceptsReturn; }
			set { mTBox.AcceptsReturn = value; }
		}

		public System.Windows.Media.Brush Foreground {
			set { mTBox.Foreground = value; }
		}

		public bool IsReadOnly {
			get { return mTBox.IsReadOnly; }
			set { mTBox.IsReadOnly = value; }
		}

		public bool NanOK { get; set; }

		public double Value
		{
			get { return mValue; }
			set {
				if (IsReadOnly) {
					return;
				}
				if (mValue.EQ(value)) {
					return;
				}
				if (value.IsNaN()) {
					if (NanOK) {
						if (!mInTextUpdate) {
							mTBox.Text	= "";
						}
						mValue		= double.NaN;
						if (!InDataToScreen && ValueChanged != null) {
							ValueChanged(this, EventArgs.Empty);
						}
					}
					return;
				}
				mValue = value.Clamp(mMin, mMax);
				if (!mInTextUpdate) {
					mTBox.Text  = (mValue * mScale).ToS(mDecimals);
				}
				if (ValueChanged != null && !InDataToScreen) {
					ValueChanged(this, new EventArgs());
				}
			}
		}

		public event EventHandler<EventArgs> ValueChanged;

		private void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			var lBorder = (Border)sender;
			if (lBorder.CaptureMouse())
			{
				mTBox.Focus();
				if (mRepeater == null) {
					mRepeater = new Repeater(() => AdjustValue((int)lBorder.Tag));
				}
				e.Handled = true;
			}
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			switch (e.Key) {
				case Key.Up:	AdjustValue(+1);	break;
				case Key.Down:	AdjustValue(-1);	break;
				default: return;
			}
			e.Handled = true;
		}

		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (mRepeater != null)
			{
				mRepeater.Dispose();
				mRepeater = null;
				Mouse.Capture(null);
				e.Handled = true;
			}
		}

		private void OnLostMouseCapture(object sender, MouseEventArgs e)
		{
			if (mRepeater != null)
			{
				mRepeater.Dispose();
				mRepeater = null;
				e.Handled = true;
			}
		}

		public void Dispose()
		{
			if (mRepeater != null)
			{
				mRepeater.Dispose();
				mRepeater = null;
			}
		}

		private void UpdateValue()
		{
			double val;
			if (BA.TryParse(mTBox.Text, out val)) {
				Value = val / mScale;
				return;
			}
			if (new DEval { Degrees = true }.Evaluate(mTBox.Text, out val) == DEval.EStatus.OK) {
				Value = val / mScale;
			} else {
				Value = double.NaN;
			}
		}

		public void AdjustValue(int dir)
		{
			var index = mTBox.CaretIndex;
			if (index == mTBox.Text.Length) {
				index = int.MaxValue;
			}
			var val	= (mValue + mStep * dir)
						.Clamp(mMin, mMax);
			if (!val.IsNaN()) {
				Value = val;
			}
			if (index != mTBox.CaretIndex) {
				mTBox.CaretIndex = index.Clamp(0, mTBox.Text.Length);
			}
		}
	}

	class PXTextBox : System.Windows.Controls.TextBox
	{
		public PXTextBox()
		{
			PreviewMouseLeftButtonDown	+= PreviewMouseClick;
			GotKeyboardFocus			+= SelectAllText;
			MouseDoubleClick			+= SelectAllText;
		}

		private static void PreviewMouseClick(Object sender, MouseButtonEventArgs e)
		{
			DependencyObject o = e.OriginalSource as UIElement;
			do {
				TextBox tb = o as System.Windows.Controls.TextBox;
				if (tb != null && !tb.IsKeyboardFocusWithin)
				{
					tb.Focus();
					e.Handled = true;
					return;
				}
				o = System.Windows.Media.VisualTreeHelper.GetParent (o);
			} while  (o != null);
		}

		private static void SelectAllText(Object sender, RoutedEventArgs e)
		{
			(e.OriginalSource as System.Windows.Controls.TextBox)?.SelectAll();
		}
	}

	public class PXPromptBox : System.Windows.Controls.TextBox
	{
		private List<System.Windows.Documents.Adorner>	mAdorners = new List<System.Windows.Documents.Adorner>();
		private bool									miCanResizePrompt = true;
		private string mPromptText						= "";
		private double TextWidth;
		private System.Windows.Media.Typeface mItalic;
		private System.Windows.Media.Typeface mItalicBold;

		public PXPromptBox()
		{
			Padding		= Geo.Thk(1);
			IsVisibleChanged	+= (a,b) => {
				var al = System.Windows.Documents.AdornerLayer.GetAdornerLayer(this);
				if (al == null) {
					return;
				}
				if (IsVisible) {
					mAdorners.Add(new PromptAdorner(this));
					al.Add(mAdorners.Last());
					mAdorners.Add(new CrossAdorner(this));
					al.Add(mAdorners.Last());
				} else {
					mAdorners.ForEach(x => al.Remove(x));
				}
			};
			LostFocus			+= (a,b) => Invalidate();
			GotFocus			+= (a,b) => Invalidate();
			IsEnabledChanged	+= (a,b) => Invalidate();
		}

		public Enum Prompt { set { PromptText = XLator.XL(value); } }
		public bool CanResizePrompt {
			get { return miCanResizePrompt; }
			set { miCanResizePrompt = value; }
		}

		public string PromptText {
			get { return mPromptText; }
			set {
				mPromptText = value;
				ToolTip		= Markdown.Render(value, Theme.EFont.Small);
				Invalidate();
			}
		}

		protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			TextWidth = 0;
			if (Text.Length > 0) {
				var ft = new System.Windows.Media.FormattedText(Text, BA.InvariantCulture, System.Windows.FlowDirection.LeftToRight, Italic, FontSize, Brushes.Black, PX.DPIScale);
				TextWidth = ft.WidthIncludingTrailingWhitespace;
			}
			Invalidate();
		}

		private void Invalidate()
		{
			if (mAdorners.Count == 0) {
				return;
			}
			mAdorners.ForEach(x => x.InvalidateVisual());
		}

		private System.Windows.Media.Typeface Italic	=> mItalic		?? (mItalic		= new System.Windows.Media.Typeface(FontFamily, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal));
		private System.Windows.Media.Typeface ItalicBold=> mItalicBold	?? (mItalicBold	= new System.Windows.Media.Typeface(FontFamily, FontStyles.Italic, FontWeights.Bold, FontStretches.Normal));

		private class CrossAdorner : System.Windows.Documents.Adorner {
			private static readonly int[,] idx = {{-1, -1 }, { 1,  1 }, { 1, -1 }, {-1,  1 }};
			private PXPromptBox mOwner;
			private System.Windows.Media.Geometry mGeom;

			public CrossAdorner(PXPromptBox tb) : base(tb) {
				mOwner = tb;
				ToolTip			= XLator.XL(Str.PromptClear);
				MouseEnter		+= OnMouseOverChanged;
				MouseLeave		+= OnMouseOverChanged;
				SizeChanged		+= (a, b) => {
					mGeom = null;
					InvalidateVisual();
				};
				PreviewMouseDown	+= (object s, System.Windows.Input.MouseButtonEventArgs e) => {
					e.Handled = true;
				};
				PreviewMouseLeftButtonUp	+= (object s, System.Windows.Input.MouseButtonEventArgs e) => {
					mOwner.Text	= "";
					e.Handled	= true;
				};
			}

			private void OnMouseOverChanged(object sender, MouseEventArgs e) {
				InvalidateVisual();
			}

			protected override void OnRender(System.Windows.Media.DrawingContext dc) {
				base.OnRender(dc);
				var w = Math.Max(mOwner.ActualHeight * 0.4, 7);
				if (mOwner.Text.Length > 0 && mOwner.IsEnabled && mOwner.TextWidth < (mOwner.ActualWidth - (2 * w + 7))) {
					var pos = new Point(mOwner.ActualWidth - w, mOwner.ActualHeight / 2);
					var hw = (w / 2 - 1);
					if (mGeom == null) {
						var pg = new System.Windows.Media.PathGeometry();
						for (int i = 0; i < 4; ++i) {
							var l1 = pos;
							l1.Offset(idx[i,0] * hw, idx[i,1] * hw);
							var l2 = pos;
							l2.Offset(idx[++i,0] * hw, idx[i,1] * hw);
							var pf = new System.Windows.Media.PathFigure(l1, new[] { new System.Windows.Media.LineSegment(l2, true) }, false);
							pg.Figures.Add(pf);
						}
						mGeom = pg;
					}
					var pen = new System.Windows.Media.Pen(IsMouseOver ? Brushes.Black : Brushes.Gray, 1.5);
					dc.DrawEllipse(Brushes.Transparent, new System.Windows.Media.Pen(), pos, hw + 2, hw + 2);
					dc.DrawGeometry(Brushes.Blue, pen, mGeom);
				}
			}
		}

		private class PromptAdorner : System.Windows.Documents.Adorner {
			private string											mStr;
			private PXPromptBox										mOwner;
			private List<System.Windows.Media.FormattedText>		mTexts = new List<System.Windows.Media.FormattedText>();

			public PromptAdorner(PXPromptBox tb) : base(tb) {
				IsHitTestVisible	= false;
				mOwner				= tb;
			}

			protected override void OnRender(System.Windows.Media.DrawingContext dc) {
				base.OnRender(dc);
				if (string.IsNullOrEmpty(mOwner.Text) && mOwner.PromptText.Length > 0 && mOwner.IsEnabled) {
					double h	= ActualHeight / 2 - Text.Max(a=>a.Height) / 2;
					double x	= 2;
					foreach (var a in Text) {
						dc.DrawText(a, new Point(x, h));
						x			+= a.WidthIncludingTrailingWhitespace;
					}
				}
			}

			private IEnumerable<System.Windows.Media.FormattedText> Text {
				get {
					if (mTexts.Count > 0 && mStr == mOwner.PromptText) {
						return mTexts;
					}
					mTexts.Clear();
					mStr			= mOwner.PromptText;
					double fontsize	= mOwner.FontSize;
					if (fontsize == 0) {
						fontsize = Theme.SmallFontSize;
					}
					string s		= mOwner.PromptText;
					StringBuilder b	= new StringBuilder();
					var tf			= mOwner.Italic;
					foreach (char ch in s) {
						if (ch == '*') {
							if (b.Length > 0)
							{
								mTexts.Add(new System.Windows.Media.FormattedText(b.ToString(), System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, tf, fontsize, FBrush.DlgBorder, PX.DPIScale));
								b.Clear();
							}
							tf		= (tf == mOwner.Italic) ? mOwner.ItalicBold : mOwner.mItalic;
						} else {
							b.Append(ch);
						}
					}
					if (b.Length > 0) {
						mTexts.Add(new System.Windows.Media.FormattedText(b.ToString(), System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, tf, fontsize, FBrush.GrayText, PX.DPIScale));
					}
					double lh	= ActualHeight - 2;
					double lw	= ActualWidth - 2;
					if (lw > 0 && lh > 0 && mOwner.CanResizePrompt) {
						for (int i = 1; i < fontsize; ++i) {
							if (mTexts.Max(x => x.Height) <= lh) {
								if (mTexts.Sum(x => x.Width) <= lw) {
									break;
								}
							}
							mTexts.ForEach(x => x.SetFontSize(fontsize - i));
						}
					}
					return mTexts;
				}
			}
		}
	}

	public class PXButton : System.Windows.Controls.Button
	{
		public PXButton() {
			Style			= null;
			Background		= FBrush.CtrlBgrd;
			BorderBrush		= FBrush.CtrlBorder;
			BorderThickness	= Geo.Thk(1);
			Padding			= Geo.Thk(8,1,8,1);
		}
	}

	public class PXLink : System.Windows.Documents.Hyperlink
	{
		public PXLink(string text) {
			TextDecorations = null;
			SetText(text);
		}

		public void SetText(string text) {
			Inlines.Clear();
			Inlines.Add(new System.Windows.Controls.AccessText { Text = text });
		}
	}
}
