/*
 * Parses an SHP shape font through SHPTokenizer into a set of polylines and an advance width for
 * each character. LoadImp opens the file and falls back to simplex when a font is missing or fails
 * to load. The constructor reads the UNIFONT or BIGFONT header and passes each '*' record to
 * ParseShape, which interprets shape codes with a pen. mpt is the pen position and miPenDown says
 * whether moves draw, while mPline and miDrawing decide when CreatePline starts a new polyline.
 * Finally every polyline is scaled by 1/mAscender, so the ascender height becomes 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Flux;


class SHPFont : VectorFont
{
    private readonly int mAscender;
    private Pline mPline;
    private bool miPenDown;
    private bool miDrawing;
    private Point2 mpt;

    /// <summary>
    /// Any missing or unreadable file falls back to simplex; a simplex that cannot load throws.
    /// </summary>
    public static SHPFont LoadImp(string name)
    {
        // The catch covers parse errors and unsupported shape codes as well as open failures. Only
        // a failure in simplex itself escapes, which is what stops the recursion.
        try
        {
            var strm = BA.OpenRead("wad:geo/shp/" + name + ".shp");

            if (strm == null)
            {
                if (name == "simplex") throw new FileNotFoundException(name);
                // The warning is skipped under BA.Testing.
                if (!BA.Testing) FX.Out(EOut.Warning, 1036, name); // 找不到SHP文件，用 Simplex 字体代替
                return LoadImp("simplex");
            }

            // Disposing the tokenizer also disposes its reader.
            using var T = new SHPTokenizer(new StreamReader(strm));
            return new SHPFont(T);
        }
        catch (Exception)
        {
            if (name == "simplex") throw;
            FX.Out(EOut.Error, 1055, name); // 加载 SHP 文件出错，用 Simplex 字体代替
            return LoadImp("simplex");
        }
    }

    private readonly List<Pline> mPlines = [];
    private readonly Stack<Point2> mPointStack = new();

    private SHPFont(SHPTokenizer T)
    {
        // The header must begin with '*', which NextN returns as STAR.
        if (T.NextN() != SHPTokenizer.STAR)
        {
            Damaged();
        }

        int d;
        string fonttype = T.Next() ?? "";
        if (fonttype == "UNIFONT")
        {
            // UNIFONT header: ascender, descender, one ignored value, then a value that must be 0.
            T.Newline();
            mAscender = T.NextN(); d = T.NextN();
            T.NextN();
            if (T.NextN() != 0)
            {
                Damaged();
            }
            T.Newline();
        }
        else
        {
            if (fonttype != "BIGFONT")
            {
                Damaged();
            }
            // BIGFONT header: a line whose first value must be '*', 0 or 4, followed by the
            // ascender and descender.
            T.Newline();
            var s = T.NextN();
            if (s != SHPTokenizer.STAR && s != 0 && s != 4)
            {
                Damaged();
            }
            T.Newline();
            mAscender = T.NextN(); d = T.NextN();
            T.Newline();
        }
        while (true)
        {
            // Each record is '*', the character code, then the rest of the line, which Newline
            // skips. For example, "*041,5,a" defines the shape for 'A', because "041" is read as
            // hex.
            var s = T.NextN();
            if (s == SHPTokenizer.EOF)
            {
                break;
            }
            if (s != SHPTokenizer.STAR)
            {
                Damaged();
            }
            var ix = T.NextN(); T.Newline();
            ParseShape(T, ix);
        }

        var m = Matrix2.Scaling(1.0/mAscender); // 归一化矩阵
        foreach (var pl in mShapes.SelectMany(kvp => kvp.Value))
        {
            pl.Xform(m).Freeze(); // 归一化后冻结可以加速字体图形变换
        }
        
        // For example, ascender 21 and descender 7 give mYBottom -1/3 and mDYLine 1.25 × 4/3 ≈
        // 1.667.
        mYTop = 1;
        mYBottom = -d * 1.0 / mAscender;
        mDYLine = 1.25 * (1 + d * 1.0 / mAscender);
    }

    static void Damaged() => throw new Exception("Damaged SHP file");
    // Unit steps of the 16 vector directions, counter-clockwise from +X, for the length and
    // direction shape codes.
    static readonly double[] sDirX = [1, 1, 1, 0.5, 0, -0.5, -1, -1, -1, -1, -1, -0.5, 0, 0.5, 1, 1];
    /// <summary>
    /// Indexed by the low nibble of a length-and-direction code; index 2 steps by (1, 1).
    /// </summary>
    static readonly double[] sDirY = [0, 0.5, 1, 1, 1, 1, 1, 0.5, 0, -0.5, -1, -1, -1, -1, -1, -0.5];
    

    #region "ParseShape"

    [MemberNotNull("mPline")]
    private Pline CreatePline()
    {
        // After a pen-up miDrawing is false, so the next stroke starts a fresh polyline; while
        // drawing, strokes keep extending the same one.
        if (!miDrawing)
        {
            miDrawing = true;
            mPline = null;

        }
        if (mPline == null)
        {
            mPline = new Pline();
            mPlines.Add(mPline);
        }
        return mPline;
    }

    private void ArcTo(Point2 pt, Point2 cen, bool iCCW)
    {
        // The arc is stored as its start point together with its centre and direction. Its end
        // point is added by the next vertex or at pen-up. With the pen up, the position simply
        // moves.
        if (miPenDown)
        {
            CreatePline().Add(mpt, cen, iCCW);
            mpt = pt;
        }
        else
        {
            mpt = pt;
        }
    }
    
    /// <summary>
    /// 从目前位置移动到新位置，走曲线，中途要弯曲
    /// </summary>
    /// <param name="bulge">从-127到127。为0时是直线</param>
    private void BulgeArcTo(double dx, double dy, double bulge)
    {
        // The arc's midpoint p1 lies bulge/127 of half the chord to the right of travel, so a
        // 10-unit chord with bulge 127 gives a semicircle. A positive bulge draws
        // counter-clockwise.
        var p3 = mpt.Move(dx, dy);
        var p2 = mpt.Midpoint(p3);
        if (bulge.IsZero())
        {
            LineTo(p3);
            return;
        }
        var a = mpt.AngleTo(p3) - Math.PI / 2;
        var p1 = p2.RadialMove(bulge/127 * mpt.DistTo(p2), a);
        CreatePline().Add(mpt, Geo.Get3PCircleCenter(mpt, p1, p3), bulge > 0);
        mpt = p3;
    }

    private void LineTo(Point2 pt)
    {
        // Only the segment's start is appended. Its end becomes a vertex with the next call or at
        // pen-up, which is why pen-up adds mpt.
        if (miPenDown)
        {
            var p = CreatePline();
            p.Add(mpt);
            mpt = pt;
        }
        else
        {
            mpt = pt;
        }
    }

    private void ParseShape(SHPTokenizer T, int index)
    {
        // Each shape starts at the origin with an empty stack and no strokes.
        mpt = new Point2(0, 0); //初始时pen在(0,0)
        mPointStack.Clear();
        var isSubShape = false;
        mPlines.Clear();
        mPline = null;
        while (true)
        {
            var t = T.NextN();
            switch (t)
            {
                case 0:
                    goto end;
                case 1:
                    miPenDown = true;  // PEN DOWN
                    break;
                case 2:
                    miPenDown = miDrawing = false; // PEN UP
                    // Pen-up finishes the open polyline with the current point and ends drawing,
                    // so the next pen-down stroke starts a new polyline.
                    if (mPline != null) mPline.Add(mpt);
                    break;
                case 3:
                    // The factor is read to keep the token stream in step but is not applied.
                    T.NextN(); //DIVIDE VECTOR LENGTH
                    break;
                case 4:
                    T.NextN(); // MULTIPLY VECTOR LENGTH
                    break;
                case 5:
                    // Codes 5 and 6 save and restore the pen position. Pop throws on an empty
                    // stack, which LoadImp turns into a simplex fallback.
                    mPointStack.Push(mpt); // PUSH
                    break;
                case 6:
                    mpt = mPointStack.Pop(); // POP
                    break;
                case 8: // Xdisp, Ydisp
                    {
                        // Operands are always read, even when code 14 skips drawing, so the next
                        // token is always the next code.
                        var d = T.NextN();
                        var h = T.NextN();
                        if (!isSubShape)
                        {
                            LineTo(mpt.Move(d, h));
                        }
                        break;
                    }
                case 12: // Xdisp, Ydisp, Bulge
                    {
                        var d = T.NextN();
                        var h = T.NextN();
                        var b = T.NextN();
                        if (!isSubShape)
                        {
                            BulgeArcTo(d, h, b);
                        }
                        break;
                    }
                case 13: //[ Xdisp, Ydisp, bulge, // ..., 0, 0 ],
                    {
                        // The list ends at a (0, 0) pair; a bulge is read only for pairs that do
                        // not end it.
                        while (true)
                        {
                            var d = T.NextN();
                            var h = T.NextN();
                            if (d == 0 && h == 0) break;
                            var b = T.NextN();
                            if (!isSubShape) BulgeArcTo(d, h, b);
                        }
                        break;
                    }
                case 9: // [ Xdisp, Ydisp,.. ., 0, 0 ]
                    {
                        while (true)
                        {
                            var d = T.NextN();
                            var h = T.NextN();
                            if (d == 0 && h == 0)
                            {
                                break;
                            }
                            if (!isSubShape)
                            {
                                LineTo(mpt.Move(d, h));
                            }
                        }
                        break;
                    }
                case 10: //radius, start angle ( in BYTE ), end angle ( in BYTE )
                    {
                        // facs holds the start octant in its high nibble and the octant count in
                        // its low nibble, and its sign sets the direction. The centre lies one
                        // radius back along the start angle. For example, radius 3 with "014"
                        // (0x14) starts at 45° and sweeps 180° counter-clockwise. A count of 0
                        // means a full circle, drawn as two half arcs.
                        var radius = T.NextN();
                        var facs = T.NextN();
                        var ccw = facs > 0;
                        facs = Math.Abs(facs);
                        var angle1 = (facs >> 4) * Math.PI / 4.0;
                        var centerpt = mpt.RadialMove(-radius, angle1);
                        var angle2 = (facs & 0xf) * Math.PI / 4.0 * (ccw ? 1 : -1);
                        if (!isSubShape)
                        {
                            if (Geo.WEq(angle2, 0))
                            {
                                // 真圆
                                ArcTo(centerpt.RadialMove(radius, angle1 + Math.PI), centerpt, ccw);
                                ArcTo(centerpt.RadialMove(radius, angle1), centerpt, ccw);
                            }
                            else
                            {
                                ArcTo(centerpt.RadialMove(radius, angle1 + angle2), centerpt, ccw);
                            }
                        }
                        break;
                    }
                case 14:
                    // The flag skips only the next code, since the reset below clears it after any
                    // code other than 14.
                    isSubShape = true; //双向
                    break;
                default:
                    // Codes below 16 with no case above throw, which LoadImp turns into a simplex
                    // fallback. Codes from 16 upward hold a length in the high nibble and a
                    // direction in the low one, so 0x24 moves by (0, 2).
                    if (t < 16)
                    {
                        throw new NotImplementedException($"Shape code {t} not implemented");
                    }
                    if (!isSubShape)
                    {
                        int len = (t >> 4) & 0xf, dir = t & 0xf;
                        LineTo(mpt.Move(sDirX[dir] * len, sDirY[dir] * len));
                    }
                    break;
            }
            if (t != 14)
            {
                isSubShape = false;
            }
        }
    // The shape is stored under its code as a character, and its width is divided by mAscender
    // like the shapes.
    end:
        mShapes[(char)index] = mPlines.ToArray();
        mWidths[(char)index] = mpt.X / mAscender; // 宽度是最后一笔
    }
    #endregion
}
