/*
 * Draws bend lines coloured by the sign of the bend, each labelled with its angle or, when a
 * sequence is assigned, with a numbered bubble. The choice between interior and exterior angle
 * comes from a site setting that the view model watches while shown and redraws on. In layout view
 * bends are ghosted.
 */
namespace Flux
{
   class E2BendlineVM : Entity2VM
   {
      private readonly E2Bendline mBend;

      public E2BendlineVM(E2Bendline bl)
         : base(bl)
      {
         mBend = bl;
      }

      protected override void OnShow()
      {
         FX.Settings.SSite.PWatch(CorePropChanged); 
      }

      protected override void OnHide()
      {
         FX.Settings.SSite.PUnwatch(CorePropChanged);
      }

      void CorePropChanged(object sender, EProp prop)
      {
         switch (prop)
         {
            case EProp.UseExteriorAngle: Redraw(); break;
         }
      }

      public override void Draw()
      {
         base.Draw();

         // Interior angles are shown unless the exterior-angle setting is on, in which case the
         // plain and prebend angles are used instead.
         var iang = mBend.InteriorAngle;
         var iangPb = mBend.IntPrebendAngle;
         double ang = iang, angPb = iangPb;
         if (FX.Env.UseExteriorAngle)
         {
            ang = mBend.Angle;
            angPb = mBend.PrebendAngle; 
         }

         string msg = "";
         // Flat bends read as 0 and add the prebend angle in parentheses, signed "+" when the
         // prebend is positive.
         if (mBend.IsFlatBend)
         {
            ang = 0;
            msg = "(" + (mBend.PrebendAngle > 0 ? "+" : "") + DoubleExtensions.ToS(angPb.R2D(), 1) + "\x80)";
         }

         // Converts radians to degrees with one decimal; positive values get an explicit "+".
         string angs = DoubleExtensions.ToS(ang.R2D(), 1) + "\x80";
         if (ang > 0)
            angs = "+" + angs;
         angs += msg;

         // Points are consumed in pairs (0,1), (2,3) and so on, each pair being one drawn segment;
         // a trailing odd point is ignored.
         for (int n = 0; n < mBend.Pts.Length - 1; n += 2)
         {
            var pa = mBend.Pts[n];
            var pb = mBend.Pts[n + 1];

            // The layer follows the sign of Angle even when interior angles are shown in the
            // label.
            Lux.Layer = mBend.Angle > 0 ? ELayer.BendPos : ELayer.BendNeg;
            Lux.Draw(EDraw.Line, new[] { pa, pb });

            // Labels and bubbles appear only in the drawing skin.
            if (Skin == EPartView.Drawing)
            {
               var pc = (Point3)pa.Midpoint(pb);
               var seqDisplay = mBend.SeqDisplay;
               if (seqDisplay == null)
               {
                  Lux.Layer = ELayer.Label0;
                  Lux.DrawBillboardText(angs, (Point3)pa.Midpoint(pb), 16);
               }
               else
               {
                  Lux.Layer = ELayer.Bubble3; // Bend seq mark bubble.
                  Lux.Color = seqDisplay.Done ? BA.Clr(64, 232, 96) : BA.Clr(190, 190, 196);

                  var s = seqDisplay.SeqNo.ToString();
                  if (seqDisplay.Suffix != 0)
                     s += seqDisplay.Suffix;

                  // The bubble widens from 19 to 23 once the sequence text is longer than one
                  // character, for example "12" or "3" with a suffix.
                  Lux.DrawBillboardCircle(pc, s.Length == 1 ? 19 : 23);

                  Lux.Layer = ELayer.Label3; // Bend seq mark text.
                  Lux.DrawBillboardText(s, pc, 15);
               }

            }
         }
      }

      public override EMood Mood
      {
         get { return Skin == EPartView.Layout ? EMood.Ghosted3 : base.Mood; }
      }

      protected override void SkinChanged()
      {
         MoodChanged();
         Redraw();
      }
   }
}
