using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Flux
{
   /// <summary>
   /// Writes a drawing as a GEO file, in the sections GEOReader reads back: drawing data (#~1),
   /// drawing info (#~11), the point table (#~31), one contour (#~33, #~331 ... #~KONT_END) per
   /// pline, then loose points, and #~EOF. Texts and bend data are not written.
   /// </summary>
   public static class GEOWriter
   {
      static readonly Color32[] sColors =
      {
         Color32.Black, Color32.White, Color32.Red, Color32.Yellow,
         Color32.Green, Color32.Cyan, Color32.Blue, Color32.Magenta
      };

      /// <param name="info">The part's keys (see Part.GetInfo) for the drawing info section; other objects are ignored.</param>
      public static void Save(Drawing2 dwg, string file, object info = null)
         => File.WriteAllBytes(file, SaveToByteArray(dwg, true, info as IDictionary<string, object>));

      /// <param name="writeInfo">Whether the drawing info section (#~11) is written.</param>
      /// <param name="keys">Values for the drawing info section (DwgNumber, Comments, MatlName, Thickness, ...).</param>
      /// <param name="inches">Writes the coordinates in inches (units code 2) instead of millimetres.</param>
      public static byte[] SaveToByteArray(Drawing2 dwg, bool writeInfo = true, IDictionary<string, object> keys = null, bool inches = false)
      {
         var sb = new StringBuilder();
         var scale = inches ? 1 / 25.4 : 1;
         string F(double d) => (d * scale).ToString("0.########", CultureInfo.InvariantCulture);
         void L(string s) => sb.Append(s).Append("\r\n");
         string K(string key) => keys != null && keys.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";

         // Drawing data: line 1 the revision, line 6 the units code
         L("#~1");
         L("1.03");
         L(K("Revision").IsBlank() ? "1" : K("Revision"));
         L("0"); L("0"); L("0"); L("0");
         L(inches ? "2" : "1");
         L("##~~");

         if (writeInfo)
         {
            L("#~11");
            L(K("DwgNumber")); L(K("Comments")); L(K("Customer")); L(K("Author")); L(K("JobNumber"));
            L(K("MatlName"));
            var t = keys != null && keys.TryGetValue("Thickness", out var th) && th != null ? Convert.ToDouble(th, CultureInfo.InvariantCulture) : 0;
            L(F(t));
            L(K("RuleName")); L(K("TableName")); L(K("TargetMachine"));
            L("##~~");
         }

         // Point table: every segment end, arc centre and loose point gets an index
         var pts = new List<Point2>();
         var index = new Dictionary<(double, double), int>();
         int Idx(Point2 p)
         {
            var key = (p.X, p.Y);
            if (!index.TryGetValue(key, out var i))
            {
               index[key] = i = pts.Count + 1;
               pts.Add(p);
            }
            return i;
         }
         var plines = dwg.Entities.OfType<E2Pline>().ToList();
         var points = dwg.Entities.OfType<E2Point>().ToList();
         foreach (var ep in plines)
            foreach (var s in ep.Pline.Segs)
            {
               Idx(s.A); Idx(s.B);
               if (s.IsCurved) Idx(s.Center);
            }
         foreach (var p in points)
            Idx(p.Pt);
         L("#~31");
         for (var i = 0; i < pts.Count; i++)
         {
            L("P");
            L((i + 1).ToString(CultureInfo.InvariantCulture));
            L($"{F(pts[i].X)} {F(pts[i].Y)} 0");
            L("|~");
         }
         L("##~~");

         foreach (var ep in plines)
         {
            var pl = ep.Pline;
            L("#~33");
            L("1");
            L(pl.IsClosed ? "0 24" : "0 25");
            for (var i = 0; i < 7; i++) L("0");
            L("##~~");
            L("#~331");
            var clr = ColorCode(ep.Color);
            foreach (var s in pl.Segs)
            {
               if (s.IsCircle)
               {
                  L("CIR"); L($"{clr} 0"); L($"{Idx(s.Center)}"); L(F(s.Radius));
               }
               else if (s.IsCurved)
               {
                  L("ARC"); L($"{clr} 0"); L($"{Idx(s.Center)} {Idx(s.A)} {Idx(s.B)}"); L(s.IsCCW ? "1" : "0");
               }
               else
               {
                  L("LIN"); L($"{clr} 0"); L($"{Idx(s.A)} {Idx(s.B)}");
               }
               L("|~");
            }
            L("##~~");
            L("#~KONT_END");
         }

         if (points.Count > 0)
         {
            L("#~32");
            foreach (var p in points)
            {
               L("PKT"); L($"{ColorCode(p.Color)}"); L($"{Idx(p.Pt)}");
               L("|~");
            }
            L("##~~");
         }
         L("#~EOF");
         return Encoding.GetEncoding(1252).GetBytes(sb.ToString());
      }

      /// <summary>GEO colour code of a colour; colours outside the table are written as white.</summary>
      static int ColorCode(Color32 c)
      {
         var i = Array.IndexOf(sColors, c);
         return i < 0 ? 1 : i;
      }
   }
}
