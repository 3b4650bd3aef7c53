/*
 * Draws a CLLaserCut step: a pierce marker at the trace's first point if the cut pierces, the
 * trace in its cut condition's color, direction arrows, and a yellow marker at each nanojoint
 * point.
 */
namespace Flux;

internal class CLLaserCutVM : CutStepVM {
   private readonly CLLaserCut    mCut;

   public CLLaserCutVM(CLLaserCut clc ) : base(clc) {
      mCut = clc;
   }

   public CLLaserCut Cut => mCut;

   public override void Draw() {
      if (mCut.HasPierce) {
         // The pierce condition's laser op is cast to EPierce to choose the marker shape.
         TraceCutVM.DrawPiercePt(mCut.Trace.P1, (EPierce)mCut.PierceCondition.LaserOp, mCut.Settings.AppLength);
      }
      Lux.Layer = ELayer.Profiles;
      Lux.Color = mCut.CC.GetUIColor();
      Lux.DrawPline(mCut.Trace);

      // Draw cosmetic arrows.
      Lux.Layer = ELayer.PotentialMarkers;
      Lux.DrawCosmeticArrows(mCut.Trace, 10, 0.25);

      // The nanojoint outlines.
      Lux.Layer = ELayer.Microjoints;
      Lux.Color = Color32.Yellow;
      foreach (Point2 pt in mCut.NanojointPts) {
         Lux.DrawPointMarker(pt, 6, 48);
      }
   }
}
