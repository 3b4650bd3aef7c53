/*
 * A button whose content is a horizontal row: either a filter's text or a sort column's name with
 * its direction arrow, followed in both cases by a small close image. Clicking the close image
 * raises CloseClicked with the filter or sort field the button was built from. Filter buttons
 * build their real tooltip only when it is first opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor.Controls {
   public class PXFilterButton : PXButton {
      FrameworkElement mTip;
      public object Data;

      public PXFilterButton() {
         // Both other constructors chain here and cast Content to this StackPanel, so it must
         // exist before they add children.
         Content = new StackPanel { Orientation = Orientation.Horizontal }.SetMargin( 2, 0, 2, 0);
      }

      public PXFilterButton( Filter filter ) : this() {
         Data = filter;
         StackPanel sp = (StackPanel)Content;
         sp.Add( UI.MakeTextBlock( $"{filter}" ).Set( VerticalAlignment.Center ) );
         sp.Add( MakeCloseBtn() );
         // "?" is only a placeholder, so that a tooltip exists and can open; OnToolTipOpening
         // replaces it with the filter's own tip.
         this.SetTooltip( "?" ).StdTipDuration();
         }

      public PXFilterButton( SortField field ) : this() {
         Data = field;
         StackPanel sp = (StackPanel)Content;
         sp.Add( UI.MakeTextBlock( XLator.XL( field.Column ) ) );
         sp.Add( new Image { MaxWidth = 16, MaxHeight = 16, Source = UI.GetUIIcon( field.Desc ? "sortdown" : "sortup" ) }
            .SetMargin( 2, 0, 0, 0 ) );
         sp.Add( MakeCloseBtn() );
         }
      HoverImage MakeCloseBtn() {
         HoverImage img = new HoverImage( "cancel" )
            .SetWidth( 12 )
            .SetMargin( 4, 0, 2, 0 );
         // Marking the event handled keeps the close click from also acting as a click on the
         // button itself.
         img.MouseLeftButtonDown += ( s, e ) => { CloseClicked?.Invoke( Data ); e.Handled = true; };
         return img;
         }

      public event Action<object> CloseClicked;

      protected override void OnToolTipOpening(ToolTipEventArgs e) {
         // The tip is built once from the Filter in Data and cached in mTip, so later openings
         // reuse it.
         if( mTip == null )
            ToolTip = mTip = ((Filter)Data).MakeTip();
        }
      }
   }
