/*
 * View models for stitch cuts, point cuts and laser text. Stitch segments are grouped as straight
 * or curved and by even or odd index, with odd ones on a separate profile layer. A point cut draws
 * a small cross with a pierce marker; laser text draws its baseline, bounding rectangle and glyph
 * outlines.
 */
namespace Flux;


internal class StitchCutVM (StitchCut sc) : CutStepVM(sc) {
   
   private readonly StitchCut      mCut = sc;

   public StitchCut Cut => mCut;

   public override void Draw() {
      var path = mCut.Trace;

      // Group by level and type.
      List<Segment>[] pieces = new List<Segment>[4];
      for (int i=0,count=path.Count; i<count; i++) {
         var seg = path[i];
         // Zero-length straight segments are skipped; curved segments are kept whatever their
         // length.
         if (!seg.IsCurved && seg.Length.IsZero()) {
            continue;
         }

         // Groups 0 and 1 are straight and 2 and 3 curved; the low bit is index parity, so a
         // curved segment at index 5 lands in group 3.
         int group = (seg.IsCurved ? 2 : 0) + (i&1);
         pieces[group] ??= new List<Segment>();
         pieces[group].Add(seg);
      }

      Lux.Color = mCut.CC.GetUIColor();
      var pts = new List<Point2>();
      for (int group=0; group<4; group++) {
         if (pieces[group] != null) {
            Lux.Layer = (group&1)==0 ? ELayer.Profiles : ELayer.Profiles+5; 
            if (group<2) {
               foreach (var seg in pieces[group]) {
                  pts.Add(seg.A);
                  pts.Add(seg.B);
               }
               Lux.Draw(EDraw.Lines, pts);
               Lux.DrawCosmeticArrows(pts, false);
            }
            else {
               foreach (var seg in pieces[group]) {
                  // Curves are appended to the shared point list and drawn in one QBez call; the
                  // list is cleared after each group.
                  seg.ToBeziers(pts);
                  Lux.DrawCosmeticArrow(seg.Midpoint, seg.GetSlopeAt(0.5), 10, seg.Length / 3.0);
               }
               Lux.Draw(EDraw.QBez, pts);
            }
            pts.Clear();
         }
      }

      Lux.Layer = ELayer.PotentialMarkers;
      Lux.Draw(EDraw.Points, new[] { mCut.Start });
   }
}


internal class PointCutVM (PointCut pc) : CutStepVM(pc) {
   private readonly PointCut      mCut = pc;

   public PointCut Cut => mCut;

   public override void Draw() {
      Lux.Layer = ELayer.Profiles;
      Point2 pt = mCut.Start;
      // Two lines of length 2 cross at the start point.
      Lux.Draw(EDraw.Lines, Geo.P2(
         pt.X-1, pt.Y,
         pt.X+1, pt.Y,
         pt.X, pt.Y-1,
         pt.X, pt.Y+1
      ));
      TraceCutVM.DrawPiercePt(pt, mCut.Settings.Pierce, 30);
   }
}

internal class LaserTextVM (LaserText lt) : CutStepVM(lt) {
   
   private readonly LaserText      mCut = lt;

   public LaserText Cut => mCut;
   
   public override void Draw() {
      if (mCut.Text==null) {
         return;
      }
      Lux.Layer = ELayer.Profiles;
      Lux.Color = Color32.Gray(60);
      Lux.Draw(EDraw.Lines, new[] { mCut.Start, mCut.End });
      Lux.DrawPointMarker(mCut.Start, 4, 8);

      Lux.Color = Color32.Gray(180);
      var p = Pline.MakeRectangle(0,0,mCut.Size.X, mCut.Size.Y).Rotate(mCut.Angle).Move(mCut.Position.X, mCut.Position.Y);
      Lux.DrawPline(p);
      foreach (var pLine in new E2Text(mCut.Text, mCut.Start, mCut.FontHeight*0.75, "Simplex", mCut.Angle).Plines) {
         Lux.DrawPline(pLine);
      }
   }

}
