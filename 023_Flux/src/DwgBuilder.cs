/*
 * Builds a drawing step by step through chained Add calls, starting from an empty layer list. Each
 * added polyline is cloned and offset by Shift, and each entity gets a layer looked up, or newly
 * created, by colour and line type. Finished drawings can be merged side by side, opened in the
 * editor, or written to a DXF file in millimetres.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   public class DwgBuilder
   {
      private readonly Drawing2 mDwg;
      /// <summary>
      /// Offset applied to every polyline added afterwards; points and text are placed unshifted.
      /// </summary>
      public Vector2 Shift = Vector2.Zero;

      public DwgBuilder()
      {
         mDwg = new Drawing2();
         // Clearing the default layers lets GetLayer number its layers from Layer1.
         mDwg.Layers.Clear();
      }

      public DwgBuilder Add(Pline pline, Color32 color, ELType ltype = ELType.Solid)
      {
         if (pline != null)
            mDwg.Entities.Add(new E2Pline(pline.Clone().Move(Shift))
            {
               Layer = GetLayer(color, ltype)
            });
         return this;
      }

      public DwgBuilder Add(Drawing2 dwg)
      {
         // Only polylines are copied, and they go onto the black solid layer, so the source layers
         // and colours are not kept.
         foreach (var a in dwg.Entities.OfType<E2Pline>())
            Add(a.Pline);
         return this;
      }

      /// <summary>
      /// Moves all entities of db into this and places them to the right of this
      /// </summary>
      public void AddRight(DwgBuilder db, double gap)
      {
         var bd0 = mDwg.Bound;
         var bd1 = db.Dwg.Bound;
         // Example: this drawing's XMax is 100, the other's XMin is 10 and the gap is 5, so the
         // other is moved by 95 and its left edge lands at 105.
         var xfm = Matrix2.Translation(bd0.XMax - bd1.XMin + gap, 0);
         // Entities are copied to a list before clearing, because Clear empties the collection
         // being read; db ends up empty.
         var ents = db.Dwg.Entities.ToList();
         db.Dwg.Entities.Clear();
         foreach (var a in ents)
         {
            a.XForm(xfm);
            Dwg.Entities.Add(a);
         }
      }

      public DwgBuilder Add(IEnumerable<Pline> plines, Color32 color)
      {
         foreach (var p in plines)
            Add(p, color);
         return this;
      }

      public DwgBuilder Add(IEnumerable<Pline> plines)
      {
         return Add(plines, Color32.Black);
      }

      public DwgBuilder AddCircle(Point2 center, double radius, Color32 color)
      {
         return Add(Pline.MakeCircle(center, radius), color);
      }

      public DwgBuilder AddCircle(Point2 center, double radius)
      {
         return AddCircle(center, radius, Color32.Black);
      }

      public DwgBuilder AddLine(Point2 pa, Point2 pb, Color32 color)
      {
         return Add(Pline.MakeLine(pa, pb), color);
      }

      public DwgBuilder AddCross(Point2 pt, double a, Color32 color, double angle = Math.PI*.25)
      {
         // Draws a line from -a to +a through pt at the given angle (45 degrees by default), then
         // a second one turned 90 degrees.
         Add(Pline.MakeLine(pt.RadialMove(-a, angle), pt.RadialMove(a, angle)), color);
         angle += Math.PI *.5;
         return Add(Pline.MakeLine(pt.RadialMove(-a, angle), pt.RadialMove(a, angle)), color);
      }

      public DwgBuilder AddCross(Point2 pt, double a)
      {
         return AddCross(pt, a, Color32.Black);
      }

      public DwgBuilder Add(Pline pline)
      {
         return Add(pline, Color32.Black);
      }

      public DwgBuilder Add(Point2 pt, Color32 color)
      {
         mDwg.Entities.Add(new E2Point(pt) { Layer = GetLayer(color) });
         return this;
      }

      public DwgBuilder Add(Point2 pt)
      {
         return Add(pt, Color32.Black);
      }

      public DwgBuilder Add(IEnumerable<Point2> pts, Color32 color)
      {
         foreach (var p in pts)
            Add(p, color);
         return this;
      }

      public DwgBuilder AddText(Point2 pt, string text, double size, Color32 color, ETextAlign align = ETextAlign.BaseLeft, double angle = 0)
      {
         mDwg.Entities.Add(
            new E2Text(text, pt, size, "Simplex", angle, false){ Layer = GetLayer(color), Alignment = align}
            );
         return this;
      }

      public void Edit()
      {
         Flux.Hub.Edit(Dwg);
      }

      public void Save(string file, bool openForEditing = false)
      {
         DXFWriter.Save(mDwg, file, EUnit.MM);

         if (openForEditing)
            FX.EditDoc(file);
      }

      private Layer2 GetLayer(Color32 color, ELType ltype = ELType.Solid)
      {
         // Layers are shared by colour plus line type. Example: red gets Layer1, then blue gets
         // Layer2, and red again reuses Layer1.
         var layer = mDwg.Layers.FirstOrDefault(a => a.Color == color && a.LineType == ltype);
         if (layer == null)
         {
            layer = new Layer2("Layer" + (mDwg.Layers.Count + 1), color, ltype, Layer2.EUse.Unknown);
            mDwg.Layers.Add(layer);
         }
         return layer;
      }

      public Drawing2 Dwg { get { return mDwg; } }
   }
}
