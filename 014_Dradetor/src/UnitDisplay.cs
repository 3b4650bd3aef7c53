/*
 * A small translucent window kept at the bottom-right corner of PX.RCMain shows the current length
 * unit, and a click lets the user pick another. It follows owner resizes and UI.UnitChanged, so
 * the text is refreshed by that event rather than by the click handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dradetor;

namespace Dradetor {
  public class UnitDisplay : Window {
    TextBlock         mText         = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = Geo.Thk (0, 0, 3, 3) };
    public UnitDisplay () {
      Owner               = PX.MainWin;
      Background          = FBrush.TranslucentBgrd;
      AllowsTransparency  = true;
      ShowActivated       = ShowInTaskbar = Focusable = false;
      WindowStyle         = WindowStyle.None;
      Width               = 36;
      Height              = 20;
      Visibility          = Visibility.Visible;
      Owner.SizeChanged  += (s, e) => DoReposition ();
      DoReposition ();
      mText.SetFont ();
      Content             = mText;
      UI.UnitChanged      += (s, e) => DoUpdateText ();
      DoUpdateText ();
    }
    void DoReposition () {
      // For example, with a left of 100 and a width of 800 the window's Left becomes 864.
      Left                = PX.RCMain.Left + PX.RCMain.Width  - Width;
      Top                 = PX.RCMain.Top  + PX.RCMain.Height - Height;
    }
    void DoUpdateText () { mText.Text = UI.Inch ? "inch" : "mm"; }
    protected override void OnMouseDown (MouseButtonEventArgs e) {
      // The current unit is preselected, and any result other than 0 or 1 leaves the unit
      // unchanged.
      var i = UI.PickOne (new string [] { "mm", "inch" }, UI.Inch ? 1 : 0);
      if (i == 0) UI.Unit = EUnit.mm;
      if (i == 1) UI.Unit = EUnit.inch;
      // Focus goes back to the main window so this window does not keep it.
      PX.MainWin.Focus ();
    }
  } //class UnitDisplay
} //namespace
