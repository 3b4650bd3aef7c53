/*
 * Draws one part's flat drawing into a picture. If the part has only a model, it is unfolded
 * first. The drawing bound is then mapped onto the picture, standard-layer outlines are filled,
 * the other entities go through DrawEnt's chain of per-type drawers, and bend-sequence labels are
 * added when asked for. mDev and mProp hold the device and props of the current Render, so the
 * helper methods work only during a Render call.
 */
using static Flux.Geo;
using System;
using System.Collections.Generic;
using System.Linq;
using static Flux.Layer2;
using static Flux.MiscExtensions1;

namespace Flux;

public class PartDwgPicture : IPictureSource
{
    /// <summary>
    /// These are bit values combined in Props.Flags; the bool properties of Props read and write
    /// single bits.
    /// </summary>
    [Flags]
    public enum EFlags
    {
        Color=1, Fill=2, BendSeq=4}

    private readonly Part mPart;
    private IPageDevice mDev;
    /// <summary>
    /// A negative LayIndex means the picture never takes its fill from the layout's color settings.
    /// </summary>
    public int LayIndex=-1;
    public bool RenderAuxiliary=true;
    private Props mProp;

    [HubModify]
    public class Props
    {
        public EFlags Flags;
        public float GeometryLW=0.5f;
        public float DimensionLW=0.35f;
        public bool BendSeq
        {
            get=>Get(EFlags.BendSeq);
            set=>Set(EFlags.BendSeq,value);
        }

        public bool Color
        {
            get=>Get(EFlags.Color);
            set=>Set(EFlags.Color,value);
        }

        public bool Fill
        {
            get=>Get(EFlags.Fill);
            set=>Set(EFlags.Fill,value);
        }

        /// <summary>
        /// For example, with Flags=Color|BendSeq (5), Set(BendSeq,false) leaves 1 and Get(Color)
        /// stays true.
        /// </summary>
        void Set(EFlags mask,bool value)
        {
            if(value) Flags|=mask;
            else Flags&=~mask;
        }

        bool Get(EFlags mask) => (Flags&mask)!=0;
    }


    public PartDwgPicture(Part p) { mPart=p; }
    public object MakePropertySet() => new Props();
    
    public RIPicture.ERender Flags => RIPicture.ERender.Default;

    public void Render(IPageDevice dev,RIPicture pic,object props)
    {
        var dwg=mPart.Dwg;
        // Unfolding fills in Dwg. It is read again below, and Render draws nothing if it is still
        // null.
        if(dwg==null&&mPart.Model!=null) mPart.DoUnfold(EDoFlags.AlignAfterUnfold);       // to fill in .Dwg for a new Layout
        if((dwg=mPart.Dwg)==null) return;

        dwg.UpdateBendAnnotations();

        mDev=dev; mProp=(Props)props;

        if(LayIndex>=0)
        {
            // Ambient is set by LayPicture.Render. Any other ambient object, or ColorParts being
            // off, falls back to the plain fill setting.
            var ar=pic.Owner.Ambient as LayPicture.Props;
            if(ar!=null&&ar.ColorParts)
                dev.FillColor=ar.PastelColors ? Theme.GetAPastelColor((uint)LayIndex)
                                              : Theme.GetABrightColor((uint)LayIndex);
            else 
                dev.FillColor=mProp.Fill ? pic.Settings.FillColor : Color32.Nil;
        } else dev.FillColor=mProp.Fill ? pic.Settings.FillColor : Color32.Nil;
        dev.StrokeColor=Color32.Black;
        dev.StrokeWidth=0.5f;
        
        dev.PushMatrix(Matrix2.Map(mPart.Dwg.Bound.InflatedF(1.08),pic.Bound,true));
        // GeometryLW replaces the 0.5 width set above for all geometry.
        mDev.StrokeWidth=mProp.GeometryLW;
        mDev.DrawShapes(dwg.E2Plines.Where(a=>a.Layer.Use==EUse.Std).Select(a=>a.Pline));
        // The fill is cleared after the filled standard outlines, so every later shape is drawn as
        // an outline.
        mDev.FillColor=Color32.Nil;

        if(RenderAuxiliary)
        {
            // E2Pline entities are skipped in this loop because the non-standard plines are drawn
            // right after from E2Plines.
            dwg.Entities.ForEach(a => { if(a is not E2Pline) DrawEnt(a); });
            mDev.DrawShapes(dwg.E2Plines.Where(a=>a.Layer.Use!=EUse.Std).Select(a=>a.Pline));
        }
        else
        {
            // Entities on auxiliary layers are hidden, except those on Info layers.
            dwg.Entities.Where(a=>!a.Layer.Auxiliary||a.Layer.Use==EUse.Info).ForEach(a=>{ if(a is not E2Pline) DrawEnt(a); });
            dev.DrawShapes(dwg.E2Plines.Where(a=>(a.Layer.Use!=EUse.Std)&&(!a.Layer.Auxiliary||a.Layer.Use==EUse.Info)).Select(a=>a.Pline));
        }

        if(mProp.BendSeq)
            DrawBendNumbers(pic);

        dev.PopMatrix();
    }

    void DrawBendNumbers(RIPicture pic)
    {
        var fontSize=(float)(pic.Settings.FontSize/mDev.CurrentScale);
        var items=new List<Tuple<Point2,int>>(); var maxSeqNo=0; var tech=mPart.BendTech;

        foreach(var bl in mPart.Dwg.Bendlines)
        {
            // The maximum is taken before the SeqNo 0 skip. Bendlines with SeqNo 0 get no label.
            maxSeqNo=Math.Max(maxSeqNo,(int)bl.SeqNo);

            if(bl.SeqNo==0) continue;

            if(tech!=null)
            {
                // With a bend tech, each paired flex gets one label per phase, spaced along the
                // segment at (k+1)/(n+1), e.g. n=2 puts labels at 1/3 and 2/3. Each label shows
                // its op index plus one.
                for(var i=0;i<bl.Pts.Length;i+=2)
                    if(bl.PairedFlex is { } ef)
                    {
                        var n=ef.PhaseCount;
                        for(var k=0;k<n;k++)
                        {
                            var opIndex=tech.Ops.IndexOf(tech.FindOp(ef,k));
                            var t=(k+1)/(n+1.0);

                            var pt=MiscExtensions1.Along(t,bl.Pts[i],bl.Pts[i+1]);
                            items.Add(Tuple.Create(pt,opIndex+1));
                        }
                    }
            }
            else
            {
                // Without a tech, each point pair gets its SeqNo at the segment midpoint.
                for(var i=0;i<bl.Pts.Length;i+=2)
                    items.Add(Tuple.Create(bl.Pts[i].Midpoint(bl.Pts[i+1]),(int)bl.SeqNo));
            }
        }

        // Zero stroke width and a light gray fill make each label's ellipse a plain backdrop for
        // the text.
        mDev.StrokeWidth=0;
        mDev.FillColor=Color32.Gray(232);
        mDev.FontSize=fontSize;
        mDev.Alignment=ETextAlign.Middle;
        
        // Labels are grouped by number, and only numbers from 1 to maxSeqNo are drawn.
        for(var g=1;g<=maxSeqNo;g++)
        {
            var pts=items.Where(a=>a.Item2==g).ToList();
            if(pts.Count==0) continue;

            for(var i=0;i<pts.Count;i++)
            {
                var pt=pts[i].Item1;
                // Repeated numbers get letter suffixes, e.g. three points for 4 become 4a, 4b and
                // 4c.
                var text=pts.Count==1 ? g.ToString() : $"{g}{(char)(i+'a')}";

                var width=fontSize/(text.Length==1 ? 1.75:1.25);
                var height=fontSize/1.75;
                // The ellipse is twice the half-extents, e.g. font size 7 gives 8 by 8 for "4" and
                // 11.2 by 8 for "4a".
                var hilite=ShapeMaker.Make(new StdShapeDesc(ShapeId.Ellipse,pt,0,2*width,2*height));
                mDev.DrawShape(hilite);
                mDev.DrawText(text,new Bound2(pt.X-fontSize,pt.Y-fontSize,pt.X+fontSize,pt.Y+fontSize));
            }
        }
    }
    
    /// <summary>
    /// Each drawer returns false when the cast gives null, so the chain moves on to the next type
    /// until one handles the entity.
    /// </summary>
    bool DrawEnt(Entity2 ent)
                =>DrawPline(ent as E2Pline)
               || DrawPline(ent as E2Pline)
               || DrawBendline((ent as E2Bendline))
               || DrawText(ent as E2Text)
               || DrawPoint(ent as E2Point)
               || DrawDimension(ent as E2Dimension)
               || DrawSolid(ent as E2Solid)
               || DrawSpline(ent as E2Spline)
               || DrawInsert(ent as E2Insert);

    bool DrawPline(E2Pline ep)
    {
        if(ep==null) return false;
        mDev.StrokeColor=mProp.Color ? ep.Layer.Color : Color32.Black;
        mDev.FillColor=Color32.Nil;
        mDev.DrawShape(ep.Pline);
        return true;
    }

    bool DrawBendline(E2Bendline eb)
    {
        if(eb==null) return false;
            
        // A positive Angle selects the dash line type, otherwise the center line type. The line
        // type is reset to Solid afterwards so later shapes are unaffected.
        mDev.LineType=eb.Angle>0 ? ELType.Flux_Dash : ELType.Flux_Center;
        mDev.StrokeColor=mProp.Color ? eb.Layer.Color : Color32.Black;
        // Points are taken in pairs, and a trailing odd point is ignored.
        for(int i=0;i<eb.Pts.Length-1;i+=2)
        {
            var pline=Pline.MakeLine(eb.Pts[i],eb.Pts[i+1]);
            mDev.DrawShape(pline);
        }
        mDev.LineType=ELType.Solid;
        return true;
    }
    
    bool DrawDimension(E2Dimension ed)
    {
        if(ed==null) return false;
        mDev.StrokeWidth=mProp.DimensionLW;
        // Each block entity's Layer is overwritten with the dimension's layer before drawing, so
        // its color follows the dimension. The width is then restored to GeometryLW.
        ed.Block.Entities.ForEach(a=>{a.Layer=ed.Layer; DrawEnt(a);});
        mDev.StrokeWidth=mProp.GeometryLW;
        return true;
    }

    bool DrawInsert(E2Insert ei)
    {
        if(ei==null) return true;
        var xfm=ei.Xfm;
        // The block's entities are drawn in the insert's coordinates and the matrix is popped
        // afterwards.
        mDev.PushMatrix(xfm);
        ei.Block.Entities.ForEach(a=>DrawEnt(a));
        mDev.PopMatrix();
        return false;
    }

    bool DrawPoint(E2Point ep)
    {
        if(ep==null) return false;
        mDev.FillColor=mProp.Color ? ep.Layer.Color : Color32.Black;
        // The radius is scaled to the device, e.g. GeometryLW 0.5 at scale 2 gives 0.1875.
        mDev.DrawShape(Pline.MakeCircle(ep.Pt,mProp.GeometryLW/mDev.CurrentScale*0.75));
        return true;
    }
    
    bool DrawSpline(E2Spline sp)
    {
        if(sp==null) return false;
        mDev.StrokeColor=mProp.Color ? sp.Layer.Color : Color32.Black;
        mDev.DrawShape(new Pline(sp.GetDiscretized(0.05)));
        return true;
    }

    bool DrawSolid(E2Solid es)
    {
        if(es==null) return false;
        mDev.FillColor=mProp.Color ? es.Layer.Color : Color32.Black;
        // The shape is closed so that the fill applies; the stroke keeps whatever color it had
        // before.
        mDev.DrawShape(new Pline(es.Pts){IsClosed=true});
        return true;
    }

    bool DrawText(E2Text et)
    {
        if(et==null) return false;
        mDev.StrokeColor=mProp.Color ? et.Layer.Color : Color32.Black;
        mDev.FillColor=Color32.Nil;
        mDev.DrawShapes(et.Plines);
        return true;
    }

    public override string ToString() => "Drawing";
}
