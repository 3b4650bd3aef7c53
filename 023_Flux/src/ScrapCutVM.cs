/*
 * Draws a scrap cut: each path in the cut condition's color, a pierce marker at each path's start
 * with a fixed approach length of 6, and the traverse points as lines.
 */
namespace Flux;

internal class ScrapCutVM : CutStepVM {

   private readonly ScrapCut      mCut;

   public ScrapCutVM(ScrapCut sc) : base(sc) {
      mCut = sc;
   }

   public ScrapCut Cut => mCut;

   public override void Draw() {
      Lux.Layer = ELayer.Profiles;
      Lux.Color = mCut.CC.GetUIColor();
      foreach (var path in mCut.Paths) {
         Lux.DrawPline(path);
      }

      foreach (var path in mCut.Paths) {
         TraceCutVM.DrawPiercePt(path.P1, mCut.Settings.Pierce,6);
      }

      Lux.Layer = ELayer.TempMarkup;
      Lux.Draw(EDraw.Lines, mCut.TraversePts.ToList());
   }

}
