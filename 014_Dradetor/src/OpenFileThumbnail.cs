/*
 * Provides a borderless, transparent thumbnail window that fades in beside the file dialog and
 * hosts a rounded, shadowed panel. FileDialog creates it with the caller's window as owner, moves
 * it next to the dialog and passes its Panel to a render callback such as Render. Once loaded, it
 * hooks its message handling to refuse mouse activation so that the dialog keeps focus. Render
 * asynchronously fetches thumbnail bytes for a file, decodes the first frame into the panel, and
 * clears the panel when no bytes come back.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

using Dradetor.Internal;

namespace Dradetor
{
   /* 
    * A standard thumbnail window will nestle up to the common file 
    * dialog.  
    */
   public class OpenFileThumbnail : Window
   {
      public readonly Border Panel;

      public OpenFileThumbnail( Window owner )
      {
         this.Loaded += OnLoaded;
         Width = 256; Height = 256; 
         // The window starts off-screen until its owner positions it.
         Left = -500; Top = 0;
         ShowInTaskbar = false;
         WindowStyle = WindowStyle.None;
         ResizeMode = ResizeMode.NoResize;
         Owner = owner;
         ShowActivated = false;  // false -> keep parent owner active
         // Set after Width and Height, so the window sizes to the panel: 264x256 plus an 8-pixel
         // margin on each side gives 280x272.
         SizeToContent = SizeToContent.WidthAndHeight;
         Background = Brushes.Transparent;
         // WPF allows transparency only together with WindowStyle.None, which is set above.
         AllowsTransparency = true;
         Opacity = 0;
         Brush brush = Theme.ThumbnailBgrd.ToBrush( true );
         Panel = new Border
         {
            Width = 264, Height = 256,
            CornerRadius = new CornerRadius(0,8,8,0),
            BorderThickness = Geo.Thk(1), BorderBrush = Brushes.Gray, 
            Background = brush,
            Padding = Geo.Thk(2), Margin = new Thickness( 8 ),
            Effect = new DropShadowEffect
            {
               BlurRadius = 4, ShadowDepth = 4, Opacity = 0.3,
            }
         };
         Content = Panel;
         var fadein = new System.Windows.Media.Animation.DoubleAnimation( 1, 
            new Duration( TimeSpan.FromSeconds(0.4) ) );
         BeginAnimation( OpacityProperty, fadein );
      }

      /* 
       * Tell Windows that we don't want to Activate.
       */
      private void OnLoaded( object sender, RoutedEventArgs e )
      {
         // The hook is added on Loaded because the window handle exists by then.
         HwndSource.FromHwnd( new WindowInteropHelper(this).Handle )
                                                       .AddHook( WndProc );
      }
      private static IntPtr WndProc( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled )
      {
         if ( msg == 0x0021 /* WM_MOUSEACTIVATE */ )
         {
            handled = true;
            // Clicking the thumbnail then leaves the active window unchanged.
            return new IntPtr( 3 /* MA_NOACTIVATE */ );
         }
         return IntPtr.Zero;
      }

      public static async void Render( Border border, string file )
      {
         // FileDialog.Run calls the render callback with a null border after the dialog closes,
         // and this check turns that call into a no-op.
         if ( border == null )
            return;
         
         byte[] bits = await FX.MakeThumbnail( file, 404, 404 );
         if ( bits != null )
         {
            BitmapFrame source = BitmapDecoder.Create( new MemoryStream(bits), BitmapCreateOptions.None, 
                                                       BitmapCacheOption.None ).Frames[0];
            border.Child = new Image{ Source = source, Width = 256, Height = 256 };
         }
         else
            border.Child = null;
      }

   } // OpenFileThumbnail

} // Dradetor
