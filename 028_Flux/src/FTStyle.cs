using System.Windows;
using System.Windows.Media;

namespace Flux
{
    /// <summary>
    /// A description of a style to be used for a Glyph run
    /// </summary>
    public class FTStyle
    {
        public FTStyle(string style, string weight, Brush foreground)
        {
            // The style and weight strings are turned into WPF values when the object is built;
            // after that they cannot be changed.
            Style = Converter.Convert<FontStyle>(style);
            Weight = Converter.Convert<FontWeight>(weight);
            Foreground = foreground;
        }
        public FontStyle Style { get; private set; }
        public FontWeight Weight { get; private set; }
        public Brush Foreground { get; private set; }
    }
}
