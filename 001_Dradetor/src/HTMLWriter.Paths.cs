using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
  public sealed partial class HTMLWriter
    {
    /// <summary>
    /// Writes each geometry as an SVG path, its coordinates taken from the corner of rect, with the
    /// current pen and fill; with an id the path gets that id (a shape to refer to).
    /// </summary>
    private void DrawPaths(IEnumerable<PathGeometry> geos,Bound2 rect,string id)
      {
      var stroke=mStroke.IsNil ? "none" : Encode(mStroke);
      var fill=mFill.IsNil ? "none" : Encode(mFill);
      foreach(var g in geos)
        {
        if(g==null)
          continue;
        var d=PathData(g,rect.XMin,rect.YMin);
        if(d.Length==0)
          continue;
        Out("<path");
        if(!id.IsBlank())
          Out(" id=\"{0}\"",id);
        OutL(" d=\"{0}\" stroke=\"{1}\" stroke-width=\"{2}\" fill=\"{3}\"/>",d,stroke,mStrokeWidth.ToString(CultureInfo.InvariantCulture),fill);
        }
      }

    private bool mDefsClosed;

    /// <summary>Places a shape added with AddShapeRef, moved by the transform, with a title.</summary>
    public void UseShapeRef(string id,Transform xfm,string title=null)
      {
      if(mRefStarted && !mDefsClosed)
        {
        // The shape definitions end before the first use.
        OutL("</defs>");
        mDefsClosed=true;
        }
      var m=xfm?.Value ?? Matrix.Identity;
      Out("<use href=\"#{0}\"",id);
      if(!m.IsIdentity)
        Out(string.Format(CultureInfo.InvariantCulture," transform=\"matrix({0} {1} {2} {3} {4} {5})\"",m.M11,m.M12,m.M21,m.M22,m.OffsetX,m.OffsetY));
      if(title.IsBlank())
        OutL("/>");
      else
        OutL("><title>{0}</title></use>",EncodeText(title));
      }

    static string PathData(PathGeometry g,double x0,double y0)
      {
      var sb=new StringBuilder();
      string P(Point p) => string.Format(CultureInfo.InvariantCulture,"{0:0.###} {1:0.###}",p.X-x0,p.Y-y0);
      foreach(var f in g.Figures)
        {
        sb.Append("M ").Append(P(f.StartPoint)).Append(' ');
        foreach(var s in f.Segments)
          {
          switch(s)
            {
            case LineSegment l: sb.Append("L ").Append(P(l.Point)).Append(' '); break;
            case PolyLineSegment pl: foreach(var p in pl.Points) sb.Append("L ").Append(P(p)).Append(' '); break;
            case BezierSegment b: sb.Append("C ").Append(P(b.Point1)).Append(' ').Append(P(b.Point2)).Append(' ').Append(P(b.Point3)).Append(' '); break;
            case PolyBezierSegment pb:
              for(int i=0;i+2<pb.Points.Count;i+=3)
                sb.Append("C ").Append(P(pb.Points[i])).Append(' ').Append(P(pb.Points[i+1])).Append(' ').Append(P(pb.Points[i+2])).Append(' ');
              break;
            case QuadraticBezierSegment q: sb.Append("Q ").Append(P(q.Point1)).Append(' ').Append(P(q.Point2)).Append(' '); break;
            case ArcSegment a:
              sb.AppendFormat(CultureInfo.InvariantCulture,"A {0:0.###} {1:0.###} {2:0.###} {3} {4} ",a.Size.Width,a.Size.Height,a.RotationAngle,a.IsLargeArc ? 1 : 0,a.SweepDirection==SweepDirection.Clockwise ? 1 : 0);
              sb.Append(P(a.Point)).Append(' ');
              break;
            }
          }
        if(f.IsClosed)
          sb.Append("Z ");
        }
      return sb.ToString().TrimEnd();
      }
    }
}
