/*
 * Draws one part on the pallet. While the part is selected, it offers four child view models
 * sharing the part's data: head, Z3 axis, and the two central suction overlays. Selecting the part
 * calls ChildAdded, and deselecting it notifies and drops each stored child before redrawing. The
 * transform normally follows the part position, but on the centering page it lines up the
 * unflipped drawing with the Z3 axis drawing position.
 */
using System.IO;

namespace Flux
{
    public class KB40PartVM : VModel
    {
        private KB40HeadVM? mHeadVM;
        private KB40Z3AxisVM? mZ3AxisVM;
        private KB40CentralSuctionVM? mCentralSuctionVM;
        private KB40UpperCentralSuctionVM? mUpperCentralSuctionVM;
        private readonly KB40Pallet.Data mData;

        public KB40PartVM(KB40Pallet.Data data) : base(data) => mData = data;

        protected override void OnPropChanged(object? sender, EProp prop)
        {
            switch (prop)
            {
                case EProp.IsSelected:
                    // Deselecting sets each child field to null, so the next selection builds
                    // fresh children through GetChildVM.
                    if (mData.IsSelected) ChildAdded();
                    else {
                        mHeadVM?.Removed(Id);
                        mHeadVM = null;
                        mZ3AxisVM?.Removed(Id);
                        mZ3AxisVM = null;
                        mCentralSuctionVM?.Removed(Id);
                        mCentralSuctionVM = null;
                        mUpperCentralSuctionVM?.Removed(Id);
                        mUpperCentralSuctionVM = null;
                    }
                    Redraw();
                    break;
                case EProp.Pos:
                case EProp.RefX:
                    XfmChanged(); break;
                case EProp.Mood:
                    MoodChanged();
                    break;
                case EProp.File:
                    Redraw();
                    break;
            }
            base.OnPropChanged(sender, prop);
        }

        public override VModel? GetChildVM(int n)
        {
            // There are no children while the part is unselected. Each request for index 0..3
            // builds a new view model and stores it, so a later deselection can remove it.
            if (!mData.IsSelected) return null;
            return n switch
            {
                0 => mHeadVM = new KB40HeadVM(mData),
                1 => mZ3AxisVM = new KB40Z3AxisVM(mData),
                2 => mCentralSuctionVM = new KB40CentralSuctionVM(mData),
                3 => mUpperCentralSuctionVM = new KB40UpperCentralSuctionVM(mData),
                _ => null,
            };
        }

        public override void Draw()
        {
            Lux.Layer = ELayer.Visual;
            // ShowUnflipped also chooses the outline drawing below, so the fill and the outlines
            // always come from the same orientation.
            var mesh = mData.ShowUnflipped ? mData.MeshUnflipped : mData.Mesh;
            // The fill colour depends on selection. Outlines at offset 11 sit above the fill at
            // 10.
            Set(mData.IsSelected ? 0xFFC8C8FF : 0xFFF6F6FA, 10);
            Lux.FillMesh(mesh, false);
            Set(0xFF000000, 11);
            var dwg = mData.ShowUnflipped ? mData.DwgUnflipped : mData.Dwg;
            foreach (var e2pline in dwg.E2Plines) Lux.DrawPline(e2pline.Pline);
            if (mData.IsSelected)
            {
                var p = dwg.Bound.Center;
                // The label is the file name without folder or extension, placed at the drawing
                // bound centre in part coordinates.
                Lux.DrawBillboardText(Path.GetFileNameWithoutExtension(mData.File), Geo.P3(p.X, p.Y, 0), 14);
            }
            if (mData.Page == KB40Pallet.Data.EPage.Head)
            {
                Set(0xFF0000FF, 200);
                // On the head page, a marker shows the reference point rotated by the stack angle.
                Lux.DrawPointMarker(mData.RefPt.Rotate(mData.StackTheta), 16, 99999, EPointMarker2D.Circle);
            }
            Set(0xFF000000, 0);
            Lux.Layer = ELayer.Mask;

            void Set(uint color, int zLevel) { Lux.Color = BA.Clr(color); Lux.ZLevelAdd = (short)zLevel; }
        }

        public override Matrix3 GetXFM()
        {
            Point2 pos = mData.Pos;
            // On centering, Pos is ignored and the unflipped bound's left edge lands at DrawPosX -
            // XAdjust. For example, XMin 20 and XAdjust 5 give pos.X = -20 - 1100 - 5 = -1125, so
            // the edge sits at -1105.
            if (mData.Page == KB40Pallet.Data.EPage.Centering)
            {
                var dwgBound = mData.DwgUnflipped.Bound;
                pos = new Point2(
                    -dwgBound.XMin + KB40Z3AxisVM.DrawPosX - mData.XAdjust,
                    -dwgBound.YMin + mData.YShiftForZ3);
            }
            return Matrix3.Translation(pos.X, pos.Y, 0);
        }
    }
}
