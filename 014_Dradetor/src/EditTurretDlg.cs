/*
 * A list dialog over the Turret collection, gated by the tool permission, labels each entry with
 * the turret name and its tool count, for example T1 (5). Lbl2Name turns labels back into names
 * before lookup and removal, and the list is rebuilt from Turret.All after each add so the counts
 * stay current. Selecting a turret returns a TurretPreview canvas. It draws up to twelve of the
 * turret's tools, sorted by station, as a receding stack of cards and shows details on the front
 * ones. Turning the mouse wheel rotates which tool is in front and redraws with a short animation.
 */
using Flux.API;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using M = Dradetor.Str;

namespace Dradetor;

internal class EditTurretDlg : EditFilesDlg
{
   // Turret.All change notifications not supported; must be modal since it changes a lot of other state

   public EditTurretDlg( ) : base( XLator.XL( M.TurretData_title ), Turret.All.Select( x => Label(x) ) ) // Name/FName
   {
      // Once the dialog has loaded, the base dialog's thumbnail host gets a transparent
      // background.
      Loaded += ( a, b ) => mThumbnail.Background = Brushes.Transparent;
   }
   protected override bool CheckPermission => Vault.CheckPermissions( EFactoryData.Tool );

   protected override bool AddFiles()
   {
      var names = UI.SelectFiles( ESelectFile.Turret, true );
      if( names.IsBlank( ) )
         return false;

      names.ForEach( x => Turret.Add( x ) );
      List.Clear();
      List.AddRange( Turret.All.Select( x => Label(x) ) ); // reset
      return true;
   }
   protected override UIElement? GetThumbnail( string label )
   {
      // show preview of turret with machine and description
      var name =Lbl2Name(label);
      // Exact, case-sensitive match on the name with its count suffix removed.
      var match = Turret.All.FirstOrDefault( x => x.Name == name ); // must be exact name but we have a count suffix
      if( match == null )
         return null;

      return new TurretPreview( match );
   }
   protected override bool Remove( string label )
   {
      return Turret.Remove(Lbl2Name(label));
   }

   private static string Label( Turret t ) => $"{t.Name} ({t.Tools.Count})";
   private static string Lbl2Name( string label )
   {
      // Cuts at the last " (" so that a name which itself contains " (" survives: "A (x) (3)"
      // gives "A (x)". A label without " (" is returned unchanged.
      var idx = label.LastIndexOf( " (" );
      return idx < 0 ? label : label.Substring( 0, idx );
   }

   private class TurretPreview : Canvas
   {
      /// <summary>
      /// Shared by all previews; the static constructor builds and freezes them once.
      /// </summary>
      private static readonly Brush mBrush;
      private static readonly Pen mPen, mDwgPen;

      /// <summary>
      /// Direction of the last wheel step: 1 or -1, and 0 when no animation is due.
      /// </summary>
      private int mnAnimate;
      /// <summary>
      /// Image of the front tool from the previous render. The backward animation uses it before
      /// this render's image replaces it.
      /// </summary>
      private ImageSource? mLastImg;
      private int mn; // index of tool which is now at the front
      private readonly Turret mTurret;
      private readonly IList<UsedTool> mTools;

      private const double RectWidth = 60, RectHeight = 60;
      public TurretPreview( Turret tur )
      {
         mTurret = tur;
         // note: we reverse these visually during render so that we see the first tool in front.
         mTools = mTurret.Tools.OrderBy( x => x.StnID ).ToList(); // note: not necessarily adjacent station ids
      }

      protected override void OnRender( DrawingContext dc )
      {
         base.OnRender( dc );

         // At most 12 cards are drawn, and an empty turret draws nothing.
         var n = Math.Min( 12, mTools.Count );
         if( n == 0 )
         {
            return;
         }

         // Example: 5 tools, n 5 and mn 0 give iFirst 9, so i 0 to 4 pick tools 4,3,2,1,0 and the
         // first tool lands in front. Adding Count keeps iFirst - (i + mn) at 1 or more, so the
         // modulo is never negative.
         var iFirst = mTools.Count + n - 1; // n entries plus overlap of 1 each so must add n-1
         Point[]? savedPts = null;
         // Integer division: 12 cards give an offset step of 4, and 5 cards give 10.
         var inc = 50 / n;
         double offX = inc, offY = inc;
         // Images and text are drawn only for i above n - 3. With n 12 these are cards 10 and 11;
         // with n below 3, every card gets them.
         var frontItems = n - 3; // first 3
         var animIdx = n - 1;
         var tm = new Duration(TimeSpan.FromMilliseconds(250));
         ImageSource? img = null;

         for( var i = 0; i < n; i++ )
         {
            // The offset and the extra size grow with i squared, so back cards bunch together and
            // front cards spread out: with n 12, card 11 gets a scale of about 5.04.
            var scale = ( i * i ) * 0.5 / n;
            var rc = new Rect( scale * offX, scale * offY, RectWidth + scale * offX, RectHeight + scale * offY );
            var x = ( iFirst - ( i + mn ) ) % mTools.Count; // The first in the list is last in X-Y
            var tool = mTools[ x ];

            // the points are used to draw a back line
            var curPts = new Point[] { rc.BottomLeft, rc.TopRight };
            // Joins the bottom-left and top-right corners of each card to the previous card's,
            // drawing the edges of the stack.
            if( i > 0 )
               for( var j = 0; j < curPts.Length; j++ )
                  dc.DrawLine( mPen, savedPts![ j ], curPts[ j ] );

            // After a forward wheel step the front card is drawn only through AnimateLast. The
            // return ends the pass here, before mnAnimate and mLastImg are updated at the end of
            // the method.
            if( i > 0 && i == animIdx && mnAnimate == 1 ) // animate one only if rolled
            {
               AnimateLast( dc, rc, x, tm ); // this is a little different than animating later that animates back
               return; // we are done (no other stuff is drawn for the last item)
            }

            // draw the rectangle
            dc.DrawRectangle( mBrush, mPen, rc );
            if( i > frontItems ) // tool info
            {
               img = GetImage( tool.ToolID);

               if( img != null )
               {
                  var bdsz = rc;
                  var geo = tool.PTool == null ? null : Dwg.GetGeometry( tool.PTool );
                  var w = rc.Width;
                  var h = rc.Height;
                  if( geo != null)
                  {
                     // Image width follows the tool drawing's width to the power 0.6, clamped to 5
                     // through 60, and the height keeps the aspect ratio: width 10 and height 5
                     // give about 39.8 by 19.9.
                     w = DoubleExtensions.Clamp( 10 * Math.Pow( geo.Bounds.Width, 0.6 ), 5, 60 );
                     h = geo.Bounds.Height * ( w / geo.Bounds.Width );
                  }
                  var center = rc.Center( );
                  bdsz = new Rect( center.X - w / 2, center.Y - h / 2, w, h );
                  dc.DrawImage( img, bdsz );
               }

               DrawDescription( dc, rc, x, i == animIdx );
            }
            savedPts = curPts;

            // After a backward step the front card is drawn normally and is then overlaid by the
            // previous front image, animating toward the card's bottom edge.
            if( i > 0 && i == animIdx && mnAnimate < 0 ) // animate one only if rolled
            {
               AnimateLast( dc, rc, x, tm ); // this is a little different than animating later that animates back
            }
         }

         mnAnimate = 0;
         // img holds the image of the last card drawn with details, which is the front card.
         mLastImg = img; // last one is used for animation
      }

      private void AnimateLast( DrawingContext dc, Rect rc, int idx, Duration tm )
      {
         var img = mLastImg;
         // Zero-height strip along the card's bottom edge, the target of the backward animation.
         var bounds = new Rect( rc.Left, rc.Bottom, rc.Width, 0 );
         var itemid = mTools[ idx ].ToolID;
         // On a forward step the card keeps its rectangle. The new front tool's image animates
         // from the full card to its scaled size, and its description is drawn at once.
         if( mnAnimate == 1 )
         {
            bounds = rc;
            img = mLastImg  = GetImage( itemid );
         }
         var begin = new RectAnimation( bounds, tm, FillBehavior.HoldEnd ).CreateClock();
         dc.DrawRectangle( mBrush, mPen, rc, begin );
         if(img != null) // tool graphic
         {
            var w = rc.Width;
            var h = rc.Height;
            var tool = PTool.Get( itemid );
            var geo = tool == null ? null : Dwg.GetGeometry( tool );
            if( geo != null && !geo.IsEmpty() )
            {
               w = DoubleExtensions.Clamp( 10 * Math.Pow( geo.Bounds.Width, 0.6 ), 5, 60 );
               h = geo.Bounds.Height * ( w / geo.Bounds.Width );
            }
            var center = rc.Center( );
            var bdsz = new Rect( center.X - w / 2, center.Y - h / 2, w, h );
            if(mnAnimate == 1)
            {
               begin = new RectAnimation( bdsz, tm, FillBehavior.HoldEnd ).CreateClock();
               dc.DrawImage( img, rc, begin );
               DrawDescription( dc, rc, idx, true );
            }
            else
            {
               dc.DrawImage( img, bdsz, begin );
            }
         }
      }
      
      private void DrawDescription( DrawingContext dc, Rect rc, int n, bool iFront )
      {
         var tool = mTools[ n ];
         if(tool?.PTool == null)
            return;

         var desc = tool.PTool.FName ?? "";
         var ft = UI.MakeFormattedText( desc, Theme.EFont.Shape );
         // A name wider than a card is cut to 24 characters on the front card and to 16 elsewhere.
         // It is then shortened further by dropping commas and writing " x " as "×".
         if(ft.Width > RectWidth)
         {
            desc = tool.PTool.FName.Limit( iFront ? 24 : 16, true ).Replace( ", ", " " ).Replace(" x ", "×" );
            ft = UI.MakeFormattedText( desc, Theme.EFont.Shape );
         }

         var ptText = rc.BottomLeft;
         // Back cards put the name inside their bottom-right corner. The front card writes a
         // multi-line block from its bottom-left corner with machine, name, station, angle and
         // indexing, falling back to the machine ID when no machine is found.
         if( !iFront )
         {
            ptText = rc.BottomRight;
            ptText.Offset( -ft.Width - 2, -ft.Height - 2 );
         }
         else
         {
            var idx = tool.Indexing ? XLator.XL( M.ToolIndex_true ) : XLator.XL( M.ToolIndex_false );
            var machine = Machine.Get( tool.MachineID )?.Name ?? tool.MachineID.ToString() ?? "";
            desc = $"{machine}\n{desc}\n{XLator.XL( M.Station )}: {tool.StnID}\n{XLator.XL( M.Angle )}: {tool.Angle}\n{XLator.XL( M.ToolIndex )}: {idx}";
            ft = UI.MakeFormattedText( desc, Theme.EFont.Shape );
         }
         dc.DrawText( ft, ptText );
      }
      private ImageSource? GetImage( Guid itemid )
      {
         // Any failure while fetching or drawing the tool gives no image instead of an exception.
         try
         {
            var tool = PTool.Get( itemid );
            if( tool == null )
               return null;

            var geo = Dwg.GetGeometry( tool );
            var drGroup = new GeometryDrawing( Brushes.White, mDwgPen, geo );
            return new DrawingImage( drGroup );
         }
         catch
         {
            return null;
         }
      }
      protected override void OnMouseWheel( System.Windows.Input.MouseWheelEventArgs e )
      {
         base.OnMouseWheel( e );
         if( mTools.Count == 0 )
            return;
         var sgn = e.Delta > 0 ? 1 : -1;
         mn += sgn;
         // Adding Count before the modulo wraps -1 to Count - 1: with 5 tools, mn 0 and a downward
         // step give 4.
         mn = ( mn + mTools.Count ) % mTools.Count; // positive mod
         mnAnimate = sgn;
         InvalidateVisual( );
         e.Handled = true;
      }
      static TurretPreview()
      {
         // Frozen brushes and pens are read-only, so every preview can share them.
         mBrush = new SolidColorBrush( Color.FromArgb( 220, 200, 200, 200 ) ); // sort of rectangle
         mBrush.Freeze();
         mPen = new Pen(PX.Gray(80).ToBrush( true ), 0.5); // outline
         mPen.Freeze();
         mDwgPen = new Pen( Brushes.Black, 0.1 );
         mDwgPen.Freeze();
      }
   }
}
