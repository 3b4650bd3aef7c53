/*
 * A WPF canvas that draws a routing diagram. Each station node becomes a stack panel holding an
 * icon and a caption, placed on a grid by GetP, and each enabled route becomes a filled band drawn
 * behind the stations. SelectedRoute indexes into mRoutes.All, and setting it calls Refresh.
 * Refresh enables the routes of the first set, redraws everything, and for a selection above zero
 * disables all routes and overlays the selected set in the highlight colour. Clicks, double-clicks
 * and tooltip openings on stations are passed to EventFired together with the station ID.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using static Dradetor.WPFExtensions;
using Dradetor.Core.Shared;
using Dradetor.Core.DB;

namespace Dradetor
{
  public class RoutingUI : Canvas, IVElement
  {
    public enum EEvent { StnTipOpening, StnClicked, StnDoubleClicked, StnHover }
    public event Func<RoutingUI.EEvent, string, bool>? EventFired;

    private Routing mRoutes;
    /// <summary>
    /// Route bands are 2*RY = 5 units thick: p-PY and p+PY lie RY below and above a point.
    /// </summary>
    private const double RX = 5.0; //horizontal radius
    private const double RY = 2.5; //vertical radius
    private static Brush sRouteBrush = Dradetor.PX.Clr(160, 160, 168).ToBrush(true);
    private static Brush sSelectedRoute = Dradetor.PX.Clr(25, 146, 186).ToBrush(true);
    /// <summary>
    /// -1 means no route is selected.
    /// </summary>
    private int mnSelected = -1;
    private Vector PY = new Vector(0, -RY);
    private Vector PX = new Vector(RX, 0);
    private Size SRad = new Size(15.0, 7.5);
    private Size LRad = new Size(25.0, 12.5);   //large arc radius
    private Vector LRX = new Vector(20, 0);
    private Vector LRY = new Vector(0, -10);
    /// <summary>
    /// The constructor replaces this with (40,40).
    /// </summary>
    private Point PtAnchor = new Point(0, 0);   //top-left point of display outline
    public RoutingUI(Routing routes)
    {
      ClipToBounds = true;
      PtAnchor = new Point(40, 40);
      SetRoute(routes);
      Focusable = false;
      Background = Brushes.Transparent;//this is imp so that hit test is visible
      // Inspectors are closed on unload only while the current Glob is a MachineGlob.
      Unloaded += (a, b) => { if (Glob.Current is MachineGlob) KillInspectors(); };
    }
    public void SetRoute(Routing routes)
    {
      mRoutes = routes;
      // Resetting the selection also triggers Refresh, so assigning a new Routing always redraws.
      SelectedRoute = -1;
    }
    public int Count { get { return mRoutes.All.Count; } }
    public int SelectedRoute
    {
      get { return mnSelected; }
      set
      {
        var rts = mRoutes.All;
        // An index at or past Count is ignored and leaves the selection as it was; any negative
        // index becomes -1.
        if (value >= rts.Count)
          return;
        if (value < 0)
          mnSelected = -1;//no selection
        else
          mnSelected = value;
        Refresh();
      }
    }
    public void Refresh()
    {
      var rts = mRoutes.All;
      var routes = mRoutes.Routes;
      if (rts.Count > 0)
        rts[0].ForEach(n => routes[n].Enabled = true);
      Draw();
      // Index 0 behaves like no selection here; only later sets get the highlight overlay.
      if (mnSelected > 0)
      {
        routes.ForEach(n => n.Enabled = false);
        rts[mnSelected].ForEach(n =>
        {
          var r = routes[n];
          r.Enabled = true;
          AddRoute(r, true);
        });
      }
    }
    /// <summary>
    /// Rebuilds every child from scratch. For example, a node at grid (2,1) is centred on
    /// (160,130). The icon is centred vertically on that point and the whole panel horizontally.
    /// </summary>
    private void Draw()
    {
      Children.Clear();
      var routes = mRoutes.Routes;
      var family = new FontFamily("Dosis");
      double ymax = 0;
      double xmax = 0;
      foreach (var n in mRoutes.Nodes)
      {
        var stn = n.Stn;
        if (stn == null)
          continue;
        var p = GetP(n.Pos.X, n.Pos.Y);
        xmax = Math.Max(xmax, p.X);
        var panel = new StackPanel { Tag = stn };
        double cx = 0, cy = 0;
        Size sz = Size.Empty;
        var bmp = UI.GetDradetorImage("icons/misc/" + stn.Image);
        var img = bmp.ToImage();
        if (img != null)
        {
          img.Tag = stn;
          // A caption without '|' is a single line, so a negative bottom margin of 16 pulls it up
          // under the icon; '|' is turned into a line break below.
          if (!stn.Name.Contains('|'))
            img.Margin = new Thickness(0, 0, 0, -16);
          // Stations that are not connected are shown greyed out and blurred.
          if (n.Connected == false)
          {
            img.Source = bmp.ToGrayScale();
            img.Effect = new BlurEffect() { Radius = 3.0 };
          }
          sz = img.Measure(false);
          panel.Children.Add(img);
        }
        cy = p.Y - sz.Height / 2;
        var txt = new TextBlock
        {
          Text = stn.Name.Replace("|", "\n"), VerticalAlignment = VerticalAlignment.Top,
          HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
          FontFamily = family, FontWeight = FontWeights.Normal, FontSize = 12.0,
        };
        if (bmp != null)
        {
          // Captions wrap at four times the icon width.
          txt.MaxWidth = 4 * bmp.Width;
          txt.TextWrapping = TextWrapping.Wrap;
        }
        panel.Children.Add(txt);
        sz = panel.Measure(false);
        cx = p.X - sz.Width / 2;
        this.Add(panel, cx, cy);
        var click = new MouseClick(panel, OnSingleClick, OnDoubleClick);
        panel.ToolTip = stn.Name;
        // Inbox and Outbox get a fixed translated tooltip and never raise StnTipOpening.
        if (stn.ID == "Inbox" || stn.ID == "Outbox")
          panel.ToolTip = XLator.XL(stn.ID == "Inbox" ? Str._inbox : Str._outbox);
        else
         panel.ToolTipOpening += OnStnToolTipOpening;
        if (ymax < cy)
          ymax = cy;
      }
      // ymax holds the lowest panel top, so 50 is added to leave room for that panel.
      MinHeight = ymax + PtAnchor.Y  + 50;
      MinWidth = xmax + PtAnchor.X;
      // Routes are drawn only when at least one Machine exists.
      if (Machine.All.Count > 0)
        foreach (var r in routes)
          if (r.Enabled)
            AddRoute(r);
    }
    private void OnStnToolTipOpening(object sender, ToolTipEventArgs e)
    {
      // ToolTipSrc is cleared before the event is raised. A true result from the handler marks the
      // event handled, which stops the default tooltip from opening.
      Glob.ToolTipSrc = null;
      if ((sender as FrameworkElement)?.Tag is not Routing.Station)
        return;
      if (EventFired?.Invoke(EEvent.StnTipOpening, (sender as FrameworkElement)?.Tag?.As<Routing.Station>().ID) == true)
        e.Handled = true;
    }
    private void OnSingleClick(FrameworkElement elem)
    {
      Glob.ToolTipSrc = null;
      if (elem.Tag is not Routing.Station)
        return;
      EventFired?.Invoke(EEvent.StnClicked, elem.Tag.As<Routing.Station>().ID);
    }
    private void OnDoubleClick(FrameworkElement elem)
    {
      if (elem.Tag is not Routing.Station)
        return;
      EventFired?.Invoke(EEvent.StnDoubleClicked, elem.Tag.As<Routing.Station>().ID);
    }
    private void AddRoute(Routing.Route r, bool iSelected = false)
    {
      // Form 1 uses p[0] and p[1]; forms 2 and 3 use four points.
      var p = r.A.Select(a => GetP(a.X, a.Y)).ToArray();
      var geometry = new StreamGeometry();
      using (StreamGeometryContext ctx = geometry.Open())
      {
        switch (r.Form)
        {
          // A straight band: down and up RY at p[0], across to p[1], then closing. The outline is
          // never stroked, only filled.
          case 1: //line
            ctx.BeginFigure(p[0] - PY, isFilled: true, isClosed: true);
            ctx.LineTo(p[0] + PY, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[1] + PY, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[1] - PY, isStroked: false, isSmoothJoin: true);
            break;
          // Traces one side of the band from p[0] to p[3] with arcs at the turns near p[1] and
          // p[2], then returns along the other side to close it. Forward, the large radius comes
          // first and the small one second.
          case 2: //RCCCCCR
            ctx.BeginFigure(p[0] - PY, isFilled: true, isClosed: true);
            ctx.LineTo(p[0] + PY, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[1] - LRX + PY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[1] + PX - LRY, LRad, 0, isLargeArc: false, SweepDirection.Clockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[2] + PX + LRY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[2] + LRX + PY, SRad, 0, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[3] + PY, isStroked: false, isSmoothJoin: true);

            ctx.LineTo(p[3] - PY, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[2] + LRX - PY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[2] - PX + LRY, LRad, 0, isLargeArc: false, SweepDirection.Clockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[1] - PX - LRY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[1] - LRX - PY, SRad, 0, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[0] - PY, isStroked: false, isSmoothJoin: true);
            break;
          // Same layout as form 2, but with the arc radii swapped: small first, then large on the
          // forward side.
          case 3: //CRRRRRC
            ctx.BeginFigure(p[0] - PY, isFilled: true, isClosed: true);
            ctx.LineTo(p[0] + PY, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[1] - LRX + PY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[1] - PX + LRY, SRad, 0, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[2] - PX - LRY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[2] + LRX + PY, LRad, 0, isLargeArc: false, SweepDirection.Clockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[3] + PY, isStroked: false, isSmoothJoin: true);

            ctx.LineTo(p[3] - PY, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[2] + LRX - PY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[2] + PX - LRY, SRad, 0, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[1] + PX + LRY, isStroked: false, isSmoothJoin: true);
            ctx.ArcTo(p[1] - LRX - PY, LRad, 0, isLargeArc: false, SweepDirection.Clockwise, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(p[0] - PY, isStroked: false, isSmoothJoin: true);
            break;
        }
      }
      var brush = iSelected ? sSelectedRoute : sRouteBrush;
      var path = new Path { Data = geometry, Fill = brush };
      // A Z index of -1 keeps the route bands behind the station panels.
      Panel.SetZIndex(path, -1);
      Children.Add(path);
    }
    private Point GetP(int x, int y)
    {
      // Each grid column is 60 units wide and each row 90 units high, offset by the anchor.
      return new Point(x * 60 + PtAnchor.X, y * 90 + PtAnchor.Y);
    }
    private void KillInspectors() { UI.KillInspectors(null); }
  }
}
