/*
 * Holds the entities of one drawing as Direct2D path geometries built from WPF geometries, each
 * tagged with its layer. Add converts a WPF geometry figure by figure into a Direct2D path and
 * caches the result in mDict, keyed by the WPF geometry. Adding the same geometry again reuses the
 * cached path, wrapped in a transformed geometry. Ents sorts the list by base layer only when it
 * is read after an Add. Remove either clears selection flags or disposes the entities on one
 * layer, and Dispose releases every entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;

using Geometry = System.Windows.Media.Geometry;
using PathGeometry = Microsoft.WindowsAPICodePack.DirectX.Direct2D1.PathGeometry;
using ArcSegment = System.Windows.Media.ArcSegment;
using BezierSegment = System.Windows.Media.BezierSegment;
using QuadraticBezierSegment = System.Windows.Media.QuadraticBezierSegment;

namespace Dradetor.D2D
{
   /// <summary>
   /// complete drawing
   /// </summary>
   class Drawing : IDisposable
   {
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="factory">Dwg factory</param>
      internal Drawing(D2DFactory factory) { Factory = factory; mEnts = []; }

      /// <summary>
      /// Width in pixels
      /// </summary>
      public int Width;

      /// <summary>
      /// Height in pixels
      /// </summary>
      public int Height;

      /// <summary>
      /// transform
      /// </summary>
      public Matrix Xform;

      /// <summary>
      /// Dictionary of entity geometries
      /// </summary>
      Dictionary<Geometry, PathGeometry> mDict = [];

      /// <summary>
      /// List of entities
      /// </summary>
      readonly List<DwgEntity> mEnts;

      /// <summary>
      /// List of all entities
      /// </summary>
      public List<DwgEntity> Ents
      {
         get
         {
            if (!mLyrSorted)
            {
               // Entities are grouped by the base layer of their layer, so the list read by the
               // renderer runs in base-layer order rather than in insertion order.
               mEnts.Sort(static (x, y) => { return x.Lyr.BaseLyr.CompareTo(y.Lyr.BaseLyr); });
               // Set here and reset by Add, so entities added after a read of Ents are
               // re-sorted on the next read.
               mLyrSorted = true;
            }
            return mEnts;
         }
      }
      bool mLyrSorted;

      /// <summary>
      /// Add a geometry, must be done in the proper draw order
      /// </summary>
      /// <param name="g">geometry</param>
      /// <param name="lyr">layer</param>
      /// <param name="T">transform</param>
      public void Add(Geometry g, DwgScene.Layer lyr, Transform T)
      {
         // A null geometry is silently ignored.
         if (g == null) 
            return;
         var bLyr = lyr.BaseLyr;
         // The Selected layer adds nothing. It only flags existing entities whose WPF geometry is
         // this same object, so the sort flag is left unchanged.
         if (lyr.ID == ELayer.Selected)
         {
            mEnts.Where(ent => ent.WG == g).ForEach(ent => ent.IsSelected = true);
            return;
         }
         // A new entity is about to be appended, so the next read of Ents must sort again.
         mLyrSorted = false;
         // A null transform is treated as identity.
         var ms = T == null ? Matrix.Identity : T.Value;

         // On a cache hit the stored path is reused, and the transform is baked into a transformed
         // geometry. The new entity's Xform and Fill keep their default values.
         if (mDict.TryGetValue(g, out PathGeometry pg))
         {
            var xg = Factory.CreateTransformedGeometry(pg, ms.D2DXform());
            mEnts.Add(new DwgEntity { G = xg, WG = g, Lyr = lyr });
            return;
         }

         // Any other geometry kind is first turned into a WPF PathGeometry, so a single conversion
         // loop covers all of them.
         if (g is not System.Windows.Media.PathGeometry pgpg)
         {
            pgpg = System.Windows.Media.PathGeometry.CreateFromGeometry(g);
         }
         pg = Factory.CreatePathGeometry();
         // The path is cached as soon as it is created, before its sink is filled.
         mDict[g] = pg;
         // WPF EvenOdd maps to Direct2D Alternate, and Nonzero maps to Winding.
         var fm = pgpg.FillRule == FillRule.EvenOdd ? FillMode.Alternate : FillMode.Winding;
         var psnk = pg.Open();
         psnk.SetFillMode(fm);
         foreach (var fig in pgpg.Figures)
         {
            var fb = fig.IsFilled ? FigureBegin.Filled : FigureBegin.Hollow;
            psnk.BeginFigure(fig.StartPoint.D2DPt(), fb);
            foreach (var sg in fig.Segments)
            {
               // Segment flags apply to the segments added after them, so they are set again for
               // every segment.
               if (!sg.IsStroked)
               {
                  psnk.SetSegmentFlags(PathSegmentOptions.ForceUnstroked);
               }
               else
               {
                  psnk.SetSegmentFlags(PathSegmentOptions.None);
               }

               if (sg is LineSegment li)
               {
                  psnk.AddLine(li.Point.D2DPt());
               }
               else if (sg is ArcSegment ar)
               {
                  ArcSize asz = ar.IsLargeArc ? ArcSize.Large : ArcSize.Small;
                  var arg = new Microsoft.WindowsAPICodePack.DirectX.Direct2D1.ArcSegment(ar.Point.D2DPt(), ar.Size.D2DSize(), (float)ar.RotationAngle, ar.SweepDirection.D2DDir(), asz);
                  psnk.AddArc(arg);
               }
               else if (sg is PolyLineSegment pl)
               {
                  psnk.AddLines(pl.Points.D2DPts());
               }
               else if (sg is BezierSegment bz)
               {
                  var biz = new Microsoft.WindowsAPICodePack.DirectX.Direct2D1.BezierSegment(bz.Point1.D2DPt(), bz.Point2.D2DPt(), bz.Point3.D2DPt());
                  psnk.AddBezier(biz);
               }
               else if (sg is PolyBezierSegment pb)
               {
                  var pts = pb.Points.D2DPts();
                  // Points are consumed three at a time. For example, six points give two cubic
                  // curves, each made of two control points and an end point.
                  for (int ib = 0; ib < pts.Length; ib += 3)
                  {
                     var biz = new Microsoft.WindowsAPICodePack.DirectX.Direct2D1.BezierSegment(pts[ib], pts[ib + 1], pts[ib + 2]);
                     psnk.AddBezier(biz);
                  }
               }
               else if (sg is QuadraticBezierSegment qz)
               {
                  var biz = new Microsoft.WindowsAPICodePack.DirectX.Direct2D1.QuadraticBezierSegment(qz.Point1.D2DPt(), qz.Point2.D2DPt());
                  psnk.AddQuadraticBezier(biz);
               }
               else if (sg is PolyQuadraticBezierSegment pq)
               {
                  var pts = pq.Points.D2DPts();
                  // Points are consumed in pairs. For example, four points give two quadratic
                  // curves, each made of a control point and an end point.
                  for (int iq = 0; iq < pts.Length; iq += 2)
                  {
                     var biz = new Microsoft.WindowsAPICodePack.DirectX.Direct2D1.QuadraticBezierSegment(pts[iq], pts[iq + 1]);
                     psnk.AddQuadraticBezier(biz);
                  }
               }
               else { continue; }
            }
            var fe = fig.IsClosed ? FigureEnd.Closed : FigureEnd.Open;
            psnk.EndFigure(fe);
         }
         // The sink is closed only after all figures have been written.
         psnk.Close();
         // A freshly built entity keeps its own transform and fill mode.
         mEnts.Add(new DwgEntity { G = pg, WG = g, Lyr = lyr, Xform = ms, Fill = fm });
      }

      /// <summary>
      /// Remove target layer
      /// </summary>
      /// <param name="lyr">layer</param>
      public bool Remove(ELayer lyr) 
      {
         if (mEnts == null)
            return false;
         bool iRet = false;
         // For the Selected layer nothing is removed. Selection flags are cleared, and the result
         // is true if any entity was selected.
         if (lyr == ELayer.Selected)
         {
            mEnts.Where(ent => ent.IsSelected)
               .ForEach(ent => 
               { 
                  ent.IsSelected = false; 
                  iRet = true; 
               });
            return iRet;
         }

         // Walking backwards keeps RemoveAt from shifting entries that have not been visited yet.
         for (int i = mEnts.Count -1; i >= 0; i--) 
         { 
            var ent = mEnts[i]; 
            var r = ent.Lyr.ID;
            if (r == lyr)
            {
               ent.Dispose();             
               // Dropping the cache entry means a later Add of this geometry builds a new path.
               mDict.Remove(ent.WG);
               mEnts.RemoveAt(i);
               iRet = true;
               // For Grids only the last matching entity is removed.
               if (lyr == ELayer.Grids) break;
            }
         }
         return iRet;
      }

      /// <summary>
      /// Factory
      /// </summary>
      D2DFactory Factory;

      /// <summary>
      /// Concrete writeablebitmap
      /// </summary>
      public WriteableBitmap ImgSrc;

      /// <summary>
      /// Dispose of D2D objects
      /// </summary>
      public void Dispose()
      {
         // Exceptions thrown while releasing entities are swallowed.
         try
         {
            if (mEnts != null)
            {
               mEnts.ForEach(x => x.Dispose());
               mEnts.Clear();
               mDict.Clear();
            }
         }
         catch { }
      }
   }
}
