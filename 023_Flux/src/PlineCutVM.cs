/*
 * Draws a PlineCut step and keeps at most one child view model, for the cut's scrap. Draw takes
 * one of three routes: a pie slug-out drawn in two profile slices plus markup, a plain trace draw
 * when there are no cut-condition changes, or a piece-by-piece draw colored per cut condition.
 * Corner treatment markers and autojoint approach outlines are then drawn on top. RegatherChildren
 * runs on construction, on show and on entity release, so the child follows the current Scrap.
 */
namespace Flux;


internal class PlineCutVM : TraceCutVM {

   private readonly PlineCut        mPCut;
   private CutStepVM                mScrapVM = null;

   public PlineCutVM(PlineCut pc, bool iDrawWirejoints, bool dontDrawApproachIfAutojoint=false) : base(pc, iDrawWirejoints) {
      mPCut = pc;
      DontDrawApproachIfAutojoint = dontDrawApproachIfAutojoint;
      RegatherChildren();
   }

   public PlineCut Cut => mPCut;

   public bool DontDrawApproachIfAutojoint { get; init; }

   /// <summary>
   /// Only index 0 has a child, and only while a scrap view model exists.
   /// </summary>
   public override VModel GetChildVM(int n) => (mScrapVM!=null && n==0) ? mScrapVM : null;

   public override void Draw() { 
      if (mPCut.PieSlugout) {
         var td = mPCut.TD0;
         var path = td.Profile;
         Lux.Layer = ELayer.Profiles;
         Lux.Color = mPCut.CC.GetUIColor();

         // The profile is drawn as two slices around nodes 3 to 5, and that stretch is drawn
         // separately on the markup layer below.
         Lux.DrawPline(path.Slice(0,3,true));
         Lux.DrawPline(path.Slice(5,path.Count,true));
         Lux.Layer = ELayer.TempMarkup;
         Lux.Draw(EDraw.LineStrip, new[] { path.GetNode(3), path.GetNode(4), path.GetNode(5) });

         DrawOthers(td, false);
      }
      else if (!mPCut.HasCCChanges) {
         // Passing AutojointAtStart makes the base draw skip the approach part of each profile and
         // its pierce marker.
         Draw(mPCut.AutojointAtStart);
      }
      else {
         // Draw by piece.
         var lsPage = mPCut.Config.LaserPage;
         foreach (var piece in mPCut.GetCutPieces()) {
            Lux.Layer = ELayer.Profiles;
            Lux.Color = lsPage.GetCCUIColorFromId(piece.CCId);
            Lux.DrawPline(piece.Path);
            if (piece.HasBevel) {
               // Bevel pieces are drawn again on an angle layer picked by the sign of the cut
               // angle.
               Lux.Layer = piece.CutAngle>0f ? ELayer.CCAngleA+1 : ELayer.CCAngleA;
               Lux.DrawPline(piece.Path);
            }
         }

         // Do the rest.
         foreach (var td in mPCut.TDsReal) {
            DrawOthers(td, false);
         }
      }
      
      // Corner treatment markers
      var ppl = mPCut.EntityPline.Pline;
      Lux.Layer = ELayer.Markers;
      foreach (var cd in mPCut.Corners) {
         if (cd.Treatment==ECornerTreatment.Dwell) {
            Lux.Color = Color32.Blue;
            Lux.DrawPointMarker(ppl.GetNode(cd.Node), 12, 36, EPointMarker2D.Dot);
         }
         else if (cd.Treatment==ECornerTreatment.Cool) {
            Lux.Color = Color32.Blue;
            Lux.DrawPointMarker(ppl.GetNode(cd.Node), 12, 36, EPointMarker2D.TriangleLines);
         }
         else if (cd.Treatment==ECornerTreatment.Stop) {
            Lux.Color = Color32.Red;
            Lux.DrawPointMarker(ppl.GetNode(cd.Node), 9, 27, EPointMarker2D.Square);
         }
         else if (cd.Treatment==ECornerTreatment.Slowdown) {
            // Slowdown markers go on the ruler layer, which is then reset so later markers stay on
            // the markers layer.
            Lux.Layer = ELayer.Ruler;
            Lux.DrawPointMarker(ppl.GetNode(cd.Node), 12, 36, EPointMarker2D.CircleO);
            Lux.Layer = ELayer.Markers;
         }
      }

      if (!DontDrawApproachIfAutojoint && mPCut.AutojointAtStart) {
         foreach (var td in mPCut.TDsReal) {
            DrawPiercePt(td.Profile.P1, mPCut.Pierce, mPCut.Settings.AppLength, true);
            if (td.AppProfile!=null) {
               Lux.Layer = ELayer.CCDisabled;
               Lux.DrawPline(td.AppProfile);
            }

         }
      }
   }

   protected override void OnPropChanged(object ent, EProp prop) {
      if (prop==EProp.EntityReleased) {
         RegatherChildren();
      }
      base.OnPropChanged(ent, prop);
   }

   protected override void OnShow() {
      RegatherChildren();
   }

   private void RegatherChildren() {
      // Rebuilds only when the scrap no longer matches the child's cut: the old child is removed
      // and a new one is made only for a non-null scrap.
      if (mPCut.Scrap != mScrapVM?.Cut) {
         mScrapVM?.Removed(Id);
         mScrapVM = null;

         if (mPCut.Scrap!=null) {
            mScrapVM = Make(mPCut.Scrap,true, false);
            ChildAdded();
         }
      }
   }
}
