using System.Collections.Generic;

namespace Flux
{
    /// <summary>
    /// A class for creating a Styled text block.
    /// </summary>
    public class FTextBlock
    {
        /// <summary>
        /// This nested FontStyle hides System.Windows.FontStyle inside FTextBlock. It carries size,
        /// colour and flags, not a slant value.
        /// </summary>
        public readonly struct FontStyle
        {
            public FontStyle(double size, Color32 foreground, bool bold, bool italics)
            {
                FontSize = size;
                Foreground = foreground;
                Bold = bold;
                Italics = italics;
            }
            public readonly bool Bold;              // A simple way of specifying Bold, rather than Converting from a string
            public readonly Color32 Foreground;     // A brush color, not Media Color.
            public readonly double FontSize;        // The font size for this style
            public readonly bool Italics;           // Another way of specifying italics
        }

        // The styles for each run
        public FontStyle[] Styles;

        // A line of text to display, as a list of styled runs
        public List<Run> Runs;

        public FTextBlock(FontStyle[] styles)
        {
            Styles = styles;
            Runs = new List<Run>();
        }

        /// <summary>
        /// Returns this, so calls can be chained. StyleNo is meant as an index into Styles, but it
        /// is not checked here.
        /// </summary>
        public FTextBlock AddRun(string text, short styleNo)
        {
            Runs.Add(new Run(text, styleNo));
            return this;
        }

        public FTextBlock AddRun(string text, int styleNo)
        {
            // The int is narrowed to short without a check, so values outside the short range wrap
            // around.
            return AddRun(text, (short)styleNo);
        }

        // All instances are immutable
        public readonly struct Run
        {
            public readonly string Text;
            public readonly short StyleNo;
            public Run(string text, short styleNo)
            {
                Text = text;
                StyleNo = styleNo;
            }
        }
    }
}
