/*
 * Renders drawing calls into one HTML document. StartDoc writes the head and CSS, each draw call
 * emits one block element, and EndDoc closes the body and flushes. The style setters only store
 * values that later draw calls read, and PushMatrix and PopMatrix keep a transform that each draw
 * applies to its rectangle. Elements sit in normal flow, each placed by a margin-top measured from
 * the bottom of the previous element, so the order of draw calls is their vertical order on the
 * page. Pagination, Z levels and textures are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

#nullable disable

namespace Flux
{
  public sealed class HTMLWriter : IPageDevice, IDisposable
  {
    #region   Construction
    public HTMLWriter(string file)
    {
      mStm = new StreamWriter(file) { NewLine = "\n" };
    }
    public void Dispose()
    {
      mStm?.Dispose();
      mStm = null;
    }
    #endregion 

    #region   Properties
    public ETextAlign Alignment { set => mAlign=value; }
    public bool       Bold      { set => mBold=value; }
    public Color32    FillColor { set => mFill=value; }
    public string     FillTexture { set {} }
    public string     FontFamily { set => mFont=value; }
    public float      FontSize { set => mFontSize=value; }
    public bool       Italic { set => mItalic=value; }
    public ELCap      LineCap { set => mCap=value; }
    public ELJoin     LineJoin { set => mJoin=value; }
    public ELType     LineType { set => mLType=value; }
    public Color32    StrokeColor { set => mStroke=value; }
    public float      StrokeWidth { set => mStrokeWidth=value; }
    public Color32    TextColor { set => mTextColor=value; }
    public EImgInterp ImgInterp { set => mImgInterp=value; }
    public int        ZLevel { set {} }
    public int        PageNo { get; set; }
    #endregion
    #region   IPageDevice
    public event      EventHandler PageChanged { add {} remove {} }
    public bool       IsPaginatingDocument => false;
    public bool       CanRenderU3D => false;
    public object     CurrentItem => mItem;
    public double     CurrentScale => mXfm.M11;
    /// <summary>
    /// The stored rectangle keeps the caller's X range but has an unbounded bottom.
    /// </summary>
    public Bound2     UsableRect { get => mUsable; set => mUsable = new Bound2(value.XMin, value.YMin, value.XMax, float.MaxValue); }
    public void       FirePageChanged() {}
    /// <summary>
    /// Embeds the figure as a base64 PNG data URI; the encoder's CRLF breaks become \n to match the
    /// stream's NewLine.
    /// </summary>
    public void       DrawFigure(Figure figure, Bound2 rect)
    {
      if (!mXfm.IsIdentity) 
        rect *= mXfm;
      string clss = "avoid-break" + ((mImgInterp==EImgInterp.Pixelated)?" pixelate":"");
      OutL($"<img class=\"{clss}\" style=\"{GetRelativePos(rect)}\"");
      byte[] imgData = figure.ToBytes("png");
      string b64     = System.Convert.ToBase64String(imgData, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n");
      OutL($"src=\"data:image/png;base64,{b64}\" />");
    }
    public void DrawRectangle(Bound2 rect) 
    {
      if (mFill.IsNil && (mStroke.IsNil || mStrokeWidth == 0))
        return;
      var width = mStrokeWidth;
      if (!mXfm.IsIdentity) 
      { 
        rect *= mXfm; 
        width *= mXfm;
      }
      var border = !width.IsZero() && !mStroke.IsNil;
      Out($"<div class=\"avoid-break\" style=\"{GetRelativePos(rect, border)}");
      if (border)
        Out($" border-width:{width}pt; border-color:{Encode(mStroke)};");
      // White fill is left out because the div rule in StartDoc already sets a white background.
      if (mFill != Color32.White && !mFill.IsNil)
        Out($" background:{Encode(mFill)};");
      OutL($"\"></div>");
    }
    public void DrawShape(Pline pline) { DrawShapes(new[] { pline }); }
    public void DrawShapes(IEnumerable<Pline> plines)
    {
      if (!plines.Any()) return;
      float penWidth = mStrokeWidth;
      // Works on clones, so transforming never changes the caller's polylines.
      var pl = plines.Select(a => a.Clone()).ToList();
      if (!mXfm.IsIdentity) 
        pl.ForEach(a => a.Xform(mXfm));
      // The inflated bound gives both the element's position and the SVG viewBox. The paths are
      // then shifted so that its minimum corner becomes 0,0.
      Bound2 r = new Bound2(pl).InflatedL(penWidth);
      Out($"<svg class=\"avoid-break\" style=\"{GetRelativePos(r)}\"");
      OutL($" viewBox=\"0 0 {r.Width.ToS(3)} {r.Height.ToS(3)}\">");
      Matrix2 xfm = Matrix2.Translation(-r.XMin, -r.YMin);
      pl.ForEach(a => a.Xform(xfm));
      var open   = pl.Where(a => a.IsOpen).ToList();
      var closed = pl.Where(a => a.IsClosed).ToList();
      // Uses two passes: closed shapes first, filled with mFill, then open shapes with
      // fill-opacity 0 so they are only stroked.
      for (int j = 0; j < 2; j++)
      {
        var list = (j == 0 ? closed : open);
        if (list.Count == 0) continue;
        Out($"<g fill-rule=\"evenodd\" stroke-width=\"{penWidth}\"");
        if (j == 0)
        {
          Out($" fill=\"{Encode(mFill)}\"");
          if (mFill.A != 255) Out($" fill-opacity=\"{(float)(mFill.A / 255d)}\"");
        }
        else
          Out($" fill-opacity=\"{0}\"");
        Out($" stroke=\"{Encode(mStroke)}\"");
        // Zero values of line type, cap and join leave the SVG defaults in place; dash lengths
        // from Geo.GetDashArray are scaled by the pen width.
        if (mLType != 0)
        {
          var da = Geo.GetDashArray(mLType);
          Out($" stroke-dasharray=\"{da.Select(a => a * penWidth).ToCSV(",", "'")}\"");
        }
        if (mCap != 0)
          Out($" stroke-linecap=\"{mCap.ToString().ToLower()}\"");
        if (mJoin != 0)
          Out($" stroke-linejoin=\"{mJoin.ToString().ToLower()}\"");
        OutL($">");
        Out($"<path d=\"");
        for (int i = 0; i < list.Count; i++)
        {
          Pline p = list[i];
          Out($"M{p.P1.X.ToS()} {p.P1.Y.ToS()}");
          int cnt = p.Count;
          for (var k = 0;  k<cnt; k++)
          {
            Segment s = p[k];
            // The last straight segment of a closed shape is skipped because Z draws it.
            if (k == cnt-1 && !s.IsCurved && p.IsClosed) continue;
            if (s.IsCurved)
            {
              // SVG draws nothing for an arc that ends where it starts, so a full circle is
              // written as two half arcs through its midpoint.
              if (s.IsCircle)
              {
                var m = s.Midpoint;
                Out($"A{s.Radius.ToS()} {s.Radius.ToS()} 0 0 1 {m.X.ToS()} {m.Y.ToS()} A{s.Radius.ToS()} {s.Radius.ToS()} 0 0 1 {s.B.X.ToS()} {s.B.Y.ToS()}");
              }
              else
                Out($" A{s.Radius.ToS()} {s.Radius.ToS()} 0 {(s.IsMajorArc ? "1" : "0")} {(s.IsCCW ? "1" : "0")} {s.B.X.ToS()} {s.B.Y.ToS()}");
            } else
            { 
              // Axis-aligned lines use the shorter H and V commands.
              if      (s.A.Y.EQ(s.B.Y)) Out($" H{s.B.X.ToS()}");
              else if (s.A.X.EQ(s.B.X)) Out($" V{s.B.Y.ToS()}");
              else                      Out($" L{s.B.X.ToS()} {s.B.Y.ToS()}");
            }
          }
          if (p.IsClosed)
            Out($" Z");
          if (i < list.Count - 1) 
            OutL("");
        }
        OutL($"\" />");
        OutL($"</g>");
      }
      OutL($"</svg>");
    }
    public void DrawText(string text, Bound2 rect)
    {
      float sz = mFontSize;
      if (!mXfm.IsIdentity) { rect *= mXfm; sz *= mXfm; }
      Out($"<p class=\"avoid-break\" style=\"{GetRelativePos(rect)}");
      // Size and family are written only when they differ from the defaults stored by StartDoc.
      if (!sz.EQ(mDefFontSize)) Out($" font-size:{sz.ToS(3)}pt;");
      if (mFont != mDefFontFamily) Out(" font-family:{0},sans-serif;", HtmlText(mFont));
      // The alignment value minus one is read as a 3×3 grid. align / 3 == 1 centres the text
      // vertically by setting line-height to the box height, and align % 3 picks left (0), center
      // (1) or right (2). A value of 5 gives 4: centred both vertically and horizontally.
      int align = (int)mAlign - 1;
      if (align / 3 == 1) Out($" line-height:{rect.Height.ToS(3)}pt;");
      if (align % 3 == 2) Out($" text-align:right;");
      if (align % 3 == 1) Out($" text-align:center;");
      if (mTextColor != Color32.Black) Out($" color:{Encode(mTextColor)};");
      if (mBold) Out($" font-weight:bold;");
      if (mItalic) Out($" font-style:italic;");
      OutL("\">{0}</p>", HtmlText(text));
    }
    public void EndDoc() 
    { 
      OutL("</body>\n</html>"); 
      mStm?.Flush(); 
    }
    public void EndItem()  {}
    public void EndPage()  {}
    /// <summary>
    /// Pop on an empty stack throws, so every PopMatrix needs an earlier PushMatrix.
    /// </summary>
    public void PopMatrix() { mXfm = mXfmStack.Pop(); }
    /// <summary>
    /// Saves the current transform and makes mat * mXfm the new one, so nested pushes compose.
    /// </summary>
    public void PushMatrix(Matrix2 mat) { mXfmStack.Push(mXfm); mXfm = mat * mXfm; }
    /// <summary>
    /// Must run before any drawing: it writes the head and stores the default font family and size
    /// that DrawText compares against. The CSS braces are doubled because Out and OutL format their
    /// text.
    /// </summary>
    public void StartDoc(string signature, string fontfamily, float fontsize)
    {
      OutL("<!DOCTYPE html>\n<!-- {0} -->\n<meta charset=\"UTF-8\">\n<html>\n<head>\n<style>", signature);
      OutL("body {{ margin:0pt; }}");
      Out("p {{ margin:0pt; font-family:\"{0}\",sans-serif;", mDefFontFamily=fontfamily);
      OutL(" font-size:{0}pt; border-style:solid; border-width:0pt; overflow:hidden; white-space:nowrap; }}", mDefFontSize=fontsize);
      OutL("div {{ border-width:0pt; background:white; margin:0pt; border-style:solid; }}");
      OutL("img {{ margin:0pt; }}");
      OutL("svg {{ margin:0pt; }}");
      OutL(".avoid-break {{ display:block; position:relative; page-break-inside:avoid; }} ");
      OutL(".pixelate {{ image-rendering:pixelated; -ms-interpolation-mode:nearest-neighbor; }}");
      OutL($"</style>\n</head>\n<body>");
    }
    public void StartItem(object item) { mItem=item; }
    public void StartPage(float xPage, float yPage) { }
    #endregion   
    #region   Implementation
    /// <summary>
    /// Writes the low 24 bits of Value as six hex digits. Alpha is not part of the string, which is
    /// why fills write fill-opacity separately.
    /// </summary>
    private static string  Encode(Color32 clr)    { return $"#{clr.Value&0xffffff:X6}"; }
    /// <summary>
    /// Every non-ASCII character and the five markup characters become numeric references: '&lt;'
    /// gives &amp;#60; and 'é' gives &amp;#233;. Null or empty input comes back unchanged.
    /// </summary>
    private static string  HtmlText(string s)
    {
      if (string.IsNullOrEmpty(s)) return s;
      var sb = new StringBuilder(s.Length);
      foreach (char c in s)
      {
        if (c > 127 || c is '<' or '>' or '&' or '"' or '\'') sb.Append("&#").Append((int)c).Append(';');
        else sb.Append(c);
      }
      return sb.ToString();
    }
    /// <summary>
    /// margin-top is rect.YMin minus the last element's bottom, so a last YMax of 50 and a YMin of
    /// 60 give 10pt. A bordered previous element is taller by its top and bottom borders, so twice
    /// the stroke width is subtracted. The method updates mLast, so each call must match an element
    /// actually written.
    /// </summary>
    private string         GetRelativePos(Bound2 rect, bool withBorder=false)
    {
      double mt = rect.YMin-mLast.YMax;
      if (miLastBorder) mt -= 2*mStrokeWidth;
      mLast = rect;
      miLastBorder = withBorder;
      return $"margin-left:{rect.XMin.ToS(3)}pt; margin-top:{mt.ToS(3)}pt; width:{rect.Width.ToS(3)}pt; height:{rect.Height.ToS(3)}pt;";
    }
    /// <summary>
    /// fmt always goes through composite formatting, so literal braces must be doubled. After
    /// Dispose, all output is silently dropped.
    /// </summary>
    private void   Out(string fmt, params object[] args)  { mStm?.Write(fmt, args); }
    private void   OutL(string fmt, params object[] args) { mStm?.WriteLine(fmt, args); }
    #endregion   
    #region   Members

    private ETextAlign                      mAlign;
    private bool                            mBold;
    private Color32                         mFill;
    private float                           mFontSize;
    private bool                            mItalic;
    private ELCap                           mCap;
    private ELJoin                          mJoin;
    private ELType                          mLType;
    private Color32                         mStroke;
    private Color32                         mTextColor;
    private EImgInterp                      mImgInterp;
    private string                          mFont = "";
    private float                           mStrokeWidth = 1;
    private Bound2                          mUsable;
    private float                           mDefFontSize;
    private object                          mItem;
    private Matrix2                         mXfm = Matrix2.Identity;
    private readonly Stack<Matrix2>         mXfmStack = new();
    private StreamWriter                    mStm;
    private string                          mDefFontFamily="";
    private Bound2                          mLast;
    private bool                            miLastBorder;
    #endregion   
  }
}
