/*
 * Shows a locked toolbar without background or padding and hides its overflow area once the
 * template part can be found.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dradetor.Controls
{
    /// <summary>
    /// Custom ToolBar implementation
    /// </summary>
    public class PXToolBar : ToolBar
    {
        private bool mUpdated;
        public PXToolBar()
        {
            Loaded+=(s,e)=>PX.After(UpdateVisuals);
            IsVisibleChanged+=(s,e)=>PX.After(UpdateVisuals);
            ToolBarTray.SetIsLocked(this, true);
            Background=null;
            Padding=Geo.Thk(0);
        }

        private void UpdateVisuals()
        {
            // Runs deferred through PX.After after load and after visibility changes. Until the
            // template part is found, each later call tries again.
            if (!mUpdated)
            {
                var grid=Template.FindName("OverflowGrid", this) as FrameworkElement;

                if (grid!=null) 
                {
                    grid.Visibility=Visibility.Collapsed;
                    mUpdated=true;
                }
            }
        }
    }
}
