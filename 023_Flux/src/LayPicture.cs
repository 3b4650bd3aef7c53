/*
 * Draws a sheet layout into a picture. It first draws a small fixed axis marker in one corner of
 * the picture. It then maps the layout onto the picture bound and draws the sheet outline, the
 * inner contours, optional slice cuts, every part placement under its own transform, optional part
 * numbers and optional support pins. Render publishes its Props as the owner's Ambient, and
 * PartDwgPicture reads that object when its LayIndex is set, so a part drawn on its own can match
 * its layout color.
 */
using static Flux.Geo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public class LayPicture : IPictureSource
{
    readonly Layout       mLayout;
    Props               mProp;
    
    [HubModify]
    public class Props
    {
        public float    GeometryLW=0.5f;
        public bool     Fill=true;
        public bool     ColorParts=true;
        public bool     NumberParts;
        public bool     PastelColors;
        public bool     ShowSheetSlices;
        public bool     ShowSlatPins;
    }

    public LayPicture(Layout lay) { mLayout=lay; }
    public object    MakePropertySet() => new Props();
    public RIPicture.ERender Flags => RIPicture.ERender.Default;
    
    public void Render(IPageDevice dev,RIPicture pic,object props)
    {
        // The cast throws if props did not come from MakePropertySet. Ambient must be set before
        // any PartDwgPicture under the same owner reads it.
        pic.Owner.Ambient=mProp=(Props)props;

        dev.FillColor=Color32.Gray(40);
        dev.StrokeColor=Color32.Gray(40);
        dev.StrokeWidth=1;
        // The marker uses a local frame with Y flipped, anchored one unit inside the picture's
        // XMin/YMax corner, so it sits at a fixed place regardless of the layout.
        dev.PushMatrix(Matrix2.Scaling(1,-1)*Matrix2.Translation(pic.Bound.XMin+1,pic.Bound.YMax-1));
        dev.DrawShape(Pline.MakeLine(new Point2(1.5,2),new Point2(15,2)));
        dev.DrawShape(Pline.MakeLine(new Point2(2,1.5),new Point2(2,15)));
        // With the stroke cleared, the two triangles below draw as filled arrowheads at the ends
        // of the two lines, e.g. the tip at (19,2) just past the line end at x=15.
        dev.StrokeColor=Color32.Nil;
        dev.DrawShape(new Pline("M15,0 V4 L19,2 Z"));
        dev.DrawShape(new Pline("M0,15 H4 L2,19 Z"));
        dev.PopMatrix();

        // Everything until the final PopMatrix is in layout coordinates, mapped from the inflated
        // layout bound onto the picture bound.
        dev.PushMatrix(Matrix2.Map(mLayout.Bound.InflatedF(1.06),pic.Bound,true));
        dev.StrokeColor=Color32.Black; dev.StrokeWidth=(mProp.GeometryLW); dev.FillColor=Color32.Nil;
        dev.DrawShape(mLayout.SheetOutline);

        // Outer contours are left out here, and DrawShapes is skipped when none remain.
        var bounds=mLayout.SheetContours.Where(z=>!z.IsOuter).ToList();
        if(bounds.Count>0) dev.DrawShapes(bounds);

        
        // Dividing by the current scale keeps text at the configured page size, e.g. font size 10
        // at scale 2 becomes 5 layout units.
        var fontSize=dev.FontSize=(float)(pic.Settings.FontSize/dev.CurrentScale);
        dev.Alignment=ETextAlign.Middle;

        if(mProp.ShowSheetSlices)
        {
            dev.StrokeColor=Color32.Black;
            dev.DrawShapes(mLayout.AllSteps.OfType<SliceCut>().Select(sc=>sc.EntityPline.Pline));
        }   

        // ToDictionary throws if two layout parts share one drawing. The key is the drawing so
        // that each placement can find its part index.
        var layParts=mLayout.Parts.ToDictionary(a=>a.Part.Dwg);
        var centersDic=new Dictionary<Drawing2,Point2>();
        foreach(var pl in mLayout.PartPlacements)
        {
            var dwg=pl.Tech.Dwg;
            // A placement whose drawing is not in Parts gets a null layPart, so it falls back to
            // the Fill color and gets no number.
            layParts.TryGetValue(dwg,out var layPart);
            if(mProp.ColorParts && layPart is not null)
                dev.FillColor= mProp.PastelColors ? Theme.GetAPastelColor((uint)layPart.Index)
                                                     : Theme.GetABrightColor ((uint)layPart.Index);
            else if(mProp.Fill)
                dev.FillColor=pic.Settings.FillColor;
            else dev.FillColor=Color32.Nil;
            dev.PushMatrix(pl.Xfm);
            // Standard-layer outlines are drawn with the part's fill. After that the fill is
            // cleared, so the remaining layers draw as outlines only, and auxiliary layers are
            // skipped unless they are Info layers.
            dev.DrawShapes(dwg.E2Plines.Where(a=>a.Layer.Use==Layer2.EUse.Std).Select(a=>a.Pline));
            dev.FillColor=Color32.Nil;
            dev.DrawShapes(dwg.E2Plines.Where(a=>(a.Layer.Use!=Layer2.EUse.Std)&&(!a.Layer.Auxiliary||a.Layer.Use==Layer2.EUse.Info)).Select(a=>a.Pline));
            foreach(var et in dwg.Entities.Where(a=>a.Layer.Use==Layer2.EUse.Info).OfType<E2Text>())
                dev.DrawShapes(et.Plines);
            // The placement transform is popped before the label, so the label box keeps
            // screen-sized proportions and only its center is transformed.
            dev.PopMatrix();

            if(mProp.NumberParts && layPart is not null)
            {
                var text=(layPart.Index+1).ToString();
                // These are half-extents of the label box, e.g. font size 7 gives width 4 for "3"
                // but 5.6 for "12", and height 4 in both cases.
                var width=fontSize/(text.Length==1 ? 1.75:1.25);
                var height=fontSize/1.75;
                // The label point is cached per drawing in drawing coordinates and moved by each
                // placement's own transform.
                if(!centersDic.TryGetValue(dwg,out var cp)) centersDic[dwg]=cp=dwg.LabelPt;
                cp*=pl.Xfm;
                var bound=new Bound2(cp.X-width,cp.Y-height,cp.X+width,cp.Y+height);
                dev.FillColor=Color32.White;
                dev.DrawShape(Pline.MakeRectangle(bound));
                dev.FillColor=Color32.Black;
                dev.DrawText(text,bound);
            }
        }

        // Pins are drawn only when the machine has a cut configuration. Each pin is a vertical
        // tick running 2 units either side of its point.
        if(mProp.ShowSlatPins && mLayout.Config.Machine.Cut is not null)
        {
            dev.StrokeColor=Color32.Gray(128);
            var v=Geo.V2(0,2);
            dev.DrawShapes(CutLib.GetSupportingPins(mLayout.Bound,mLayout.Settings.Support).Select(pin=>Pline.MakeLine(pin-v,pin+v)));
        }
        
        // Pops the layout mapping pushed before the sheet outline.
        dev.PopMatrix();
    }
}
