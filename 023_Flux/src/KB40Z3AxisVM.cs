/*
 * Draws the Z3 axis on the centering page at the fixed X of DrawPosX in absolute coordinates, so
 * it does not follow the part's transform. KB40PartVM uses the same constant to line parts up
 * against it. The drawing's first closed outline is filled and every outline is drawn. Then the
 * part data's sensor positions and clamp ranges are filled as boxes.
 */
using System.Linq;

namespace Flux
{
    /// <summary>Draws axis in absolute position</summary>
    public class KB40Z3AxisVM : VModel
    {
        private readonly KB40Pallet.Data mData;
        public const int DrawPosX = -1100;
        public KB40Z3AxisVM(KB40Pallet.Data data) : base(data) => mData = data;

        protected override void OnPropChanged(object? sender, EProp prop)
        {
            switch (prop)
            {
                case EProp.Pos:
                    XfmChanged();
                    Redraw();
                    return;
            }
            base.OnPropChanged(sender, prop);
        }

        public override Matrix3 GetXFM() => Matrix3.Translation(DrawPosX, 0, 0);

        public override EMood Mood => EMood.Present;

        public override bool IsAbsoluteXfm => true;

        public override void Draw()
        {
            if (mData.Page != KB40Pallet.Data.EPage.Centering) return;
            Lux.Layer = ELayer.Visual;
            var plines = KB40Pallet.Z3AxisDwg.E2Plines.Select(a => a.Pline).ToList();
            Set(0xFF408080, 20);
            // First throws if the axis drawing has no closed pline.
            Lux.FillPline(plines.First(a => a.IsClosed), 0);
            Set(0xFF000000, 22);
            plines.ForEach(Lux.DrawPline);
            Set(0xFFFF8A20, 21);
            foreach (var y in mData.Z3SensorYs)
            {
                // Each sensor box spans X -95..0 and the 20 units just below y. For example, y 300
                // gives Y 280..300.
                var box = Pline.MakeRectangle(-95, y - 20, 0, y);
                Lux.FillPline(box, 0);
            }
            Set(0xFF30FF10, 21);
            foreach (var range in mData.Z3ClampYs)
            {
                // Clamp boxes span X -10..5, from the range's Min to its Max.
                var box = Pline.MakeRectangle(-10, range.Min, 5, range.Max);
                Lux.FillPline(box, 0);
            }
            Set(0xFF000000, 0);
            Lux.Layer = ELayer.Mask;

            void Set(uint color, int zLevel) { Lux.Color = BA.Clr(color); Lux.ZLevelAdd = (short)zLevel; }
        }
    }
}
