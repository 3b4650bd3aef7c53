/*
 * Poses the thick entities of a Model3. Each flex has a lie value, and setting Lies recomputes
 * each changed flex's tail transform. It then walks the plane/flex child tree from the baseplane,
 * so planes attached at a flex's tail move with it. Each Entry keeps its entity's pose, a lazily
 * composed XfmToMC built from the sheet's ProcessCS and MappingPt, and a lazily built mesh and
 * collider. Changing ProcessCS or MappingPt clears those cached entry transforms and the centroid,
 * and takes a new Rung value. From the posed entries the sheet answers bounds, mass properties,
 * radius, centroid and a 2D footprint drawing.
 */
using System.Runtime.CompilerServices;
using static System.Linq.Enumerable;
using static Flux.BA;

namespace Flux;

public class PoseSheet
{
   public enum ETech 
   {
      Bend, Fold, Model, 
   }
   public class Entry(E3Thick ent, PoseSheet owner) : INotifyPropChanged
   {
      public E3Thick	Ent => mEnt;
      public Bound3	Bound
      {
         get
         {
            // A flex lying fully flat (lie zero) takes its bound from its mesh at lie 0; every
            // other entity, including a flex at any other lie, uses the entity's own bound under
            // XfmToMC.
            if (Ent is E3Flex flx && FlexLie.IsZero())
               return flx.GetMesh(0).GetBound(XfmToMC);

            return Ent.GetBound(XfmToMC);
         }
      }
      public double	FlexLie
      {
         // Non-flex entries (FlexID -1) report 1, the fully folded value; flexes read their
         // current lie from the owner's flex data.
         get => FlexID == -1 ? 1 : Owner.FlexDatas[FlexID].Lie;
      }

      public Matrix3 Xfm
      {
         get => mXfm;
         set
         {
            // Equal values are ignored, so listeners hear only real changes; clearing mXfmToMC
            // makes the next XfmToMC read recompose it with the new pose.
            if (mXfm == value)
               return;

            mXfm = value;
            mXfmToMC = null;
            PFire(EProp.Xfm);
         }
      }
      public Matrix3 XfmToMC
      {
         // The entry's pose is applied first, then the sheet's XfmToMC. The owner clears this
         // cache when ProcessCS, MappingPt or its own XfmToMC is set.
         get => mXfmToMC ?? (mXfmToMC = mXfm * Owner.XfmToMC);
         set => mXfmToMC = value;
      }

      public IEnumerable<Point3f> OuterPoints
	  		=> Ent.OuterPoints.Select(a => a * XfmToMC);
      /// <summary>
      /// Non-shim planes use their own collider; a flex gets one at its current lie only when
      /// okForFlex is set. The cached shape is posed with Xfm and then suffix, not with XfmToMC.
      /// </summary>
      public Collider GetCollider(Matrix3 suffix, bool okForFlex = false)
      {
         if (mCollider == null)
         {
            if (mEnt is E3Plane planeEnt && !mEnt.IsShimPlane)
               mCollider = planeEnt.Collider;

            if (okForFlex && mCollider == null && mEnt is E3Flex flex)
               mCollider = flex.GetColliderAt(FlexLie);
            
            // Collider.Empty marks "already tried", so entities without a shape don't retry on
            // every call. A bend asked for without okForFlex has not been tried yet.
            if (okForFlex || mEnt is not E3Flex)
               mCollider ??= Collider.Empty;
         }
         return new(mCollider ?? Collider.Empty, Xfm * suffix);
      }
      public Mesh3 Mesh
      {
         get
         {
            // Built on first read: non-flex entries take the entity's thick mesh, flexes the mesh
            // at their current lie. Lies clears it through the setter when a flex's lie changes,
            // which also fires EProp.Mesh.
            if (mMesh == null)
               Mesh = FlexID == -1
                  ? mEnt.ThickMesh
                  : Owner.FlexDatas[FlexID].Flex.GetMesh(Owner.FlexDatas[FlexID].Lie);

            return mMesh;
         }
         set
         {
            if (mMesh == value)
               return;

            mMesh = value;
            PFire(EProp.Mesh);
         }
      }

      /// <summary>
      /// The caller's file and line are passed with the handler to BA.PWatch.
      /// </summary>
      public void 
      PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) 
         => BA.PWatch(ref mPCHandler, handler, file, line);
      public void 
      PUnwatch(PropChangedHandler handler) 
         => BA.PUnwatch(ref mPCHandler, handler);
      public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

      /// <summary>
      /// Index into the owner's flex data, or -1 when the entity is not a flex; set by the
      /// PoseSheet constructor.
      /// </summary>
      internal int	FlexID = -1;
      public readonly PoseSheet Owner = owner;
		
      private readonly E3Thick 	mEnt = ent;
      private Matrix3 	mXfm = Matrix3.Identity;
      private Matrix3 	mXfmToMC;
      private Collider	mCollider;
      private Mesh3		mMesh;

      private PropChangedHandler	mPCHandler;
   }
   /// <summary>
   /// Per-flex pose state. Idx is the flex's position in Entries. Lies sets Xfm to the transform
   /// between the flex's tail coordinate system at lie 1 and at Lie. Lie starts at 1 and Xfm at
   /// identity, so a fresh sheet is fully folded.
   /// </summary>
   private class FlexData(E3Flex flex, int idx)
   {
      public readonly E3Flex	Flex = flex;
      public double				Lie = 1.0;
      public readonly int		Idx = idx;
      public Matrix3				Xfm = Matrix3.Identity;
   }
   /// <summary>
   /// Every E3Thick in the model gets one Entry, in model order. Planes record their Windward
   /// entities and flexes their Children as child indices for Update. Each flex also gets a
   /// FlexData whose Idx is Entries.Count before the entry is added, which is that entry's own
   /// index.
   /// </summary>
   public PoseSheet(Model3 model, ETech tech = ETech.Model, bool flat = false)
   {
      Model = model;
      Tech = tech;

      var ents = model.Entities.OfType<E3Thick>().ToArray();
      foreach (var ent in ents)
      {
         Entry entry = new(ent, this);
         if (ent is E3Plane)
         {
            Children.Add(ent.Windward
               .Select(a => ents.IndexOf(a)).ToArray());
         }
         if (ent is E3Flex flex)
         {
            Children.Add(flex.Children
               .Select(a => ents.IndexOf(a)).ToArray());

            entry.FlexID = mFlexData.Count;
            mFlexData.Add(new(flex, Entries.Count));
         }

         Entries.Add(entry);
      }

      mBaseplane = ents.IndexOf(model.Baseplane);

      // Rung takes a new BA.NextRung value here and on every pose or placement change.
      mRung = BA.NextRung();

      // With flat, all lies go to 0, which runs Update from the baseplane when the model has any
      // flex; a Model-tech sheet also places ProcessCS on the baseplane.
      if (flat)
      {
         Lies = MakeArray(0.0, mFlexData.Count);
         if (Tech == ETech.Model)
            ProcessCS = CoordSystem.World * Model.Baseplane.Xfm;
      }
   }
   public PoseSheet(Model3 model, E3Plane gripPlane) : this(model, ETech.Model, flat: true)
   {
      // Replaces the baseplane ProcessCS set by the flat constructor.
      ProcessCS = CoordSystem.World * gripPlane.Xfm;
   }

   public MassProps GetMassProps(Matrix3 xfmPost, double weight = 1)
   {
      return new MassProps(GetPointsAndTris(xfmPost), 1) { Mass = (float)weight };
      // Every mesh triangle contributes its three vertices, posed with the entry's Xfm and then
      // xfmPost; the mass is then set to weight.
      IEnumerable<Point3f> GetPointsAndTris(Matrix3 xfmPost)
      {
         foreach (var entry in Entries)
         {
            var xfm = entry.Xfm * xfmPost;
            foreach (var (p0, p1, p2) in entry.Mesh.GetTriangles())
            {
               yield return p0 * xfm;
               yield return p1 * xfm;
               yield return p2 * xfm;
            }
         }
      }
   }
   /// <summary>
   /// Only planes count here; flexes are left out, unlike the Bound property.
   /// </summary>
   public Bound3 GetBound(Matrix3 xfmPost)
   {
      var bound = Bound3.Empty;
      foreach (var entry in Entries)
      {
         if (entry.Ent is E3Plane plane)
            bound.Union(plane.GetBound(entry.Xfm * xfmPost));
      }
      return bound;
   }
   public IEnumerable<Point3f>	EnumOuter(Matrix3 xfmPost)
   {
      foreach (var entry in Entries)
      {
         if (entry.Ent is E3Plane plane)
         {
            var xfm = entry.Xfm * xfmPost;
            foreach (var point in plane.OuterPoints)
               yield return point * xfm;
         }
      }
   }
   public double	GetRadius(Matrix3 xfmPost, Point3 center)
   {
      var centerf = (Point3f)center;
      // Works on squared distances from the planes' outer points and takes one square root at the
      // end; with no planes, Max gets an empty sequence and throws.
      var distSq = EnumOuter(xfmPost).Max(a => a.DistToSq(centerf));
      return Math.Sqrt(distSq);
   }

   /// <summary>
   /// Builds a fresh sheet that is not flat and copies ProcessCS and MappingPt. It then applies
   /// lies, whose length must equal the flex count or the Lies setter throws.
   /// </summary>
   public PoseSheet WithLies (IList<double> lies)
   {
      var that = new PoseSheet(Model, Tech, false);

      that.ProcessCS = ProcessCS;
      that.MappingPt = MappingPt;
      that.Lies = lies.ToArray();
      return that;
   }
   public PoseSheet WithPartXfm(Matrix3 xfm)
   {
      var that = new PoseSheet(Model, Tech, false);
      that.ProcessCS = ProcessCS;
      that.MappingPt = MappingPt;
      that.Lies = [.. Lies];
      // Set last and directly, so it replaces the value derived from ProcessCS and MappingPt;
      // setting either of those later on the copy discards it.
      that.XfmToMC = xfm;
      return that;
   }

   public Entry this[int index] => Entries[index];
   /// <remarks>expensive and can't tolerate bad proxies</remarks>
   public Entry this[E3Thick ent]
   {
      // Looks for a reference match first, searching from the end. Failing that, a UID match is
      // accepted, after flagging it with Debug.Suspicious outside tests. No match throws
      // IndexOutOfRangeException.
      get
      {
         // this is our cheap test
         for (int q = Entries.Count - 1; q >= 0; --q)   
            if (ReferenceEquals(Entries[q].Ent, ent))
               return Entries[q];

         if (!BA.Testing)
            Debug.Suspicious(50);
         for (int q = Entries.Count - 1; q >= 0; --q)   
            if (Entries[q].Ent.UID == ent.UID)
               return Entries[q];
         throw new IndexOutOfRangeException();
      }
   }
   public ETech Tech { get; private set; }
   /// <summary>
   /// Combines every entry's Bound, flexes included, under each entry's XfmToMC.
   /// </summary>
   public Bound3 Bound => new(Entries.Select(a => a.Bound));
   public Point3 Centroid
   {
      get
      {
         // Cached until ProcessCS, MappingPt, XfmToMC or Lies change. Each plane's centroid is
         // weighted by its outer area: planes of area 2 and 6 at x=0 and x=4 give x=(0*2+4*6)/8=3.
         if (_centroid.IsNil)
         {
            // compute the volume weighted centroid for this sheet
            double totalWt = 0;
            Vector3 wtSum = Vector3.Zero;
            foreach (var entry in Entries)
            {
               if (entry.Ent is E3Plane plane)
               {
                  double wt = plane.OuterArea;
                  Vector3 centroid = (Vector3)(plane.Centroid * entry.XfmToMC);

                  totalWt += wt;
                  wtSum += centroid * wt; 
               }
            }
            _centroid = (Point3)(wtSum / totalWt);
         }
         return _centroid;
      }
   }
   /// <summary>
   /// Built once, in entity order; flex data is only added in the constructor, so the cache stays
   /// valid.
   /// </summary>
   public E3Flex[] Flexes => mFlexes ??= mFlexData.Select(a => a.Flex).ToArray();
   private IList<FlexData> FlexDatas => mFlexData;


   public IEnumerable<Point3f> GetOuterPoints(bool flexes)
   {
      foreach (var entry in Entries)
      {
         if (!flexes && entry.Ent is E3Flex)
            continue;
         foreach (var point in entry.OuterPoints)
            yield return point;
      }
   }
   public IEnumerable<Entry> PlaneEntries => Entries.Where(a => a.Ent is E3Plane);
   public Point3 MappingPt
   {
      get => mMappingPt;
      set
      {
         // Values equal by EQ are ignored. Otherwise the sheet's XfmToMC is marked stale, Rung
         // changes, and every entry's cached XfmToMC and the centroid are cleared.
         if (mMappingPt.EQ(value))
            return;

         mMappingPt = value;
         miXfmToMCValid = false;
         mRung = BA.NextRung();
         Entries.ForEach(a => a.XfmToMC = null);
         _centroid = Point3.Nil;
      }
   }
   public CoordSystem	ProcessCS
   {
      get => mProcessCS;
      set
      {
         // Same invalidation as MappingPt.
         if (mProcessCS.EQ(value))
            return;

         mProcessCS = value;
         miXfmToMCValid = false;
         mRung = BA.NextRung();
         Entries.ForEach(a => a.XfmToMC = null);
         _centroid = Point3.Nil;
      }
   }
   public uint Rung => mRung;
   public Matrix3 XfmToMC
   {
      get
      {
         if (!miXfmToMCValid)
         {
            miXfmToMCValid = true;
            // Derived lazily as the transform between ProcessCS and a coordinate system at
            // MappingPt.
            mXfmToMC = Matrix3.Between(mProcessCS, new(mMappingPt));
         }
         return mXfmToMC;
      }
      set
      {
         // An explicit value stays in force until ProcessCS or MappingPt changes; Rung is not
         // advanced here.
         mXfmToMC = value;
         miXfmToMCValid = true;
         Entries.ForEach(a => a.XfmToMC = null);
         _centroid = Point3.Nil;
      }
   }

   public Drawing2 GetFootprint(double zmin = 0, double zmax = 0, E3Plane gripPlane = null, bool onlyOuter = false)
   {
      // Z window of parts to include. By default it reaches 0.1 beyond the first entry's
      // thickness, so thickness 2 gives -0.1..2.1. When zmin and zmax differ, their range inflated
      // by 0.1 is used instead.
      DRange tspan = new(-0.1, Entries[0].Ent.Thickness + 0.1);
      if (!zmax.EQ(zmin))
         tspan = new DRange(zmin, zmax).InflatedL(0.1);

      DwgBuilder dwgb = new();
      // Only some parts qualify: planes whose thickness vector maps onto the Z axis, and flexes at
      // lie zero whose socket Z maps onto it. Each also needs its Z span inside the window.
      List<Entry> entries = [.. Entries.Where(entry =>
      {
         if (entry.Ent is E3Plane plane)
         {
            Vector3 vec = plane.ThickVector * entry.XfmToMC;
            if (!vec.AlignedTo(Vector3.ZAxis))
               return false;

            return tspan.Contains(entry.Bound.ZSpan);
         }

         if (entry.Ent is E3Flex flex)
         {
            if (!entry.FlexLie.IsZero())
               return false;

            if (!(flex.Socket * entry.XfmToMC).VecZ.AlignedTo(Vector3.ZAxis))
               return false;

            return tspan.Contains(entry.Bound.ZSpan);
         }
         return false;
      })];
      var outer = new List<Pline>();
      var overlaps = new List<Pline>();
      var inert = new List<Pline>();
      foreach (var entry in entries)
      {
         if (entry.Ent is E3Plane plane)
         {
            Matrix3 xfm = plane.Xfm * entry.XfmToMC;
            for (int q = 0; q < plane.TrueShape.Length; ++q)
            {
               Pline outline = plane.TrueShape[q];
               Pline pline = (outline.DiscretizeP(0.2) * xfm).Close();
               pline = pline.EnsureCCW();
               // The first TrueShape loop goes to outer; the rest go to overlaps or inert
               // according to HasOverlapSegs.
               if (q == 0)
               {
                  outer.Add(pline);
                  continue;
               }
               if (outline.HasOverlapSegs)
                  overlaps.Add(pline);
               else
                  inert.Add(pline);
            }
         }
      }
      // Flexes run after all planes, so their outlines, offset by 0.1, can merge into the plane
      // outers already collected.
      foreach (var entry in entries)
      {
         if (entry.Ent is E3Flex flex)
         {
            Matrix3 invFromGripCS = (flex.Socket * entry.XfmToMC).ToInvertible();
            foreach (var outline in flex.OuterTrims)
            {
               var pline = (outline.DiscretizeP(0.2) * invFromGripCS).Close().EnsureCCW().QuickOffset(0.1);
               AddFlexOuter(pline);
            }
         }
      }

      for (int q = 0; q < overlaps.Count; ++q)
      {
         var overlap = overlaps[q];
         var ol_bound = overlap.Bound.InflatedL(0.2);
         for (int w = 0; w < outer.Count; ++w)
         {
            var p_outer = outer[w];
            if (p_outer == null)
               continue;
            
            if (ol_bound.Contains(p_outer.Bound))
            {
               // An outer inside an overlap's bound (plus 0.2) is subtracted from it. If one piece
               // remains and it differs from the overlap by more than 0.2 in bound or 1.0 in area,
               // that piece replaces the overlap and the outer is dropped. Outers are nulled, not
               // removed, so index w stays valid.
               var plines = Boolean.Subtract(overlap, p_outer);
               if (plines.Count == 1)
               {
                  if (!plines[0].Bound.EQ(overlap.Bound, 0.2) || !plines[0].Area.EQ(overlap.Area, 1.0))
                  {
                     overlaps[q] = overlap = plines[0];
                     ol_bound = overlap.Bound.InflatedL(0.2);
                     outer[w] = null;
                  }
               }
            }
         }
      }
      outer.RemoveNulls();
      // Outers are drawn black, overlaps red and inert loops dark green; onlyOuter keeps just the
      // outers.
      outer.ForEach(a => a.IsOuter = true);
      dwgb.Add(outer, Color32.Black);
      if (!onlyOuter)
      {
         dwgb.Add(overlaps, Color32.Red);
         dwgb.Add(inert, Color32.DarkGreen);
      }
      return dwgb.Dwg;

      // Merges a flex outline into each outer it touches, scanning from the end. Two pieces whose
      // areas sum to the inputs' within 0.0001 mean no real overlap, and the scan moves on.
      // Otherwise any smaller extra pieces go to inert. When the largest piece matches neither
      // input, it becomes the running flex outline and that outer is nulled. An outer of area 100
      // and a flex of 20 sharing 5 give one piece of 115, replacing both. The resulting outline is
      // appended to outer.
      void AddFlexOuter(Pline flex)
      {
         Bound2 flexBound = flex.Bound;
         for (int q = outer.Count - 1; q >= 0; --q)
         {
            Pline p_outer = outer[q];
            Bound2 outerBound = p_outer.Bound;
            if (!outerBound.Intersects(flexBound))
               continue;

            List<Pline> union = [.. Boolean.Union(new[] { p_outer, flex })];
            if (union.Count == 0)
               continue;

            if (union.Count > 1)
            {
               union = [.. union.OrderByDescending(a => a.Bound.Area)];
               if (union.Count == 2 && (p_outer.Area + flex.Area).EQ(union[0].Area + union[1].Area, 0.0001))
                  continue;

               inert.AddRange(union.Skip(1));
            }
            if (!union[0].Bound.EQ(outerBound, 0.2) || !union[0].Area.EQ(p_outer.Area, 1.0))
            {
               if (!union[0].Bound.EQ(flexBound, 0.2) || !union[0].Area.EQ(flex.Area, 1.0))
               {
                  flex = union[0].Cleanup(true, 0);
                  flexBound = flex.Bound;
                  outer[q] = null;
               }
            }
         }
         outer.RemoveNulls();
         outer.Add(flex);
      }
   }
   /// <summary>
   /// Returns the first plane, in entry order, whose thickness vector maps onto Z and whose outer
   /// shape under XfmToMC contains pt; if there is none, the model's baseplane.
   /// </summary>
   public E3Plane ProjectInFootprint(Point2 pt)
   {
      var vv = Vector3.ZAxis;
      foreach (var entry in Entries)
      {
         static Pline trueShape(E3Plane plane) => plane.TrueShape[0];
         if (entry.Ent is E3Plane plane)
         {
            static Pline getToMC(E3Plane plane, PoseSheet.Entry entry)
            {
               Matrix3 tomc = plane.Xfm * entry.XfmToMC;
               return (trueShape(plane).DiscretizeP(0.2) * tomc).Close().EnsureCCW();
            }
            Vector3 vec = plane.ThickVector * entry.XfmToMC;
            if (vec.AlignedTo(vv))
            {
               Pline pline = getToMC(plane, entry);
               if (pline.QContains(pt))
                  return plane;
            }
         }
      }
      return Model.Baseplane;
   }

   public void FullFold() => Lies = MakeArray(1.0, mFlexData.Count);
   public void FullFlat() => Lies = MakeArray(0.0, mFlexData.Count);
   public double[] Lies
   {
      get => [.. mFlexData.Select(a => a.Lie)];
      set
      {
         // The array length must equal the flex count. Only lies that differ by EQ are applied,
         // and each resets that flex's tail transform and mesh. If anything changed, Rung advances
         // and Update re-poses from the baseplane with identity. For example, {1, 0} on a fresh
         // sheet touches only the second flex.
         if (value.Length != mFlexData.Count)
            throw new ArgumentException($"{mFlexData.Count} values expected");

         bool anyChanged = false;
         for (int q = 0; q < value.Length; ++q)
         {
            var flex = mFlexData[q];
            double lie = value[q];
            if (!flex.Lie.EQ(lie))
            {
               E3Flex model = flex.Flex;
               flex.Xfm = Matrix3.Between(model.GetTailCS(1), model.GetTailCS(lie));
               Entries[flex.Idx].Mesh = null;
               flex.Lie = lie;

               anyChanged = true;
            }
         }
         if (anyChanged)
         {
            mRung = BA.NextRung();
            Update(mBaseplane, Matrix3.Identity);
            _centroid = Point3.Nil;
         }
      }
   }
   public double GetLie(E3Flex flex)
   {
      // A null or unknown flex reads as 0, while a non-flex entry's FlexLie reads as 1.
      if (flex == null)  return 0.0;
      var dat = mFlexData.FirstOrDefault(a => a.Flex == flex);
      if (dat == null)
         return 0.0;
      
      return dat.Lie;
   }

   // private methods
   private void Update(int nEnt, Matrix3 mat)
   {
      // Sets the entry's pose, then recurses into its children. Below a plane, children inherit
      // mat unchanged. Below a flex, each child is cast to E3Plane. It gets the flex's tail
      // transform applied before mat only when its LeewardAttachLie is 1, so planes attached at
      // that end follow the fold.
      var entry = Entries[nEnt];
      entry.Xfm = mat;

      foreach (var child in Children[nEnt])
      {
         if (entry.FlexID == -1)
         {
            Update(child, mat);
            continue;
         }
         FlexData flexDat = mFlexData[entry.FlexID];

         var plane = (E3Plane)Entries[child].Ent;
         if (plane.LeewardAttachLie.EQ(1.0))
         {
            Matrix3 flexMat = flexDat.Xfm * mat;
            Update(child, flexMat);
         }
         else
         {
            Update(child, mat);
         }
      }
   }

   // fields
   public readonly Model3				Model;
   /// <summary>
   /// FlexData.Idx, mBaseplane and Update's indices all point into this list.
   /// </summary>
   public readonly List<Entry>		Entries = [];   // ents 1:1
   private readonly List<FlexData>	mFlexData = [];

   private E3Flex[]			mFlexes;
   private Point3				mMappingPt;
   private CoordSystem		mProcessCS;
   private uint				mRung;
   private Matrix3			mXfmToMC;
   private bool				miXfmToMCValid;
   /// <summary>
   /// Child entity indices per plane or flex, filled in the constructor and read by Update.
   /// </summary>
   private readonly 
      List<int[]>				Children = [];

   /// <summary>
   /// Entry index of the model's baseplane, the root from which Update re-poses.
   /// </summary>
   private readonly int					mBaseplane;

   /// <summary>
   /// Point3.Nil marks the centroid as not yet computed.
   /// </summary>
   Point3	_centroid = Point3.Nil;
}
