/*
 * An image that shows a greyed-out copy of a named UI icon and switches to the full icon while the
 * mouse is over it, but only if the control is enabled.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Core;
using System.Windows;

namespace Dradetor.Controls {
   public class HoverImage : Image {
      public object Data;

      BitmapSource mActive, mInactive;

      public HoverImage( string name, int size = 16 ) {
         mActive = UI.GetUIIcon( name, size );
         // The greyed icon is derived from the active one and is also the initial Source.
         Source = mInactive = UI.MakeDisabled( mActive );
         Width = size;
         VerticalAlignment = VerticalAlignment.Center;
         }

      protected override void OnMouseEnter( MouseEventArgs e ) {
         // A disabled control keeps the greyed icon even under the mouse.
         Source = IsEnabled ? mActive : mInactive;
         base.OnMouseEnter( e );
         }

      protected override void OnMouseLeave( MouseEventArgs e ) {
         Source = mInactive;
         base.OnMouseEnter( e );
         }
      }
   }
