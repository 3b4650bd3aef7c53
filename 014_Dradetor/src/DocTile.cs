/*
 * A canvas base class for document tiles that holds a Document and gives derived tiles two
 * helpers. AddTitle places a heading that shrinks, wraps or moves to the right edge so that it
 * fits the tile width. UpdateTips builds the tooltip from the document's error or state. For
 * checked-out documents it also adds an icon badge and waits until the tooltip opens to fill in
 * the checkout details, which OnRenderTip does once before unsubscribing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dradetor;

namespace Dradetor {
  public class DocTile : Canvas {
    protected Document        mDoc;
    protected bool            mDrawing;
    public DocTile () : this (null) {
    }
    public DocTile (Document doc) {
      mDoc                    = doc;
    }
    /// <summary>
    /// The title's natural width (plus 2) is measured against the tile width. For example, 150 on a
    /// 120-wide tile switches to the standard font size with wrapping. If the title does not fit
    /// from X, it gets a translucent backing and is pinned to the right edge so it stays readable
    /// over other content.
    /// </summary>
    protected TextBlock AddTitle (string text, double X, ref double Y, Brush br = null) {
      var title               = this.AddRowText (text, X, ref Y, Theme.EFont.Heading3, text, br);
      // The limits are lifted before measuring so that the measured width is the full text width
      // rather than a clipped one.
      title.MaxWidth          = double.MaxValue;
      title.TextTrimming      = TextTrimming.None;
      double len              = title.Measure (true).Width + 2;
      if (len > Width) {
        title.FontSize        = Theme.StdFontSize;
        title.TextWrapping    = TextWrapping.Wrap;
      }
      title.MaxWidth          = Width - 2;
      if (len > Width - X) {
        if (title.Background.IsTransparent ())
          title.Background    = Theme.MainBgrd.WithAlpha (150).ToBrush (true);
        AlignToRight (title);
      }
      return title;
    }
    protected void AlignToRight (FrameworkElement title) {
      title.MaxWidth          = Width - 5;
      // Left is cleared to NaN because Canvas gives Left priority over Right when both are set.
      Canvas.SetLeft (title, double.NaN);
      Canvas.SetRight (title, 2);
      Canvas.SetZIndex (title, 1);
    }
    protected void UpdateTips () {
      if (mDoc == null)
        return;
      ToolTip                 = null;
      // The idle state depends on the profile, and the tooltip is only shown when the state
      // differs from it.
      S sIdle = S.Finished;
      switch (mDoc.ProfileID) {
        case P.Module: sIdle = S.PendingDesign; break;
        case P.IoT: sIdle = S.PendingDevelopment; break;
      }
      // An error code takes precedence over the state text.
      var tip                 = mDoc.ErrorCode != E.Ok ? XLator.XL (mDoc.ErrorCode) : XLator.XL (mDoc.StateID);
      if (mDoc.StateID != sIdle)
        ToolTip               = tip;
      if (mDoc.CheckedOut) {
        var imgco               = UI.GetUIIcon ("user", 16, UI.EIconStyle.Normal).ToImage (12).Set (HorizontalAlignment.Center).Set (VerticalAlignment.Center);
        var brdco               = new Border ().SetCorner (8).SetPadding (2).SetBorder (1);
        brdco.Background        = PX.MainWin.Background;
        brdco.Child             = imgco;
        Canvas.SetZIndex (brdco, 1);
        this.Add (brdco, 2, 2);
        ToolTip                 = "?";  // hack to get onrender
        ToolTipOpening         += OnRenderTip;
      }
    }
    /// <summary>
    /// Only the tile itself is handled, so tooltip events bubbling up from child elements are
    /// ignored.
    /// </summary>
    protected virtual void OnRenderTip (object sender, ToolTipEventArgs e) {
      if (mDoc == null || sender != this)
        return;
      var checkout          = Checkout.Get (mDoc);
      try {
        if (checkout != null) {
          DateTime dt       = checkout.TStamp.TSToDT ();
          var user          = User.Get (checkout.UserID);
          // With an unknown user the tooltip is removed entirely rather than showing partial
          // checkout details.
          if (user == null) {
            ToolTip           = null;
            return;
          }
          var who           = user.ID == DB.User.ID ? XLator.XL (Str.Me) : user.FullName;
          string text       = XLator.XL (Str.UserCheckout, who, dt.XL (), checkout.Comments);
          this.SetTooltip (Markdown.Render (text, Theme.EFont.Para));
        }
        else
          ToolTip           = null;
      }
      finally {
        // The handler is removed in finally, so it runs once even on the early return.
        ToolTipOpening     -= OnRenderTip;
      }
    }
  } //class DocTile
} //namespace
