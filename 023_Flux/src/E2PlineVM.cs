/*
 * Draws a polyline in its layer style, then redraws the segments listed as high quality on the
 * highlight layer. A click records the nearest segment index before the base click handling runs.
 * In CutCAM and layout views, polylines on auxiliary layers other than Info are ghosted.
 */
namespace Flux
{
   class E2PlineVM : Entity2VM
   {
      public int NSeg { get; private set; }

      private readonly E2Pline mPline;

      public E2PlineVM(E2Pline e2p)
         : base(e2p)
      {
         mPline = e2p;
      }

      public override void Draw()
      {
         base.Draw();
         Lux.DrawPline(mPline.Pline);
         if (mPline.HighQualitySegments.IsBlank()) return;
         Lux.Layer = ELayer.Highlight;
         foreach (var n in mPline.HighQualitySegments)
         {
            Lux.DrawPline(mPline.Pline[n].ToPline());
         }
      }

      public override void OnClick(PickData pdata)
      {
         // Set before base.OnClick so handlers run by the base already see the clicked segment.
         NSeg = mPline.Pline.GetClosestSeg((Point2)pdata.PtLocal);
         base.OnClick(pdata);
      }

      public override EMood Mood
      {
         get
         {
            if (Skin == EPartView.CutCAM || Skin == EPartView.Layout)
            {
               var l = mPline.Layer;
               if (l.Auxiliary && l.Use != Layer2.EUse.FormFootprint && l.Use != Layer2.EUse.Info)
                  return EMood.Ghosted3;
            }
            return base.Mood;
         }
      }
   }
}
