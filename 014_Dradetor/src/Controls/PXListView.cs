/*
 * A single-selection list view with the control background colour, whose grid column headers are
 * restyled to match: same background, no border, top-aligned.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dradetor.Controls{
   public class PXListView : ListView  {
      public PXListView() {
         Background = FBrush.CtrlBgrd;
         SelectionMode = SelectionMode.Single;

         //grid view header
         Style s = new Style { TargetType = typeof( GridViewColumnHeader ) };
         s.Setters.Add( new Setter( BackgroundProperty, FBrush.CtrlBgrd ) );
         s.Setters.Add( new Setter( BorderThicknessProperty, Geo.Thk( 0 ) ) );
         s.Setters.Add( new Setter( VerticalAlignmentProperty, VerticalAlignment.Top ) );
         // Keying the style by type makes it the implicit style for every column header inside
         // this list view.
         Resources[ typeof( GridViewColumnHeader ) ] = s;
         }
      }
   }
