/*
 * Shows a small monitor window with a strip of queued work counts at the top and, when agents are
 * in use, one line graph per agent of completed work over a selectable recent period. The static
 * `It` holds the single open window; `Run` creates it on demand and the `Closing` handler clears
 * it. A five-second timer calls `Refresh`, which updates the `TaskQ` strip from database counts
 * and replots every `Graph` from `Program.GatherStats`. The task filter and duration are static,
 * so a reopened window keeps the last choices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dradetor.Controls;
using Dradetor.Engine;

namespace Dradetor;

class AgentMonitor : PXWindow
{
  TaskQ mProgress;
  TextBlock mMax, mTotal;
  static AgentMonitor It;
  DispatcherTimer mTimer = new() { Interval = TimeSpan.FromSeconds(5) };
  List<Graph> mGraphs = new();
  readonly string[] sTasks = [ XLator.XL(Str.All), XLator.XL(Dradetor.Net.EWork.Import), XLator.XL(Dradetor.Net.EWork.Bend),
    XLator.XL(Dradetor.Net.EWork.Cut), XLator.XL(Dradetor.Net.EWork.Nest) ];
  static int mnFilter = 0;
  static int mDuration = 5;

  static readonly Pen Dark = Brushes.Gray.ToPen(0.7), Light = Brushes.DarkGray.ToPen(0.5), Stroke = Brushes.Blue.ToPen(1);
  static readonly Dictionary<Dradetor.Net.EWork, Brush> Colors = new() {
    [Dradetor.Net.EWork.Import] = Brushes.Gray,
    [Dradetor.Net.EWork.Bend] = Brushes.DarkGoldenrod,
    [Dradetor.Net.EWork.Cut] = Brushes.Yellow, [Dradetor.Net.EWork.Nest] = Brushes.Orchid
  };
 
  public AgentMonitor()
  {
    // Set before anything else so `Run` can reach the instance it just created through `It`.
    It = this;
    // With the plain window flags closing really closes, so Run must create a new instance.
    Init(null, WinFlags);
    MinWidth = 300; MinHeight = 100;

    var prog = mProgress = new TaskQ().SetMargin(5, 10);
    Panel.Add(prog, Dock.Top);
    if (Program.UsingAgents) MakeAgentUI();

    Loaded += (a, d) =>
    {
      // Places the window 10 px from the right and 15 px from the bottom edge of the screen, then
      // stores that rectangle in `PX.RCMain`.
      var sz = WPFExtensions.Measure(this);
      Left = PX.ScreenWidth - (sz.Width + 10);
      Top = PX.ScreenHeight - (sz.Height + 15);
      PX.RCMain = new(new(Left, Top), sz);
    };

    Closing += (a, d) =>
    {
      // Stops the timer and clears `It`, so the next `Run` builds a new window instead of reusing
      // a closed one.
      mTimer.IsEnabled = false;
      It = null;
    };

    mTimer.Tick += (a, d) =>
    {
      Refresh();
    };
    mTimer.IsEnabled = true;
  }

  public static void Run(bool show = true)
  {
    // With `show` false the window is closed if open; otherwise an existing window is reused and
    // brought back to normal size and front before an immediate refresh.
    if (!show)
    {
      It?.Close();
      return;
    }
    if (It == null) new AgentMonitor();
    It.Show();
    It.Activate();
    It.Visibility = Visibility.Visible;
    It.WindowState = WindowState.Normal;
    It.Refresh();
  }

  void MakeAgentUI()
  {
    // Lays graphs out at most three per row: 7 agents give (7-1)/3+1 = 3 rows of 3 columns, and 2
    // agents give 1 row of 2 columns.
    var grid = new UniformGrid { Rows = (PX.AgentCount-1) / 3 + 1, Columns = Math.Min(PX.AgentCount, 3) };
    for (var i = 0; i < PX.AgentCount; i++)
    {
      var g = new Graph().SetMargin(8d);
      mGraphs.Add(g);
      grid.Children.Add(g);
    }

    var panel = new DockPanel { LastChildFill = true }.Set(HorizontalAlignment.Stretch);
    var left = new StackPanel { Orientation = Orientation.Horizontal }.SetMargin(5, 0);
    // The task link starts from the static `mnFilter`, which indexes both `sTasks` and each stats
    // item's `Counts`, so index 0 is the all-tasks count.
    var linkTask = new PXLink(sTasks[mnFilter]);
    left.Add(new TextBlock(linkTask).SetFont(Theme.EFont.Small));
    left.Add(UI.MakeTextBlock(" " + XLator.XL(Str.In).ToLower() + " "));

    var linkDuration = new PXLink(mDuration.ToString() + "m");
    left.Add(new TextBlock(linkDuration).SetFont(Theme.EFont.Small).Set(HorizontalAlignment.Right));
    left.Add(mTotal = UI.MakeTextBlock(": 0"));

    panel.Add(left, Dock.Left);
    mMax = UI.MakeTextBlock("", Theme.EFont.Tiny).SetMargin(0, 0, 6, -6).Set(
      HorizontalAlignment.Right).Set(VerticalAlignment.Bottom);
    panel.Add(mMax, Dock.Right);
    mTotal.SetWeight(FontWeights.SemiBold);

    Panel.Add(panel, Dock.Top);
    Panel.Add(grid, Dock.Top);

    linkTask.Click += (a, d) =>
    {
      // A negative choice means the picker was dismissed, leaving the filter unchanged.
      var ch = UI.PickOne(sTasks, mnFilter, false, this);
      if (ch < 0) return;
      mnFilter = ch;
      linkTask.SetText(sTasks[ch]);
      Refresh();
    };

    linkDuration.Click += (a, d) =>
    {
      var durs = new[] { 5, 15, 30, 60 };
      // The current duration is preselected by its position in the fixed list of 5, 15, 30 and 60
      // minutes.
      var ch = UI.PickOne(durs.Select(x => x.ToString() + "m"), durs.IndexOf(mDuration), false, this);
      if (ch < 0) return;
      mDuration = durs[ch];
      linkDuration.SetText(mDuration.ToString() + "m");
      Refresh();
    };
  }
 
  void Refresh()
  {
    if (!IsVisible || mProgress == null) return; // mini window
    mProgress.Refresh(); // always
    if (!Program.UsingAgents) return;

    // For the default 5 minutes, `sec` is 300 and `n` is 10; `n` is also used below as the gap
    // threshold in seconds.
    var sec = mDuration * 60; // seconds to graph
    var n = sec / 30;   // data points
    var dt = DateTime.Now.AddSeconds(-sec);
    var (stats, live) = Program.GatherStats(dt, n);

    // update live events
    var evs = mGraphs.Select(x => Event.Nil).ToArray();
    live.ForEach(x => evs[x.Agent] = x);
    mGraphs.For(i => mGraphs[i].SetLive(evs[i]));

    // With no stats, graphs keep their previous plots and the total keeps its previous text.
    if (stats.Count == 0) return;

    // The y-scale rounds the busiest point up to a multiple of 10, minimum 10: a peak of 23 gives
    // ceil(2.3)*10 = 30.
    int sec1 = sec, max1 = (int)Math.Ceiling(Math.Max(10, stats.Max(x => x.Counts[mnFilter])) / 10d) * 10;
    mMax.Text = max1.ToString();

    int total = 0;
    foreach (var group in stats.GroupBy(x => x.Agent))
    {
      var pts = new List<(int sec, int n)>();
      var lastSec = -1;
      foreach (var item in group)
      {
        var n1 = item.Counts[mnFilter];
        total += n1;
        // X values are seconds since the window start `dt`, so each plot runs from 0 to `sec1`.
        var sec1a = (int)(item.TS - dt).TotalSeconds;
        // A gap of at least 2*n seconds between samples (20 s for 5 minutes) adds zero points 2 s
        // after the last sample and 2 s before this one, so the line drops to the baseline instead
        // of bridging the idle time.
        if (lastSec >= 0 && sec1a - lastSec >= 2 * n)
        {
          pts.Add((lastSec + 2, 0));
          pts.Add((sec1a - 2, 0));
        }
        else if (lastSec < 0 && sec1a >= n)
          pts.Add((sec1a - 2, 0));
        lastSec = sec1a;
        pts.Add((sec1a, n1));
      }

      if (pts.Count > 1)
      {
        var (x,_) = pts.Last();
        // Extends the line to the right edge: a last sample at least `n` seconds before the end
        // first drops to zero 2 s later, then runs along zero to `sec1`.
        if (x < sec1)
        {
          if (x <= sec1 - n)
            pts.Add((x + 2, 0));
          pts.Add((sec1, 0));
        }
      }
      mGraphs[group.Key].Plot(pts, sec1, max1);
    }
    mTotal.Text = $": {total}";
  }

  /// <summary>
  /// One agent's plot: a 10 px grid, the frozen line geometry from `Plot`, and a coloured dot while
  /// the agent has live work.
  /// </summary>
  class Graph : Border
  {
    Event mLive = Event.Nil;
    public Graph()
    {
      SnapsToDevicePixels = UseLayoutRounding = true;
      Width = PX.AgentCount == 1 ? 250 : 150;
      Height = 100;
      Background = Brushes.White;
    }

    Geometry mG;
    /// <summary>
    /// `pts` must be non-empty because the first point starts the figure unchecked; later points
    /// whose x falls outside the graph width are skipped.
    /// </summary>
    public void Plot(List<(int, int)> pts, int xMax, int yMax)
    {
      StreamGeometry sg = new();
      using (StreamGeometryContext ctx = sg.Open())
      {
        var pt = ToGraphPoint(pts[0],xMax,yMax);
        ctx.BeginFigure(pt, false, false);
        for (int i = 1; i < pts.Count; i++)
        {
          pt = ToGraphPoint(pts[i], xMax, yMax);
          if (pt.X < 0.1 || pt.X > Width+0.1) continue;
          ctx.LineTo(pt, true, true);
        }
      }
      mG = sg;
      // Freezing makes the geometry read-only, so repeated `OnRender` calls can draw it as it is.
      mG.Freeze();
      InvalidateVisual();
    }

    public void SetLive(Event ev)
    {
      // Repaints only when the live work id changes; the tooltip is handled on every call.
      if (mLive.WId != ev.WId)
      {
        mLive = ev;
        InvalidateVisual();
      }
      if (mLive.IsNil) { ToolTip = null;  return; }
      // An open tooltip is rebuilt at once so its duration stays current; otherwise a placeholder
      // is set and the text is built only when the tooltip opens.
      if (ToolTip is FrameworkElement tip && tip.IsVisible)
        UpdateTip();
      else
      {
        // Removing before adding keeps at most one `OnToolTipOpening` subscription however often
        // this runs.
        ToolTipOpening -= OnToolTipOpening;
        ToolTip = "*";
        ToolTipOpening += OnToolTipOpening; // for perf
      }
    }

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);

      var w = Width; var h = Height;
      // Lines fall every 10 px, with every fifth one darker; horizontal lines stop once x passes
      // the height in tens of pixels.
      for (var x = 0; x <= w / 10; x++)
      {
        var p = x % 5 == 0 ? Dark : Light;
        dc.DrawLine(p, new(x*10, 0), new(x*10, h));
        if (x > h / 10) continue;
        dc.DrawLine(p, new(0, x*10), new(w, x*10));
      }

      if (mG != null) dc.DrawGeometry(null, Stroke, mG);

      if (!mLive.IsNil)
      {
        // Actions without an entry in `Colors` fall back to gray.
        var fill = Colors.TryGetValue(mLive.Action, out var br) ? br : Brushes.Gray;
        var pt = new Point(ActualWidth - 12, 12);
        dc.DrawEllipse(fill, Stroke, pt, 6, 6);
      }
    }
    void UpdateTip()
    {
      // Unsubscribing means later openings reuse the built tooltip until `SetLive` reinstalls the
      // placeholder.
      ToolTipOpening -= OnToolTipOpening;
      var tt = $"{XLator.XL(Str.Action)}|*{XLator.XL(mLive.Action)}*\n{XLator.XL(Str.Item)}|*{mLive.ItemName}*\n" +
               $"{XLator.XL(Str.Duration)}|*{(DateTime.Now - mLive.Start).XL()}*";
      this.SetTooltip(tt);
    }
    void OnToolTipOpening(object sender, ToolTipEventArgs e)
    {
      UpdateTip();
    }

    Point ToGraphPoint((int x, int y) pt, int xMax, int yMax)
    {
      // Maps seconds and counts to pixels with y inverted: with xMax 300, width 150, yMax 30 and
      // height 100, point (150, 15) becomes (75, 50).
      var x = pt.x * Width / xMax;
      double y = pt.y / (double)yMax;
      y = (1 - y) * Height;
      return new(x, y);
    }
  } // Graph

  /// <summary>
  /// A 5 px bar of pending work per state, with a round badge showing the total; `Pending`, `Max`
  /// and the stopwatch are static, so they are shared by every instance.
  /// </summary>
  class TaskQ : Border
  {
    List<(S, int)> Data = new();
    static int Pending = 0, Max = 0;
    static Stopwatch mStopwatch = new();
    static string mElapsed = null;

    // all queues, in order from low to high
    static readonly S[] Qs = Enum.GetValues(typeof(S)).Cast<S>().Where(s => s.IsMQueue() || s.IsWorking()).ToArray();
    static readonly Brush Working = Brushes.LightGreen;

    public TaskQ()
    {
      HorizontalAlignment = HorizontalAlignment.Stretch; Height = 5;
      Background = Brushes.Transparent;
      ToolTip = XLator.XL(Str.TasksQ);
      Refresh();
    }

    public void Refresh()
    {
      // Documents count only if modified within the last seven days.
      var last = BConverters.DTToTS(DateTime.Today.AddDays(-7));

      // Works count only while they still belong to an existing job item.
      var proc = DataUtil.ToBags(DB.Query("SELECT StateID, Count(*) AS Cnt FROM Works WHERE StateID IN ({0},{1}) AND EXISTS " +
        "(SELECT TOP 1 JobID FROM JobItems WHERE Works.JobItem=JobItems.ID) GROUP BY StateID ORDER BY StateID DESC",
        S.Ready, S.Queued));

      var lst = DataUtil.ToBags(DB.Query("SELECT StateID, Count(*) AS Cnt FROM Documents WHERE StateID IN ({0}) AND " +
            "TSModified>{1} GROUP BY StateID ORDER BY StateID DESC", Qs, last));
      lst.AddRange(proc);      
      Data.Clear();
      if (lst.IsBlank())
      {
        // When nothing is pending the scale resets, and the tooltip records how long the last busy
        // period lasted.
        if (Max > 0) { Max = Pending = 0; InvalidateVisual(); UpdateTip(); }
        return;
      }
      var max = Max;
      var pen = lst.Sum(x => x.GetN("Cnt"));
      // The scale jumps to the new count when pending grows; otherwise it holds at the larger of
      // the old scale, the last count and 10. For example, going from 0 to 5 sets `Max` 5, then
      // dropping to 3 sets `Max` 10.
      if (pen > Pending) Max = pen;
      else Max = Math.Max(10, Math.Max(Max, Pending));
      Pending = pen;
      Data.AddRange(lst.Select(bag => (bag.Get<S>("StateID"), bag.GetN("Cnt"))));
      // The stopwatch times the period since the scale last changed and is read once the queue
      // empties.
      if (!mStopwatch.IsRunning || max != Max) { mStopwatch.Restart(); mElapsed = null; }
      UpdateTip();
      InvalidateVisual();
    }

    Brush GetBrush(S s)
    {
      if (s.IsWorking()) return Working;
      // Queue states are mapped to work kinds by offset from 1001; Ready is forced to Nest, and
      // unmapped kinds fall back to gray.
      var w = (Dradetor.Net.EWork)((short)s - 1001);
      if (s == S.Ready) w = Dradetor.Net.EWork.Nest;
      return Colors.GetValueOrDefault(w) ?? Brushes.Gray;
    }
    protected override void OnRender(DrawingContext dc)
    {
      if (Data.IsBlank() || Max <= 0) { DrawLabel(dc, Brushes.Green); return; }
      Brush fill = null;
      if (Data.Count > 0)
      {
        double x = ActualWidth - 4;
        // Segments are drawn right to left from 4 px inside the right edge, each n/Max of the
        // width; `fill` takes the brush of the last `Data` entry, which then colours the badge.
        for (var i = Data.Count - 1; i >= 0; i--) // reverse
        {
          var (st,n) = Data[i];
          var xLeft = x - n * ActualWidth / Max;
          var br = GetBrush(st);
          fill ??= br;
          // The rectangle spans y -4 to 4 and so reaches above the 5 px control.
          dc.DrawRectangle(br, null, new(new(x, -4), new Point(xLeft, 4)));
          x = xLeft;
        }
        // One outline surrounds all the segments together.
        dc.DrawRectangle(null, Dark, new(new(ActualWidth - 4, -4), new Point(x, 4)));
      }
      DrawLabel(dc, fill);
      base.OnRender(dc);
    }
    void DrawLabel(DrawingContext dc, Brush fill)
    {
      fill ??= Brushes.Green;
      Point loc = new(ActualWidth - 11, 0);
      dc.DrawEllipse(fill, Dark, loc, 11, 11);
      // Shows the pending count, or a check mark when nothing is pending.
      var str = Pending > 0 ? Pending.ToString() : "✔";
      // Picks black text on bright fills and white text otherwise.
      var fg = (fill.IsBright() == true) ? "Black" : "White";
      var ft = UI.MakeFormattedText(str, Theme.EFont.Tiny, fg + ",Bold");
      loc.Offset(-ft.Width / 2, -ft.Height / 2);
      dc.DrawText(ft, loc);
    }
    void UpdateTip()
    {
      object o = null;
      if (Data.IsBlank())
      {
        var str = XLator.XL(Str.TasksQ);
        // Takes the elapsed time only once, on the first call after the queue empties, so later
        // tooltips keep showing the same value.
        if (mStopwatch.IsRunning) { mElapsed = mStopwatch.Elapsed.XL(); mStopwatch.Stop(); }
        if (!mElapsed.IsBlank())
          str += $"\n{XLator.XL(Str.Since)}|*{mElapsed}*";
        o = Markdown.Render(str, Theme.EFont.Tiny);
      }
      else
      {
        var g = new Grid();
        // The three columns are count, colour swatch and state name.
        g.AddCells(3, 0);
        int sum = 0;
        Data.ForEach(x =>
        {
          sum += x.Item2;
          AddRow(g, XLator.XL(x.Item1), x.Item2, GetBrush(x.Item1));
        });
        // The total row has no swatch, which `AddRow` uses to make it bold.
        AddRow(g, XLator.XL(Str.Total), sum, null);
        o = g;
      }
      this.SetTooltip(o);

    }
    void AddRow(Grid grid, string str, int cnt, Brush brush)
    {
      var row = grid.AddRow();
      TextBlock tb;
      if (brush != null)
      {
        var rect = new Rectangle { Width = 10, Fill = brush, Stroke = Brushes.Gray };
        rect.SetMargin(6, 3).Set(VerticalAlignment.Stretch);
        grid.Add(rect, row, 1);
      }
      tb = UI.MakeTextBlock(cnt.ToString(), Theme.EFont.Tiny).Set(VerticalAlignment.Center).Set(HorizontalAlignment.Right);
      var tb2 = UI.MakeTextBlock(str, Theme.EFont.Tiny).Set(VerticalAlignment.Center).Set(HorizontalAlignment.Left);
      if (brush == null) { tb.SetWeight(FontWeights.SemiBold); tb2.SetWeight(FontWeights.SemiBold); }
      grid.Add(tb, row, 0);
      grid.Add(tb2, row, 2);
    }
  } // TaskQ
} // AgentMonitor
