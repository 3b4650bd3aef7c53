/*
 * Draws a part's suction head layout while the head page is shown, translated to the head
 * position. The shared suction drawing is walked in layer-name order. Vacuum group layers are
 * outlined when their group is on, and their circles take suction bits in sequence. Air, sensor
 * and stripper layers are collected into lists that are outlined and then filled afterwards at a
 * lower z offset. Changes of central vacuum, file or reference X ask for a transform update or a
 * redraw before the base handler runs.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class KB40HeadVM : VModel
    {
        private readonly KB40Pallet.Data mData;
        public KB40HeadVM(KB40Pallet.Data data) : base(data) => mData = data;

        protected override void OnPropChanged(object? sender, EProp prop)
        {
            switch (prop)
            {
                case EProp.CentralVacuum:
                    XfmChanged();
                    Redraw();
                    break;
                case EProp.File:
                    Redraw();
                    break;
                case EProp.RefX:
                    XfmChanged(); break;
            }
            base.OnPropChanged(sender, prop);
        }

        public override EMood Mood => EMood.Present;

        // draw vacuum groups and blocks
        public override void Draw()
        {
            // Fills only the closed plines of the list, so open outlines in the air, sensor or
            // stripper sets are drawn but never filled.
            void Fill(Color32 color, List<Pline> plines)
            {
                Lux.Color = color;
                foreach (var p in plines.Where(a => a.IsClosed)) Lux.FillPline(p, 0);
            }
            if (mData.Page != KB40Pallet.Data.EPage.Head) return;
            mData.Pallet.Check();
            var drawing = KB40Pallet.SuctionDwg;
            Lux.Layer = ELayer.Visual;
            Lux.Color = Color32.Black;
            // Outlines use z offset 52, which keeps them above the fills drawn later at 50.
            Lux.ZLevelAdd = 52;
            var air = new List<Pline>();
            var sens = new List<Pline>();
            var strippers = new List<Pline>();
            Pline? boundPline = null;
            int bitIndex = 0;
            // Ordering by layer name fixes the order in which circles consume SuctionBits, and the
            // stable OrderBy keeps drawing order within a layer.
            foreach (var e2pline in drawing.E2Plines.OrderBy(a => a.Layer.Name))
            {
                // Layers not listed below leave groupVacuum false and are not drawn in this loop.
                // drawColor false suppresses the blue fill of an otherwise active cup.
                bool groupVacuum = false, active = true, drawColor = true;
                // apply central vacuum
                switch (e2pline.Layer.Name)
                {
                    case "Upper": groupVacuum = true; active = mData.UpperVacuum; break;
                    case "Center": groupVacuum = true; active = mData.CentralVacuum; break;
                    case "CenterM1": groupVacuum = true; active = mData.CentralVacuum; 
                        // With a modular central head, each module's cups are coloured by that
                        // module's own flag. Outlines and bit consumption still follow
                        // CentralVacuum.
                        drawColor = FX.Settings.Fold.KB40ModularCentralHead ? mData.CentralVacuumM1 : mData.CentralVacuum; break;
                    case "CenterM2": groupVacuum = true; active = mData.CentralVacuum; 
                        drawColor = FX.Settings.Fold.KB40ModularCentralHead ? mData.CentralVacuumM2 : mData.CentralVacuum; break;
                    case "CenterM3": groupVacuum = true; active = mData.CentralVacuum; 
                        drawColor = FX.Settings.Fold.KB40ModularCentralHead ? mData.CentralVacuumM3 : mData.CentralVacuum; break;
                    // The additional pad counts as a vacuum group only when the setting and
                    // central vacuum are both on, so otherwise its circles take no bits.
                    case "CenterAdditional": var on = FX.Settings.Fold.AdditionalCenterPad && mData.CentralVacuum; active = on; groupVacuum = on; break;
                    case "Lower": groupVacuum = true; active = mData.LowerVacuum; break;
                    // When the matching feature flag is off, continue skips the pline entirely.
                    case "ASEAirBlow": if (!mData.AirBlow) continue; air.Add(e2pline.Pline); break;
                    case "Stripper": strippers.Add(e2pline.Pline); break;
                    // The bound outline is kept and drawn in black after the loop. If there are
                    // several Bound plines, the last one is used.
                    case "Bound": boundPline = e2pline.Pline; continue;
                    case "ASEStripper": if (!mData.Stripper) continue; air.Add(e2pline.Pline); break;
                    case "DoubleSheet": if (!mData.DoubleSheet) continue; air.Add(e2pline.Pline); break;
                    case "Sensor": sens.Add(e2pline.Pline); break;
                }
                // Bits are read only for circles in active groups, so switching a group off shifts
                // which bit every later circle reads.
                if (groupVacuum && active)
                {
                    bool suctionActive = false;
                    if (e2pline.Pline.IsCircle) suctionActive = mData.SuctionBits[bitIndex++];
                    // Active cups go into the strippers list, so they get the same blue fill as
                    // the stripper shapes.
                    if (suctionActive & drawColor) strippers.Add(e2pline.Pline);
                    Lux.DrawPline(e2pline.Pline);
                }
            }
            // fill and draw overlays
            foreach (var p in air.Concat(sens).Concat(strippers)) Lux.DrawPline(p);
            var refPt = (mData.RefPt).Rotate(mData.StackTheta);
            Lux.Color = Color32.Black;
            Lux.DrawPline(boundPline!);
            Lux.ZLevelAdd = 50;
            Fill(Color32.Gray(192), air);
            Fill(Color32.Green, sens);
            Fill(Color32.Blue, strippers);
            Lux.ZLevelAdd = 0;
            // The z offset and layer are reset at the end, as the other view models here do at the
            // end of Draw.
            Lux.Layer = ELayer.Mask;
        }

        public override Matrix3 GetXFM() => Matrix3.Translation(mData.HeadPos.X, mData.HeadPos.Y, 0);
    }
}
