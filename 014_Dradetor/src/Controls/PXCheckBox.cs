/*
 * Builds a lightweight check box as a DockPanel: a fixed-size bordered square holding a check
 * image, followed by a text label. Clicking anywhere on the panel or pressing Space toggles
 * IsChecked, whose setter shows or hides the image and raises IsCheckedChanged. The check bitmap
 * is loaded on first construction and shared by all instances.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Dradetor.Controls
{
    /// <summary>
    /// Custom CheckBox - lighweight implementation for simple usage cases
    /// </summary>
    public class PXCheckBox : DockPanel
    {
        // ******************* Fields

        private bool mIsChecked;
        private Image mImage;
        private static BitmapSource sBitmap;


        // ******************* Constructor

        public PXCheckBox(string text, bool iChecked)
            : this(text, iChecked, (int)(UI.MakeTextBlock("Ay").Measure().Height+0.5), 6)
        { 
        }
        /// <summary>
        /// The first overload measures the text height and rounds it to get the box size, for
        /// example 15.6 becomes 16. Called directly with the default cbSize of 0, the box gets zero
        /// width and height. The initial state is stored without raising IsCheckedChanged.
        /// </summary>
        public PXCheckBox(string text, bool iChecked, double cbSize=0, double xGutter=6)
        {
            mIsChecked=iChecked;

            sBitmap??=UI.GetUIIcon("check",12);

            var border=new Border
            {
                BorderBrush     =FBrush.CtrlBorder, 
                BorderThickness =Geo.Thk(1),
                Child           =(mImage=sBitmap.ToImage()),
                VerticalAlignment=VerticalAlignment.Top, 
                Background      =FBrush.CtrlBgrd,
                Width           =cbSize,
                Height          =cbSize,
                Focusable       =true
            };

            if (!iChecked)
            {
                mImage.Visibility=Visibility.Hidden;
            }

            var tb=new TextBlock 
            {   Text             =text, 
                VerticalAlignment=VerticalAlignment.Center, 
                Margin           =Geo.Thk(xGutter, 0, 0, 0),
            };

            // DockPanel docks children left by default and stretches the last one, so the text
            // takes the remaining width.
            this.Add(border).Children.Add(tb);

            MouseDown+=(s,e)=>
            {
                IsChecked=!IsChecked;
                e.Handled=true;
            };
        }

        // ******************* Attributes

        public bool IsChecked 
        { 
            get => mIsChecked; 
            set
            {
                // Setting the current value raises no event.
                if (mIsChecked==value) return;

                mImage.Visibility=(mIsChecked=value) ? Visibility.Visible : Visibility.Hidden;
                IsCheckedChanged?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event RoutedEventHandler IsCheckedChanged;

        // ******************* Methods

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key==Key.Space)
            {
                IsChecked=!IsChecked;
                e.Handled=true;
            }
        }
    }
}
