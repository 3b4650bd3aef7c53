using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace Dradetor
{
  ///<summary>
  ///Renderer to render to HTML.  This will allow a user to browse selections and
  ///views without having or needing access to a DWG viewer.
  ///</summary>
  public sealed partial class HTMLWriter:IPageDevice, IDisposable
    {
    public HTMLWriter(StringBuilder sb=null)
      {
      mSB=sb ?? new StringBuilder();
      mStm=new StringWriter(mSB,System.Globalization.CultureInfo.InvariantCulture) { NewLine="\n" };
      }

    /// <summary>Disposes output devices.</summary>
    public void Dispose()
      {
      if(mStm!=null)
        {
        mStm.Dispose();
        mStm=null;
        }
      }


    ///<summary>Rendering variables</summary>
    public ETextAlign   Alignment { set { mAlign=value; } }
    public bool Bold  { set { mBold=value; } }
    public Color32   FillColor  { set { mFill=value; } }
    public string  FillTexture  { set { mFillTexture=value; } }
    public string  FontFamily  { set { mFont=value; } }
    public float   FontSize  { set { mFontSize=value; } }
    public bool Italic  { set { mItalic=value; } }
    public ELCap LineCap  { set { mCap=value; } }
    public ELJoin   LineJoin  { set { mJoin=value; } }
    public ELType   LineType  { set { mLType=value; } }
    public Color32   StrokeColor  { set { mStroke=value; } }
    public float StrokeWidth  { set { mStrokeWidth=value; } }
    public Color32   TextColor  { set { mTextColor=value; } }
    public EImgInterp  ImgInterp  { set { mImgInterp=value; } }
    public int ZLevel  { set { } }

    ///<summary>True if method DrawU3D is supported.</summary>
    public bool CanRenderU3D  { get { return false; } }
    /// <summary>Returns current item.</summary>
    public object   CurrentItem  { get { return mItem; } }
    /// <summary>Returns current matrix M11,M22 value.</summary>
    public double CurrentScale  { get { return mXfm.M11; } }
    ///<summary>Usable rectangle.</summary>
    public Bound2 UsableRect  { get { return mUsable; } set { mUsable=new Bound2(value.XMin,value.YMin,value.XMax,float.MaxValue); } }
    public bool IsPaginatingDocument  { get { return false; } }

    /// <summary>Gets or sets current page no.</summary>
    public int PageNo { get; set; }=1;

    public void DrawFigure(Figure figure,Bound2 rect)
      {
      DrawImage(figure.ToBytes("png"),rect);
      }

    private Matrix mXfm=Matrix.Identity;
    private readonly Stack<Matrix> mXfmStack=new();

    /// <summary>Draws image in bounds.</summary>
    public void DrawImage(byte[] bytes,Bound2 rect,string format="png")
      {
      // Coordinates are mapped through the current matrix before any positioning style is built.
      if(!mXfm.IsIdentity)
        rect*=mXfm;
      string cls="avoid-break"+(mImgInterp==EImgInterp.Pixelated ? " pixelate":"");
      // Inside a details block, elements are placed absolutely at the block origin rather than
      // chained by relative margins.
      if(mWritingDetails)
        {
        var rectD=new Bound2(0,0,rect.Width,rect.Height);
        OutL("<img class=\"{0}\" loading=\"lazy\" style=\"{1}\"",cls,GetAbsolutePos(rectD));
        }
      else
        OutL("<img class=\"{0}\" style=\"{1}\"",cls,GetRelativePos(rect));

      // The Base64 line breaks are normalized to LF to match the writer's NewLine setting.
      var image=Convert.ToBase64String(bytes,Base64FormattingOptions.InsertLineBreaks).Replace("\r\n","\n");
      OutL("src=\"data:image/{0};base64,{1}\" />",format,image);
      }
      
    /// <summary>Renders a rectangle to a graphics device.</summary>
    public void DrawRectangle(Bound2 rect)
      {
      // Nothing is emitted when there is no fill and no visible border, so the relative chain in
      // mLast is left untouched.
      if(mFill.IsNil && (mStroke.IsNil || mStrokeWidth==0))
        return;

      var width=mStrokeWidth;
      if(!mXfm.IsIdentity)
        {
        rect*=mXfm;
        // Only M11 scales the border width, which assumes uniform scaling without rotation.
        width=(float)(width*mXfm.M11);
        }
      var border=!FloatExtensions.IsZero(width) && !mStroke.IsNil;

      if(mWritingDetails)
        {
        var rectD=new Bound2(0,0,rect.Width,rect.Height);
        Out("<div class=\"avoid-break\" style=\"{0}",GetAbsolutePos(rectD));
        }
      else
        Out("<div class=\"avoid-break\" style=\"{0}",GetRelativePos(rect,withBorder:border));

      if(border)
        Out(" border-width:{0}pt; border-color:{1};",width,Encode(mStroke));


      // White is skipped because the stylesheet already gives every div a white background.
      if(mFill!=Color32.White && !mFill.IsNil)
        Out(" background:{0};",Encode(mFill));

      OutL("\"></div>");
      }

    public void DrawShape(Geometry shape)
      {
      DrawShapes(new Geometry[] { shape });
      }

    public void DrawShape(Geometry shape,string title)
      {
      DrawShapes(new Geometry[] { shape },title);
      }

    /// <summary>List version of DrawShape</summary>
    public void DrawShapes(IEnumerable<Geometry> shapes,string title=null)
      {
      var penWidth=mStrokeWidth;
      var geos=shapes.Select(g=>DwgUtils.GetXformedPath(g)).ToList();
      // When every shape is empty, no svg is written and the relative position chain does not
      // advance.
      if(geos.IsBlank())
        return;

      var rect=DwgUtils.GetBounds(geos); 
      rect.Transform(mXfm);
      // The box is grown by the pen width so that strokes on the edges are not clipped.
      var r=new Bound2(rect.Left,rect.Top,rect.Right,rect.Bottom).InflatedL(penWidth);

      // relative position and surface size to match page layout
      Out("<svg class=\"avoid-break\" style=\"{0}\"",GetRelativePos(r));
      OutL(" viewBox=\"0 0 {0} {1}\">",r.Width.ToS(3),r.Height.ToS(3));

      if(!title.IsBlank())
        OutL("<title>{0}</title>",EncodeText(title));

      DrawPaths(geos,r,null);

      OutL("</svg>");
      }

    public byte[] GetBytes(bool enddoc=true)
      {
      if(enddoc)
        EndDoc();
      mStm.Flush();
      return DataLib.ToB(mSB.ToString());
      }

    private void DrawPath(PathGeometry g,Bound2 rect,string id)
      {
      DrawPaths(new PathGeometry[] { g },rect,id);
      }
         
    public void StartShapeRef(Bound2 rcView)
      {
      var strokeWidth=mStrokeWidth;
      // Unlike DrawImage, the matrix is applied even when it is the identity, which yields the
      // same rectangle.
      rcView*=mXfm;
      rcView=rcView.InflatedL(strokeWidth);
      Out("<svg class=\"avoid-break\" style=\"{0}\"",GetRelativePos(rcView));
      // mirror to match drawing
      Out(" transform=\"scale (1, -1)\"");
      OutL(" viewBox=\"-1 -1 {0} {1}\">",rcView.Width.ToS(3),rcView.Height.ToS(3));
      }

    /// <summary>Adds a shape to a shape reference list.</summary>
    public void AddShapeRef(Geometry g,string id)
      {
      // start attributes
      if(!mRefStarted)
        {
        // The defs element opens only once per block; EndShapeRef resets mRefStarted.
        OutL("<defs>");
        mRefStarted=true;
        }

      DrawPath(DwgUtils.GetPathGeometry(g),Bound2.Zero,id);
      }

    public void EndShapeRef()
      {
      if(mRefStarted && !mDefsClosed)
        OutL("</defs>");
      mRefStarted=false;
      mDefsClosed=false;
      OutL("</svg>");
      }

    /// <summary>Renders a string to a graphics device.</summary>
    public void DrawText(string text,Bound2 rect)
      {
      if(text==null)
        text="";

      var size=mFontSize;
      if(!mXfm.IsIdentity)
        {
        rect*=mXfm;
        size=(float)(size*mXfm.M11);
        }

      Out("<p class=\"avoid-break\" style=\"");
      // A zero rectangle emits no position, so the paragraph flows after the previous element and
      // mLast does not change.
      if(!rect.IsZero)
        Out("{0}",GetRelativePos(rect));

      // Size and font are written only when they differ from the defaults stored by StartDoc, so
      // StartDoc must run first.
      if(!FloatExtensions.EQ(size,mDefFontSize))
        Out(" font-size:{0}pt;",size);
       
      if(!mFont.IsBlank() && mFont!=mDefFontFamily)
        Out(" font-family:{0},sans-serif;",mFont);

      // The alignment enum is read as a 3x3 grid starting at 1: value minus one divided by 3 gives
      // the row and the remainder gives the column; for example 5 becomes 4, which is row 1,
      // column 1, centered both ways.
      var align=(int)mAlign-1;
      if(align/3==1) // middle row is vertically centered
        Out(" line-height:{0}pt;",rect.Height);

      if(align%3==2) // right
        Out(" text-align:right;");

      if(align%3==1) // center
        Out(" text-align:center;");

        Out("  word-break: break-all;"); //to match cell inflation

      // Black is skipped because it is the browser default color for text.
      if(mTextColor!=Color32.Black)
        Out(" color:{0};",Encode(mTextColor));

      if(mBold)
        Out(" font-weight:bold;");

      if(mItalic)
        Out(" font-style:italic;");

      OutL("\">{0}</p>",EncodeText(text));
      }

    /// <summary>Anything that needs to be finished when the doc is done.</summary>
    public void EndDoc()
      {
      OutL("</body>\n</html>");
      mStm.Flush();
      }

    public void StartSummary()
      {
      UseStyleSheet("summary-details");
      OutL("<div class=\"item-summary\">");
      }

    public void EndSummary()
      {
      OutL("</div>");
      }

    public void StartDetail(Bound2 rect)
      {
      if(!mXfm.IsIdentity)
        rect*=mXfm;
      OutL("<details style=\"{0} pointer-events:none;\">",GetAbsolutePos(rect));
      // Until EndDetail runs, images and rectangles use absolute positions inside the details
      // block.
      mWritingDetails=true;
      }

    public void EndDetail()
      {
      // always allow a clickable test pattern over an item.
      OutL("<summary role=\"button\" aria-label=\"static image\" style=\"pointer-events:auto;\"></summary>");
      OutL("</details>");
      mWritingDetails=false;
      }

    public void EndItem()
      {
      }

    public void EndPage()
      {
      }

    public void PopMatrix()
      {
      // This throws when the pushes and pops are unbalanced.
      mXfm=mXfmStack.Pop();
      }

    public void PushMatrix(Matrix mat)
      {
      mXfmStack.Push(mXfm);
      // The new matrix is applied before the current one, so nested transforms compose inward.
      mXfm=mat*mXfm;
      }

    /// <summary>Resource location of the html style sheets.</summary>
    public static string Wad="wad:html";

    /// <summary>Writes the document head and default styles.</summary>
    public void StartDoc(string signature,string fontfamily,float fontsize)
      {
      OutL("<!DOCTYPE html>\n<!-- {0} -->\n<meta charset=\"UTF-8\">\n<html>\n<head>\n<style>",signature);

      OutL("body {{ margin:0pt; }}");

      // Assigning inside the argument records the defaults that DrawText compares against.
      Out("p {{ margin:0pt; font-family:\"{0}\",sans-serif;",mDefFontFamily=fontfamily);
      OutL(" font-size:{0}pt; border-style:none; border-width:0pt; }}",mDefFontSize=fontsize);

      OutL("div {{ border-width:0pt; background:white; margin:0pt; border-style:solid; }}");
      OutL("img {{ margin:0pt; }}");
      OutL("svg {{ margin:0pt; }}");
      OutL(".avoid-break {{ display:block; position:relative; page-break-inside:avoid; }} ");
      OutL(".pixelate {{ image-rendering:pixelated; -ms-interpolation-mode:nearest-neighbor; }}");
      OutL("</style>\n</head>\n<body>");
      }

    /// <summary>Sets the current item.</summary>
    public void StartItem(object item)
      {
      mItem=item;
      }

    public void StartPage(float xPage,float yPage)
      {
      }

    /// <summary>Strokewidth for border drawing.</summary>
    private float mStrokeWidth=1;

    private ETextAlign mAlign;
    private bool mBold;
    private Color32 mFill;
    private string mFillTexture;
    private string mFont;
    private float mFontSize;
    private bool mItalic;
    private ELCap mCap;
    private ELJoin mJoin;
    private ELType mLType;
    private Color32 mStroke;
    private Color32 mTextColor;
    private EImgInterp mImgInterp;

    /// <summary>Usable rectangle.</summary>
    private Bound2 mUsable;
    /// <summary>True if shape reference definitions started.</summary>
    private bool mRefStarted;
    public event EventHandler PageChanged;
    public void FirePageChanged()
      {
      PageChanged?.Invoke(null,EventArgs.Empty);
      }

    private bool mWritingDetails;

    /// <summary>The html document generated.</summary>
    private readonly StringBuilder mSB;
    private string mDefFontFamily;
    private float mDefFontSize;
    private object mItem;

    /// <summary>Last relatively positioned rectangle and whether it had a border.</summary>
    private Bound2 mLast;
    private bool miLastBorder;

    private static string Encode(Color32 clr)
      {
      // The top byte is masked off, so alpha is lost; for example 0x80FF0000 becomes #FF0000.
      var val=clr.Value & 0x00FFFFFF;
      return '#'+val.ToString("X6");
      }

    /// <summary>Encodes plain text for html output; non ascii characters become numeric entities.</summary>
    private static string EncodeText(string text)
      {
      var sb=new StringBuilder(text.Length);
      foreach(var ch in text)
        {
        switch(ch)
          {
          case '&': sb.Append("&amp;"); break;
          case '<': sb.Append("&lt;"); break;
          case '>': sb.Append("&gt;"); break;
          case '"': sb.Append("&quot;"); break;
          case '\'': sb.Append("&#39;"); break;
          default:
            // Anything above 0x7F becomes a decimal entity per UTF-16 unit, so characters outside
            // the BMP turn into two surrogate entities.
            if(ch>0x7F)
              sb.Append("&#").Append((int)ch).Append(';');
            else
              sb.Append(ch);
            break;
          }
        }
      return sb.ToString();
      }

    /// <summary>Reads all lines of the named stylesheet and writes to the output stream.</summary>
    private void UseStyleSheet(string name)
      {
      using var stm=PX.OpenRead(Wad+"/css/"+name+".css");
      // A missing stylesheet is ignored silently.
      if(stm==null)
        return;

      stm.ReadAllLines().ForEach(line => mStm.WriteLine(line));
      }

    /// <summary>
    /// Gets a style with position relative to the last positioned rectangle. Inline position style to match page rendering. 
    /// </summary>
    /// <param name="rect"></param>
    /// <param name="withBorder"></param>
    private string GetRelativePos(Bound2 rect,bool withBorder=false)
      {
      // Each element is offset from the bottom of the previous one, so calls must arrive in
      // top-to-bottom page order; a rectangle above the last one gets a negative margin.
      var yfromlast=rect.YMin-mLast.YMax;
      // A bordered previous element is taller by a border on each side, so twice the current
      // stroke width is subtracted, assuming the width has not changed since.
      if(miLastBorder)
        yfromlast-=2*mStrokeWidth;
      mLast=rect;
      miLastBorder=withBorder;

      var ret=FormattableString.Invariant($"margin-left:{rect.XMin}pt; margin-top:{yfromlast}pt;");
      if(rect.Width>0)
        ret+=FormattableString.Invariant($" width:{rect.Width}pt;");
      if(rect.Height>0)
        ret+=FormattableString.Invariant($" height:{rect.Height}pt;");
      return ret;
      }

    /// <summary>
    /// Gets a style with absolute position for a rectangle. Inline position style to match page rendering. 
    /// </summary>
    /// <param name="rect"></param>
    /// <returns></returns>
    private string GetAbsolutePos(Bound2 rect)
      {
      // Absolute placement leaves mLast untouched, so the relative chain carries on after the
      // details block.
      var ret=FormattableString.Invariant($"position:absolute; margin-left:{rect.XMin}pt; top:{rect.YMin}pt;");
      if(rect.Width>0)
        ret+=FormattableString.Invariant($" width:{rect.Width}pt;");
      if(rect.Height>0)
        ret+=FormattableString.Invariant($" height:{rect.Height}pt;");
      return ret;
      }

    /// <summary>Writes to output.</summary>
    private void Out(string fmt,params object[] args)
      {
        // Braces in literal text must be doubled, because every output goes through composite
        // formatting.
        mStm.Write(fmt,args);
      }

    /// <summary>Writes line to output.</summary>
    private void OutL(string fmt,params object[] args)
      {
        mStm.WriteLine(fmt,args);
      }

    private StringWriter mStm;
    }
}
