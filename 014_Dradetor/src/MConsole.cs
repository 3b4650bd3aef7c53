/*
 * A single borderless, transparent window owned by the main window stacks timestamped message
 * lines along the bottom of the main window. Print creates the instance on the UI thread when it
 * is first needed and posts each message there. Out adds a label to mStack and a label-with-time
 * entry to mLabels, and the two must stay index-aligned because CtxChanged removes the same index
 * from both. A half-second timer drops old lines, and the window height is recomputed from the
 * line height times the line count.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Dradetor;
using Color = System.Windows.Media.Color;

namespace Dradetor {
  public class MConsole : Window {
    StackPanel                          mStack       = new StackPanel { Margin = Geo.Thk (0, 0, 0, 0) };
    /// <summary>
    /// Entry i holds the same label as mStack.Children[i], paired with its creation time, and that
    /// time drives the age-based trimming.
    /// </summary>
    List<Tuple <Label, DateTime>>       mLabels      = new (); 
    /// <summary>
    /// This is the height of one line, measured once in the constructor and used for every label
    /// and for the window height.
    /// </summary>
    private double                      mcyLine;
    private DispatcherTimer             mTimer       = new DispatcherTimer { Interval = TimeSpan.FromSeconds (0.5), IsEnabled = true };
    private FontFamily                  mFont;
    private FontWeight                  mFontWeight;
    private FontStretch                 mFontStretch;
    Brush                               mBgrd;
    public static MConsole It => sIt;
    public static void Print (EOut eo, string fmt, params object [] args) {
      if (sIt == null)
        UI.UIExec (() => {
          // The null check is repeated inside the UI callback so that only one window gets
          // created.
          if (sIt == null)
            sIt = new MConsole ();
        });
      if (eo == EOut.Dev && !BA.DeveloperMC)
        return;
      UI.UIExec (() => {
        sIt.Out (eo, fmt, args);
      });
    }
    public static void CtxChanged () {
      if (sIt == null)
        return;
      bool trimmed = false;
      // The loop walks backwards so that removals do not shift entries that have not been visited
      // yet.
      for (int i = sIt.mLabels.Count - 1; i >= 0; i--) {
        EOut eo = ((EOut)(sIt.mLabels [i].Item1).Tag);
        if (eo == EOut.Prompt || eo == EOut.Warning) {
          sIt.mStack.Children.RemoveAt (i);
          sIt.mLabels.RemoveAt (i);
          trimmed = true; 
        }
      }
      // An empty console gets a "Ready" line, and printing it repositions the window through Out.
      if (sIt.mLabels.Count == 0)
        Print (EOut.Msg, "Ready");
      if (trimmed)
        sIt.DoReposition ();
    }
    public static void SetWindowPos () {
      if (sIt != null)
        sIt.DoReposition ();
    }
    MConsole () {
      Owner                 = PX.MainWin;
      Background            = Brushes.Transparent;
      Focusable             = false;
      ShowActivated         = 
      ShowInTaskbar         = false;
      WindowStyle           = WindowStyle.None;
      Width                 = 1000;
      Height                = 0;
      Content               = mStack;
      AllowsTransparency    = true;
      mFont                 = new FontFamily (Theme.StdFont);
      mFontStretch          = FontStretches.Condensed;
      mFontWeight           = PX.Convert <FontWeight> (Theme.StdFontWeight);
      mBgrd                 = FBrush.TranslucentBgrd;
      // A sample label is measured to set the line height, before mcyLine has any value.
      var l                 = MakeLabel (EOut.Msg, "Ay()");
      l.Measure (new Size (999, 999));
      mcyLine               = Math.Round (l.DesiredSize.Height);
      mTimer.Tick          += (s, e) => DoTrim ();
      Owner.SizeChanged    += (s, e) => DoReposition ();
      Visibility            = Visibility.Visible;
    }
    void DoReposition () {
      var rc                = PX.RCMain;
      int cy                = 20;
      var wintopleft        = PX.MainWin?.Tag as WindowInteropHelper;
      Flux.RECT r = default;
      // When the main window's Tag holds an interop helper with an owner handle, the owner's
      // native rectangle is used instead and converted from device pixels by the DPI scale. For
      // example, 960 px at scale 1.5 gives 640, plus an 8 inset when it is positive.
      if (wintopleft != null && wintopleft.Owner != IntPtr.Zero) {
        cy                    = 0;
        if (Flux.Internal.SafeNativeMethods.GetWindowRect (wintopleft.Owner, out r)) {
          double scale      = PX.DPIScale;
          double X          = r.Left   / scale;
          double Y          = r.Top    / scale;
          if (X > 0)
            X              += 8;
          if (Y > 0)
            Y              += 2;
          rc                = new Rect (X, Y, (r.Right - r.Left) / scale, (r.Bottom - r.Top) / scale);
        }
      }
      Left                  = rc.Left;
      // For example, 3 lines of 18 give 56, and Top places the window's bottom edge cy above the
      // rectangle's bottom.
      Height                = mcyLine * mStack.Children.Count + 2;
      Top                   = rc.Top + rc.Height - Height - cy;
    }
    bool DoTrim () {
      bool trimmed = false;
      while (mLabels.Count > 0) {
        var label           = mLabels [0];
        // The oldest line goes when there are more than 25 lines, or when it is older than 10 s
        // (15 s if it is the only line). For example, with two lines where the oldest is 11 s old,
        // it is removed, and the remaining line then gets the 15 s limit.
        if (mLabels.Count > 25 || (DateTime.Now - label.Item2).TotalMilliseconds > (mLabels.Count < 2 ? 15000 : 10000)) {
          mStack.Children.Remove (label.Item1);
          mLabels.RemoveAt (0);
          trimmed           = true;
        }
        else
          break;
      }
      if (trimmed)
        DoReposition ();
      return trimmed;
    }
    Label MakeLabel (EOut eo, string text) {
      // Underscores are doubled because Label treats a single underscore as an access-key marker
      // and would hide it.
      text                  = text.Replace ("_", "__");
      var label = new Label { FontFamily = mFont, FontSize = Theme.StdFontSize, FontWeight = mFontWeight, Content = text, Padding = Geo.Thk (6, 0, 6, 0), Margin = Geo.Thk (0, 0, 0, 0), Background = mBgrd,
        HorizontalAlignment = HorizontalAlignment.Left, Tag = eo, FontStretch = mFontStretch };
      // A height of zero means this is the constructor's measuring call, so that label keeps its
      // natural height.
      if (mcyLine != 0)
        label.Height        = mcyLine;
      switch (eo) {
      case EOut.Dev:
        label.Foreground    = System.Windows.Media.Brushes.Gray;
        break;
      case EOut.Warning:
        label.Background    = FBrush.ErrorText;
        label.Foreground    = Brushes.White;
        break;
      case EOut.Prompt:
        label.Background    = FBrush.WarningText;
        break;
      }
      return label;
    }
    void Out (EOut eo, string fmt, params object [] args) {
      fmt                   = XLator.XL (fmt);
      DateTime tNow         = DateTime.Now;
      string text           = tNow.ToString ("HH:mm  ") + string.Format (fmt, args);
      var label             = MakeLabel (eo, text);
      mLabels.Add (Tuple.Create (label, DateTime.Now));
      mStack.Children.Add (label);
      // DoTrim repositions only when it removed something, so Out repositions in the other case.
      if (!DoTrim ())
        DoReposition ();
    }
    static MConsole             sIt;
  } //MConsole
} //namespace
