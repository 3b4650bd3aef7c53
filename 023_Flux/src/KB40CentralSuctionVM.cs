/*
 * Draws the central suction cup layout as an overlay on the centering page, placed at the part
 * data's central suction position. A position change updates the transform, and a change of the
 * suction bit set triggers a redraw. The draw pass pairs each circular outline of the shared
 * drawing with the next bit to decide whether to fill it.
 */
using System.Collections.Generic;

namespace Flux
{
    public class KB40CentralSuctionVM : VModel
    {
        public KB40Pallet.Data mData;

        public KB40CentralSuctionVM(KB40Pallet.Data data) : base(data) => mData = data;

        protected override void OnPropChanged(object? sender, EProp prop)
        {
            switch (prop)
            {
                case EProp.Pos:
                    // Both handled cases return early, so base.OnPropChanged only receives the
                    // other properties.
                    XfmChanged(); return;
                case EProp.CenterSuctionBits:
                    Redraw();
                    return;
            }
            base.OnPropChanged(sender, prop);
        }

        public override Matrix3 GetXFM()
        {
            return Matrix3.Translation((Vector3)(Point3)mData.CenterSuctionPos);
        }

        public override EMood Mood => EMood.Present;

        public override void Draw()
        {
            if (mData.Page != KB40Pallet.Data.EPage.Centering || !mData.CenteringCups) return;
            Lux.Layer = ELayer.Overlay;
            Lux.Color = Color32.Black;
            var activePlines = new List<Pline>();
            int i = 0;
            foreach (var e2pline in KB40Pallet.CentralSuctionDwg.E2Plines)
            {
                Lux.DrawPline(e2pline.Pline);
                if (e2pline.Pline.IsCircle)
                {
                    // Only circles consume bits, so the third circle in drawing order reads bit 2
                    // whatever non-circle plines come before it.
                    if (mData.CenterSuctionBits[i++]) activePlines.Add(e2pline.Pline);
                }
            }
            Lux.Color = Color32.Blue;
            activePlines.ForEach(a => Lux.FillPline(a, 0));
        }
    }
}
