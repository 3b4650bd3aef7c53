/*
 * Adds standard and large bitmaps to the button description values.
 */
using System.Drawing;

namespace PxInventor.Addin;

public class IconButtonDescriptorContainer : ButtonDescriptionContainer
{
    public Bitmap StandardIcon { get; set; }
    public Bitmap LargeIcon { get; set; }
}
