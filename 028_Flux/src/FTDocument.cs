/*
 * Holds editable text as lines of styled runs. The constructor turns each input string into a line
 * with one style-0 run. Every line edit (Append, Delete, Insert) rebuilds the line's joined text
 * and collapses it back to a single style-0 run through SetRaw. The document's FullText joins all
 * runs per line and ends each line with a break.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Flux
{
    public class FTDocument
    {
        private readonly List<FTLine> mLines = new List<FTLine>();
        public FTDocument(IList<string> text)
        {
            foreach (string str in text)
            {
                FTLine line = new FTLine();
                // Tabs become three spaces, so column positions used by later edits count the
                // expanded text.
                line.Runs.Add(new FTRun(str.Replace("\t", "   "), 0));
                mLines.Add(line);
            }
        }
        public string FullText
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (FTLine line in mLines)
                {
                    foreach (FTRun run in line.Runs)
                        sb.Append(run.Text);
                    // A break follows every line, the last one too, so two lines "a" and "b" give
                    // "a", break, "b", break.
                    sb.AppendLine(); // This defines the line break
                }
                return sb.ToString();
            }
        }
        public List<FTLine> Lines
        {
            get { return mLines; }
        }
    }

    public class FTLine
    {
        public List<FTRun> Runs { get { return mRuns; } }

        public AuType ExpectedType { get; set; }

        public string FullText
        {
            get
            {
                // A line with one run returns that run's string directly, without building a new
                // string.
                if (mRuns.Count == 1)
                    return mRuns[0].Text;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (FTRun run in mRuns)
                    sb.Append(run.Text);
                return sb.ToString();
            }
        }
        public int LeadingSpaceCount
        {
            // Counts only ' ' characters, so tabs expanded at load count too; for example "   x"
            // gives 3.
            get { return FullText.TakeWhile(a => a == ' ').Count(); }
        }
        public int FullTextLength
        {
            get { return mRuns.Sum(a => a.Text.Length); }
        }

        public void Append(FTLine other)
        {
            SetRaw(FullText + other.FullText);
        }

        public void Delete(int start, int cols)
        {
            string text = FullText;
            // int.MaxValue means delete to the end of the line. Any other count goes to
            // String.Remove, which throws if start plus cols passes the text length.
            if (cols == int.MaxValue)
                SetRaw(text.Substring(0, start));
            else
                SetRaw(text.Remove(start, cols));
        }

        public void Insert(int position, string text)
        {
            SetRaw(FullText.Insert(position, text));
        }

        public void ResetGlyphs()
        {
            mRuns.ForEach(a => a.Glyph = null);
        }

        public void SetRaw(string text)
        {
            // Replacing every run discards each run's style, error, tag and glyph data.
            mRuns.Clear();
            mRuns.Add(new FTRun(text, 0));
        }
        private readonly List<FTRun> mRuns = new List<FTRun>();
    }

    public class FTRun
    {
        public readonly string Text;
        public int NStyle;
        public string Error;
        public object Tag;
        public GlyphRun Glyph;
        public Point PtGlyph;
        public double Width;

        public FTRun(string text, int nStyle)
        {
            Text = text;
            NStyle = nStyle;
        }
        public override string ToString()
        {
            string txt = Text;
            if (Error != null)
                txt += " (ERROR:" + Error + ")";
            return txt;
        }
    }
}
