/*
 * Draws the upper central suction cups as an overlay on the centering page when upper centering
 * cups are enabled, translated to the upper central suction position. Every outline of the shared
 * upper drawing is drawn in black. Each circle, in drawing order, takes the next entry of
 * UpperCenterSuctionBits to decide whether it is filled blue.
 */
using System.Collections.Generic;

namespace Flux
{
    public class KB40UpperCentralSuctionVM : VModel
    {
        public KB40Pallet.Data mData;

        public KB40UpperCentralSuctionVM(KB40Pallet.Data data) : base(data) => mData = data;

        protected override void OnPropChanged(object? sender, EProp prop)
        {
            switch (prop)
            {
                case EProp.Pos:
                    XfmChanged();
                    break;
                case EProp.UpperCenterSuctionBits:
                    Redraw();
                    break;
            }
            // Both handled properties use break rather than return, so they still reach the base
            // handler.
            base.OnPropChanged(sender, prop);
        }

        public override Matrix3 GetXFM()
        {
            return Matrix3.Translation((Vector3)(Point3)mData.UpperCenterSuctionPos);
        }

        public override EMood Mood => EMood.Present;

        public override void Draw()
        {
            if (mData.Page != KB40Pallet.Data.EPage.Centering || !mData.UpperCenteringCups) return;
            Lux.Layer = ELayer.Overlay;
            Lux.Color = Color32.Black;
            var activePlines = new List<Pline>();
            int i = 0;
            foreach (var e2pline in KB40Pallet.UpperCentralSuctionDwg.E2Plines)
            {
                Lux.DrawPline(e2pline.Pline);
                if (e2pline.Pline.IsCircle)
                {
                    // Non-circle plines take no bit, so bit n belongs to the n-th circle of the
                    // drawing.
                    if (mData.UpperCenterSuctionBits[i++]) activePlines.Add(e2pline.Pline);
                }
            }
            Lux.Color = Color32.Blue;
            activePlines.ForEach(a => Lux.FillPline(a, 0));
        }
    }
}
