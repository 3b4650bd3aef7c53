/*
 * Draws a spline entity with the layer style set by the base view model.
 */
namespace Flux
{
   class E2SplineVM : Entity2VM
   {
      private readonly E2Spline mSpline;

      public E2SplineVM(E2Spline sp) : base(sp)
      {
         mSpline = sp;
      }

      public override void Draw()
      {
         base.Draw();
         Lux.DrawSpline(mSpline.Spline);
      }
   }
}
