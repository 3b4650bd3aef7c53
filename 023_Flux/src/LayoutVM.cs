/*
 * Draws a sheet layout on top of the arranger view: the sheet with margins, inside cuts and
 * clamps, support pins, machining ranges, measure points and sequence lines. It is constructed
 * with no owning arranger, so its caches serve all nested view models. The sequence is never
 * computed inside Draw. When lines are wanted but the sequence is not ready, UpdateSequence
 * schedules a timer that computes it, reports warnings and redraws. Config and property changes
 * trigger redraws only when the affected layer is visible.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;

namespace Flux
{
  public class LayoutVM : FlatArrangerVM
  {
    public readonly bool DrawSheet = default;
    public readonly Layout Lay;
    public bool SuppressSlatPinsView = true;
    bool SuppressSequenceLines;
    DispatcherTimer mUpdateSequenceTimer;

    /// <summary>
    /// Sequence lines are hidden during edit tooling.
    /// </summary>
    bool ShowSeqLines => !SuppressSequenceLines && Lay.DisplaySettings.ShowSequenceLines && Lay.EditToolingMode is null;
    bool ShowSlatPins => !SuppressSlatPinsView && Lay.DisplaySettings.ShowSlatPins;

    /// <summary>
    /// Milliseconds taken by the last sequence computation, used to pace the next one; 250 before
    /// any has run.
    /// </summary>
    double _prevTime = 250;
    public LayoutVM(Layout layout, bool drawSheet = false, bool suppressSeqLines = false) : base(layout, null) {
      Lay = layout;
      DrawSheet = drawSheet;
      SuppressSequenceLines = suppressSeqLines;
    }

    public override void Draw() {
      base.Draw();
      if (DrawSheet)
        DrawTheSheet(Lay);
      if (ShowSeqLines) {
        if (Lay.IsSequenceReady)
          DrawSequenceLines();
        else
          UpdateSequence(false);
      }
      if (ShowSlatPins)
        DrawSlats(Lay);

      //Draw sheet working range
      var mach = Lay.Config.Machine;
      var sheetSize = Lay.SheetSize;
      // Ranges are drawn only for sheets that do not fit the machining bound, and each is drawn
      // only when its size differs from the sheet by more than 1e-6.
      if (Lay.DisplaySettings.ShowSheetWorkingRanges && !mach.WillSheetFitInMachiningBound(sheetSize)) {
        (Bound2 b1, Bound2 b2) = mach.GetSheetMachiningBounds(sheetSize);
        if (!b1.Size.EQ(sheetSize, 1e-6)) {
          Lux.Layer = ELayer.NoteHilit;
          Lux.DrawRectangle(new Bound2d(b1));
        }
        if (!b2.Size.EQ(sheetSize, 1e-6)) {
          Lux.Layer = ELayer.OutermostCut;
          Lux.DrawRectangle(new Bound2d(b2));
        }
      }

      // Draw sheet-in measure points
      Lux.Layer = ELayer.OffcutHilit;
      foreach (var pt in Lay.MeasurePts) {
        // Other measure point types draw no marker.
        switch (pt.Type) {
          case SheetMeasurePt.EType.OutsideCorner:
          case SheetMeasurePt.EType.InsideCorner:
            var d1 = pt.GetCornerData().Item1;
            Lux.DrawPointMarker(d1, 16, 128, EPointMarker2D.Crosshairs);
            break;
          case SheetMeasurePt.EType.RoundHole:
            var d2 = pt.GetHoleData().Item1;
            Lux.DrawPointMarker(d2, 16, 128, EPointMarker2D.Black);
            break;
        }
      }
    }

    protected override void OnConfigPropChanged(object config, EProp prop) {
      base.OnConfigPropChanged(config, prop);
      switch (prop) {
        case EProp.SettingsPrjCutMode: //PingPong, Nesting etc. settings
          // Schedules the computation with the short interval because the user has just changed a
          // setting.
          if (ShowSeqLines && !Lay.IsSequenceReady)
            UpdateSequence(true);
          Redraw(); //turns on/off arrows
          break;
        case EProp.SettingsSupportType when !SuppressSlatPinsView:
          Redraw();
          break;
        case EProp.SettingsNSupportSpan:
        case EProp.SettingsSupportHoleInset:
        case EProp.SettingsSupportHoleDiameter:
        case EProp.SettingsSupportMarkingScribeAngle:
        case EProp.SettingsSupportMarkingScribeDepth:
        case EProp.SettingsSupportMarkingScribeWay:
          if (ShowSlatPins)
            Redraw();
          break;
        case EProp.NestStratDirection:
          Redraw(); //redraw for sim
          break;
      }
    }

    protected override void OnPropChanged(object ent, EProp prop) {
      base.OnPropChanged(ent, prop);
      switch (prop) {
        case EProp.PartPercCut:
        case EProp.NestTimeBudget:
        case EProp.MkOrderComplete:
          if (ShowSeqLines) {
            Redraw();
          }
          break;
        case EProp.MkOrderIsDirty:
          Redraw();
          break;
      }
    }

    /// <summary>
    /// With an outer contour, the dead-zone line is its largest-area offset by the left margin
    /// only. Otherwise both outlines are rectangles built from the sheet size and the four margins.
    /// </summary>
    internal static void DrawTheSheet(Layout Lay) {
      Size2 size = Lay.SheetSize;
      Margin2 margin = Lay.SheetMargin;
      var contours = Lay.SheetContours;
      var outer = contours.FirstOrDefault(x => x.IsOuter);
      Pline inner = null;
      if (outer is not null) {
        inner = outer.Offset(margin.Left).MaxBy(a => a.Area);
      } else {
        outer = Pline.MakeRectangle(0, 0, size.X, size.Y);
        inner = Pline.MakeRectangle(margin.Left, margin.Bottom, size.X - margin.Right, size.Y - margin.Top);
      }
      //See also SheetRasterRepr.cs
      Lux.Layer = ELayer.SheetCut;
      Lux.FillPline(outer);
      Lux.Layer = ELayer.SheetMargin;
      Lux.DrawPline(outer);
      Lux.Layer = ELayer.SheetDeadzone;
      Lux.DrawPline(inner);

      foreach (var insideContour in contours.Where(a => !a.IsOuter)) {
        Lux.Layer = ELayer.SheetInsideCut;
        Lux.FillPline(insideContour);
        Lux.Layer = ELayer.SheetClampOutline;
        Lux.DrawPline(insideContour);
      }

      //Clamps
      float[] clamps = Lay.Clamps;
      ClampDef[] clampDefs = Lay.Config.Machine.Table.Clamps;
      // Clamp positions are paired with definitions by index, up to the shorter array. Each dead
      // zone is an open outline rising from y = 0 to its top, and the last one is also filled on
      // the arms layer.
      for (int i = 0; i < clamps.Length && i < clampDefs.Length; i++) {
        Lux.Layer = ELayer.SheetClampZone;
        var clampDef = clampDefs[i];
        float x = clamps[i];
        for (int j = 0; j < clampDef.Deadzones.Length; j++) {
          var dead = clampDef.Deadzones[j];
          var l = Geo.P2(clamps[i] + dead.Left, 0, x + dead.Left, dead.Top, x + dead.Right, dead.Top, x + dead.Right, 0);
          Lux.Draw(EDraw.Polyline, l);
          if (j == clampDef.Deadzones.Length - 1) { //draw arms
            Lux.Layer = ELayer.SheetClampArms;
            Lux.Draw(EDraw.PolyGon, l);
          }
        }
        Pline clampPlin = Pline.MakeRectangle(x + clampDef.Size.Left, clampDef.Size.Bottom, x + clampDef.Size.Right, clampDef.Size.Top);
        Lux.Layer = ELayer.SheetClampOutline;
        Lux.DrawPline(clampPlin);
        Lux.Layer = ELayer.SheetInsideCut;
        Lux.FillPline(clampPlin);
      }
    }

    internal static void DrawSlats(Layout lay) {
      Lux.Layer = ELayer.SupportPts;
      Lux.DrawPointMarkers(CutLib.GetSupportingPins(lay.Bound, lay.Settings.Support), 3, 24, EPointMarker2D.Circle);
    }

    /// <summary>
    /// Debounced like the collision check. A user-triggered call uses 0.5 s; otherwise, when no
    /// tick is pending, the interval is the previous compute time clamped to 0.5–5 s (80 ms gives
    /// 0.5 s, 1200 ms gives 1.2 s, 9000 ms gives 5 s). The restart always postpones a pending tick.
    /// </summary>
    void UpdateSequence(bool userWaiting) {
      if (mUpdateSequenceTimer is null) {
        mUpdateSequenceTimer = new DispatcherTimer(DispatcherPriority.ContextIdle) {
          Interval = TimeSpan.FromSeconds(0.5)
        };
        mUpdateSequenceTimer.Tick += (a, b) => {
          mUpdateSequenceTimer.Stop();
          Stopwatch sw = new();
          sw.Start();
          // Shows an hourglass only when the hub supplies one.
          if (Hub.CreateHourGlass is not null)
            using (Hub.CreateHourGlass())
              Lay.ComputeSequenceNow();
          else
            Lay.ComputeSequenceNow();
          var seq = Lay.Sequence;
          sw.Stop();
          _prevTime = sw.ElapsedMilliseconds;
          OutSeqWarnings();
          Redraw();
        };
      }

      if (userWaiting)
        mUpdateSequenceTimer.Interval = TimeSpan.FromSeconds(0.5);
      else if (!mUpdateSequenceTimer.IsEnabled)
        mUpdateSequenceTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(500, Math.Min(5000, _prevTime)));

      mUpdateSequenceTimer.Stop();
      mUpdateSequenceTimer.Start();
    }

  }
}
