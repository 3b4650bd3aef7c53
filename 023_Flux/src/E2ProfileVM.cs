/*
 * Draws a profile as a filled area on the detail layer, then outlines it in black on the transform
 * layer. A click stores the index of the segment nearest the picked local point before the base
 * click handling runs.
 */
namespace Flux
{
   class E2ProfileVM : Entity2VM
   {
      public int NSeg { get; private set; }

      private readonly E2Profile mEProfile;

      public E2ProfileVM(E2Profile ent)
         : base(ent)
      {
         mEProfile = ent;
      }

      public override void Draw()
      {
         base.Draw();
         Lux.Layer = ELayer.Detail;
         Lux.Color = Theme.DrawingFill;
         Lux.FillPline(mEProfile.Profile.Pline, 0.1);

         Lux.Layer = ELayer.Xform;
         Lux.Color = Color32.Black;
         Lux.DrawPline(mEProfile.Profile.Pline);
      }

      public override void OnClick(PickData pdata)
      {
         NSeg = mEProfile.Profile.GetClosestSeg((Point2)pdata.PtLocal);
         base.OnClick(pdata);
      }
   }
}
