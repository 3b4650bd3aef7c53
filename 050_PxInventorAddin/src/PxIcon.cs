using System.Drawing;

namespace PxInventor.Addin;

/// <summary>
/// Pairs an icon type with its standard and large bitmaps; either bitmap may be null.
/// </summary>
public class PxIcon(IconType iconType, Bitmap standardIcon, Bitmap largeIcon)
{
    public IconType IconType { get; set; } = iconType;
    public Bitmap? StandardIcon { get; set; } = standardIcon;
    public Bitmap? LargeIcon { get; set; } = largeIcon;
}
