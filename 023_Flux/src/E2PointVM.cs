/*
 * Draws a point as a single billboard marker, skipping points on a layer named exactly
 * "DefPoints".
 */
namespace Flux
{
   class E2PointVM : Entity2VM
   {
      private readonly E2Point mPoint;

      public E2PointVM(E2Point ep) : base(ep)
      {
         mPoint = ep;
      }

      public override void Draw()
      {
         if (mPoint.Layer.Name == "DefPoints")
            return;

         base.Draw();

         Lux.Draw(EDraw.Billboard, new []{mPoint.Pt});
      }
   }
}
