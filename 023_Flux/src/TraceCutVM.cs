/*
 * Draws trace cuts and provides the pierce marker drawing used by other step view models. For each
 * real trace data entry it draws the profile, an optional bevel overlay, then pierce, arrows and
 * joint markers through DrawOthers, plus a lead-in marker when the cut starts on the sheet edge.
 * The skipApproach flag, set by subclasses, drops the approach from the profile and arrows and
 * suppresses the pierce marker.
 */
namespace Flux;


internal class TraceCutVM (TraceCut la, bool iDrawWirejoints) : CutStepVM(la) {

   private readonly TraceCut        mCut = la;
   private readonly bool            mDrawWirejoints = iDrawWirejoints;

   public TraceCut Cut => mCut;

   public override void Draw() {
      Draw(false);
   }

   protected void Draw(bool skipApproach) {
      foreach (var td in mCut.TDsReal) {
         Lux.Layer = ELayer.Profiles;
         Lux.Color = mCut.CC.GetUIColor();
         
         if (skipApproach && td.AppProfile!=null) {
            // The approach is taken to be the first AppProfile.Count entries of the profile, so
            // slicing from there to the end leaves only the cut itself.
            Lux.DrawPline(td.Profile.Slice(td.AppProfile.Count,td.Profile.Count));
         }
         else {
            Lux.DrawPline(td.Profile);
         }

         if (mCut.Config.Machine.Cut.BevelCutting && td.CutAngle!=0f) {
            Lux.Layer = td.CutAngle>0f ? ELayer.CCAngleA+1 : ELayer.CCAngleA;
            Lux.DrawPline(td.Profile);
         }

         // Do the rest.
         DrawOthers(td, skipApproach);

         if (mCut.StartsOnSheetEdge) {
            // Shows the lead-in from the cut start to the profile start, sized by a third of its
            // length: points 30 apart give an arrow length of 10 and an X marker size of 20.
            Point2 a = mCut.Start, b = td.Profile.P1;
            Lux.Layer = ELayer.TempMarkup;
            Lux.Draw(EDraw.Lines, new[] { a, b });
            float len = (float)a.DistTo(b) / 3f;
            Lux.DrawCosmeticArrow(a.Midpoint(b), a.AngleTo(b), 10, len);
            Lux.DrawPointMarker(a, 10, len*2, EPointMarker2D.X);
         }
      }
   }

   protected void DrawOthers(TraceCut.TraceData td, bool skipApproach) {
      if (!skipApproach) {
         DrawPiercePt(td.Profile.P1, mCut.Pierce, mCut.Settings.AppLength);
      }
      Lux.Layer = ELayer.PotentialMarkers;
      if (skipApproach && td.AppProfile!=null) {
         Lux.DrawCosmeticArrows(td.Profile.Slice(td.AppProfile.Count, td.Profile.Count), 10, 0.5f);
      }
      else {
         Lux.DrawCosmeticArrows(td.Profile, 10, 0.5f);
      }

      // The wirejoint outlines.
      if (mDrawWirejoints && mCut.EndJoint) {
         var (pt1, pt2) = mCut.MicrojointPiece;
         Lux.Layer = ELayer.Microjoints;
         // Soft microjoints on a PlineCut are yellow; hard ones and those of other trace cuts are
         // white.
         Lux.Color = (mCut is PlineCut pc && !pc.HardMicrojoint) ? Color32.Yellow : Color32.White;
         Lux.Draw(EDraw.Lines, new[] { pt1, pt2 });
      }

      // Bevel joint markers
      if (mCut is PlineCut pc1) {
         if (!pc1.BevelJointLies.IsDefaultOrEmpty) {
            Lux.Layer = ELayer.Microjoints;
            Lux.Color = Color32.Yellow;
            foreach (var pt in pc1.BevelJointPts.Select(a => a.Item1)) {
               Lux.DrawPointMarker(pt,6,48);
            }
         }
      }
   }

   public static void DrawPiercePt(Point2 pt, EPierce pierceType, double appLength, bool disabled=false) {
      Lux.Layer = disabled ? ELayer.CCDisabled+1 : ELayer.PotentialMarkers;

      // Tool pierces get a text label instead of a point marker.
      if (pierceType==EPierce.Tool) {
         Lux.DrawBillboardText("T",pt.ToPoint3(),12);
         return;
      }

      EPointMarker2D mark = pierceType switch {
         EPierce.None                      => EPointMarker2D.X,
         EPierce.Mark                      => EPointMarker2D.XSerif,
         EPierce.Quick or 
         EPierce.Multi                     => EPointMarker2D.Lightning,
         EPierce.Gentle or EPierce.RampDuty=> EPointMarker2D.TriangleFilled,
         EPierce.Cool or EPierce.RampPower => EPointMarker2D.TriangleEdge,
         EPierce.Peck                      => EPointMarker2D.Diamond,
         EPierce.RampFocus                 => EPointMarker2D.TriangleLines,
         _                                 => EPointMarker2D.Circle,
      };

      const double s = 7;
      // The second marker size is at least 14 and grows with approach length: an approach of 6
      // gives 18, while 2 gives 14.
      Lux.DrawPointMarker(pt, (float)s, (float)Math.Max(s*2, appLength*3.0), mark);
   }
}
