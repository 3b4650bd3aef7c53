/*
 * Draws a solid filled area: four points are drawn as a box, and any other count as triangles. In
 * CutCAM and layout views, solids on auxiliary layers other than Info are ghosted.
 */
using System.Collections.Generic;

namespace Flux
{
    class E2SolidVM : Entity2VM
   {
      private readonly E2Solid mSolid;

      public E2SolidVM(E2Solid solid) : base(solid)
      {
         mSolid = solid;
      }

      public override void Draw()
      {
         IList<Point2> pts = mSolid.Pts;
         base.Draw();
         Lux.Draw(pts.Count == 4 ? EDraw.Box : EDraw.Tris, pts);
      }

      public override EMood Mood
      {
         get
         {
            if (Skin == EPartView.CutCAM || Skin == EPartView.Layout)
            {
               var l = mSolid.Layer;
               if (l.Auxiliary && l.Use != Layer2.EUse.Info)
                  return EMood.Ghosted3;
            }
            return base.Mood;
         }
      }
   }
}
