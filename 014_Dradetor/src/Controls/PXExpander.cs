/*
 * Provides a header-and-panel expander without animation whose open state outlives the control.
 * Each toggle stores the state in a static dictionary under the given key, and a new expander with
 * the same key starts in that state. Clicking the header toggles it, swapping the arrow image and
 * collapsing or showing the content panel that callers fill through Panel.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Dradetor.Controls
{
    [PStatic]
    /// <summary>
    /// Custom expander (which does not do animations and saves states)
    /// </summary>
    public class PXExpander : HeaderedContentControl
    {
        // ******************* Static

        [PStatic]
        private static Dictionary<string,bool> sOpenState=new Dictionary<string, bool>();

        private static readonly BitmapSource
            sOpenImg    =UI.GetUIIcon("expander-open",12),
            sClosedImg  =UI.GetUIIcon("expander-closed",12);

        private static readonly Thickness ZeroThk=new Thickness(0);

        // ******************* Fields

        private StackPanel mPanel;
        private Image mImage;
        private string mKey;
        private bool mOpen;

        // ******************* Constructor

        public PXExpander(string header, string key)
        {
            var label=new Label()
            {
                Foreground=FBrush.GroupDivText,
                Content   =header,
                Target    =this,
            };

            Init(label.ZeroMargin().ZeroPadding().SetFont(Theme.EFont.UI),key);
        }

        public PXExpander(UIElement header, string key)
        {
            Init(header,key);
        }

        private void Init(UIElement header, string key)
        {
            mKey=key; 

            Margin=Geo.Thk(-8,8,-8,0);

            var headerStack=new StackPanel{Orientation=Orientation.Horizontal,Background=FBrush.GroupDivBgrd};

            mImage=sClosedImg.ToImage();

            // A click on the header toggles it.
            headerStack.MouseDown+=(s,e)=>ToggleOpen();
            headerStack.Add(mImage.SetMargin(4,0,4,0)).Add(header);

            Header=headerStack;

            mPanel=new StackPanel{Margin=Geo.Thk(6,0,6,0),Visibility=Visibility.Collapsed};
            // Expanders start closed, and a stored true toggles once to open, while an unknown key
            // leaves the expander closed. mPanel must exist before this point because ToggleOpen
            // changes its visibility.
            if (sOpenState.TryGetValue(key,out var open))
            {
                if (open!=mOpen)ToggleOpen();
            }

            Content=Panel;
        }

        // ******************* Attributes

        public StackPanel Panel => mPanel;

        // ******************* Methods

        private void ToggleOpen()
        {
            mOpen=!mOpen;
            if (mOpen)
            {
                mImage.Source=sOpenImg;
                Panel.Visibility=Visibility.Visible;
            }
            else
            {
                mImage.Source=sClosedImg;
                Panel.Visibility=Visibility.Collapsed;
            }
            // Expanders sharing a key share one entry, so the last toggle decides how the next
            // expander created with that key starts.
            sOpenState[mKey]=mOpen;
        }
   }
}
