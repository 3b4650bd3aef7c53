/*
 * Lays out text rows, each a key with an optional value and note, one below another in an inner
 * vertical StackPanel, and can group them under headers that collapse. It keeps the widest key and
 * the widest value measured so far. When either one grows, every row is laid out again; otherwise
 * only the new row is sized. Each row goes side by side when the size parent is wide enough for
 * both columns, and stacks the value under the key when it is not. A group collapses the rows
 * added after BeginGroup by hiding them, not by holding them as children, and each group's open
 * state is saved by title in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using static Dradetor.Theme;
using static Dradetor.XLator;
using static Dradetor.Theme;
using static Dradetor.WPFExtensions;
using static Dradetor.StringExtensions;
using static Dradetor.UI;
using System.Windows.Input;

namespace Dradetor.Controls
{
    using System.Windows.Media.Animation;

    /// <summary>
    /// Control for presenting a list of key/value pairs for text data, in expandable groups.
    /// </summary>
    [PStatic]
    public class KVPanel : Border
    {
        /// <summary>
        /// Class containing info about separately expandable groups, aka sections.
        /// Warning: This Control has not been vetted as an expandable tree in general.
        /// </summary>
        [PStatic]
        private class ItemGroup : Border
        {
            Image Icon = null!;
            string Title = "";

            /// <summary>
            /// Starts open so rows added before Loaded are visible; the Loaded handler may then
            /// restore a saved state.
            /// </summary>
            bool mOpen = true;
            FrameworkElement? mTip;

            /// <summary>
            /// Kept in step with mChildren; AddHeaderInfo adds null entries, which string.Join
            /// writes as empty strings.
            /// </summary>
            List<string> mTipTexts = new List<string>() { };
            List<UIElement> mChildren = new List<UIElement>() { };

            public ItemGroup(string title)
            {
                Title = title;

                Background = FBrush.GroupDivBgrd;
                Margin = new Thickness(2, 2, 20, 2);

                var sp = new StackPanel() { Orientation = Orientation.Horizontal };
                Child = sp;

                // IsOpen is still true here, so the icon starts as the open expander.
                Icon = LoadIcon().ToImage(0).SetMargin(2, 1, 1, 1);
                Icon.MouseDown += OnIsOpenToggled;
                sp.Children.Add(Icon);

                var tb = MakeTextBlock(title, EFont.Small)
                    .SetFgrd(FBrush.GroupDivText)
                    .SetMargin(2, 1, 1, 1)
                    .SetWeight(FontWeights.Bold)
                    ;
                tb.MouseDown += OnIsOpenToggled;
                sp.Children.Add(tb);

                // A non-null placeholder lets the tooltip service open at all; OnToolTipOpening
                // swaps in the rendered content.
                ToolTip = "?";

                // State is looked up by title, so groups with the same title, in any KVPanel,
                // share one remembered open state.
                Loaded += (object _, RoutedEventArgs _) =>
                {
                    if (sOpenStates.TryGetValue(Title, out bool isOpen))
                    {
                        IsOpen = isOpen;
                    }
                };
            }

            /// <summary>
            /// Static and never cleared: an entry lives as long as the application, one per
            /// distinct group title.
            /// </summary>
            [PStatic]
            static Dictionary<string, bool> sOpenStates = new Dictionary<string, bool>() { };

            public bool IsOpen
            {
                get => mOpen;
                set
                {
                    // Every assignment, including the one on Loaded, updates the children, the
                    // saved state and the icon together.
                    mOpen = value;
                    mChildren.ForEach(x => x.Visibility = mOpen ? Visibility.Visible : Visibility.Collapsed);
                    sOpenStates[Title] = mOpen;
                    Icon.Source = LoadIcon();
                }
            }

            public void Add(UIElement child, string tip)
            {
                mChildren.Add(child);
                mTipTexts.Add(tip);
                // A row added to a closed group is collapsed right away.
                child.Visibility = mOpen ? Visibility.Visible : Visibility.Collapsed;
            }

            // handler for toggling isOpen
            private void OnIsOpenToggled(object sender, MouseButtonEventArgs e)
            {
                if (e.LeftButton != MouseButtonState.Pressed) return;
                IsOpen = !IsOpen;
            }

            // handler for tooltip, delayed execution
            protected override void OnToolTipOpening(ToolTipEventArgs e)
            {
                // An open group shows no tooltip. A closed one shows its rows' tips as one
                // markdown block, rendered once on the first opening that has tips and then
                // reused.
                if (IsOpen) e.Handled = true;
                if (mTip == null && mTipTexts.Count > 0)
                {
                    mTip = Markdown.Render(string.Join('\n', mTipTexts), EFont.Small);
                }
                ToolTip = mTip;
            }

            BitmapSource LoadIcon()
            {
                var pict = IsOpen ? "expander-open" : "expander-closed";
                return UI.GetUIIcon(pict);
            }
        }


        // dynamic lists
        List<Tuple<StackPanel, TextBlock, TextBlock?>> mRows = new List<Tuple<StackPanel, TextBlock, TextBlock?>>() { };
        /// <summary>
        /// Each row tuple holds its StackPanel, the key block and the value block; the value block
        /// is null for headers and for rows added without a value.
        /// </summary>
        StackPanel Panel = new StackPanel() { Orientation = Orientation.Vertical };

        public KVPanel()
            : this(null)
        {
        }

        public KVPanel(FrameworkElement? szParent)
        {
            // With no parent given, the panel's own width decides whether rows fit on one line.
            szParent ??= this;
            mSizeParent = szParent;
            Child = Panel;
            // Any width change of the size parent re-lays out every row.
            szParent.SizeChanged += OnSizeChanged;
            HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        public void Add(Enum key, object? value, string? desc = null)
        {
            Add(XLator.XL(key), value, desc);
        }

        public void Add(string key, object? value, int maxwidth = -1)
        {
            DoAdd(key, value, null, maxwidth);
        }

        public void Add(string key, object? value, string? desc, int maxwidth = -1)
        {
            DoAdd(key, value, desc, maxwidth);
        }

        public void AddHeader(Enum key)
        {
            AddHeader(XLator.XL(key));
        }

        public void AddHeader(string key)
        {
            // A header is a row with no value and a semibold key, so it only ever affects the key
            // column width.
            DoAdd(key, null, null, -1, true);
        }

        public void AddHeaderInfo(string text)
        {
            var sp = new StackPanel().SetMargin(5, 1, 5, 1).Set(HorizontalAlignment.Left);
            var tb = Markdown.Render(text, EFont.Tiny);

            // add info
            if (Max(tb.Measure().Width, ref mKeyWidth))
            {
                sp.Children.Add(tb);
                CurGroup?.Add(sp, null);       // may be first element so must go before we add it to self
                DoLayout();     // will set rows' widths
            }
            else
            {
                sp.Children.Add(tb);
                CurGroup?.Add(sp, null);       // may be first element so must go before we add it to self
                // No column grew; the last key/value row, if any, keeps the current widths.
                if (mRows.Count > 0)
                    UpdateRow(mRows.Last());
            }
            // The info block is added to the panel only after the group has recorded it, as with
            // rows.
            Panel.Add(sp);
        }

        private void DoAdd(string key, object? value, string? desc, int maxwidth, bool header = false)
        {
            var sp = new StackPanel().SetMargin(5, 1, 5, 1).Set(HorizontalAlignment.Left);
            if (CurFgrd != null)
            {
                sp.SetFgrd(CurFgrd);
            }
            // Set on the row so both key and value inherit the condensed stretch.
            sp.SetValue(TextBlock.FontStretchProperty, FontStretches.Condensed);
            var tb1 = MakeTextBlock(key).SetFont(EFont.Para).SetMargin(2, 1, 2, 1);
            sp.Add(tb1);
            // True when this key is the widest seen so far.
            bool max1 = Max(tb1.Measure().Width, ref mKeyWidth);

            TextBlock? tb2 = null;
            var tip = $"*{key}*";
            if (header)
            {
                tip = $"*{key}*";
                tb1.SetWeight(FontWeights.SemiBold);
            }
            if (value != null)
            {
                tb1.SetFont(EFont.Para);
                tb2 = MakeTextBlock("")
                    .SetMargin(3, 1, 1, 1)
                    .SetFont(EFont.Para)
                    .Set(HorizontalAlignment.Left)
                    .Set(TextAlignment.Left);
                var run = new Run(value?.ToString() ?? "")
                {
                    FontWeight = FontWeights.SemiBold,
                    FontSize = Theme.StdFontSize
                };
                tb2.Inlines.Add(run);
                // The tooltip becomes markdown such as "Size | *42*", with the note added in
                // tildes when there is one.
                tip = $"{key} | *{value}*";
                if (!desc.IsBlank())
                {
                    tip += "  ~" + desc + "~";
                    run = new Run("  " + desc) { FontWeight = FontWeights.Normal, Foreground = FBrush.GrayText };
                    tb2.Inlines.Add(run);
                }
                sp.Add(tb2);

                sp.ToolTip = Markdown.Render(tip, EFont.Small);

                // Example: with maxwidth 100 and a measured width of 180, the first Max raises
                // mValWidth to 180. The value is then trimmed with an ellipsis, and the second
                // Max, given 100, changes nothing.
                var wid = tb2.Measure().Width;
                max1 |= Max(wid, ref mValWidth);
                if (maxwidth > 0 && wid > maxwidth)
                {
                    wid = maxwidth;
                    tb2.TextTrimming = TextTrimming.CharacterEllipsis;
                    tb2.TextWrapping = TextWrapping.NoWrap;
                }
                max1 |= Max(wid, ref mValWidth);
            }

            // Headers and plain rows both get a tip; the group collects it for its closed-state
            // tooltip.
            CurGroup?.Add(sp, tip);

            // The row joins mRows before layout, so DoLayout sizes it along with the rest.
            mRows.Add(Tuple.Create(sp, tb1, tb2));
            // A grown column changes the widths for every row; otherwise only the new row needs
            // its widths set.
            if (max1)
            {
                DoLayout();
            }
            else
            {
                UpdateRow(mRows.Last());
            }
            Panel.Add(sp);
        }


        /// <summary>
        /// Begins an expander-style section in the KV panel.
        /// </summary>
        public void BeginGroup(Enum key)
        {
            BeginGroup(XLator.XL(key));
        }

        public void BeginGroup(string title)
        {
            // The group header is a sibling of its rows in Panel; later rows join it through
            // CurGroup until the next BeginGroup or Clear.
            Panel.Add(CurGroup = new ItemGroup(title).SetTooltip(title));
        }

        public void Clear()
        {
            // The key and value widths are not reset, so columns stay as wide as the widest
            // content shown before.
            CurGroup = null;
            mRows.Clear();
            Panel.Children.Clear();
        }

        void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            DoLayout();
        }

        void DoLayout()
        {
            // Example: with a key width of 120 and a value width of 170, a parent 280 or more wide
            // gives single-line rows, since the test allows 10 units of slack.
            bool iSingleRow = mSizeParent.ActualWidth >= mKeyWidth + mValWidth - 10;
            mRows.ForEach(row => UpdateRow(row, iSingleRow));
        }

        void UpdateRow(Tuple<StackPanel, TextBlock, TextBlock?> row)
        {
            bool iSingleRow = mSizeParent.ActualWidth >= mKeyWidth + mValWidth - 10;
            UpdateRow(row, iSingleRow);
        }

        /// <summary>
        /// On one line, a row with a value right-aligns its key against the value column; stacked
        /// rows left-align the key and keep both fixed widths.
        /// </summary>
        void UpdateRow(Tuple<StackPanel, TextBlock, TextBlock?> row, bool iSingleRow)
        {
            if (iSingleRow)
            {
                row.Item1.Orientation = Orientation.Horizontal;
                row.Item2
                    .SetWidth(mKeyWidth)
                    .SetMargin(2, 1, 2, 1)
                    .Set(HorizontalAlignment.Left)
                    ;
                if (row.Item3 != null)
                {
                    row.Item3.SetWidth(mValWidth);
                    row.Item2
                        .SetWidth(mKeyWidth)
                        .Set(HorizontalAlignment.Right)
                        .Set(TextAlignment.Right)
                        ;
                }
            }
            else
            {
                row.Item1.Orientation = Orientation.Vertical;
                row.Item2
                    .SetWidth(mKeyWidth)
                    .SetMargin(1)
                    .Set(HorizontalAlignment.Left)
                    .Set(TextAlignment.Left);
                    ;
                if (row.Item3 != null)
                {
                    row.Item3.SetWidth(mValWidth);
                }
            }
        }

        /// <summary>
        /// Grows f to fRef and returns true only when fRef is strictly larger; equal widths return
        /// false.
        /// </summary>
        static bool Max(double fRef, ref double f)
        {
            if (fRef > f)
            {
                f = fRef;
                return true;
            }
            return false;
        }

        // instance data
        public Brush? CurFgrd;

        FrameworkElement mSizeParent;
        ItemGroup? CurGroup = null;
        /// <summary>
        /// These widths only grow, through Max, and both start at zero.
        /// </summary>
        double mKeyWidth = 0;
        double mValWidth = 0;
    }
}
