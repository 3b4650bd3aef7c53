/*
 * Holds a 2D part drawing as a list of entities on layers and prepares it for cutting and bending
 * work. Changes to the entity and layer lists raise events that reset the cached bounds, area and
 * centroid and clear the preparation bits in mFlags. PrepareForCAM then reruns cleanup, CCW
 * orientation, outer/hole marking and text explosion lazily, in that order, the next time a caller
 * needs them. Adding an open polyline can join it to touching ones, stitching merges loose pieces,
 * and ExplodeDrawing splits a drawing with several outlines into separate parts with quantities.
 * Bend annotations are copied from the owning part's bend or fold plan onto the bendlines.
 */
using static Flux.MathNames;
using static Flux.MiscExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace Flux
{
   /// <summary>
   /// Listeners subscribe through PWatch and are told of changes by PFire with an EProp code; the
   /// ISheafSite members place the drawing in the settings tree under the name Drawing.
   /// </summary>
   public sealed class Drawing2 : INotifyPropChanged , ISheafSite, ISheafEditFilter
   {
       // ISheafEditFilter defaults (moved here from the interface)
       public string? GetName(SH sh) { return null; }
       /// <summary>
       /// Reports no range for any sheaf value and leaves min and max untouched.
       /// </summary>
       public bool GetRange(SH sh, ref double min, ref double max) { return false; }
       public List<object>? GetValues(SH sh) { return SheafEditFilter.GetValuesImp(sh); }

      /// <summary>Record codes of a part drawing in the binary MPDG format (see MPDGReader.LoadPart).</summary>
      public enum ECodeType
      {
         CODEEnd = 2, CODESheetData = 31, CODEPartInfo = 33, CODELayer2 = 3, CODEPunchTurretMounting = 29, CODEPoint2E = 5,
         CODEPartEstimates = 35, CODEPartOrgInfo = 34, CODEPline2E = 4, CODEBendLine2E = 42, CODECirclePunch = 21,
         CODELinePunch = 22, CODEArcPunch = 23, CODEGridPunch = 24, CODEPlineCut = 25,
      }

      /// <summary>
      /// Cached net area; zero means it must be recomputed, and EntitiesChanged resets it to zero.
      /// </summary>
      private double mArea;
      private object _agentState;
      /// <summary>
      /// mBound, mFullBound and mPlineBound are caches: a zero bound means stale, and
      /// EntitiesChanged zeroes all three.
      /// </summary>
      private Bound2 mBound;
      private List<FormInfo> mFormInfos;
      private Bound2 mFullBound;
      private Layer2 mCurrentLayer;
      private Part mOwner;
      private Bound2 mPlineBound;
      /// <summary>
      /// Highest entity UID seen so far; each new entity without a UID gets the next value.
      /// </summary>
      private int mNextUID;
      /// <summary>
      /// Bit set of EFlags; the CAM preparation bits record which PrepareForCAM steps are current
      /// and are cleared by entity changes.
      /// </summary>
      private EFlags mFlags;
      private PropChangedHandler mPCHandler;
      private Dictionary<SH, object> mSHDict;
      private readonly List<Block2> mBlocks = new List<Block2>();
      private Point2 _baseTileMarker = Point2.Nil;
      [AuDefault( "NaN,NaN" )]
      private Point2 mCentroid = Point2.Nil;
      private readonly AList<Entity2> mEntities = new AList<Entity2>();
      private readonly AList<Layer2> mLayers = new AList<Layer2>();

      /// <summary>
      /// Hooks the list change events and fills in the default layers through Init.
      /// </summary>
      public Drawing2()
      {
         Init();
      }

      /// <summary>
      /// Builds an instance without running Init, so this constructor sets up neither the change
      /// handlers nor the default layers.
      /// </summary>
      private Drawing2(EAuConsTag tag)
      { }

      /// <summary>
      /// Runs from the public constructor and, through the PostLoad attribute, after loading, so
      /// the change handlers are attached to the lists in use. Default layers are added only when
      /// the list is empty, which keeps loaded layers intact.
      /// </summary>
      [PostLoad]
      private void Init()
      {
         Entities.Changed += EntitiesChanged;
         Layers.Changed += LayersChanged;
         if (Layers.Count == 0)
         {
            // Test runs get one solid black layer named 0; otherwise each layer from
            // DwgLayerSettings is cloned, so the drawing holds its own layer objects rather than
            // the settings' ones.
            if (BA.Testing)
               Layers.Add(new Layer2( "0", Color32.Black, ELType.Solid, Layer2.EUse.Std ));
            else
            {
               var rules = new DwgLayerSettings( this );
               foreach (var layer in rules.DwgLayers)
                  Layers.Add(BA.Clone( layer ));
            }
         }
      }

      public double Area
      {
         get
         {
            // Sums closed polyline areas, adding outers and subtracting holes: an outer of 100
            // with a hole of 20 gives 80. Only the marking part of PrepareForCAM(true) is needed
            // here, not full CAM preprocessing.
            if (mArea == 0.0)
            {
               PrepareForCAM( true );
               // The floor also keeps the cached value nonzero, so the sum is not recomputed on
               // every read.
               mArea = Math.Max( ClosedPlines.Sum( a => a.Pline.Area * (a.Pline.IsOuter ? 1 : -1)) ,  1e-9); // due to imprecissions, when multiple plines are near each other, we can run into very small areas which otherwise would be mistaken for 0
            }

            return mArea;
         }
      }

      public bool AreBendsSequenced
      {
         get => (mFlags & EFlags.BendSequenced) != 0;
         set
         {
            // Returns early when nothing changes, so the flex sync and tech reset below run only
            // on a real transition.
            if (value == AreBendsSequenced)
               return;
            if (value)
               mFlags |= EFlags.BendSequenced;
            else
               mFlags &= ~EFlags.BendSequenced;
            if (Owner?.Model != null)
            {
               // Switching on copies each bendline's sequence number onto every model flex that
               // refers to it by UID; if any flex changed, the stored bend and fold plans are
               // cleared because they no longer match the new order.
               if (value)
               {
                  var dirty = false;
                  foreach (var bendline in Bendlines)
                  {
                     var flexs = Owner.Model.Flexes.Where( f => f.BendlineUID == bendline.UID );
                     foreach (var flex in flexs)
                     {
                        if (flex.SeqNo != bendline.SeqNo)
                        {
                           flex.SeqNo = bendline.SeqNo;
                           dirty = true;
                        }
                     }
                  }

                  if (dirty)
                  {
                     Owner.BendTech    = null;
                     Owner.FoldTech    = null;
                  }
               }

               Owner.Model.AreBendsSequenced = value;
            }
         }
      }

      public object AgentState
      {
         get => _agentState;
         set => _agentState = value;
      }

      public List<Block2> Blocks
      {
         get { return mBlocks; }
      }

      /// <summary>
      /// Counts bendline entities by scanning the whole list on each read.
      /// </summary>
      public int Bends
      {
         get { return Entities.Count(a => a is E2Bendline); }
      }

      public Point2 BaseTileMarker
      {
         get { return _baseTileMarker; }
         set { _baseTileMarker = value; }
      }

      public Bound2 Bound
      {
         get
         {
            // Recomputed lazily; dimensions and entities on auxiliary layers are left out of the
            // union. An empty drawing returns a 1500 by 1000 default without caching it.
            if (mBound.IsZero)
            {
               if (Entities.Count == 0)
                  return new Bound2( 0, 0, 1500.0f, 1000.0f );
               mBound = Bound2.Empty;
               foreach (var e in Entities)
               {
                  if (e is E2Dimension || e.Layer.Auxiliary)
                     continue;
                  mBound.Union( e.Bound );
               }
            }
            return mBound;
         }
      }

      public bool CanExplode
      {
         get
         {
            // PrepareForCAM(true) runs first so outer marking is current. Exploding is possible
            // when there are inserts or more than one closed outer on standard layers.
            PrepareForCAM( true );
            return Entities.Any( x => x is E2Insert ) || OuterPlinesStd.Many();
         }
      }

      /// <summary>
      /// Zeroes only the cached Bound so the next read recomputes it, then notifies listeners;
      /// mFullBound and mPlineBound keep their values.
      /// </summary>
      public void BoundDirty()
      {
         mBound = Bound2.Zero;
         PFire( EProp.Bound );
      }
      
      public IList<FormInfo> FormInfos
      {
         get { return mFormInfos; }
         // Stores a copy of the given list; a null value throws from ToList.
         set { mFormInfos = value.ToList(); }
      }

      public Bound2 FullBound
      {
         get
         {
            // Unlike Bound, includes every entity. Each dimension under 10 is widened by 10, half
            // on each side: a width from 0 to 2 becomes -5 to 7.
            if (mFullBound.IsZero)
            {
               if (Entities.Count == 0)
                  return new Bound2( 0, 0, 1500.0f, 1000.0f );
               // Starts from the first entity's bound rather than Empty, so the union always
               // contains at least that entity.
               mFullBound = Entities[0].Bound;
               foreach (var e in Entities)
                  mFullBound.Union( e.Bound );
               
               if (mFullBound.Width < 10)
               {
                  mFullBound.XMin -= 5.0f;
                  mFullBound.XMax += 5.0f;
               }
               if (mFullBound.Height < 10)
               {
                  mFullBound.YMin -= 5.0f;
                  mFullBound.YMax += 5.0f;
               }
            }
            return mFullBound;
         }
      }

      public IEnumerable<E2Bendline> Bendlines
      {
         get { return Entities.OfType<E2Bendline>(); }
      }

      public Point2 Centroid
      {
         get
         {
            // Marks outers first so holes can be told apart. Each polyline is discretized with
            // tolerance 0.1 and summed with the shoelace formula: each edge adds half its cross
            // product as signed area and one third of its endpoint sum as that triangle's centroid
            // weighted by it; hole areas are negated so they subtract.
            if (mCentroid.IsNil)
            {
               DoQuickMarkInOut( false );

               var  xTotal     = 0.0;
               var  yTotal     = 0.0;
               var  areaTotal  = 0.0;

               foreach (var p in  E2Plines.Select( a => a.Pline ))
               {
                  p.Discretize(0.1).ForEachPairCircular((a, b) =>
                                                        {
                                                           var area = (a.X * b.Y - a.Y * b.X) / 2;
                                                           if (!p.IsOuter)
                                                              area = -area;
                                                           var x = (a.X + b.X) / 3;
                                                           var y = (a.Y + b.Y) / 3;
                                                           xTotal += x * area;
                                                           yTotal += y * area;
                                                           areaTotal += area;     
                                                        } );
               }
               // With no polylines both sums are zero and the division gives NaN coordinates.
               mCentroid = new Point2(xTotal / areaTotal, yTotal / areaTotal);
            }

            return mCentroid;
         }
      }

      /// <summary>
      /// ClosedPlines and OpenPlines are lazy queries, evaluated again on each enumeration.
      /// </summary>
      public IEnumerable<E2Pline> ClosedPlines
      {
         get { return Entities.OfType<E2Pline>().Where( a => a.Pline.IsClosed ); }
      }

      public IEnumerable<E2Pline> OpenPlines
      {
         get { return Entities.OfType<E2Pline>().Where(a => a.Pline.IsOpen); }
      }

      public Layer2 CurrentLayer
      {
         get
         {
            // Falls back to the first layer and keeps it; stays null only while there are no
            // layers.
            if (mCurrentLayer == null && Layers.Count > 0)
               mCurrentLayer = Layers[0];
            return mCurrentLayer;
         }
         set { mCurrentLayer = value; }
      }

      /// <summary>
      /// Sets the current layer by exact, case-sensitive name; an unknown name leaves it null,
      /// after which the getter picks the first layer again.
      /// </summary>
      [Used]
      string CurrentLayerName { set { mCurrentLayer = Layers.FirstOrDefault( a => a.Name == value ); } }

      public DimSettings DimSettings
      {
         get { return new DimSettings( this ); }
      }

      public AList<Entity2> Entities
      {
         get { return mEntities; }
      }

      /// <summary>
      /// Filters lazily by layer visibility at enumeration time.
      /// </summary>
      public IEnumerable<Entity2> VisibleEntities
      {
         get { return mEntities.Where( a => a.Layer.Visible ); }
      }

      public IEnumerable<E2Pline> E2Plines
      {
         get { return Entities.OfType<E2Pline>(); }
      }

      /// <summary>
      /// Standard-layer polylines are those whose layer is not auxiliary.
      /// </summary>
      public IEnumerable<E2Pline> E2PlinesStd
         {
            get { return Entities.Where( a => !a.Layer.Auxiliary ).OfType<E2Pline>(); }
         }
      

      /// <summary>
      /// Uses the cached in/out result when marking is current; otherwise runs the quick marking,
      /// which also changes IsOuter on polylines.
      /// </summary>
      public bool HasOneOuterPline
      {
         get { return DoQuickMarkInOut( false ); }
      }

      public Point2 LabelPt
      {
         get
         {
            // Takes the middle of the main outline's bound when it lies in or on the outline, that
            // is when Contains gives zero or more. When it falls outside, as in an L shape, it
            // casts a horizontal and a vertical line through the midpoint and returns the nearest
            // intersection; with none it returns the midpoint anyway.
            var spline = SafeOuterPline;
            var pt = (Point2) spline.Bound.Midpoint;
            if (spline.Contains( pt ) >= 0.0)
               return pt;
            var its = spline.GetIntersections( pt, pt + new Vector2( 1.0f, 0.0f ), true ).Select( p => p.Item1 ).ToList();
            its.AddRange( spline
                         .GetIntersections( pt, pt + new Vector2( 0.0f, 1.0f ), true )
                         .Select( p => p.Item1 ) );
            return its.Count > 0
                      ? its.MinBy( a => a.DistToSq( pt ) )
                      : pt;
         }
      }

      public AList<Layer2> Layers
      {
         get { return mLayers; }
      }

      public bool MultipleLayersUsed
      {
         get
         {
            // Zero or one entity cannot use two layers; otherwise any entity whose layer differs
            // from the first entity's means several are used.
            if (mEntities.Count <= 1)
               return false;
            var layer = mEntities[0].Layer;
            return mEntities.Any( a => a.Layer != layer );
         }
      }

      public bool MultipleColorsUsed
      {
         get
         {
            if (mEntities.Count <= 1)
               return false;
            var color = mEntities[0].Color;
            return mEntities.Any( a => a.Color != color );
         }
      }

      public bool DontAutoJoin
      {
         get { return (mFlags & EFlags.NoAutoJoin) != 0; }
         // Only toggles the flag; the auto-join in Add reads it.
         set
         {
            if (value)
               mFlags |= EFlags.NoAutoJoin;
            else
               mFlags &= ~EFlags.NoAutoJoin;
         }
      }

      public Pline OuterPline
      {
         get
         {
            // SingleOrDefault returns null when no closed outer exists and throws when there are
            // several, so drawings with several outlines need OuterPlines or SafeOuterPline.
            PrepareForCAM( true );
            var spline = Entities.OfType<E2Pline>().SingleOrDefault( a => a.Pline.IsClosed && a.Pline.IsOuter );
            return spline?.Pline;
         }
      }

      public IEnumerable<Pline> OuterPlines
      {
         get
         {
            // PrepareForCAM(true) runs when the property is read, but the filter itself is
            // deferred until enumeration.
            PrepareForCAM( true );
            return E2Plines.Where( a => a.Pline.IsClosed && a.Pline.IsOuter ).Select( a => a.Pline );
         }
      }

      public IEnumerable<Pline> OuterPlinesStd
      {
         get
         {
            PrepareForCAM( true );
            return E2PlinesStd.Where( a => a.Pline.IsClosed && a.Pline.IsOuter ).Select( a => a.Pline );
         }
      }

      public double NarrowestFlange
      {
         get
         {
            // Distances are kept squared; the start value of 10 000 gives a result of 100 when
            // nothing closer is found or there are no bendlines.
            var closest = 10_000.0;
            var bend = Bendlines.FirstOrDefault();
            if (bend != null)
            {
               var thickness = bend.Thickness;
               // Candidate flange edges are straight segments longer than twice the thickness of
               // the first bendline.
               var lines = E2Plines.SelectMany(a => a.Pline.Segs)
                                   .Where(a => !a.IsCurved && a.Length > 2 * thickness)
                                   .Select(a => (a.A, a.B))
                                   .ToList();
               foreach (var b in Bendlines)
               {
                  var pts = b.Pts;
                  for (var i = 0; i < pts.Length; i += 2)
                  {
                     var from = pts[i];
                     var to = pts[i + 1];
                     // Each bendline span is shortened at both ends by thickness over its length,
                     // at most 30 percent per end: for a length of 50 and thickness 2, pct is
                     // 0.04, so the span runs from 4 to 96 percent of the way.
                     var pct = (thickness / from.DistTo(to)).Clamp(0, 0.3);
                     var shrunkFrom = pct.Along(from, to);
                     to = (1 - pct).Along(from, to);
                     from = shrunkFrom;
                     // An edge counts only if both its ends lie at about the same squared distance
                     // from the shortened span (within 0.1), and if it overlaps the span along its
                     // length: one end projects inside 0 to 1, or the two projections lie on
                     // opposite sides of it.
                     foreach (var line in lines)
                     {
                        var aDist = line.A.DistToLineSq(from, to);
                        if (aDist > closest)
                           continue;
                        var bDist = line.B.DistToLineSq(from, to);
                        if (!EQ(aDist, bDist, 0.1))
                           continue;
                        var pctA = line.A.SnappedLieOn(from, to);
                        if (!pctA.Between(0, 1))
                        {
                           var pctB = line.B.SnappedLieOn(from, to);
                           if (!pctB.Between(0, 1) && pctA * pctB >= 0)
                              continue;
                        }
                        closest = aDist;
                     }
                  }
               }
               // Gets the die V-width range for the thickness and writes it to the chatter log.
               StdBendCalc.It.GetDieVRange( thickness, out var wmin, out var wmax );
               FX.Out(EOut.Chatter, "VWidth: {0} .. {1}", wmin, wmax);
            }
            // Converts the smallest squared distance back into a length.
            return Math.Sqrt(closest);
         }
      }

      public Size2 Size
      {
         get { return PlineBound.Size; }
      }

      public Pline SafeOuterPline
      {
         get
         {
            // Prefers the single marked outer; with none or several it falls back to the polyline
            // with the largest bound area, open or closed, and finally to a 100 by 100 square for
            // a drawing without polylines.
            var outers = OuterPlines.ToList();
            if (outers.Count == 1)
               return outers[0];
            outers = Entities.OfType<E2Pline>().Select( a => a.Pline ).ToList();
            if (outers.Count > 0)
               return outers.MaxBy( a => a.Bound.Area );
            return Pline.MakeRectangle( new Bound2( 0, 0, 100, 100 ) );
         }
      }

      public Part Owner
      {
         get { return mOwner; }
         set { mOwner = value; }
      }

      public Bound2 PlineBound
      {
         get
         {
            // Union of polyline bounds only; an empty result becomes a 10 by 10 square at the
            // origin, so Size never reads an empty bound.
            if (mPlineBound.IsZero)
            {
               mPlineBound = Bound2.Empty;
               foreach (var e2 in Entities.OfType<E2Pline>())
                  mPlineBound.Union( e2.Bound );
               if (mPlineBound.IsEmpty)
                  mPlineBound = new Bound2( 0, 0, 10, 10 );
            }
            return mPlineBound;
         }
      }

      public bool HasBevelCut
      {
         get { return E2Plines.Any( a => a.Flags.HasFlag( E2Flags.BevelCut )); }
      }

      /// <summary>
      /// Adds a polyline and, unless DontAutoJoin is set, first joins an open one to open polylines
      /// on the current layer that share an end point, removing those it absorbed. Returns true
      /// only when joining left the new polyline closed.
      /// </summary>
      public bool Add(Pline pline)
      {
         if (pline == null)
            return false;
         var closed = false;
         if (pline.IsOpen && (mFlags & EFlags.NoAutoJoin) == 0)
         {
            var p1 = pline.P1;
            var p2 = pline.P2;
            // Both ends already meet: a polyline of nonzero length is closed counterclockwise and
            // added, and the method returns false even though a closed entity was added; one of
            // zero length is dropped.
            if (p1.EQ( p2 ))
            {
               if (pline.Perimeter.IsZero())
                  return false;
               Entities.Add(new E2Pline( pline.CloseCCW() ));
               return false;
            }
            var found1 = -1;
            var found2 = -1;
            // Scans from the back, so each end matches the most recently added candidate; found1
            // and found2 can be the same index when one candidate touches both ends.
            for (var i = Entities.Count - 1; i >= 0; --i)
            {
               if (!(Entities[i] is E2Pline eline) || eline.Layer != CurrentLayer)
                  continue;
               var plineee = eline.Pline;
               if (plineee.IsClosed)
                  continue;
               if (found1 == -1 && (p1.EQ( plineee.P1 ) || p1.EQ( plineee.P2 )))
                  found1 = i;
               if (found2 == -1 && (p2.EQ( plineee.P1 ) || p2.EQ( plineee.P2 )))
                  found2 = i;
            }
            var modded = false;
            if (found1 != -1 )
            {
               var e2pline = (E2Pline) Entities[found1];
               // A failed append resets the index, so that entity is not removed below.
               if (!pline.TryAppend( e2pline.Pline, 0, 0.001 ))
                  found1 = -1;
               else
                  modded = true;
            }
            if (found2 != -1)
            {
               var e2pline = (E2Pline) Entities[found2];
               if (!pline.TryAppend( e2pline.Pline, 0, 0.001 ))
                  found2 = -1;
               else
                  modded = true;
            }
            // With found2 as the larger index after sorting, removing it first keeps found1
            // pointing at the right entity; equal indexes are removed only once.
            BA.Sort( ref found1, ref found2 ); // confusing, but we want to remove from the back of the list first
            if (found2 != -1)
               Entities.RemoveAt( found2 );
            if (found1 != -1 && found1 != found2 )
               Entities.RemoveAt( found1 );
            // Appending leaves joints that Cleanup(true) tidies; closure is tested only after
            // that.
            if (modded)
               pline.Cleanup( true );
            if (pline.IsClosed)
               closed = true;
         }
         // The joined or original polyline is always added as a new entity; Entities.Add raises
         // EntitiesChanged, which also assigns layer and UID.
         var entity = new E2Pline( pline );
         entity.SetDwg( this );
         Entities.Add( entity );
         return closed;
      }

      /// <summary>
      /// Adds a free point; its layer and UID come from EntitiesChanged.
      /// </summary>
      public void Add(Point2 pt)
      {
         Entities.Add( new E2Point( pt ) );
      }

      /// <summary>
      /// Splits the drawing into separate parts, one per closed outer on a standard layer plus one
      /// per referenced block, and returns null when CanExplode is false. Outer-based parts that
      /// match entity by entity are merged and their quantities combined.
      /// </summary>
      public Part[] ExplodeDrawing()
      {
         if (!CanExplode)
            return null;

         // Wraps every entity so it can record which outer claimed it; each entity goes to the
         // first outer in list order that contains it and is never reassigned.
         var inserted = Entities.Select(x => new EntData<Entity2, object>(x)).ToList();

         // Outer bounds are inflated by 0.001 so entities touching the outline still pass the
         // quick bound checks.
         var outers = E2Plines.Where(x => !x.Layer.Auxiliary &&  x.Pline.IsOuter && x.Pline.IsClosed)
                               .Select(x => new EntData<E2Pline, List<Entity2>>(x) { Bound = x.Bound.InflatedL(0.001), Data = new List<Entity2>() })
                               .ToList();
         foreach (var outer in outers)
         {
            foreach (var inner in inserted)
            {
               if (inner.Outer != null)
                  continue;
               // An outer claims itself by reference, so it lands in its own part.
               if (inner.Ent == outer.Ent || AreOverlapping(outer, inner))
               {
                  inner.Outer = outer.Ent;
                  outer.Data.Add(inner.Ent);
               }
            }
         }

         var parts = new List<Part>();
         foreach (var outer in outers)
         {
            // Each group is cloned into a fresh drawing whose layer list is replaced by the
            // distinct layers of the cloned entities, then stitched.
            if (!outer.Data.IsBlank())
            {
               var dwg = new Drawing2();
               dwg.Layers.Clear();
               dwg.mEntities.AddRange(outer.Data.Select(BA.Clone<Entity2>));
               dwg.Layers.AddRange(dwg.mEntities.Select(x => x.Layer).Distinct());
               dwg.StitchEntities(false);
               var part = new Part() { Dwg = dwg };
               part.Info.QtyInAssy = 1;
               parts.Add(part);
            }
         }
         // Parts hash by entity count and compare entity by entity on type, layer and, per type,
         // polyline shape, bend radius and angle, or text. When two are equal, Equals moves the
         // quantity of at into @as and zeroes it, and Distinct keeps one entry per equal group.
         parts = parts.Distinct(EqualityComparer<Part>.Create((@as, at) =>
         {
            if (@as.Dwg.Entities.Count != at.Dwg.Entities.Count)
               return false;
            if (@as.Dwg.Layers.Count != at.Dwg.Layers.Count)
               return false;
            for (var i = 0; i < @as.Dwg.mEntities.Count; i++)
            {
               var ea = @as.Dwg.mEntities[i];
               var eb = at.Dwg.mEntities[i];
               if (ea.GetType() != eb.GetType())
                  return false;
               if (!ea.Layer.Equals(eb.Layer))
                  return false;
               // Entities of other types count as equal once type and layer match.
               var eq = ea switch
               {
                  E2Pline aa when eb is E2Pline ba => aa.Pline.SimilarTo(ba.Pline, false, 1e-6) != null,
                  E2Bendline aa when eb is E2Bendline ba => EQ(aa.Radius, ba.Radius) && EQ(aa.Angle, ba.Angle),
                  E2Text aa when eb is E2Text ba => aa.Text == ba.Text,
                  _ => true
               };
               if (!eq)
                  return false;
            }
            // the parts are identical
            @as.Info.QtyInAssy += at.Info.QtyInAssy;
            at.Info.QtyInAssy = 0;
            return true;
         }, p => p.Dwg.Entities.Count)).ToList();

         // now look for inserts. would look nicer, if this were sorted together with parts, but so what..
         if (mEntities.Any(x => x is E2Insert))
         {
            // Each non-empty block that resolves to a part gets a quantity equal to the number of
            // inserts referencing it; blocks no insert uses are left out.
            var inserts = mEntities.OfType<E2Insert>().ToList();
            foreach (var block in Blocks)
            {
               if (block.Entities.IsBlank())
                  continue;//empty block, e.g. from DR9 importer that contained comments or images only
               var part = GetPart(block);
               if (part == null)
                  continue;
               var qty = inserts.Count( i => i.Block == block );
               part.Info.QtyInAssy = qty;
               if (qty > 0)
                  parts.Add(part);
            }
         }

         for (var i = 0; i < parts.Count; i++)
         {
            var part = parts[i];
            foreach (var text in part.Dwg.Entities.OfType<E2Text>())
            {
               // Text of the form key:value or key=value goes into the part's info dictionary,
               // trimmed; text with no separator or more than one is ignored. The first PN or
               // PARTNAME key, in any case, with a non-empty value names the part: PN = BRK-7
               // gives the name BRK-7.
               var keyValue = text.Text.Split( ':', '=' );
               if (keyValue.Length != 2)
                  continue;
               keyValue[0] = keyValue[0].Trim();
               keyValue[1] = keyValue[1].Trim();
               if (part.Info.Name.IsBlank() && (keyValue[0].EqualsIC( "PN" ) || keyValue[0].EqualsIC( "PARTNAME" )) && keyValue[1].Length > 0)
                  part.Info.Name = keyValue[1];
               part.Info.Dict[keyValue[0]] = keyValue[1];
            }
            // Unnamed parts are named after the owner with a 1-based index, such as Bracket-2 for
            // the second part, or SubPart when the owner has no name; this needs Owner to be set.
            if (part.Info.Name.IsBlank())
               part.Info.Name = Owner.Info.Name.IsBlank() ? "SubPart" : Owner.Info.Name + "-" + (i + 1);
         }
         return parts.ToArray();

         // Builds a part from a block's cloned entities, named after the block; a block holding
         // only one insert resolves to the inserted block instead, and an empty block gives null.
         Part GetPart(Block2 block)
         {
            if (block.Entities.IsBlank())
               return null;
            if (block.Entities.Count == 1 && block.Entities[0] is E2Insert insert)
               return GetPart( insert.Block );
            var dwg = new Drawing2();
            dwg.Layers.Clear();
            block.Entities.ForEach( x => dwg.Entities.Add( BA.Clone( x ) ) );
            dwg.Layers.AddRange( dwg.Entities.Select( x => x.Layer ).Distinct() );
            dwg.StitchEntities( false );
            var part = new Part() { Dwg = dwg };
            part.Info.Name = block.Name;
            return part;
         }

         // Decides whether an unclaimed entity lies inside an outer: points and text test their
         // anchor, bendlines every point, polylines and splines their vertices plus samples on
         // arcs. No other entity type is ever claimed by an outer.
         static bool AreOverlapping( EntData<E2Pline, List<Entity2>> outer, EntData<Entity2, object> inner)
         {
            // check for containment, all points, all lines
            switch (inner.Ent)
            {
               case E2Point point:
                  return IsContainedIn( outer, point.Pt );

               case E2Pline iplinee:
                  return IsContainedInPline( outer, iplinee.Pline );

               case E2Bendline bendline:
                  if (!outer.Bound.Contains( bendline.Bound ))
                     return false;
                  foreach (var point in bendline.Pts)
                  {
                     if (!IsContainedIn(outer, point))
                        return false;
                  }
                  return true;

               case E2Text text:
                  if (!outer.Bound.Contains( text.Pt ))
                     return false;
                  return IsContainedIn( outer, text.Pt );

               case E2Spline spline:
                  if (!outer.Bound.Contains( spline.Bound ))
                     return false;
                  // The spline is discretized once at tolerance 1 and kept in the entry's Data for
                  // the later outers.
                  if (inner.Data is not Pline pl)
                     inner.Data = pl = spline.Spline.DiscretizeToLines( 1 );
                  return IsContainedInPline( outer, pl );

               default:
                  return false;
            }
         }

         // Checks the bound first, then each segment start and, on arcs, the points at one, two
         // and three quarters of the segment.
         static bool IsContainedInPline(EntData<E2Pline, List<Entity2>> outer, Pline inner)
         {
            if (!outer.Bound.Contains( inner.Bound ))
               return false;
            foreach (var seg in inner.Segs)
            {
               if (!IsContainedIn( outer, seg.A ))
                  return false;
               if (seg.IsCurved)
               {
                  for (var i = 1; i <= 3; i++)
                  {
                     if (!IsContainedIn( outer, seg.GetPointAt( i / 4.0 ) ))
                        return false;
                  }
               }
            }
            return true;
         }

         // A Contains result of zero or more counts as inside.
         static bool IsContainedIn(EntData<E2Pline, List<Entity2>> outer, Point2 pt)
         {
            if (!outer.Bound.Contains( pt ))
               return false;
            return outer.Ent.Pline.Contains( pt ) >= 0;
         }
      }

      /// <summary>
      /// Brings the drawing to the state CAM work expects, running each step only when its flag is
      /// missing. Cleanup comes first, then circle splitting, CCW orientation and in/out marking;
      /// onlyForArea stops before CAM preprocessing.
      /// </summary>
      public void PrepareForCAM(bool onlyForArea = false)
      {
         if ((mFlags & EFlags.CleanedPlines) == 0)
         {
            DoCleanupPlines();
            SplitCircleToArcInOpenPlines(); // needs to be after cleanup as holes will be filtered out (which hints to some other check before)
         }
         if ((mFlags & EFlags.OrientedCCW) == 0)
            DoOrientCCW();
         // Marking is redone when no closed outer exists even if the flag is set; the quick pass
         // is tried first and the slow pass handles drawings with several outlines.
         if ((mFlags & EFlags.InOutMarked) == 0 || E2Plines.None( a => a.Pline.IsClosed && a.Pline.IsOuter ))
         {
            if (!DoQuickMarkInOut( true ))
               DoSlowMarkInOut();
         }
         if (!onlyForArea && (mFlags & EFlags.PreprocessForCAM) == 0)
         {
            // Preprocessing can insert polylines from exploded text, and each insert clears the
            // earlier flags, so the call repeats the steps; PreprocessForCAM is already set by
            // then, which ends the repetition. Without an owner the thickness is 0 and the hole
            // step is skipped.
            DoCAMPreprocessing( Owner?.Thickness ?? 0 );
            PrepareForCAM( onlyForArea );
         }
      }

      /// <summary>
      /// Marks every preparation step as done without running any of them.
      /// </summary>
      internal void SetReadyForCAM()
      {
         mFlags |= EFlags.OrientedCCW | EFlags.InOutMarked | EFlags.CleanedPlines | EFlags.PreprocessForCAM;
      }

      internal void StitchEntities(bool recursing)
      {
         // Joins loose polyline ends using the stitch threshold from the IO settings; below 1e-6
         // nothing is done. With a threshold of 0.05 it stitches at 1e-6, then at 0.05, then
         // cleans up at 0.01.
         var threshold = FX.IO.StitchThreshold;
         if (threshold < 0.000001)
            return;
         if (threshold > 9.999999999999999e-6)
            DoStitch( 1e-006, 1e-006, false );
         DoStitch(threshold, threshold, recursing);
         DoCleanupPlines( Math.Min( 0.01, threshold));
         // If the result still lacks a single outer and the settings do not ignore layers, it runs
         // once more with recursing set, which stitches across layers and colors; the recursing
         // flag prevents a third round.
         if (!recursing && !FX.IO.IgnoreLayers && !DoQuickMarkInOut(false))
            StitchEntities(true);
      }

      /// <summary>
      /// Runs PlineStitcher over open polylines, grouped by layer and color unless ignoreLayers is
      /// set, in which case all open ones go in together. Inputs the stitcher used are removed, and
      /// the stitched results are added at the end with the group's layer and color.
      /// </summary>
      public void DoStitch(double fThreshold = 1e-6, double fMinJoiningSegLength = 1e-6, bool ignoreLayers = false)
      {
         var ents = new List<Entity2>();
         if (ignoreLayers)
         {
            var input = E2Plines.Where(a => !a.Pline.IsClosed).ToList();
            PlineStitcher.Stitch(input.Select(a => a.Pline).ToList(), fThreshold, fMinJoiningSegLength, out var stitchedPlines, out var usedInputIdcs);
            if (stitchedPlines != null)
            {
               ents.AddRange(stitchedPlines.Select(a => new E2Pline(a) ) );
               // Results stitched across layers get no explicit layer, so EntitiesChanged gives
               // them the current layer.
               usedInputIdcs.ForEach( a => Entities.Remove(input[a]));
            }
         }
         else {
            foreach (var layer in Layers)
            {
               var input = E2Plines.Where(a => a.Layer == layer && !a.Pline.IsClosed).ToList();
               var colors = input.Select(a => a.Color).ToHashSet();
               foreach (var color in colors)
               {
                  var entColor = input.Where(a => a.Color == color).ToList();
                  var plinesColor = entColor.Select(a => a.Pline).ToList();
                  PlineStitcher.Stitch(plinesColor, fThreshold, fMinJoiningSegLength, out var stitchedPlines, out var usedInputIdcs);
                  if (stitchedPlines != null)
                  {
                     ents.AddRange(stitchedPlines.Select(a => new E2Pline(a) { Layer = layer, Color = color }));
                     usedInputIdcs.ForEach(a => Entities.Remove(entColor[a]));
                  }
               }
            }
         }
         Entities.AddRange(ents);
      }

      private void DoCAMPreprocessing(double matThickness)
      {
         var dirty = false;
         // The hole step needs a material thickness above 1e-6; text explosion below runs for any
         // thickness.
         if (matThickness > 0.000001)
         {
            // move concentric circular holes of almost equal size to the footprint layer
            var closed = E2PlinesStd.Where(a => !a.Pline.IsOuter && a.Pline.IsCircle)
                                   .Select(ent => (ent, ent.Pline[0].Center))
                                   .OrderBy(a => Point2.Zero.DistTo(a.Center))
                                   .ToList();
            // Circular holes are sorted by center distance from the origin, and a run is the
            // sequence of neighbors whose centers equal the first one's.
            for (int i = 0, c = closed.Count; i < c; ++i)
            {
               var ii = i + 1;
               for (; ii < c; ++ii)
               {
                  if (!closed[ii].Center.EQ(closed[i].Center))
                     break;
               }
               // Only runs of exactly two concentric circles are handled. If their widths differ
               // by less than four thicknesses, the larger moves to the footprint layer unless it
               // already sits on a mark or footprint layer: with thickness 1.5, widths 10 and 15
               // differ by 5, under 6, so the circle of width 15 moves.
               if (ii != i + 1)
               {
                  if (ii == i + 2)
                  {
                     var wida = closed[i].ent.Pline.Bound.Width;
                     var widb = closed[i + 1].ent.Pline.Bound.Width;
                     if (Math.Abs(wida - widb) < matThickness * 4 + 1e-6)
                     {
                        var entToRemove = wida < widb ? closed[i + 1].ent : closed[i].ent;
                        if (entToRemove.Layer.Use != Layer2.EUse.Mark && entToRemove.Layer.Use != Layer2.EUse.FormFootprint)
                           entToRemove.Layer = GetStdLayer(Layer2.EUse.FormFootprint);
                        dirty = true;
                     }
                  }
                  // Skips past the whole run, whatever its length, before the loop's increment.
                  i = ii - 1;
               }
            }
         }
         // explode inserted text, that is within the drawing's pline bound
         for (var i = Entities.Count - 1; i >= 0; --i)
         {
            // Walks backwards so RemoveAt keeps earlier indexes valid; text on a non-auxiliary
            // layer lying wholly inside PlineBound is replaced by its outline polylines on the
            // same layer, appended past the loop position so they are not visited again.
            if (Entities[i] is E2Text text && !text.Layer.Auxiliary && PlineBound.Contains( text.Bound ))
            {
               Entities.RemoveAt(i);
               foreach (var pline in text.Plines)
                  Entities.Add( new E2Pline( pline ) { Layer = text.Layer } );
            }
         }

         // dirty is set for a matching pair even when the circle was already on a mark or
         // footprint layer.
         if (dirty)
            PFire( EProp.BoundModified );
         mFlags |= EFlags.PreprocessForCAM;
      }

      /// <summary>
      /// Cleans each polyline with the given threshold, unfreezing it around the edit; those with
      /// high-quality segments are skipped. Empty polylines are collected and removed after the
      /// loop rather than during it.
      /// </summary>
      public void DoCleanupPlines(double threshold = 0)
      {
         var remove = new List<Entity2>();
         foreach (var eline in E2Plines)
         {
            if (eline.Pline.Count == 0)
               remove.Add(eline);
            if (!eline.HighQualitySegments.IsBlank())//no need for cleanup, and will lead to problems, as poly-lines are created 
               continue;
            eline.Pline.IsFrozen = false;
            eline.Pline.Cleanup(true, threshold);
            eline.Pline.IsFrozen = true;
         }
         mEntities.RemoveOrdered(remove);
         mFlags |= EFlags.CleanedPlines;
      }

      /// <summary>
      /// Removes slits with tolerance 1e-6 from every polyline, unfreezing each during the edit; no
      /// preparation flag changes here.
      /// </summary>
      public void RemoveSlits()
      {
         foreach (var eline in E2Plines)
         {
            eline.Pline.IsFrozen = false;
            eline.Pline.RemoveSlits(0.000001);
            eline.Pline.IsFrozen = true;
         }
      }

      /// <summary>
      /// For each layer, every polyline reported as overlapping is removed and replaced by the
      /// slices RemoveSlices leaves, placed on the same layer.
      /// </summary>
      public void RemoveDuplicates()
      {
         foreach (var layer in Layers)
         {
            var ov = OverlapComputer.CheckOverlaps(E2Plines.Where(a => a.Layer == layer).Select(a => a.Pline));
            foreach (var (pline, overlaps) in ov)
            {
               mEntities.Remove(E2Plines.FirstOrDefault(a => a.Pline == pline));
               var slices = pline.RemoveSlices(overlaps);
               slices?.ForEach(p => mEntities.Add(new E2Pline(p) { Layer = layer }));
            }
         }
      }

      /// <summary>
      /// Reverses clockwise closed polylines in place so every closed one winds counterclockwise;
      /// open ones are left alone.
      /// </summary>
      public void DoOrientCCW()
      {
         foreach (var pline in E2Plines.Select(a => a.Pline))
         {
            if (pline.IsClosed && pline.Winding == EWinding.CW)
            {
               pline.IsFrozen = false;
               pline.Reverse();
               pline.IsFrozen = true;
            }
         }
         mFlags |= EFlags.OrientedCCW;
      }

      /// <summary>
      /// Returns the cached single-outer answer when marking is current and force is false.
      /// Otherwise it takes the closed polyline with the largest bound area on an in/out layer as
      /// the outer, and returns true only if every other closed in/out polyline, apart from those
      /// on BENDLIMIT layers, lies inside it.
      /// </summary>
      public bool DoQuickMarkInOut(bool force = false)
      {
         if (!force && (mFlags & EFlags.InOutMarked) != 0)
            return (mFlags & EFlags.SingleOuter) != 0;
         mFlags |= EFlags.InOutMarked;
         mFlags &= ~EFlags.SingleOuter;
         // Empty polylines are dropped before the outer is chosen.
         for (var i = Entities.Count - 1; i >= 0; --i)
         {
            if (Entities[i] is E2Pline pl && pl.Pline.Count == 0)
               Entities.RemoveAt(i);
         }

         var withOuter = E2Plines.Where(a => a.Layer.UseForInOut && a.Pline.IsClosed).ToList();
         if (withOuter.Count == 0)
            return false;
         var outer = withOuter.MaxBy(a => a.Bound.Area); // pick a guess
         var bound = outer.Bound;
         foreach (var ent in Entities)
         {
            if (ent is E2Pline pl && ent != outer)
            {
               pl.Pline.IsOuter = false;
               if (!pl.Layer.UseForInOut || pl.Pline.IsOpen || pl.Layer.Name.EqualsIC( "BENDLIMIT" ))
                  continue;
               // A polyline passes when its bound is inside the outer's and its bound center is
               // strictly inside the outer, where Contains gives 1, or when its area is below
               // 0.001. On a failure the outer's IsOuter is not set here and SingleOuter stays
               // cleared, so PrepareForCAM goes on to the slow pass.
               if (bound.Contains( pl.Bound ) && (outer.Pline.Contains( (Point2) pl.Pline.Bound.Center ) == 1 || pl.Pline.Area < 1e-3))
                  continue; // inner plines within smart area or small area are allowed
               // two closed plines found, fall back to slow algo
               return false;
            }
         }

         outer.Pline.IsOuter = true;
         mFlags |= EFlags.SingleOuter;
         return true;
      }

      // this is also much slower than a simple check
      // its also more naive, but handles the equal size dup case better / too
      public bool DoSlowMarkInOut()
      {
         // Sorts in/out polylines by bound area, largest first, and clears every IsOuter. A closed
         // polyline becomes an outer unless an earlier, larger outer contains it, so separate
         // plates all become outers while holes do not. Always returns true.
         var plines = E2Plines.Where(a => a.Layer.UseForInOut).Select(a => a.Pline).OrderByDescending(a => a.Bound.Area).ToList();
         E2Plines.ForEach( a => a.Pline.IsOuter = false );
         for (var i = 0; i < plines.Count; ++i)
         {
            if (plines[i].IsOpen)
               continue;
            if (i == 0)
               plines[i].IsOuter = true;
            else if (!plines.Take( i ).Where( a => a.IsOuter ).Any( a => IsContainedInPline( a, plines[i] ) ))
               plines[i].IsOuter = true;
         }
         // SingleOuter reflects whether exactly one outer was found.
         if (plines.Count( a => a.IsOuter ) == 1)
            mFlags |= EFlags.SingleOuter;
         else
            mFlags &= ~EFlags.SingleOuter;
         return true;

         // optimized alternative if we know both Plines contain neither identical nor touching segs/points / inner
         // by knowing this we can be sure, that if one segmentpoint is outside, the whole pline *is also cutting
         static bool IsContainedInPline( Pline outer, Pline inner)
         {
            if (!outer.Bound.Contains(inner.Bound))
               return false;
            foreach (var seg in inner.Segs)
            {
               if (!outer.QContains( seg.A))
                  return false;
               if (seg.IsCurved)
               {
                  for (var i = 1; i <= 3; i++)
                  {
                     if (!outer.QContains( seg.GetPointAt( i / 4.0 ) ))
                        return false;
                  }
               }
            }
            return true;
         }
      }

      /// <summary>
      /// Notifies listeners of entity data changes; flushInOut also makes the next PrepareForCAM or
      /// DoQuickMarkInOut mark outers again.
      /// </summary>
      public void Dirty(bool flushInOut = false)
      {
         if (flushInOut)
            mFlags &= ~EFlags.InOutMarked;
         PFire( EProp.EntityDataChanged );
      }

      /// <summary>
      /// Removes free points closer than epsilon to any polyline segment, comparing squared
      /// distances: epsilon 0.01 gives a limit of 0.0001. Iterates backwards so removals keep the
      /// remaining indexes valid.
      /// </summary>
      public void RemovePointsOnPline(double epsilon)
      {
         var epsSq = epsilon * epsilon;
         var plines = E2Plines.Select(a => a.Pline).ToList();
         for (var i = mEntities.Count - 1; i >= 0; --i)
         {
            var ent = mEntities[i];
            if (ent is E2Point e2pt && plines.Any( x => x.Segs.Any( seg => seg.DistToSq( e2pt.Pt ) < epsSq )))
               mEntities.RemoveAt( i );
         }
      }

      /// <summary>
      /// Explodes inserts in passes until a pass finds none, so the loop ends only once exploding
      /// leaves no inserts behind.
      /// </summary>
      public void ExplodeAllBlocks()
      {
         while (true)
         {
            var inserts = Entities.OfType<E2Insert>().ToList();
            if (inserts.Count == 0)
               break;
            inserts.ForEach( a => a.Explode() );
         }
      }

      /// <summary>
      /// Does nothing unless the experimental switch is on. Polylines without high-quality segments
      /// are refitted so that runs of short straight segments become arcs or lines; each refitted
      /// one replaces its entity at the same index, keeping color and layer, and closed ones are
      /// closed again.
      /// </summary>
      public void FitSmallSegsToArcOrLine()
      {
         if (!Experimental.FitArcOrLine)
            return;
         for (var i = 0; i < mEntities.Count; i++)
         {
            var entity = mEntities[i];
            if (entity is E2Pline pline && pline.HighQualitySegments == null)
            {
               var fitted = FitArcOrLine( pline.Pline.Segs );
               if (fitted == null)
                  continue;
               if (pline.Pline.IsClosed)
                  fitted.Close();
               mEntities[i] = new E2Pline( fitted) { Color = entity.Color, Layer = entity.Layer };
            }
         }
      }

      /// <summary>
      /// Clears both annotation flags so the next UpdateBendAnnotations rewrites the bendlines.
      /// </summary>
      public void FlushBendAnnotations()
      {
         mFlags &= ~EFlags.FoldAnnotated;
         mFlags &= ~EFlags.BendAnnotated;
      }

      public Block2 GetBlock(string name)
      {
         return Blocks.FirstOrDefault( a => a.Name.EqualsIC( name ) );
      }

      /// <summary>
      /// A null name returns the first layer. An unknown name throws when asked to; otherwise it
      /// returns the first layer, creating one with that name if the list is empty.
      /// </summary>
      public Layer2 GetLayer( string name, bool iThrowOnError = false )
      {
         if (name == null)
            return Layers[0];
         // The name match here is case-sensitive, unlike the other lookups.
         var result = Layers.FirstOrDefault( a => a.Name == name );
         if (result == null)
         {
            if (iThrowOnError)
               throw new Exception( "Layer " + name + " not found in drawing" );
            if (Layers.Count == 0)
               Layers.Add(new Layer2( name, Color32.Black, ELType.Solid, Layer2.EUse.Unknown ));
            result = Layers[0];
         }
         return result;
      }

      public Layer2 GetLayer( string name, Color32 color, Layer2.EUse use = Layer2.EUse.Unknown )
      {
         // Matches the name in any case and the use exactly; a nil color matches any color. A miss
         // creates and adds a new solid layer, black when no color was given.
         var result = Layers.FirstOrDefault(a => a.Name.EqualsIC( name ) && a.Use == use && (color.IsNil || a.Color == color ));
         if (result == null)
            Layers.Add( result = new Layer2( name, color.IsNil ? Color32.Black : color, ELType.Solid, Layer2.EUse.Unknown ) { Use = use } );
         return result;
      }

      public Layer2 GetStdLayer( Layer2.EUse use, string name = null)
      {
         // With a name, both name in any case and use must match; without one, the first layer of
         // that use is taken. A miss creates the standard layer for that use, and uses without a
         // default throw ArgumentOutOfRangeException.
         var result = name != null ? mLayers.FirstOrDefault( a => a.Name.EqualsIC( name ) && a.Use == use ) : mLayers.FirstOrDefault( a => a.Use == use );
         if (result == null)
         {
            switch (use)
            {
               case Layer2.EUse.FormFootprint:
                  result = new Layer2( "Footprint", new Color32( 0xffe06000 ), ELType.Solid, use );
                  break;
               case Layer2.EUse.FormCenter:
                  result = new Layer2( name ?? "Form", new Color32( 0xffe06000 ), ELType.Solid, use );
                  break;
               case Layer2.EUse.Mark:
                  result = new Layer2( "Mark", new Color32( 0xffc0c000 ), ELType.Solid, use );
                  break;
               case Layer2.EUse.CutTooling:
                  result = new Layer2( "CutTooling", Color32.Yellow, ELType.Solid, use ){ Visible = false };
                  break;
               case Layer2.EUse.Evaporate:
                  result = new Layer2( "Evaporate", Color32.Yellow, ELType.SpacedDash, use );
                  break;
               case Layer2.EUse.DotMarking:
                  result = new Layer2( "DotMark", Color32.Cyan, ELType.SpacedDash, use );
                  break;
               case Layer2.EUse.Info:
                  result = new Layer2( "Info", Color32.Red, ELType.Solid, use );
                  break;
               default:
                  throw new ArgumentOutOfRangeException( nameof( use ) );
            }
            mLayers.Add( result );
         }
         return result;
      }

      /// <summary>
      /// Makes layer names unique and optionally merges duplicates; returns this for chaining.
      /// </summary>
      public Drawing2 CleanupLayerNames( bool deleteLayerIfNameAndUseIsSame)
      {
         // handle duplicate names
         var used = new HashSet<Layer2>();
         foreach (var ent in Entities)
            used.Add( ent.Layer );
         // Orders used layers before unused ones, then by use; the first layer in this order keeps
         // its name, and each later one is compared only against those before it.
         var unusedLayers = mLayers.OrderBy( layer => !used.Contains( layer ) ).ThenBy( layer => layer.Use ).ToArray();
         for (var i = 1; i < unusedLayers.Length; ++i)
         {
            var layer = unusedLayers[i];
            if (deleteLayerIfNameAndUseIsSame )
            {
               // A later layer with the same name, in any case, and the same use as an earlier one
               // has its entities moved there and is removed.
               var useexisting = unusedLayers.Take(i).FirstOrDefault(a => a.Name.EqualsIC(layer.Name) && a.Use == layer.Use);
               if (useexisting != null)
               {
                  foreach (var ent in Entities.Where(a => a.Layer == layer))
                     ent.Layer = useexisting;
                  Layers.Remove( layer );
                  continue;
               }
            }

            // rename
            var suffix = 2;
            var suffixColor = 0;
            var newLayerName = layer.Name;
            // Renames until unique: first the color is appended, then also the use, then a counter
            // from 2. Two layers named A give A and A_<color>; a third of the same color gets
            // A_<color>_<use>, and a fourth A_<color>_<use>_2.
            while (unusedLayers.Take( i ).Any(a => a.Name.EqualsIC( newLayerName )))
            {
               string a = $"_{layer.Color}";
               if (++suffixColor > 1)
                  a += $"_{layer.Use}"; // 3rd time
               if (suffixColor > 2)
                  a += $"_{suffix++}"; // 4th time
               newLayerName = layer.Name + a;
            }
            if (newLayerName != layer.Name )
               layer.Name = newLayerName;
         }
         return this;
      }

      /// <summary>
      /// Finds where the insert outline can be placed: standard polylines are discretized at 0.1, a
      /// rectangle 10 larger than their bound is added around them, the set is convexified and
      /// passed with the insert to NFPComputer. The region with the largest bound area is dropped
      /// from the result, and a drawing without standard polylines gives null.
      /// </summary>
      public IList<Pline> GetPlacementRegions(Pline insert)
      {
         var footprints = E2PlinesStd.Select(a => a.Pline.DiscretizeP(0.1)).ToList();
         if (footprints.Count == 0)
            return null;
         var input = Convexifier.Convexify([Pline.MakeRectangle(footprints.GetBound().InflatedL(10)), ..footprints]);
         var list = NFPComputer.Compute(input, [insert]);
         if (list.Count > 0)
            list.Remove(list.MaxBy(a => a.Bound.Area));
         return list;
      }

      /// <summary>
      /// Removes every layer that no entity uses.
      /// </summary>
      public void PurgeUnused()
      {
         var used = new HashSet<Layer2>();
         foreach (var ent in Entities)
            used.Add( ent.Layer );
         Layers.RemoveIf( a => !used.Contains( a ) );
      }

      /// <summary>
      /// Keeps the entity's position in the list; if oldEnt is absent, newEnt is appended instead.
      /// </summary>
      public void Replace(Entity2 oldEnt, Entity2 newEnt)
      {
         var i = mEntities.IndexOf( oldEnt );
         if (i == -1)
            mEntities.Add( newEnt );
         else
            mEntities[i] = newEnt;
      }

      /// <summary>
      /// Renders with the thumbnail skin over Bound inflated by 1.05, at 256 by 256 pixels by
      /// default.
      /// </summary>
      public Figure RenderThumbnail(Color32 bgrd, int cx = 256, int cy = 256)
      {
         var scene = new Scene( new DrawingVM( this ) { Skin = EPartView.DrawingThumbnail }, Bound.InflatedF( 1.05 ) ) { BgrdColor = bgrd};
         return Lux.RenderToFigure( scene, new NPoint2( cx, cy ) );
      }

      /// <summary>
      /// Turns the drawing so the longest side of the oriented bounding box of the outer points
      /// lies along the X axis, then moves it so its bound starts at the origin.
      /// </summary>
      public void RotateHorizontal( bool afterImport = false)
      {
         DoQuickMarkInOut();
         var outers = E2Plines.Where(a => a.Pline.IsOuter)
                                .SelectMany(a => a.Pline.Discretize(1, 0)).ToList();
         if (outers.Count > 0)
         {
            // After import, only drawings at most 1000 wide and at least 1500 tall are turned;
            // others keep their orientation.
            if (afterImport)
            {
               var importBound = new Bound2( outers );
               if (importBound.Width > 1000 || importBound.Height < 1500 )
                  return;
            }
            var obb = new OBBComputer(outers).OBB;
            var dirSeg = obb[obb.LongestSeg];
            var dir = dirSeg.Slope;
            // An angle that is not a whole degree after rounding to 0.1 is not used: the drawing
            // is then turned by 90 degrees if it is taller than wide by more than 1, else not
            // turned. A slope of 30.04 degrees is kept; 30.3 is replaced.
            if (!R2D(dir).Round(1).IsInteger())
            {
               var boundp = new Bound2(outers);
               dir = boundp.Height > boundp.Width + 1 ? -Math.PI / 2 : 0;
            }
            // The outer points are transformed only to find the new bound, whose minimum corner is
            // then shifted to the origin by extending the matrix.
            var xfm = Matrix2.Translation(-dirSeg.A.X, dirSeg.A.Y) * Matrix2.Rotation(-dir);
            xfm.Transform(outers);
            var bound = new Bound2(outers);
            xfm *= Matrix2.Translation(-bound.XMin, -bound.YMin);
            Entities.ForEach(a=>a.XForm( xfm ));
            // Only the polyline bound cache is reset here.
            mPlineBound = Bound2.Zero; // force recalc
         }
      }

      /// <summary>
      /// Writes visible polylines and bendlines to MMF, using each entity's layer index as color
      /// code and emitting SetColor only when the code changes, starting from 0. Bendlines on layer
      /// 0 get code 2 when their angle is negative and 1 otherwise, and are written as polylines
      /// through their points.
      /// </summary>
      public void SaveMMF(Stream stm)
      {
         var mmf = new MMF( stm );
         var layers = Layers;
         var layerno = 0;
         foreach (var ent in Entities)
         {
            if ((ent is E2Pline || ent is E2Bendline) && ent.Layer.Visible)
            {
               var no = layers.IndexOf(ent.Layer);
               if (ent is E2Bendline bend && no == 0)
                  no = bend.Angle < 0 ? 2 : 1;
               if (no != layerno)
                  mmf.OutB( MMF.E.SetColor, layerno = no );
               var epl = ent as E2Pline;
               var pl = epl != null ? epl.Pline : new Pline( ((E2Bendline) ent).Pts );
               pl.SaveMMF(mmf);
            }
         }
         mmf.Out( MMF.E.End );
      }

      /// <summary>
      /// Assigns a use to each layer that has none, or to every layer when reset is true; returns
      /// this for chaining.
      /// </summary>
      public Drawing2 SetLayerUses(LayerUse[] useRules, bool reset = false)
      {
         // Rules with a specific color are tried before color-neutral ones, so a colored rule wins
         // over a general one of the same name.
         var sorted = useRules.OrderBy( a => a.Color == Color32.Nil ).ToArray();
         foreach (var layer in Layers)
         {
            if (layer.Use != Layer2.EUse.Unknown && !reset)
               continue;
            // An exact name match in any case comes first, then the rule's wildcard pattern; a
            // default match has a null name. Without any match, a name starting with an underscore
            // makes a mark layer and any other a standard one.
            var match = sorted.FirstOrDefault( a => a.Name.EqualsIC( layer.Name ) && (a.Color.IsNil || a.Color == layer.Color ));
            if (match.Name == null)
               match = sorted.FirstOrDefault(a => Regex.IsMatch(layer.Name, a.RegExpForWildcard) && (a.Color.IsNil || a.Color == layer.Color ));
            if (match.Name != null)
               layer.Use = match.Use;
            else
               layer.Use = layer.Name.StartsWith( "_" ) ? Layer2.EUse.Mark : Layer2.EUse.Std;
         }
         return this;
      }

      /// <summary>
      /// Makes the next PrepareForCAM run CAM preprocessing again, since the concentric hole check
      /// depends on thickness.
      /// </summary>
      public void ThicknessChanged()
      {
         mFlags &= ~EFlags.PreprocessForCAM;
      }

      /// <summary>
      /// Writes sequence numbers and tooling data from the owner's bend or fold plan onto bendlines
      /// matched by UID. The fold plan is used when it exists and there is no bend plan or the part
      /// is flagged as a fold part; the flags keep the same pass from running twice, and each pass
      /// clears the other pass's flag.
      /// </summary>
      public void UpdateBendAnnotations()
      {
         if (mOwner == null)
            return;
         if (mOwner.FoldTech != null && (mOwner.BendTech == null || mOwner.Flags.HasFlag(Part.EFlags.FoldPart)))
         {
            if ((mFlags & EFlags.FoldAnnotated) != 0 || mOwner.FoldTech == null)
               return;
            var list = Bendlines.ToList();
            foreach (var op in mOwner.FoldTech.Ops)
            {
               foreach (var flex in op.Flexes)
               {
                  var bendline = list.FirstOrDefault(a => a.UID == flex.BendlineUID);
                  if (bendline != null)
                  {
                     // Sequence numbers are stored one above the operation's SeqNo.
                     bendline.SeqNo = (short) (op.SeqNo + 1);
                     bendline.Airgap = (float) op.AirGap;
                  }
               }
            }
            mFlags = (mFlags | EFlags.FoldAnnotated) & ~EFlags.BendAnnotated;
         }
         else
         {
            if ((mFlags & EFlags.BendAnnotated) != 0 || mOwner.BendTech == null)
               return;
            var list = Bendlines.ToList();
            foreach (var op in mOwner.BendTech.Ops)
            {
               foreach (var flex in op.Flexes)
               {
                  var bendline = list.FirstOrDefault(a => a.UID == flex.BendlineUID);
                  if (bendline == null)
                     continue;
                  bendline.SeqNo   = (short)(op.SeqNo + 1);
                  // Bend-plan annotations carry no air gap, so NaN is stored.
                  bendline.Airgap  = float.NaN;
                  // Skipped and hem operations keep only the sequence number; tooling and kind
                  // stay as they were.
                  if (op.IsSkipped || op.IsHem)
                     continue;
                  bendline.PunchName = op.UsedPunch?.Name;
                  bendline.DieName   = op.UsedDie?.Name;
                  // Z-bend and double-sheet kinds follow the operation; a bendline that was such a
                  // half reverts to standard when its operation no longer is one.
                  if (op.IsZBend)
                     bendline.Kind = E2Bendline.EKind.ZBendHalf;
                  else if (bendline.Kind == E2Bendline.EKind.ZBendHalf)
                     bendline.Kind = E2Bendline.EKind.Std;
                  if (op.IsDoubleSheet)
                     bendline.Kind = E2Bendline.EKind.DoubleSheetBendHalf;
                  else if (bendline.Kind == E2Bendline.EKind.DoubleSheetBendHalf)
                     bendline.Kind = E2Bendline.EKind.Std;
                  if (op.IsHemPrebend)
                  {
                     // Hem prebends default to 150 degrees; a first phase split p gives 180 times
                     // p degrees, so 0.75 gives 135. The sign follows the bend angle.
                     bendline.PrebendAngle = 150.D2R();
                     if (flex.PhaseSplits.Count >= 1)
                        bendline.PrebendAngle = (180 * flex.PhaseSplits[0]).D2R();
                     if (bendline.Angle < 0)
                        bendline.PrebendAngle = -bendline.PrebendAngle;
                  }
               }
            }
            mFlags = (mFlags | EFlags.BendAnnotated) & ~EFlags.FoldAnnotated;
         }
      }

      /// <summary>
      /// Transforms every entity, then calls EntitiesChanged without arguments, which only clears
      /// the cached bound, area and centroid, and notifies listeners.
      /// </summary>
      public void XForm(Matrix2 m)
      {
         foreach (var ent in Entities)
            ent.XForm( m);
         // mBound = mBound.XForm( m ); - not possible since it cab be rotated             
         EntitiesChanged(null, null );
         PFire( EProp.BoundModified );
         PFire( EProp.OuterModified );
      }

      /// <summary>
      /// Turns one segment of a polyline into a 90 degree bendline with the owner's thickness, or 1
      /// without an owner. The rest of the polyline is added back as the pieces before and after
      /// that segment.
      /// </summary>
      public E2Bendline ToBendLine(E2Pline epline, int segNum)
      {
         var pline = epline.Pline;
         var seg = pline[segNum];
         var owner = Owner;
         var thickness = owner?.Thickness ?? 1;
         var bendline = new E2Bendline([seg.A, seg.B], Math.PI / 2, thickness, thickness, double.NaN );
         if (owner != null)
         {
            // The material's fold K-factor stays only when there are no bendlines yet, since the
            // last existing bendline's K-factor and radius override it.
            var matl = Material.Find( owner.MatlName, false );
            if (matl != null)
               bendline.KFactor = matl.GetFoldKFactor( thickness );
         }

         var lastBendline = Bendlines.LastOrDefault();
         if (lastBendline != null)
         {
            bendline.KFactor = lastBendline.KFactor;
            bendline.Radius  = lastBendline.Radius;
         }
         // Replace puts the bendline at the polyline's index.
         Replace( epline, bendline );
         // With CurrentLayer set to the polyline's layer through PropMemo, the pieces go on that
         // layer and Add joins them only with open polylines there.
         using (new PropMemo( this, nameof( CurrentLayer ), epline.Layer ))
         {
            if (segNum > 0)
               Add( pline.Slice( 0, segNum, true ) );
            if (segNum < pline.Count - 1)
               Add( pline.Slice( segNum + 1, pline.Count ) );
         }
         return bendline;
      }

      /// <summary>
      /// Handles every entity list change, first resetting all caches; a null args, as from XForm,
      /// stops there.
      /// </summary>
      [UsedImplicitly] void EntitiesChanged(object sender, AListEventArgs args)
      {
         mBound = mPlineBound = mFullBound = Bound2.Zero;
         mArea = 0;
         mCentroid = Point2.Nil;
         if (args == null)
            return;
         var plinechanged = false;
         var bendchanged = false;
         var outerChanged = false;
         var ent = Entities[args.Index];
         if (ent is E2Pline ePline)
         {
            // A polyline change clears every CAM preparation flag; closed ones signal a bound
            // change and open ones an outline change. Text changes clear only the preprocessing
            // flag, where text explosion happens.
            mFlags &= ~(EFlags.OrientedCCW | EFlags.InOutMarked | EFlags.CleanedPlines | EFlags.SingleOuter | EFlags.PreprocessForCAM);
            if (ePline.Pline.IsClosed)
               plinechanged = true;
            else
               outerChanged = true;
         }
         else if (ent is E2Bendline)
            bendchanged = true;
         else if (ent is E2Text)
            mFlags &= ~EFlags.PreprocessForCAM;
         switch (args.Action)
         {
            case AListAction.Insert:
               // Inserted entities default to the current layer, make their layer visible unless
               // it is a cut-tooling or mark layer, and get a UID. Existing UIDs push mNextUID up:
               // with mNextUID 5, inserting UID 9 sets it to 9 and the next new entity gets 10.
               ent.Layer ??= CurrentLayer;
               if (ent.Layer.Use != Layer2.EUse.CutTooling && ent.Layer.Use != Layer2.EUse.Mark)
                  ent.Layer.Visible = true;
               ent.SetDwg( this );
               if (ent.UID == 0)
                  ent.UID = ++mNextUID;
               else
                  mNextUID = Math.Max( mNextUID, ent.UID );
               break;
            case AListAction.Remove:
               // Removed entities lose their UID and their drawing link.
               ent.UID = 0;
               ent.SetDwg(null);
               break;
         }
         PFire( EProp.EntityDataChanged );
         if (plinechanged)
            PFire( EProp.BoundModified );
         if (outerChanged)
            PFire( EProp.OuterModified );
         if (bendchanged)
         {
            // Any bendline change drops the sequenced state, which also pushes false to the
            // owner's model.
            AreBendsSequenced = false;
            PFire( EProp.BendlinesChanged);
         }
      }
     
      /// <summary>
      /// Fits one line or arc to a run of at least three points and returns null when neither fits.
      /// The line is chosen when the arc fit fails or deviates less; an arc must also deviate less
      /// than 20 percent of its radius: radius 2 with a threshold of 0.5 gives a limit of 0.4.
      /// </summary>
      Segment? FitASegment(IList<Point2> pts, double maxDeviation)
      {
         if (pts.Count < 3)
            return null;
         var segLine = FitALine(pts, out var devLine);
         var segArc = FitAnArc(pts, out var devArc);
         if (segArc == null || devLine < devArc)
         {
            return devLine >= maxDeviation ? null : segLine;
         }
         else
         {
            return devArc >= Math.Min(maxDeviation, segArc.Value.Radius*0.2) ? null : segArc;
         }
      }

      /// <summary>
      /// Uses the chord from first to last point; dMax is the largest distance of an interior point
      /// from it.
      /// </summary>
      Segment FitALine(IList<Point2> pts, out double dMax)
      {
         var line = (pts[0], pts[^1]);
         dMax = double.MinValue;
         for (var i = 1; i < pts.Count - 1; ++i)
         {
            var d = pts[i].DistToLineSeg( line.Item1, line.Item2 );
            if (d > dMax)
               dMax = d;
         }
         return new Segment(line.Item1, line.Item2);
      }

      /// <summary>
      /// Builds the arc through the first, middle and last point and gives up when they have no
      /// center.
      /// </summary>
      Segment? FitAnArc(IList<Point2> pts, out double dMax)
      {
         dMax = double.MinValue;
         var a = 0;
         var b = pts.Count - 1;
         var c = (a + b) / 2;
         if (b < 2)
            return null;
         var av = new Segment(pts[a], pts[c], pts[b]);
         var center = av.Center;
         if (center.IsNil )
            return null;

         var radius = center.DistTo( pts[a] );
         for (var i = pts.Count - 1; i >= 1; --i)
         {
            // Rejects the run when any turn between consecutive steps is sharper than 90 degrees,
            // which shows as a positive dot product.
            if (i > 1 && (pts[i - 2] - pts[i - 1]).Dot(pts[i] - pts[i - 1]) > 0)
               return null;
            // Vertex deviation from the radius counts double, while the midpoint of each step
            // counts once.
            dMax = Math.Max( dMax, Math.Abs( pts[i].DistTo( center ) - radius ) * 2);
            dMax = Math.Max( dMax, Math.Abs( pts[i].Midpoint( pts[i-1] ).DistTo( center ) - radius));
         }
         // The arc direction comes from which side of the first-to-middle line the last point
         // lies; arcs spanning more than half a circle are rejected.
         var seg = new Segment( pts[0], center, pts[^1], pts[b].Side( pts[a], pts[c] ) == 1);
         if (seg.AngularSpan > Math.PI + 0.000001)
            return null;
         return seg;

      }

      /// <summary>
      /// Walks the segments collecting start points of straight segments no longer than 1. When a
      /// longer or curved segment ends such a run, its start closes the run and the run is fitted.
      /// The output polyline is created at the first successful fit from the untouched segments
      /// before the run; with no run fitted the result is null.
      /// </summary>
      Pline FitArcOrLine(IEnumerable<Segment> segs)
      {
         var pts = new List<Point2>();
         var idx = 0;
         var pline = (Pline)null;
         void FitASeg()
         {
            var seg = FitASegment( pts, FX.Settings.IO.FitArcOrLineThreshold );
            if (seg != null)
            {
               if (pline == null)
                  pline = new Pline( segs.Take( idx - (pts.Count - 1) ) );
               pline.Add( seg.Value );
            }
            else
            {
               // A run that does not fit is appended as plain points, but only once the output
               // polyline exists.
               pline?.AddM(pts);
            }
            pts.Clear();
         }

         foreach (var seg in segs)
         {
            if (!seg.IsCurved && seg.Length <= 1)
            {
               pts.Add( seg.A );
               if (idx == segs.Count() - 1) FitASeg();
            }
            else
            {
               if (pts.Count > 0)
               {
                  pts.Add( seg.A );
                  FitASeg();
               }

               pline?.Add( seg );
            }
            ++idx;
         }
         return pline;
      }

      /// <summary>
      /// Keeps CurrentLayer valid: it is set on the first insertion and cleared when the current
      /// layer is removed, so the getter picks the first layer again.
      /// </summary>
      void LayersChanged(object sender, AListEventArgs args)
      {
         switch (args.Action)
         {
            case AListAction.Insert:
               if (CurrentLayer == null)
                  CurrentLayer = Layers[0];
               break;
            case AListAction.Remove:
               if (mCurrentLayer == mLayers[args.Index])
                  mCurrentLayer = null;
               break;
         }
      }

      /// <summary>
      /// Full circles in open polylines are split at their halfway point into two arcs. The new
      /// segment list is created at the first circle, copying the segments before it, and the old
      /// end point P2 is added to the rebuilt polyline.
      /// </summary>
      void SplitCircleToArcInOpenPlines()
      {
         foreach (var pline in  E2Plines.Where(a => a.Pline.IsOpen))
         {
            List<Segment> newSegs = null;
            var a = 0;
            var old = pline.Pline;
            foreach (var seg in old.Segs)
            {
               if (seg.IsCircle)
               {
                  if (newSegs == null)
                     newSegs = old.Segs.Take(a).ToList();
                  newSegs.AddRange(seg.Split(0.5));
               }
               else
                  newSegs?.Add(seg);
               ++a;
            }

            if (newSegs != null)
            {
               pline.Pline = new Pline(newSegs).Add(old.P2);
            }
         }
      }

      /// <summary>
      /// Registers a change listener, passing along the caller's file and line.
      /// </summary>
      public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      {
         BA.PWatch( ref mPCHandler, handler, file, line );
      }

      public void PUnwatch(PropChangedHandler handler)
      {
         BA.PUnwatch( ref mPCHandler, handler );
      }

      /// <summary>
      /// Sends prop to the registered listeners.
      /// </summary>
      public void PFire(EProp prop)
      {
         mPCHandler.Fire( this, prop );
      }

      string ISheafSite.SHName
      {
         get { return "Drawing"; }
      }

      ISheafSite ISheafSite.SHParent
      {
         // The parent in the settings tree is the owning part, or the global settings site when
         // there is no owner.
         get { return (ISheafSite) Owner ?? FX.Settings.Site; }
      }

      Dictionary<SH, object> ISheafSite.SHDict
      {
         get { return mSHDict; }
         set { mSHDict = value; }
      }

      public Sheaf.EState GetState(SH sh, string path)
      {
         return Sheaf.EState.Show;
      }

      /// <summary>
      /// Accepts the root, .Info, .Dwg and anything below .Dwg except the .Dwg.Layers subtree.
      /// </summary>
      public bool IsSubtreeValid(string path)
      {
         return path is "" or ".Info" or ".Dwg"
                || path.StartsWith( ".Dwg." ) && !path.StartsWith( ".Dwg.Layers" );
      }

      /// <summary>
      /// Wraps an entity for ExplodeDrawing: Bound is copied from the entity at construction so an
      /// outer's inflated bound can replace it, Outer records which outer claimed it, and Data
      /// holds per-use data such as a discretized spline or an outer's claimed entities.
      /// </summary>
      internal record EntData<U, V>(U Ent) where U : Entity2
      {
         public V Data;
         public E2Pline Outer;
         public Bound2 Bound = Ent.Bound;
      }

      /// <summary>
      /// Bits kept in mFlags; OrientedCCW, InOutMarked, CleanedPlines, SingleOuter and
      /// PreprocessForCAM describe CAM preparation and are cleared by polyline changes, while the
      /// others hold settings and annotation state.
      /// </summary>
      [Flags]
      private enum EFlags
      {
         OrientedCCW      = 1,
         InOutMarked      = 2,
         CleanedPlines    = 4,
         SingleOuter      = 8,
         BendSequenced    = 16,
         NoAutoJoin       = 32,
         BendAnnotated    = 128,
         FoldAnnotated    = 256,
         PreprocessForCAM = 512,
      }
   }
}
