/*
 * Turns a small markdown-like text into a WPF element tree, and supplies fluent extension helpers
 * for building WPF controls. Markdown.Render splits the input into lines. Runs of lines containing
 * '|' become rows of one shared key/value Grid, a line containing "---" becomes a horizontal rule,
 * and any other line becomes a TextBlock with bold, italic and highlighted runs plus an optional
 * leading icon. Font settings are placed once on the outer StackPanel and reach the TextBlocks
 * through property inheritance. Most WPFExtensions methods return their receiver so calls can be
 * chained, as Render does with Grid.Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Flux {
   /// <summary>
   /// Each instance renders one input once: Render fills mPanel and returns it, and mKVPair carries
   /// the current key/value grid from one line to the next.
   /// </summary>
   public class Markdown {
      string[] mLines;
      double   mWidth;
      Theme.EFont mFont;
      /// <summary>
      /// Grid receiving the current run of key/value rows; null means the next '|' line starts a
      /// fresh grid.
      /// </summary>
      Grid mKVPair = null;

      /// <summary>
      /// Returns null for blank input, which the Panel Add extension skips. Example: "a|b\nc"
      /// yields a grid row with key "a" and value "b", followed by a TextBlock "c".
      /// </summary>
      public static FrameworkElement Render(string input, double maxWidth=double.NaN, Theme.EFont font=Theme.EFont.Small) {
         if (input.IsBlank())
            return null;
         Markdown md = new Markdown(input.Split('\n'), maxWidth, font);
         return md.Render();
      }

      /// <summary>
      /// Shared by all instances and created during the first construction. MakeHLine and MakeText
      /// are static and read these, so a Markdown must be constructed before they are called.
      /// </summary>
      static Brush mGridlines;
      static Brush mErrorText;

      StackPanel mPanel = new StackPanel{ Orientation = Orientation.Vertical};

      Markdown(string[] lines, double maxWidth, Theme.EFont font) {
         if (mGridlines == null) {
            mGridlines = BA.Clr(192, 192, 192).ToBrush();
            mErrorText = BA.Clr(192, 0, 32  ).ToBrush();
         }
         mLines = lines;
         mWidth = maxWidth;
         mFont  = font;
      }

      /// <summary>
      /// Creates the grid on the first row of a run, with key, leader and value columns. It appends
      /// a row and returns its index so the caller can place the key in column 0 and the value in
      /// column 2.
      /// </summary>
      int AddKVPairRow() {
         // Each row is an aligned pair of labels, where a label is either legible text, or an icon.
         if (mKVPair == null) {
            mPanel.Children.Add(mKVPair = new Grid());
            mKVPair.AddColumn().AddColumn(12).AddColumn();
         }
         int row = mKVPair.RowDefinitions.Count;
         mKVPair.AddRow();
         // Negative top and bottom margins let the leaders of adjacent rows overlap into one
         // continuous vertical line.
         Border leader = new Border{ Width= 1, VerticalAlignment= VerticalAlignment.Stretch, Background= mGridlines, Margin= Geo.Thk(0, -3, 0, -3) };
         mKVPair.Add(leader, row, 1);
         return row;
      }

      static FrameworkElement MakeHLine() {
         // The negative side margins stretch the rule 4 units past the panel's content edges on
         // each side.
         return new Border{ HorizontalAlignment= HorizontalAlignment.Stretch, Height= 1, Background= mGridlines, Margin= Geo.Thk(-4, 3, -4, 3) };
      }

      /// <summary>
      /// The result is the TextBlock alone, or a horizontal StackPanel holding an icon box and the
      /// TextBlock when the text began with an icon prefix. Right alignment is used for keys.
      /// </summary>
      static FrameworkElement MakeText(string text, bool iRightAlign=false) {
         TextBlock tb = new TextBlock();

         if (iRightAlign)
            tb.TextAlignment = TextAlignment.Right;

         // markdown bullet points get converted to unicode bullet points
         if (text.StartsWith("- "))
            text = "  • "+text[1..];

         // icons supported with a special icon markup, icon size is always font height
         // but sizing code can expand the container, like for bullets and stuff
         string icon = null;
         // The icon name runs from after "{icon:" to the first '}', and the text is whatever
         // follows; e.g. "{icon:ok}Ready" gives icon "ok" and text "Ready".
         if (text.StartsWith("{icon:")) {
            int end  = text.IndexOf('}');
            icon = text[6..end];
            text = text[(end+1)..];
         }

         // support just three types of text formatting
         while (true) {
            // Each pass emits the plain text before the first marker and the span up to the next
            // identical marker, then continues with what follows. Example: "a *b* c" gives "a "
            // and bold "b", then the next pass finds no marker and emits " c".
            int i1 = text.IndexOfAny(new char[]{'*','_','@'});

            if (i1 == -1) {
               tb.Inlines.Add(new Run(text));
               break;
            }
            int i2 = text.IndexOf(text[i1], i1+1);

            // An unmatched marker ends formatting: the whole remainder, including any later
            // markers, is emitted as plain text, so "_x *y*" stays unformatted.
            if (i2 == -1) {
               tb.Inlines.Add(new Run(text));
               break;
            }

            if (i1 > 0)
               tb.Inlines.Add(new Run(text.Substring(0, i1)));

            // The marker characters themselves are dropped; an adjacent pair such as "**" yields
            // an empty run.
            Run xx = new Run(text.Substring(i1+1, i2-i1-1));
            switch (text[i1]) {
            case '*': xx.FontWeight = FontWeights.Bold;      break;
            case '_': xx.FontStyle  = FontStyles.Italic;     break;
            case '@': xx.Foreground = mErrorText; xx.FontWeight = FontWeights.Bold; break;
            }

            tb.Inlines.Add(xx);
            // Stopping when the closing marker was the last character avoids adding an empty
            // trailing run.
            if (i2+1 >= text.Length)
               break;
            text = text[(i2+1)..];
         }

         if (icon != null) {
            StackPanel panel = new StackPanel{ Orientation = Orientation.Horizontal };

            // Fixed 12x12 rounded box. Icon names other than the four tested below leave it
            // without a background.
            Border box = new Border{ Width= 12, Height= 12, VerticalAlignment= VerticalAlignment.Center, Margin= Geo.Thk(1, 1, 4, 1), CornerRadius= new CornerRadius(3), BorderBrush= BA.Clr(51, 51, 51).ToBrush(), BorderThickness= Geo.Thk(1) };
            if      (icon == "err" ) box.Background = BA.Clr(237, 133,  39).ToBrush();
            else if (icon == "warn") box.Background = BA.Clr(216, 216,  61).ToBrush();
            else if (icon == "mask") box.Background = Brushes.Transparent;
            else if (icon == "ok"  ) box.Background = BA.Clr(128, 255, 128).ToBrush();

            panel.Add(box).Add(tb);
            return panel;
         }
         return tb;
      }

      FrameworkElement Render() {
         // Setting inherited TextBlock properties on the container lets every TextBlock created
         // below pick them up. Fonts other than Small and Big get only the standard family and
         // size, with no condensed stretch or weight.
         if (mFont == Theme.EFont.Small) {
            mPanel.SetValue(TextBlock.FontStretchProperty, FontStretches.Condensed);
            mPanel.SetValue(TextBlock.FontFamilyProperty,  new FontFamily(Theme.SmallFont));
            mPanel.SetValue(TextBlock.FontWeightProperty,  BA.Convert<FontWeight>(Theme.SmallFontWeight));
            mPanel.SetValue(TextBlock.FontSizeProperty,    Theme.SmallFontSize);
         }
         else if (mFont == Theme.EFont.Big) {
            mPanel.SetValue(TextBlock.FontStretchProperty, FontStretches.Condensed);
            mPanel.SetValue(TextBlock.FontFamilyProperty,  new FontFamily(Theme.BigFont));
            mPanel.SetValue(TextBlock.FontWeightProperty,  BA.Convert<FontWeight>(Theme.BigFontWeight));
            mPanel.SetValue(TextBlock.FontSizeProperty,    Theme.BigFontSize);
         }
         else {
            mPanel.SetValue(TextBlock.FontFamilyProperty,  new FontFamily(Theme.StdFont));
            mPanel.SetValue(TextBlock.FontSizeProperty,    Theme.StdFontSize);
         }

         foreach (string text in mLines) {
            if (text.Contains('|')) {
               int  row   = AddKVPairRow();
               // The limit of 2 makes only the first '|' separate key from value; "a|b|c" gives
               // key "a" and value "b|c".
               var parts  = text.Split(new char[]{'|'}, 2);

               mKVPair.Add(MakeText(parts[0], true) , row, 0).
                       Add(MakeText(parts[1], false), row, 2);
            } else {
               // Any non-pair line ends the current run, so later pair lines start a new grid
               // below this line instead of extending the earlier one.
               StopKVPairs();

               // "---" anywhere in the line, not only as the whole line, makes a rule.
               mPanel.Add(text.Contains("---")? MakeHLine() : MakeText(text));
            }
         }
         return mPanel;
      }

      void StopKVPairs() {
         mKVPair = null;
      }
   }

   public static class WPFExtensions {
      public static DockPanel  Add(this DockPanel panel, FrameworkElement elem   , Dock dock) { DockPanel.SetDock(elem, dock);    panel.Children.Add(elem); return panel; }

      /// <summary>
      /// Row and column are attached properties, so the grid needs matching definitions, e.g. from
      /// AddCells or AddColumn and AddRow.
      /// </summary>
      public static Grid       Add(this Grid  grid, UIElement elem, int row, int column)      { Grid  .SetColumn(elem, column); Grid.SetRow(elem, row); grid.Children.Add(elem); return grid; }
      public static Canvas     Add(this Canvas canv, UIElement elem, double left, double top) { Canvas.SetLeft (elem, left);    Canvas.SetTop(elem, top); canv.Children.Add(elem); return canv; }

      /// <summary>
      /// Appends the given numbers of default columns and rows after any that already exist.
      /// </summary>
      public static Grid       AddCells(this Grid grid, int cols, int rows) {
         for (int ii=0; ii < cols; ii++)
            grid.ColumnDefinitions.Add(new());
         for (int ii=0; ii < rows; ii++)
            grid.RowDefinitions.Add(new());
         return grid;
      }

      /// <summary>
      /// NaN keeps the default width of one star. A number is taken in the given unit, which is
      /// Star unless stated, so AddColumn(12) is a star weight of 12, not 12 pixels.
      /// </summary>
      public static Grid AddColumn(this Grid grid, double width=double.NaN, GridUnitType type=GridUnitType.Star) {
         ColumnDefinition column = new();
         if (!width.IsNaN())
            column.Width = new GridLength(width, type);
         grid.ColumnDefinitions.Add(column);
         return grid;
      }

      public static Grid AddRow(this Grid grid, double height=double.NaN, GridUnitType type=GridUnitType.Star) {
         RowDefinition row = new();
         if (!height.IsNaN())
            row.Height = new GridLength(height, type);
         grid.RowDefinitions.Add(row);
         return grid;
      }

      /// <summary>
      /// Null elements are skipped, so a null result from Markdown.Render can be passed straight
      /// in.
      /// </summary>
      public static T         Add<T>(this T sp, UIElement elem) where T : Panel { if (elem != null) sp.Children.Add(elem); return sp; }

      public static void AddClickHandler(this UIElement elem, RoutedEventHandler handler) {
         // A click is a press followed by a release within 750 ms; the release handler is detached
         // again after that window, whether or not it fired. A press within the window of an earlier
         // one starts a new window instead of attaching the handler a second time.
         int presses = 0;
         elem.MouseDown += async (s, e) => {
            int press = ++presses;
            elem.MouseUp -= MouseUp;
            elem.MouseUp += MouseUp;
            await Task.Delay(750);
            if (press == presses)
               elem.MouseUp -= MouseUp;
         };
         void MouseUp(object s, System.Windows.Input.MouseButtonEventArgs e) {
            handler(s, e);
         }
      }

      /// <summary>
      /// Each helper object is constructed with the window and not kept here.
      /// </summary>
      public static Window RememberPos(this Window win, string key, bool iSizeToo) { new WindowPosMemo(win, key, iSizeToo); return win; }
      public static Window Resizeable (this Window win) { new Resizer8Way(win); return win; }
      public static Window CloseOnClickOutside (this Window win) { new CloseOnClickOutside(win); return win; }

      /// <summary>
      /// DragMove throws unless the left mouse button is down; any exception is discarded.
      /// </summary>
      public static void   SafeDragMove(this Window win) { try { win.DragMove(); } catch { } }

      /// <summary>
      /// Depth-first pre-order: each item comes before its descendants. Items that are not
      /// TreeViewItem are skipped along with everything under them.
      /// </summary>
      public static IEnumerable<TreeViewItem>  EnumItems    (this TreeView tree)           { foreach (TreeViewItem item in tree.Items.OfType<TreeViewItem>()) foreach (TreeViewItem sub in item.Enum()) yield return sub; }
      private static IEnumerable<TreeViewItem> Enum(this TreeViewItem item)                { yield return item; foreach (TreeViewItem sub in item.Items.OfType<TreeViewItem>()) foreach (TreeViewItem subsub in sub.Enum()) yield return subsub; }

      public static T FindLogicalChild<T>(this DependencyObject elem, Func<T,bool> predicate=null) where T : DependencyObject => FindLogicalChildren(elem, predicate).FirstOrDefault();

      /// <summary>
      /// A matching child is yielded without searching beneath it. A non-matching child that is a
      /// DependencyObject is searched recursively, so the first result is the earliest match in
      /// depth-first order. Children that are not DependencyObjects, such as plain strings, are
      /// skipped.
      /// </summary>
      private static IEnumerable<T> FindLogicalChildren<T>(DependencyObject elem, Func<T,bool> predicate) where T : DependencyObject {
         foreach (object child in LogicalTreeHelper.GetChildren(elem)) {
            if (child is T ot && (predicate == null || predicate(ot)))
               yield return ot;
            else if (child is DependencyObject depobj)
               foreach (T child2 in FindLogicalChildren<T>(depobj, predicate))
                  yield return child2;
         }
      }

      public static UIElement  Hide (this UIElement elem) { elem.Visibility =  Visibility.Collapsed; return elem; }
      /// <summary>
      /// Measuring against an effectively unbounded size makes DesiredSize the element's natural
      /// size.
      /// </summary>
      public static Size       Measure (this UIElement elem) { elem.Measure(new Size(double.MaxValue, double.MaxValue)); return elem.DesiredSize; }
      public static void       Position(this Canvas a, FrameworkElement elem, Bound2 b) { Canvas.SetLeft(elem, b.XMin);  Canvas.SetTop(elem, b.YMin);  elem.Width=b.Width;  elem.Height=b.Height; }
      /// <summary>
      /// Only Small and Mono are matched here, so Big and any other value get the standard size,
      /// font and weight. Stretch is always condensed.
      /// </summary>
      public static T          SetFont<T>(this T ctrl, Theme.EFont font) where T : Control {
         (double sz, string fnt, string weight) = font switch { Theme.EFont.Small=> (Theme.SmallFontSize, Theme.SmallFont, Theme.SmallFontWeight), Theme.EFont.Mono=> (Theme.StdFontSize, Theme.MonoFont, Theme.StdFontWeight), _=> (Theme.StdFontSize, Theme.StdFont, Theme.StdFontWeight) };
         ctrl.FontStretch = FontStretches.Condensed;
         ctrl.FontFamily = new FontFamily(fnt);
         ctrl.FontSize   = sz;
         ctrl.FontWeight = BA.Convert<FontWeight>(weight);
         return ctrl;
      }
      public static UIElement  Show (this UIElement elem) { elem.Visibility =  Visibility.Visible; return elem; }
      public static UIElement  Show (this UIElement elem, bool visible) { return visible ? elem.Show() : elem.Hide(); }

      /// <summary>
      /// Unlike the Control overload, Big is matched here; unmatched values fall back to the
      /// standard font.
      /// </summary>
      public static TextBlock  SetFont(this TextBlock tblock, Theme.EFont font) {
         (double sz, string fnt, string weight) = font switch { Theme.EFont.Small=> (Theme.SmallFontSize, Theme.SmallFont, Theme.SmallFontWeight), Theme.EFont.Mono=> (Theme.StdFontSize, Theme.MonoFont, Theme.StdFontWeight), Theme.EFont.Big=> (Theme.BigFontSize, Theme.BigFont, Theme.BigFontWeight), _=> (Theme.StdFontSize, Theme.StdFont, Theme.StdFontWeight) };
         tblock.FontStretch = FontStretches.Condensed;
         tblock.FontFamily = new FontFamily(fnt);
         tblock.FontSize   = sz;
         tblock.FontWeight = BA.Convert<FontWeight>(weight);
         return tblock;
      }

      public static T          Set<T>(this T elem, HorizontalAlignment align) where T : FrameworkElement { elem.HorizontalAlignment = align; return elem; }
      public static TextBlock  Set   (this TextBlock tb, TextAlignment align)                 { tb.TextAlignment = align; return tb; }
      public static T          Set<T>(this T elem, VerticalAlignment align) where T : FrameworkElement { elem.VerticalAlignment = align; return elem; }

      public static Border     SetBorder(this Border b, Brush brush) { b.BorderBrush = brush; return b; }
      public static Border     SetBorder(this Border b, double thickness) { b.BorderThickness = new Thickness(thickness); return b; }

      public static T          SetColumnSpan<T>(this T elem, int span) where T : UIElement { Grid.SetColumnSpan(elem, span); return elem; }

      public static TextBlock  SetFgrd (this TextBlock text, Color32 clr) { text.Foreground = clr.ToBrush(); return text; }      

      public static T          SetMargin<T>(this T elem, double left, double top, double right, double bottom) where T : FrameworkElement { elem.Margin = new Thickness(left, top, right, bottom); return elem; }
      public static T          SetMargin<T>(this T elem, double thick) where T : FrameworkElement { elem.Margin = new Thickness(thick); return elem; }

      public static T          SetMinWidth<T>(this T elem, double width) where  T : FrameworkElement { elem.MinWidth = width; return elem; }
      public static T          SetWidth   <T>(this T elem, double width) where  T : FrameworkElement { elem.Width    = width; return elem; }

      public static Color      ToColor (this Color32 color) { return Color.FromArgb(color.A, color.R, color.G, color.B); }
      /// <summary>
      /// Scale turns pixels into device-independent units: a 100-pixel image at 192 dpi becomes 50
      /// units wide. A nonzero width overrides that and wins over height; width 32 on a 64-pixel
      /// bitmap gives scale 0.5 for both sides, keeping the aspect ratio.
      /// </summary>
      public static Image      ToImage(this BitmapSource bmp, int width=0, int height=0) {
         if (bmp == null)
            return null;
         double scale = 1;

         if (bmp is BitmapImage bi)
            scale = 96.0/bi.DpiX;

         if (width != 0)
            scale = width/(double)bmp.PixelWidth;
         else if (height != 0)
            scale = height/(double)bmp.PixelHeight;

         return new Image{ Width= bmp.PixelWidth*scale, Height= bmp.PixelHeight*scale, Stretch= Stretch.UniformToFill, Source= bmp };
      }

      /// <summary>
      /// Without onClick the button still raises Click, but nothing runs.
      /// </summary>
      public static Button     ToButton(this Image image, Action onClick=null) {
         Button b = new(){ BorderThickness= Geo.Thk(0), Content= image };
         b.Click += (s, e) => onClick?.Invoke();
         return b;
      }

      public static Point2     ToPoint2(this Point pt) { return new Point2(pt.X, pt.Y); }
      /// <summary>
      /// Frozen, so the collection is read-only and can be shared across threads.
      /// </summary>
      public static PointCollection ToPoints(this Point2[] pts) { PointCollection pc = new(from a in pts select new Point(a.X, a.Y)); pc.Freeze(); return pc; }

      /// <summary>
      /// Collects the start point and then each segment's points in order; only line and polyline
      /// segments are accepted. Duplicates are removed walking backwards so RemoveAt never shifts
      /// points still to be compared; e.g. A,B,B,C becomes A,B,C.
      /// </summary>
      public static Pline      ToPline(this PathFigure fig) {
         List<Point2> pts = new(fig.Segments.Count){ fig.StartPoint.ToPoint2() };

         foreach (PathSegment seg in fig.Segments) {
            if (seg is LineSegment line)
               pts.Add(line.Point.ToPoint2());
            else if (seg is PolyLineSegment polyline)
               pts.AddRange(from a in polyline.Points select a.ToPoint2());
            else
               Except.CodingError(31);
         }

         // merge duplicate adjacent points
         for (int ii=pts.Count-1; ii >= 1; ii--)
            if (pts[ii].EQ(pts[ii - 1]))
               pts.RemoveAt(ii);

         return fig.IsClosed? new Pline(pts){ IsClosed = true } : new Pline(pts);
      }
   }
}
