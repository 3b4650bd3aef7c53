/*
 * Turns a small line-based markup string into a WPF element tree. Render splits the input on
 * newlines and builds one vertical StackPanel. Lines with '|' or a tab become rows of a shared
 * key/value Grid, and "---" becomes a horizontal rule. Other lines become TextBlocks whose spans
 * delimited by *, _, @, ` or ~ get their own styling. The chosen font is set once on the panel and
 * inherited by every TextBlock, and TxtToMarkdown offers the same rendering as a binding converter
 * through the static Converter field.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

using System.Windows;
using System.Windows.Controls;
using Windows=System.Windows.Documents;

namespace Dradetor
{
//-----------------------------------------------------------------------------

	public class Markdown
	{
		public static UIConverter	Converter = new TxtToMarkdown();

		StackPanel					mPanel = new StackPanel { Orientation = Orientation.Vertical };
		string[]					mLines;
		double						mWidth;
		Theme.EFont					mFont;
		/// <summary>
		/// Grid shared by consecutive key/value lines; it stays null until the first such line and
		/// is reset by any plain line.
		/// </summary>
		Grid						mKVPair;

		Markdown(string[] lines, double maxWidth, Theme.EFont font)
		{
			mLines = lines;
			mWidth = maxWidth;
			mFont = font;
		}

		public static FrameworkElement Render(string input, Theme.EFont font = Theme.EFont.Small)
		{
			return Render(input, double.NaN, font);
		}

		public static FrameworkElement Render(string input, double maxWidth)
		{
			return Render(input, maxWidth, Theme.EFont.Small);
		}

		public static FrameworkElement Render(string input, double maxWidth, Theme.EFont font)
		{
			if(input == null)
				return null;
			// Splitting only on '\n' keeps any '\r' at line ends; a null input returns null rather
			// than an empty panel.
			return new Markdown(input.Split('\n'), maxWidth, font).Render();
		}

		public static FrameworkElement Render(int stringId)
		{
			return Render(XLator.XL(stringId));
		}

		public static FrameworkElement Render(Enum stringId)
		{
			return Render(XLator.XL(stringId));
		}

		//-------------------------------------------------------------------------

		int			AddKVPairRow(bool iAddGridlines = true)
		{
			if(mKVPair == null) {
				mPanel.Children.Add(
				mKVPair = new Grid());
				// Columns are key, a 12-unit gap holding the vertical gridline, and value; the
				// grid joins the panel at the point the first pair line appears.
				mKVPair.AddColumn().AddColumn(new GridLength(12)).AddColumn();
			}

			int		iRow = mKVPair.AddRow();

			// The negative top and bottom margin extends the gridline 3 units past each edge of
			// its row.
			if(iAddGridlines)
				mKVPair.Add(
					new Border { Width = 1, VerticalAlignment = VerticalAlignment.Stretch,
								Background = FBrush.TooltipGridlines,
								Margin = Geo.Thk(0, -3, 0, -3) },
					iRow, 1);

			return iRow;
		}

		static FrameworkElement	MakeHLine()
		{
			return new Border
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Height = 1,
				Background = FBrush.TooltipGridlines,
				Margin = Geo.Thk(-4, 3, -4, 3)
			};
		}

		static FrameworkElement	MakeText(string text, bool iRightAlign = false)
		{
			var	txt = new TextBlock();

			if(iRightAlign)
				txt.TextAlignment = TextAlignment.Right;

			// A leading "- " becomes a bullet: "- item" turns into "  •  item", because
			// Substring(1) keeps the space.
			if(text.StartsWith("- "))
				text = "  • " +text.Substring(1);
		
			while(true) {
				// Each pass takes the first marker character and uses the next occurrence of that
				// same character as its closer, so markers do not nest. For "a *b* c" the runs are
				// "a ", a semibold "b" and " c".
				int	start = text.IndexOfAny(new char[] {'*', '_', '@', '`', '~'});
				if(start == -1)
					break;

				int end = text.IndexOf(text[start], start + 1);
				// With no closer, the rest of the text, marker included, is added unstyled after
				// any runs already produced.
				if(end == -1) {
					txt.Inlines.Add(new Windows.Run(text));
					return txt;
				}

				if(start > 0)
					txt.Inlines.Add(new Windows.Run(text.Substring(0, start)));

				var	run = new Windows.Run(text.Substring(start + 1, end - start - 1));
				
				switch(text[start]) {
					case '*':
						run.FontWeight = FontWeights.SemiBold;
						break;
					case '_':
						run.FontWeight = FontWeights.Normal;
						run.FontStyle = FontStyles.Italic;
						break;
					case '@':
						run.Foreground = FBrush.ErrorText;
						run.FontWeight = FontWeights.Bold;
						break;
					case '`':
						run.FontWeight = FontWeights.ExtraLight;
						break;
					case '~':
						run.Foreground = FBrush.GrayText;
						break;
				}

				txt.Inlines.Add(run);
				text = text.Substring(end + 1);
				if(text.Length == 0)
					return txt;
			}

			txt.Inlines.Add(new Windows.Run(text));
			return txt;
		}
		//										predefined font

		FrameworkElement	Render()
		{
			// Font properties set here are inherited by every TextBlock in the panel, including
			// those in the key/value grids; Mono changes only the family.
			if(mFont == Theme.EFont.Small) {
				mPanel.SetValue(TextBlock.FontStretchProperty, FontStretches.Condensed);
				mPanel.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily(Theme.SmallFont));
				mPanel.SetValue(TextBlock.FontWeightProperty, Theme.SmallFontWeight.Convert<FontWeight>());
				mPanel.SetValue(TextBlock.FontSizeProperty, Theme.SmallFontSize);
			}
			else if(mFont == Theme.EFont.Big) {
				mPanel.SetValue(TextBlock.FontStretchProperty, FontStretches.Condensed);
				mPanel.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily(Theme.StdFont));
				mPanel.SetValue(TextBlock.FontSizeProperty, Theme.BigFontSize);
			}
			else if(mFont == Theme.EFont.Mono) {
				mPanel.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily(Theme.MonoFont));
			}
			else if(mFont == Theme.EFont.SemiBold) {
				mPanel.SetValue(TextBlock.FontStretchProperty, FontStretches.Condensed);
				mPanel.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily(Theme.StdFont));
				mPanel.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold.Convert<FontWeight>());
			}
			else							// EFont.Std
				mPanel.SetFont(Theme.EFont.Std);

			foreach(string l in mLines) {
				if(l.Contains('|')) {		// key:value pair
					int		iRow	= AddKVPairRow();
					// Splitting into at most two parts keeps later '|' characters in the value:
					// "a|b|c" gives key "a" and value "b|c".
					var		parts	= l.Split(new char[] {'|'}, 2);

					mKVPair
						.Add(MakeText(parts[0], true), iRow, 0)
						.Add(MakeText(parts[1]), iRow, 2);
				}
				else if(l.Contains('\t')) {		// Front page trans options
					// Only the first and last tab-separated parts are shown: x, y and z separated
					// by tabs show as x and z, with no gridline and a key column at least 100
					// wide.
					var		parts	= l.Split('\t');
					int		iRow	= AddKVPairRow(false);

					mKVPair
						.Add(MakeText(parts[0]).SetMinWidth(100), iRow, 0)
						.Add(MakeText(parts.Last()), iRow, 2);
				}
				else {						// Random text or --- separator
					// Any plain or "---" line ends the current grid, so pair lines after it go
					// into a new grid below.
					StopKVPairs();
					mPanel.Add(l.Equals("---") ? MakeHLine() : MakeText(l));
				}
			}

			return mPanel;
		}

		void		StopKVPairs()
		{
			mKVPair = null;
		}

//-----------------------------------------------------------------------------

		class TxtToMarkdown : UIConverter
		{
			public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				if(!(value is string src))
					return value;

				// The converter parameter may name an EFont as a string; with no parameter, the
				// Std font is used.
				if(parameter is string a && Enum.TryParse(a, out Theme.EFont f))
					parameter = f;

				return Markdown.Render(src, (Theme.EFont)(parameter ?? Theme.EFont.Std));
			}
		}
	}
}
