using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dradetor
{
  ///
  /// Special window used to display tooltips for UIElements
  ///
  public class TooltipFrame : PXWindow
  {
    static TooltipFrame It;

    ///
    /// Displays a tooltip in the window, given glob or an object to stick info into nearby.
    ///
    public static void Display( Glob glob )
    {
      // An inactive app shows no tooltip, handled the same as a glob with nothing to show.
      if (!UI.AppActive)
        glob = null;
      var panel = TooltipPanel.MakeForGlob(glob); //will be null if no lines => no tooltip
      if (panel == null)
      {
        if (It!=null)
        {
          It.Visibility = Visibility.Hidden;
          // The frame is closed and rebuilt rather than hidden, so every tooltip starts from a
          // fresh window.
          It.Close();  //we recreate for samesies
          It = null;
          return;
        }
      }
      else {
        if ( It == null )
          It = new TooltipFrame();
        It.Mount( panel );
      }
    }

    private TooltipFrame()
    { 
      Init(null, PXWindow.EFlag.Transo | PXWindow.EFlag.AutoClose);
      SizeToContent = SizeToContent.WidthAndHeight;
      // Disabled so the tooltip never takes focus or input away from the element under the mouse.
      IsEnabled = false;
      // The class handler is registered once for every UIElement; later frames reuse the static
      // handler instead of stacking registrations.
      if (MouseMoveHandler == null)
      {
        MouseMoveHandler = OnMouseMove;
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.MouseMoveEvent, MouseMoveHandler);
      }
    }

    static void OnMouseMove(object sender, MouseEventArgs e)
    {
      if (It == null || It.Visibility != Visibility.Visible)
        return;
      if (e.Source is TooltipFrame) //this is mostly so tips dont go away when we move from word to value
        return;
      // Every mouse move restarts the 100 ms timer, so tips only expire after the mouse leaves the
      // tooltip source briefly.
      Act.Delay(KillTips, 100, int.MaxValue, true); //we need a delay so that mouse switchovers between touchtargets dont get glitch tips
    }

    static void KillTips()
    {
      Glob.ToolTipSrc = null; //need this to expire so it dont hallucinate tips
    }

    void Mount( UIElement elem )
    {
      // Both brushes use 0xd8 alpha, so the frame is slightly translucent.
      var host = new Border() { Background = PX.Clr(0xd8,0xff,0xff,0xff).ToBrush(true), BorderBrush = PX.Clr(0xd8,0x80,0x80,0x80).ToBrush(true), BorderThickness = Geo.Thk(1), Padding = Geo.Thk(6), Child = elem };
      Content = host;
      var mp = UI.GetMousePos();
      // Measured on each mount because the content changes each time.
      var my = host.Measure(); //my is required per use, because i dont know how to refresh it.
      // The tooltip is placed above and to the left of the mouse, clamped at 0; with the mouse at
      // (50,40) and a 120x30 tip it sits at (0,10).
      Left = System.Math.Max(mp.X-my.Width, 0);
      Top = System.Math.Max(mp.Y-my.Height, 0);
      Visibility = Visibility.Visible;
    }

    // The amount of code to turn tooltips into nonactivating windows is silly.
    static MouseEventHandler MouseMoveHandler;
  }

  /// 
  /// Rects used to generate tooltips for folks.  My Obj tips largely operate by looking the objects in.
  /// 
  public class TooltipPanel : UserControl 
  { 
    Grid mGrid;
    Brush mBorder = PX.Clr(128,128,128).ToBrush(true);
      
    /// 
    /// Given a glob, will return a tooltip frame that can be stuck in a window
    /// 
    public static TooltipPanel MakeForGlob( Glob glob )
    {
      var pieces = new List<GElement>();
      glob?.GetTips(pieces);
      // An empty list gives null, so callers treat "no pieces" as "no tooltip".
      return ( pieces.Count == 0 ) ? null : new TooltipPanel( pieces );
    }

    /// 
    /// Given an object, will return a tooltip panel built from its globs
    /// 
    public static TooltipPanel MakeForObj( object obj )
    {
      var globs = Glob.GetFor( obj );
      if ( globs != null && globs.Count >= 1 )
      {
        var one = globs[0];
        if (globs.Count > 1)
          one = new ConcatGlob(globs); //take all the info we can
        return MakeForGlob(one);
      }
      return null;
    }

    /// 
    /// Builds a tooltip out of pieces
    /// 
    public TooltipPanel( List<GElement> pieces )
    {
      mGrid = new Grid().AddCells(3,0);
      this.SetFont(Theme.EFont.Tooltip);
      var first = true;
      var needHeader = false;
      foreach (GElement piece in pieces)
      {
        // Developer rows appear only in developer mode, unless the piece is also marked Demo.
        if (piece.Developer && !BA.DeveloperMC && !piece.Demo)
          continue;
        switch (piece.GetType().Name)
        {
          case "GSeparator":
          case "GHeader":
          {
            // needHeader means a header was just written, so a separator is skipped to keep a line
            // from sitting directly below it.
            if (!first && !needHeader)
              AddLine();
            if (!piece.Name.IsBlank())
            {
              Add(piece.Name);
              needHeader = true;
            }
          }
          break;
          case "GInfos":  //crimes against OO for faster generation of larger info lists
          {
            var infos = (GInfos)piece;
            // After a header, a rule is drawn before the first rows.
            if (!first && needHeader)            
              AddLine();
            // Pairs alternates label and value, so it needs an even length; one with 5 entries
            // would read past the end at index 5.
            for (var i = 0; i < infos.Pairs.Length; i+=2)
            {
              var tag = infos.Pairs[i];
              var val = infos.Pairs[i+1];
              Add(tag, val, piece.Developer );
            }
            needHeader = false;
          }
          break;
          case "GInfo":
          case "GImageInfo":
          {
            if (!first && needHeader)            
              AddLine();
            var info = (GInfo)piece;
            if(info is GImageInfo im) 
              Add(im.Name, im.Value, piece.Developer, im.Image, im.BGColor);
            else if (info.Tag == EGTag.Unk)
              Add( info.Name, info.Value, piece.Developer );
            else
              Add( info.Tag, info.Value, piece.Developer );
            needHeader = false;
          }
          break;
          default:
            Except.Incomplete();
          break;
        }
        first = false;
      }
      Content = mGrid;
    }

    int AddRow()
    {
      return mGrid.AddRow();
    }

    void AddLine()
    {
      var row = AddRow();
      var line = new Border() { BorderThickness = Geo.Thk(0,1,0,0), Height = 1, Margin = Geo.Thk(0,2,0,2), BorderBrush = mBorder };
      Grid.SetColumnSpan(line, 3);
      mGrid.Add( line, row, 0 );

    }

    void Add(object text)
    {
      var row = AddRow();
      var block = new TextBlock() { Text = XLator.XL(text), HorizontalAlignment = HorizontalAlignment.Center };
      Grid.SetColumnSpan(block, 3);
      mGrid.Add( block, row, 0 );
    }

    void Add(object key, object value, bool developer, Image img = null, System.Windows.Media.Brush brush = null)
    {
      // Rows with a missing label or value are dropped entirely, with no empty row added.
      if (key == null || value == null)
        return;
      // ToUI may rewrite both key and value; its result tells whether conversion or rounding
      // changed them.
      var changedForUnitsOrPrecision = UI.ToUI(ref key, ref value);
      var row = AddRow();
      var tag = new TextBlock() { Text = key.ToString(), HorizontalAlignment = HorizontalAlignment.Right };
      if(!(img is null))
      {
        var im = new Border();
        im.Child = img;
        var col = im.SetBorder(2,0,0,2).Set(VerticalAlignment.Center) as Border;
        if(!(brush is null))
          col.Background = brush;
        var bKey = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right};
        bKey.Children.Add(tag);
        bKey.Children.Add(col);
        mGrid.Add(bKey, row, 0);
      } 
      else
        mGrid.Add( tag, row, 0 );
      var sep = new Border() { BorderThickness = Geo.Thk(1,0,0,0), Width = 1, Margin = Geo.Thk(4,0,4,0), BorderBrush = mBorder };
      mGrid.Add( sep, row, 1 );
      var txt = new TextBlock() { Text = value.ToString(), HorizontalAlignment = HorizontalAlignment.Left, FontWeight = FontWeights.Bold };
      //if a converter made the value different, reds it out
      if (changedForUnitsOrPrecision && UI.InchDebug)
        txt.Foreground = FBrush.InchFgrd;
      // Developer greying is applied last, so it wins over the unit-change colour.
      if (developer)
      {
        tag.Foreground = FBrush.GrayText;
        txt.Foreground = FBrush.GrayText;
      }
      mGrid.Add( txt, row, 2 );
    }

  }
}
