/*
 * A progress bar whose busy state, maximum, value and visibility all come from same-named
 * properties of its data context, shown only while IsOpen is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dradetor.Controls {

   public class PXProgressBar : ProgressBar {
      public PXProgressBar() {
         this.DataBind( IsIndeterminateProperty, "IsIndeterminate" );
         this.DataBind( MaximumProperty, "Maximum" );
         this.DataBind( ValueProperty, "Value" );
         this.DataBind( VisibilityProperty, "IsOpen", new BooleanToVisibilityConverter(), UpdateSourceTrigger.PropertyChanged );
         MinHeight = 15;
         Width = 80;
         }
      }
}
