/*
 * Draws per-queue counts as one bar split into colored segments sized by each count's share of the
 * positive total, with optional round count markers and a tooltip table, and provides an inline
 * rename editor. For PXWorkQ, SetData stores the tuples, recomputes Max and rebuilds the tooltip,
 * then OnRender draws bars and markers from that stored state. For PXRenameBox, a static list of
 * loaded instances lets Up/Down move focus between them, while a KeyNotify hook turns Enter and
 * Escape into the OK and Cancel events of the focused box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPF = System.Windows;

namespace Dradetor.Controls
{
    /// <summary>
    /// Bar control whose layout is chosen by EFlag bits given at construction; Semantics only
    /// affects how counts are formatted in the tooltip, and is read when the tooltip is rebuilt.
    /// </summary>
    public class PXWorkQ : Border
    {
        public PXWorkQ() : this(EFlag.None) { }
        /// <summary>
        /// Bit values, so flags combine with | and are tested with HasFlag.
        /// </summary>
        public enum EFlag
        {
            None        = 0,
            NoLabel     = 1,
            LabelFirst  = 2,
            ColumnMode  = 4,
            NoBorder    = 8,
            OnlyLabel   = 16
        }

        /// <summary>
        /// Bar-only preset with no markers and no outlines.
        /// </summary>
        public static readonly EFlag BGMode = EFlag.NoLabel | EFlag.NoBorder;

        public ESemantics Semantics;
        public readonly EFlag Flags;
        /// <summary>
        /// Shared by all instances; the static handler below refreshes it, and OnRender reads it on
        /// every draw.
        /// </summary>
        static bool ShowLabelDefault = PX.Env.JobStatusLabel;   
        /// <summary>
        /// Sum of all positive values, used as the denominator for segment widths; 0 means nothing
        /// to draw.
        /// </summary>
        int Max = 0;
        /// <summary>
        /// Marker radius; each marker takes a 2*R = 18 wide slot along the bar.
        /// </summary>
        const double R = 9;

        readonly List<(EQueue Type, int Value, string Label)> Data = new();

        public PXWorkQ(EFlag flags)
        {
            // Only a bare OnlyLabel gets LabelFirst added; OnlyLabel combined with other bits is
            // kept as given.
            if (flags == EFlag.OnlyLabel) flags |= EFlag.LabelFirst;
            Flags = flags;
            SnapsToDevicePixels = UseLayoutRounding = true;
        }

        public void SetData(params (EQueue Type, int Value, string Label)[] data) 
            => SetData((IEnumerable<(EQueue Type, int Value, string Label)>)data);

        /// <summary>
        /// Replaces all data, then refreshes the tooltip and redraws; also gives an unsized control
        /// a default size.
        /// </summary>
        public void SetData(IEnumerable<(EQueue Type, int Value, string Label)> data)
        {
            Data.Clear();
            if (data.IsBlank())
            {
                // A blank input redraws and rebuilds the tooltip only when data was shown before,
                // so repeated empty updates cost nothing.
                if (Max > 0)
                {
                    Max = 0;
                    InvalidateVisual();
                    UpdateTip();
                }
                return;
            }
            // Zero and negative values are kept in Data but add nothing to Max; for example,
            // counts 3, 0 and -2 give Max = 3.
            Max = data.Where(x => x.Value > 0).Sum(x => x.Value);
            Data.AddRange(data);
            UpdateTip();
            bool lbl = ShowLabelDefault && !Flags.HasFlag(EFlag.NoLabel);
            // Explicitly set sizes are kept; only NaN dimensions get 18 (room for markers) or 8.
            if (Height.IsNaN()) Height = lbl ? 18 : 8;
            if (Width.IsNaN()) Width = lbl ? 18 : 8;
            InvalidateVisual();
        }

        public void SetData(params (EQueue Type, int Value)[] data) 
            => SetData(data.Select(x => (x.Type, x.Value, default(string))));

        static readonly System.Collections.Generic.Dictionary<EQueue, Brush> Colors = new() {
            [EQueue.Trash]     = System.Windows.Media.Brushes.DarkGray,
            [EQueue.Default]   = System.Windows.Media.Brushes.White,
            [EQueue.Ready]     = System.Windows.Media.Brushes.LightGray,
            [EQueue.Otray]     = FBrush.SelectionBrush,
            [EQueue.Wait]      = System.Windows.Media.Brushes.Red,
            [EQueue.Err]       = System.Windows.Media.Brushes.Orange,
            [EQueue.Run]       = FBrush.PrgsBgrd,
            [EQueue.RunDim]    = FBrush.PrgsBgrd.WithAlpha(200),
            [EQueue.RunDimmer] = FBrush.PrgsBgrd.WithAlpha(225),
            [EQueue.Warm]      = System.Windows.Media.Brushes.PaleGoldenrod,
            [EQueue.Cold]      = System.Windows.Media.Brushes.Orchid,
            [EQueue.Slow]      = System.Windows.Media.Brushes.Yellow,
            [EQueue.VSlow]     = System.Windows.Media.Brushes.DarkGoldenrod,
            [EQueue.Parts]     = System.Windows.Media.Brushes.CornflowerBlue,
            [EQueue.Done]      = System.Windows.Media.Brushes.DarkGreen,
            [EQueue.Wrn]       = System.Windows.Media.Brushes.White,
            [EQueue.Err]       = System.Windows.Media.Brushes.LightSlateGray,
            [EQueue.External]  = System.Windows.Media.Brushes.Transparent
        };

        readonly static Pen Dark = WPFExtenstions.ToPen(System.Windows.Media.Brushes.Gray, 1, true);
        readonly static Pen Red = WPFExtenstions.ToPen(System.Windows.Media.Brushes.Red, 1, true);

        /// <summary>
        /// Overridden, Data as bars
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Also covers data whose values are all zero or negative.
            if (Data.IsBlank() || Max <= 0) return;
            var iscolumn = Flags.HasFlag(EFlag.ColumnMode);
            // W and x are lengths along the bar axis and y0 is half the cross size; column mode
            // swaps the two axes.
            var W = iscolumn ? ActualHeight : ActualWidth;
            var data = Data.Where(x => x.Value > 0).ToList();
            Pen stroke = null;
            Brush brush = null;
            double x = iscolumn ? ActualHeight : ActualWidth;
            double x0 = 0;
            var y0 = (iscolumn ? ActualWidth : ActualHeight) / 2;
            var dy = y0;

            var cycles = 1;
            var passes = 0;
            bool lbl = ShowLabelDefault && !Flags.HasFlag(EFlag.NoLabel);
            var needborder = !Flags.HasFlag(EFlag.NoBorder);
            // With markers the bar shrinks to 8 thick (dy = 4) and a second cycle draws the
            // markers; one 18 wide slot per entry is taken from the bar length, so with width 100
            // and three entries 46 is left for the segments.
            if (lbl)
            {
                dy = 4;
                cycles = 2;
                x -= data.Count * 2 * R;
                passes++;
                x0 = 4;
                // passes 1 puts each marker after its segment, passes 2 puts it before.
                if (Flags.HasFlag(EFlag.LabelFirst)) passes++;
            }
            var onlylabel = Flags.HasFlag(EFlag.OnlyLabel);
            // With OnlyLabel and more than one entry, a transparent extra marker shows the sum of
            // the positive values.
            if (onlylabel && data.Count > 1)
                data.Add((EQueue.External, data.Sum(x => x.Value), XLator.XL(Str.TotalCount)));
            for (int cycle = 0; cycle < cycles; cycle++)
            {
                double xx = 0;
                for (int ix = 0; ix < data.Count; ix++)
                {
                    var (q, n, _) = data[ix];
                    // Segment share of the available length, for example n = 3, x = 46 and Max =
                    // 10 give w = 13.8.
                    var w = n * x / Max;
                    if (onlylabel) w = 3;
                    brush = GetBrush(q);
                    stroke = Dark;
                    if (q == EQueue.Wrn) stroke = Red;
                    if (!needborder) stroke = null;
                    double x1 = xx;
                    // x1 is where the marker slot begins: after the segment when passes is 1, or
                    // at the current position before xx skips the 18 wide slot when passes is 2.
                    if (passes == 1)
                        x1 = xx + w;
                    else if (passes == 2)
                        xx += 18;
                    if (cycle == 0)
                    {
                        double x11 = xx;
                        double x12 = xx + w;
                        // With markers, each segment is widened by 4 on each side that is not at
                        // the bar's ends, so it reaches under the neighboring marker circles.
                        if (x0 > 0)
                        {
                            if (x11 > 0) x11 -= x0;
                            if (x12 < W - 1e-6) x12 += x0;
                        }
                        DrawBar(x11, x12);
                    }
                    else 
                        DrawMarker(q, n, x1 + R);
                    xx += w; 
                    if (passes == 1) xx += 18;
                }
            }

            // Uses the brush and stroke set by the loop just before the call; bars are skipped
            // entirely in OnlyLabel mode.
            void DrawBar(double x0, double x1)
            {
                if (onlylabel) return;
                var a0 = y0 - dy;
                var a1 = y0 + dy;

                if (iscolumn)
                {
                    BA.Swap(ref x0, ref a0);
                    BA.Swap(ref x1, ref a1);
                }
                dc.DrawRectangle(brush, stroke, new System.Windows.Rect(new System.Windows.Point(x0, a0), new System.Windows.Point(x1, a1)));
            }
            // Circle of radius R placed at y = R from the top, with the count centered in it at
            // font size R.
            void DrawMarker(EQueue q, int value, double x)
            {
                double y = R;
                if (iscolumn) BA.Swap(ref x, ref y);
                var p = new Point(x, y);
                dc.DrawEllipse(brush, q == EQueue.Wrn ? Red : Dark, p, R, R);
                // Black text on bright fills and white otherwise; Wrn always uses red text with a
                // red outline.
                var txtcolor = brush.IsBright() == true ? "Black" : "White";
                if (q == EQueue.Wrn) txtcolor = "Red";
                var head = UI.MakeFormattedText(value.ToString(), Theme.EFont.Data, txtcolor + ",SemiBold", R);
                p.Offset(-head.Width / 2, -head.Height / 2);
                dc.DrawText(head, p);
            }
        }
        /// <summary>
        /// Rebuilds the tooltip from Data: a Standby text when there is no data, otherwise a
        /// three-column grid with the label, color box and count, plus a total row.
        /// </summary>
        void UpdateTip()
        {
            object tip = null;
            var conv = UI.GetConverter(Semantics);

            if (Data.IsBlank())
                tip = Markdown.Render(XLator.XL(Str.Standby));
            else 
            {
                var grid = new Grid().AddCells(3, 1);
                int total = 0;

                Data.ForEach(x => {
                    if (x.Value > 0)
                    {
                        // Wrn counts get their own row but are left out of the total.
                        if (x.Type != EQueue.Wrn) total += x.Value;
                        AddRow(grid, x.Type, x.Value, GetBrush(x.Type), x.Label);
                    }
                });
                // Total row has no brush, so it gets no color box and is drawn in SemiBold.
                AddRow(grid, Str.TotalCount, total, null);
                tip = grid;
            }
            this.SetTooltip(tip);
            
            // When no label string is given, the enum value is translated; the count is passed
            // through the Semantics converter when there is one.
            void AddRow(Grid grid, Enum val, int cnt, Brush brush, string str = null)
            {
                if (str == null) str = XLator.XL(val);
                int row = grid.AddRow();
                if (brush != null)
                {
                    var pen = System.Windows.Media.Brushes.Gray;
                    if (val is EQueue q && q == EQueue.Wrn) pen = System.Windows.Media.Brushes.Red;
                    var box = new System.Windows.Shapes.Rectangle {
                        Width = 10,
                        Fill = brush,
                        Stroke = pen,
                    }
                    .SetMargin(6, 3)
                    .Set(WPF.VerticalAlignment.Stretch);
                    grid.Add(box, row, 1);
                }
                string val2;
                if (conv != null) 
                    val2 = conv.Convert(cnt, null, null)?.ToString() ?? "";
                else
                    val2 = cnt.ToString();
                var tb1 = UI.MakeTextBlock(val2).Set(WPF.VerticalAlignment.Center).Set(WPF.HorizontalAlignment.Left);
                var tb2 = UI.MakeTextBlock(str).Set(WPF.VerticalAlignment.Center).Set(WPF.HorizontalAlignment.Right);
                if (brush == null) { tb1.SetWeight(FontWeights.SemiBold); tb2.SetWeight(FontWeights.SemiBold); }
                grid.Add(tb2, row, 0);
                grid.Add(tb1, row, 2);
            }
        }

        /// <summary>
        /// Types without an entry in Colors fall back to LightGray.
        /// </summary>
        Brush GetBrush(EQueue q)
        {
            EQueue index = q-0;
            if (!Colors.TryGetValue(index, out var color)) 
                return System.Windows.Media.Brushes.LightGray;
            return color;
        }

        /// <summary>
        /// Only JobLabel changes are handled; the new default is used on later renders, while sizes
        /// already given by SetData stay as they are.
        /// </summary>
        private static void OnFactoryDataChanged(EFactoryData data, object a, object val)
        {
            if (data != EFactoryData.JobLabel) return;
            ShowLabelDefault = PX.Env.JobStatusLabel;
        }

        /// <summary>
        /// Static field initializers have run by now, so Colors is filled before its brushes are
        /// frozen.
        /// </summary>
        static PXWorkQ()
        {
            Colors.Values.ForEach(x => x.Freeze());
            PX.FactoryDataChanged += OnFactoryDataChanged;
        }
    }

    /// <summary>
    /// Rename editor made of a text box limited to 64 characters, with ✓ and ✗ buttons that raise
    /// OKClicked and CancelClicked; it has no closing logic of its own.
    /// </summary>
    public class PXRenameBox : Border
    {
        readonly PXPromptBox TextBox;

        public PXRenameBox(string text)
        {
            var main = new DockPanel();
            BorderBrush = FBrush.CtrlBorder;
            BorderThickness = Geo.Thk(1);
            Child = main;
            var ok = new Button() { Content = '✓', Background = System.Windows.Media.Brushes.Transparent, 
                Padding = Geo.Thk(1, 0), BorderThickness = Geo.Thk(0) };
            var no = new Button() { Content = '✗', Background = System.Windows.Media.Brushes.Transparent, 
                Padding = Geo.Thk(1, 0), BorderThickness = Geo.Thk(0) };
            TextBox = new PXPromptBox
            {
                MaxLength = 64,
                BorderThickness = Geo.Thk(1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = Geo.Thk(1,0,1,0)
            };
            Text = text;
            main.Add(no, System.Windows.Controls.Dock.Right);
            main.Add(ok, System.Windows.Controls.Dock.Right);
            main.Add(TextBox, System.Windows.Controls.Dock.Left);
            this.StdTipDuration();
            ok.PreviewMouseLeftButtonUp += (a,b) => OKClicked?.Invoke(this, EventArgs.Empty); 
            no.PreviewMouseLeftButtonUp += (a,b) => CancelClicked?.Invoke(this, EventArgs.Empty); 

            // Count taken at construction; after load, focus goes to that index, wrapped by
            // SetFocus, 100 ms later.
            int cnt = sActive.Count;
            Loaded += (a, b) => {
                // Guards against a second Loaded event adding the box twice or hooking Unloaded
                // again.
                if (!sActive.Contains(this)) {
                    sActive.Add(this);
                    Unloaded += OnUnloaded;
                    Act.Delay(() => SetFocus(cnt, 0), 100);
                }
            };
        }

        public event EventHandler OKClicked;
        public event EventHandler CancelClicked;

        public string Text { get { return TextBox.Text; } set { TextBox.Text = value; } }

        /// <summary>
        /// Moves focus to the next box while the leaving box is still listed, so its index is
        /// valid; for example, row 2 of 3 wraps to row 0.
        /// </summary>
        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var edit = sender as PXRenameBox;
            var row = sActive.IndexOf(edit);
            SetFocus(row, 1);
            // The dim command is issued only if the box was actually in the list.
            if (sActive.Remove(edit)) PX.IssueCmd(ECmd.DimUntilNextFrame);
        }

        protected override void OnPreviewKeyUp(System.Windows.Input.KeyEventArgs e)
        {
            // Up moves to the next index and Down to the previous one, both wrapping; the key is
            // marked handled only if focus was set.
            if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
                e.Handled = SetFocus(sActive.IndexOf(this), e.Key == System.Windows.Input.Key.Up ? 1 : -1);
            base.OnPreviewKeyUp(e);
        }

        /// <summary>
        /// Hook for Enter and Escape; it returns false, leaving the key alone, unless the focused
        /// element is the text box of an active editor.
        /// </summary>
        static bool KeyWatch(System.Windows.Input.Key key)
        {
            if (sActive.Count == 0) return false;

            switch (key)
            {
                case System.Windows.Input.Key.Enter: 
                case System.Windows.Input.Key.Escape: 
                    break;
                default: return false;
            }

            var fe = sActive.FirstOrDefault(x => x.TextBox == System.Windows.Input.Keyboard.FocusedElement);
            if (fe == null) return false;
            switch (key)
            {
                case System.Windows.Input.Key.Enter:
                    fe.OKClicked?.Invoke(fe, EventArgs.Empty);
                    break;
                case System.Windows.Input.Key.Escape:
                    fe.CancelClicked?.Invoke(fe, EventArgs.Empty);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Focuses the box at (at + offset), wrapped with modulo; adding Count first keeps at = 0,
        /// offset = -1 non-negative, so with 3 boxes it gives index 2.
        /// </summary>
        static bool SetFocus(int at, int offset)
        {
            try
            {
                KeyNotify.StopListening(KeyWatch);
                if (sActive.Count == 0) return false;
                var fe = sActive[(at + sActive.Count + offset) % sActive.Count];
                System.Windows.Input.Keyboard.Focus(fe.TextBox);
                // Places the caret after the last character.
                fe.TextBox.CaretIndex = fe.Text.Length;
                return true;
            }
            finally
            {
                // Runs on every path, including the early return, so KeyWatch is registered again
                // after each call.
                KeyNotify.Listen(KeyNotify.EClient.CurrentOperation, KeyWatch);
            }
        }
        /// <summary>
        /// Loaded editors in load order; it is shared across instances and holds them until they
        /// unload.
        /// </summary>
        static List<PXRenameBox> sActive = new();
    }
   
}
