/*
 * Base class for the stroke fonts. Get loads a font and caches it by name. Subclasses fill
 * mShapes, mWidths and the metrics mYTop, mYBottom and mDYLine in normalised units. GetPlines lays
 * text out from these tables, with RenderLine placing each glyph by its advance width.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public abstract class VectorFont
    {
        public static VectorFont Get(string name)
        {
            // Names are case-insensitive and lose any extension: null gives "simplex", and
            // "Simplex.SHP" gives "simplex". A fallback font is cached under the requested name,
            // so a missing font is loaded and reported only once.
            name = name?.ToLower() ?? "simplex";
            int p = name.IndexOf('.');
            if (p != -1)
            {
                name = name.Substring(0, p);
            }
            if (sAllFonts.TryGetValue(name, out var vf))
            {
                return vf;
            }
            if (name is "iso" or "isoprop" or "bold")
            {
                vf = new FNTFont(name);
            }
            else
            {
                vf = SHPFont.LoadImp(name);
            }
            return sAllFonts[name] = vf;
        }

        public List<Pline> GetPlines(string text, ETextAlign align, double dyExtra)
        {
            var o = new List<Pline>();
            var (x, y) = (0d, 0d);
            var lines = text.Split('\n').Select((s, _) => RenderLine(s)).ToList();
            var v = new Vector2(align1(lines.Max(a => a.Item2)), align2(lines.Count));
            x = v.X;
            y = v.Y;
            // Columns come from ((int)align - 1) % 3 and rows from ((int)align - 1) / 3. Row 0
            // puts the first line's top at 0, and rows beyond 2 put the last baseline at 0. For
            // example, three lines with spacing 1.25 then sit at y 2.5, 1.25 and 0.
            double align1(double width) => (((int)align - 1) % 3) switch
            {
                1 => -width/2, // 居中
                2 => -width,   // 右
                _ => 0         // 左
            };
            
            double align2(int lines) => -((((int)align - 1) / 3) switch
            {
                0 => mYTop,                                   // 上
                1 => (mYTop - (lines - 1) * (mDYLine + dyExtra)) / 2,          // 中
                2 => mYBottom - (lines - 1) * (mDYLine + dyExtra),          // 下
                _ => -(lines - 1) * (mDYLine + dyExtra)
            });

            foreach ((var plines, var xline) in lines)
            {
                var offset = this is SHPFont ? align1(xline) : x;
                o.AddRange(plines.Select(a => a.Move(offset, y)));
                y -= mDYLine + dyExtra;
            }
            return o;
        }

        public double LineSpacing { get { return mDYLine; } }

        public static string[] Names
        {
            get { return ["complex", "italic", "monotxt", "romans", "simplex", "txt", "iso", "isoprop", "bold", "default"]; }
        }

        protected Dictionary<char, Pline[]> mShapes = new();
        protected Dictionary<char, double> mWidths = new();

        private (Pline[], double) RenderLine(string text)
        {
            double x = 0;
            var o = new List<Pline>();
            var n = text.Length - 1;
            for (int i = 0; i <= n; i++)
            {
                var c = text[i];
                Pline[] pls;
                // A missing character is drawn as '?'. If the font has no '?' either, the
                // character is skipped with no advance.
                if (!mShapes.TryGetValue(c, out pls))
                {
                    c = '?';
                    if (!mShapes.TryGetValue(c, out pls))
                    {
                        continue;
                    }
                }
                foreach (var pl in pls)
                {
                    // Glyphs are cloned before moving so that the cached shapes stay where they
                    // are.
                    o.Add(pl.Clone().Move(x, 0));
                }
                // For FNT fonts, the last glyph with strokes advances only to its right extent, so
                // the line width ends at the ink.
                if (i == n && pls.Length != 0 && this is FNTFont)
                {
                    x += new Bound2(pls).XMax;
                }
                else
                {
                    x += mWidths[c];
                }
            }
            return (o.ToArray(), x);
        }

        protected double mYTop;
        protected double mYBottom;
        protected double mDYLine;
        static readonly Dictionary<string, VectorFont> sAllFonts = new();
    }

}
