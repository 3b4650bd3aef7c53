using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dradetor.Monitor
{
    /// <summary>A file as the shell shows it; ShellIcon is the icon the shell shows for the file.</summary>
    internal class ShellItem
    {
        readonly string mPath;

        public ShellItem(string path) => mPath = path;

        public ImageSource ShellIcon
        {
            get
            {
                using var icon = Icon.ExtractAssociatedIcon(mPath);
                if (icon == null) return null;
                var bmp = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bmp.Freeze();
                return bmp;
            }
        }
    }
}
