/*
 * Reads a line-based FNT stroke font. The header values sit in text[3], text[4], text[5] and
 * text[7], and glyph records start at text[9] and run until a line beginning "###". Each record is
 * "#~2", a line whose first character is the glyph, and a group count. Each group then has
 * "#~2.1", a point count, 'M'/'D' point lines, an optional 'C' line and "|~", and the record ends
 * with "##~~". Points are mapped so that mfd goes to 0 and emd to 1, and the metrics use the same
 * units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Flux;


class FNTFont : VectorFont
{
    internal FNTFont(string name)
    {
        using Stream strm = BA.OpenRead("wad:geo/fnt/" + name + ".fnt");
        using StreamReader rdr = new StreamReader(strm, Encoding.GetEncoding(1252));
        var text = rdr.ReadToEnd().Split("\r\n");

        var xscale = text[7].ToDouble();
        var emu = text[3].ToDouble();
        var emd = text[4].ToDouble();
        var mfd = text[5].ToDouble();
        // For example, with mfd -2 and emd 8, y becomes (y + 2) / 10, so -2 maps to 0 and 8 maps
        // to 1. X gets the same factor after xscale.
        var xform = Matrix2.Translation(0,-mfd) * Matrix2.Scaling(1/(emd-mfd), 1/(emd-mfd));

        int n = 9;
        var line = "";
        Pline pline = null;
        var plines = new List<Pline>();
        do
        {
            // Any unexpected marker or point code throws through Damaged.
            void ERR() => Damaged();
            void chk(string s) { if (text[n++] != s) ERR(); }
            void saveas(bool close = false)
            {
                if (pline != null && pline.Count > 0)
                {
                    if (close) pline.Close();
                    plines.Add(pline);
                }
                pline = null;
            }
            void addPoint() 
            {
                if (pline == null) pline = new();
                // Splits on whitespace; fields 1 and 2 are the integer X and Y, with X
                // pre-multiplied by xscale.
                var p = line.Split([]);
                pline.Add(new Point2(p[1].ToInt() * xscale, p[2].ToInt()));
            }
            chk("#~2");
            var code = text[n++][0];
            
            for (int i = 0, ni = text[n++].ToInt(); i < ni; i++)
            {
                chk("#~2.1");
                for (int j = 0, nj = text[n++].ToInt(); j < nj; j++)
                {
                    line = text[n++];
                    switch (line[0])
                    {
                        case 'D': addPoint(); break;
                        // 'M' closes off the current polyline and starts a new one at this point,
                        // while 'D' continues the current one.
                        case 'M': saveas(); addPoint(); break;
                        default: ERR(); break;
                    }
                }
                saveas();
                // A 'C' line closes the most recently added polyline.
                if (text[n][0] == 'C')
                {
                    plines.Last().Close();
                    n++;
                }
                chk("|~");
            }
            chk("##~~");
            // ToArray runs the Select immediately, before plines is cleared for the next glyph.
            mShapes[code] = plines.Select(a => a.Xform(xform)).ToArray();
            // Advance widths are a fixed constant for "iso"; for other fonts they are the glyph's
            // bound width plus a margin.
            mWidths[code] = name switch 
            {
                "iso" => 0.607953129,
                "isoprop" => new Bound2(plines).Width + 0.14157813,
                _ => new Bound2(plines).Width + 0.1,
            };
            plines.Clear();
        } while (!text[n].StartsWith("###")); //要下一个区间

        mShapes[' '] = [];  // 总是认为有blank字形
        mWidths[' '] = name == "bold" ? 0.82 : 0.60795314;
        
        // For example, emu 6, emd 8 and mfd -2 give mYTop 0.8, mYBottom 0.2 and mDYLine 0.6.
        mYTop = (emu-mfd)/(emd - mfd);
        mYBottom = -mfd / (emd - mfd);
        mDYLine = emu / (emd - mfd);
    }

    static void Damaged() => throw new Exception("Damaged FNT file");
}
