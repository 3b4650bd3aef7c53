/*
 * Presents a whole drawing as a view model with one child view model per entity, kept
 * index-aligned with the drawing's entity list. It optionally draws a fill mesh built from closed
 * boundary polylines, markers at the ends of open polylines, and markers at arc centres, each
 * driven by view settings. While shown, it listens to entity-list changes and to the owning part's
 * property changes and redraws or rebuilds in response. It also picks the nearest visible entity
 * to a point.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   public class DrawingVM : VModel
   {
      private readonly Drawing2 mDwg;
      private EPartView mSkin = EPartView.Drawing;
      private Color32 mFillColor = Theme.DrawingFill;

      private bool mFillInterior;
      private bool mShowOpen;
      private bool mShowCenters;

      private Part mPart;
      private Mesh2 mDwgMesh;
      private readonly List<Entity2VM> mEnts;

      public DrawingVM(Drawing2 dwg, bool showOpen = false)
         : base(dwg)
      {
         mDwg = dwg;

         mShowOpen = showOpen;
         // Open-end markers are always off under testing, whatever the caller asked for.
         if (BA.Testing)
            mShowOpen = false;

         // Entity2VM.Make returns null for entity types it does not handle, so mEnts may hold
         // nulls and every use of it must allow for them.
         mEnts = mDwg.Entities.Select(Entity2VM.Make).ToList();

         if (dwg.Owner != null)
         {
            var uses = dwg.Owner.Settings.IO.LayerUses;
            // Layer uses from the owning part's IO settings are applied before the fill mesh below
            // selects boundary polylines by layer use.
            mDwg.SetLayerUses(uses, false);
         }

         // mFillInterior starts false, so setting true here builds the mesh through the setter.
         FillInterior = View.DwgFillPart && !Debug.GetBool(EDbg.Skip6); 
         // mShowOpen already holds the request, so this only switches it off when the view setting
         // disallows open ends.
         ShowOpen = mShowOpen && View.DwgShowOpenEnds;
         ShowCenters = View.DwgShowCenterMarkers;
      }

      public static DrawingVM Make(Drawing2 dwg, EPartView skin)
      {
         // Thumbnails never show open ends; the skin is set after construction and passed on to
         // every entity view model.
         return new DrawingVM(dwg, skin != EPartView.DrawingThumbnail) {Skin = skin};
      }

      public VModel Pick(Point2 pt)
      {
         Entity2VM bot = null;
         // Starting at the pick-box size means only entities closer than that can be returned;
         // otherwise the result is null.
         var dmin = FX.PickBoxF;
         foreach (var a in mEnts)
         {
            if (a == null)
               continue;
            var e = (Entity2)a.Obj;

            if (!e.Layer.Visible)
               continue;

            // The cheap bound test rejects distant entities before the exact distance is computed.
            if (e.Bound.FarFrom(pt, dmin))
               continue;

            var d = e.DistTo(pt);
            if (d >= dmin)
               continue;

            dmin = d;
            bot = a;
         }
         return bot;
      }

      public EPartView Skin
      {
         set
         {
            if (mSkin == value)
               return;
            mSkin = value;
            // The skin is pushed to the children only when it changes, so each entity view model
            // runs SkinChanged once per actual change.
            mEnts.ForEach(a => { if (a != null) a.Skin = value; });
         }
      }

      bool FillInterior
      {
         [Used]
         get { return mFillInterior; }
         set
         {
            // The setter acts only on an actual change; it always drops the old mesh first.
            if (BA.Set(ref mFillInterior, value))
            {
               mDwgMesh = null;
               if (value)
               {
                  var plns = mDwg.E2Plines.Where(p => p.Layer.UseForInOut).Select(a => a.Pline)
                     .Where(a => a.IsClosed).ToArray();
                  // Drawings with 2000 or more closed boundary polylines get no fill mesh at all.
                  if (plns.Length < 2000)
                     mDwgMesh = new Mesh2(plns, true);
               }
               Redraw();
            }
         }
      }

      public Color32 FillColor
      {
         get { return mFillColor; }
         set
         {
            mFillColor = value;
            Redraw();
         }
      }
      bool ShowOpen
      {
         set { if (BA.Set(ref mShowOpen, value)) Redraw(); }
      }
      bool ShowCenters
      {
         set { if (BA.Set(ref mShowCenters, value)) Redraw(); }
      }

      public Drawing2 Dwg
      {
         get { return mDwg; }
      }

      public override void Draw()
      {
         if (mDwgMesh != null)
         {
            Lux.Layer = ELayer.Detail;
            Lux.Color = mFillColor;
            Lux.FillMesh(mDwgMesh);
         }
         if (mShowOpen)
         {
            Lux.Layer = ELayer.Part;
            // Each open polyline on a Std layer gets a size-9 circle at both of its end points;
            // other layer uses get none.
            foreach (var a in mDwg.OpenPlines)
            {
               if (a.Layer.Use != Layer2.EUse.Std)
                  continue;

               var ppl = a.Pline;
               Lux.DrawBillboardCircle(ppl.P1.ToPoint3(), 9);
               Lux.DrawBillboardCircle(ppl.P2.ToPoint3(), 9);
            }
            Lux.Layer = ELayer.Default;
         }
         if (mShowCenters)
         {
            var cens = new List<Point2>();
            Lux.Layer = ELayer.Part;
            // Collects the centre of every curved segment across all polylines, then draws them in
            // one billboard call.
            foreach (var a in mDwg.E2Plines)
            {
               var a0 = a.Pline;
               if (!a0.HasCurves)
                  continue;

               foreach (var seg in a0.Segs)
               {
                  if (seg.IsCurved)
                     cens.Add(seg.Center);
               }
            }
            Lux.Draw(EDraw.Billboard, cens);
            Lux.Layer = ELayer.Default;
         }
      }

      public override VModel GetChildVM(int n)
      {
         return n < mEnts.Count ? mEnts[n] : null;
      }

      protected override void OnPropChanged(object ent, EProp prop)
      {
         switch (prop)
         {
            case EProp.Dwg:
               if (mFillInterior)
                  BA.Post(() =>
                  {
                     // Switching off then on forces the mesh to be rebuilt from the changed
                     // drawing, because the setter does nothing when the value is unchanged.
                     FillInterior = false; FillInterior = true;
                  });
               break;
            case EProp.DwgLayers:
               if (mShowOpen)
                  Redraw();
               break;
            case EProp.DwgFillPart:
               FillInterior = View.DwgFillPart;
               break;
            case EProp.DwgShowOpenEnds:
               ShowOpen = View.DwgShowOpenEnds;
               break;
            case EProp.DwgShowCenterMarkers:
               ShowCenters = View.DwgShowCenterMarkers;
               break;
         }
      }

      protected override void OnShow()
      {
         mDwg.Entities.Changed += OnEntsChanged;

         // Remembers the owner so OnHide can unwatch the same part even if ownership is read
         // differently later.
         if ((mPart = mDwg.Owner) != null) mPart.PWatch(OnPropChanged);
      }

      protected override void OnHide()
      {
         mDwg.Entities.Changed -= OnEntsChanged;
         if (mPart != null) mPart.PUnwatch(OnPropChanged);
      }

      /// <summary>
      /// Uses the owning part's view settings, or the global ones when the drawing has no owner.
      /// </summary>
      DwgViewSettings View { get { return mDwg.Owner?.Settings.Dwg.View ?? FX.Settings.Dwg.View; } }

      void OnEntsChanged(object sender, AListEventArgs e)
      {
         switch (e.Action)
         {
            case AListAction.Insert:
               // Inserts the new view model at the same index as the entity so the two lists stay
               // aligned for GetChildVM.
               mEnts.Insert(e.Index, Entity2VM.Make(mDwg.Entities[e.Index]));
               ChildAdded();
               break;
            case AListAction.Remove:
               // Notifies the child of its removal before dropping it; a null slot from an
               // unhandled entity type is skipped.
               mEnts[e.Index]?.Removed(Id);
               mEnts.RemoveAt(e.Index);
               break;
         }
      }

   }
}
