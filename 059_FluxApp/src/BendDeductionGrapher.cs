/*
 * Builds a window that samples the air-bend deduction for the scenario's material and tooling at
 * each whole degree from 30 to 150 and plots it on a GraphCanvas. The constructor computes the
 * points, scales them to a 400-by-200 plot area, and draws the grid, labels and two traces. It
 * then lays out the legend and scenario text. Mouse movement maps the pointer's X back to a
 * degree, and SetAngle shows that angle's deduction with a marker.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Flux.FX;
using static Flux.Geo;
using static Flux.BA;
using Flux;

namespace Flux.App;

// Sheet-metal airbend can use a standard deduction for specified V-die angle.
// Display a graph of dedution (bend allowance) for bend angles from 30 to 150 degrees.

internal class BendDeductionGrapher : FXWindow {
  /// <summary>
  /// Marker line and dot from the last SetAngle call, kept so the next call can remove them before
  /// drawing new ones.
  /// </summary>
  private UIElement mTrace1;
  private UIElement mTrace2;
  private readonly GraphCanvas mGC;
  private readonly TextBlock mHover;
  /// <summary>
  /// Unscaled (angle, deduction) points where index 0 is 30°; copied before pts is scaled in place.
  /// </summary>
  private readonly List<Point2> mPts;
  private readonly double mYScale;
  private readonly double mXScale;
  /// <summary>
  /// Canvas Y of the top grid line (d units times the Y scale); the vertical marker spans 0 to
  /// this.
  /// </summary>
  private readonly double mYMax;
  public BendDeductionGrapher(TBSScenario s) { // only material, tool and thickness properties of s are used here
    mGC = new GraphCanvas() { Background = Clr(240, 248, 248).ToBrush(), Margin = Thk(8), Border = 8 };
    mHover = new TextBlock { Margin = Thk(8, 0, 12, 8) };
    Init(MiscExtensions.XL(970), EFlag.CancelButton);
    var pts = new List<Point2>();
    var part = new Part { MatlName = s.Matl };
    for (int a = 30; a <= 150; ++a) {
      var sb = TBSBendCalc.It.GetBendStaples(part, s.Thickness, 1000, (a).D2R(), s.PRadius, 30, s.VWidth, s.DRadius, s.DAngle, EBendKind.AirBend);
      pts.Add(P2(a, sb.Deduction));
    }
    mPts = pts.ToList();
    var b = new Bound2(pts);
    // Grid height in whole units: adding 0.9 then truncating rounds up unless the fraction is
    // under 0.1, e.g. YMax 3.2 gives 4 and 3.05 gives 3.
    int d = (int)(b.YMax + 0.9);
    double f, g;
    // Width spans the 120 sampled degrees, so f = 400/120 ≈ 3.33 canvas units per degree.
    mXScale = f = 400 / b.Width;
    mYScale = g = 200 / b.Height;
    for (int e = 0; e < pts.Count; ++e) pts[e] = P2(pts[e].X * f, pts[e].Y * g);
    var gridColor = FX.Gray(200);
    var brg = gridColor.ToBrush();
    mYMax = d * g;
    for (int a = 0; a <= d; ++a) {
      // deduction axis at left
      mGC.AddLine(P2(30 * f, a * g), P2(150 * f, a * g), brg);
      // Labels show the negated row value; the row at d gets none because the angle labels are
      // placed on it.
      if (a != d) mGC.AddText((-a).ToString(), P2(30 * f - 3, a * g), 14, Brushes.Gray, ETextAlign.RCM);
    }
    for (int a = 30; a <= 150; a += 30) {
      // angle axis
      mGC.AddLine(P2(a * f, 0), P2(a * f, mYMax), brg);
      mGC.AddText((a + "°"), P2(a * f, d * g), 14, Brushes.Gray, ETextAlign.BCM);
    }
    // The first 61 points cover 30° to 90° and Skip(60) starts again at 90°, so the blue and red
    // traces share the 90° point and join.
    mGC.AddTrace(pts.Take(61).ToList(), Brushes.Blue, 2);
    mGC.AddTrace(pts.Skip(60).ToList(), Brushes.Red, 2);
    Panel.Add(mGC, Dock.Top);
    var sp = new StackPanel() { Orientation = Orientation.Horizontal, Margin = Thk(8, -6, 8, 12) };
    sp.Add(new TextBlock { Text = MiscExtensions.XL(971) + ": ", Foreground = Brushes.Blue });
    sp.Add(new TextBlock { Text = MiscExtensions.XL(972) + ",  " });
    sp.Add(new TextBlock { Text = MiscExtensions.XL(973) + ": ", Foreground = Brushes.Red });
    sp.Add(new TextBlock { Text = MiscExtensions.XL(974) });
    Panel.Add(sp, Dock.Top);

    var guide = new TextBlock { Text = string.Join("\n", MiscExtensions.XLSplit(961, 4)), TextAlignment = TextAlignment.Right, Margin = Thk(8, 0, 8, 8), Foreground = Brushes.Gray };
    Panel.Add(guide, Dock.Left);
    var text = $"{s.Matl}\n{s.Thickness.ToS(2)}\n{s.PRadius.ToS(2)}\n{s.VWidth.ToS(2)}";
    var sc = new TextBlock { Text = text, Margin = Thk(0, 0, 8, 8) };
    Panel.Add(sc, Dock.Left);
    mHover = new TextBlock { Margin = Thk(8, 0, 12, 8) };
    Panel.Add(mHover, Dock.Right);
    var notice = new TextBlock { Text = string.Join("\n", MiscExtensions.XLSplit(975)), TextAlignment = TextAlignment.Right, Margin = Thk(8, 0, 0, 8), Foreground = Brushes.Gray };
    Panel.Add(notice, Dock.Right);
    Panel.Add(new Border());

    // Fills the hover text with the 90° value without drawing a marker.
    SetAngle(90, false);
  }
  protected override void OnPreviewMouseMove(MouseEventArgs e) {
    // Rounds canvas X to the nearest degree, e.g. 300 / 3.33 gives 90; angles outside 30 to 150
    // are ignored by SetAngle.
    int i = (int)(mGC.MousePos.X / mXScale + 0.5);
    SetAngle(i, true);
  }
  private void SetAngle(int ang, bool blip) {
    if (ang.Between(30, 150)) {
      // ang - 30 indexes mPts; the stored Y is negated for display, and the dot below negates it
      // back before scaling.
      double d = -mPts[ang - 30].Y;
      mHover.Text = ang + "°\n" + $"{d:F3}";
      var c = BA.Clr(128, 128, 136).ToBrush();
      mGC.Remove(mTrace1);
      mGC.Remove(mTrace2);
      if (blip) {
        mTrace1 = mGC.AddLine(P2(ang * mXScale, 0), P2(ang * mXScale, mYMax), c, 1, ELType.Dashed);
        mTrace2 = mGC.AddDot(P2(ang * mXScale, -d * mYScale), c, 3);
      }
    }
  }
}
