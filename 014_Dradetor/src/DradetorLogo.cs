/*
 * Shows a transparent 192×48 window at the main window's top-left corner holding a logo image. If
 * the named image comes back null, the default image is used. The drop shadow starts with opacity
 * 0, so it stays invisible until something raises it. Call SetWindowPos again after the main
 * window moves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Dradetor
{
    public class DradetorLogo: PXWindow
    {
        public DradetorLogo(string logo = null)
        {
            Init("", EFlag.Transparent, 0);
            SetWindowPos();
            Width = 192;
            Height = 48;
            MinWidth = 0;
            var srcimg = UI.GetDradetorImage(logo) ?? UI.GetDradetorImage("fennoza.png");
            Img = srcimg.ToImage();
            Img.Effect = new DropShadowEffect() {Opacity = 0, BlurRadius = 5, ShadowDepth = 4};
            Visibility = Visibility.Visible;
            Content = Img;
        }
        public void SetWindowPos() { Left = PX.MainWin.Left; Top = PX.MainWin.Top; }
        public Image Img { get; private set; }
    }
}
