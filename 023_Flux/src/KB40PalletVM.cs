/*
 * Draws the pallet: the frame, lines and bed from the shared frame drawing, a rectangle per
 * station with the selected one highlighted, and a marker at the selected part's station reference
 * point. It holds one child view model per part. These are created lazily in GetChildVM and kept
 * in step with the parts list through its Changed event, which is subscribed only while this view
 * model is shown.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class KB40PalletVM : VModel
    {
        private readonly KB40Pallet mPallet;
        private readonly List<KB40PartVM> mChildren = new List<KB40PartVM>();

        public KB40PalletVM(KB40Pallet pallet) : base(pallet) => mPallet = pallet;

        protected override void OnShow() => mPallet.Parts.Changed += OnEntsChanged;

        protected override void OnHide() => mPallet.Parts.Changed -= OnEntsChanged;

        public override void Draw() {
            Lux.Layer = ELayer.Visual;
            var dwg = KB40Pallet.FrameDwg;
            var frame = dwg.ClosedPlines.Where(a => a.Layer.Name == "Frame").Select(a => a.Pline).ToList();
            // Fills use lower z offsets than the outlines drawn over them, for example 0 under 1
            // and 2 under 3.
            Set(BA.Clr(216, 216, 220), 0);
            Lux.FillMesh(new Mesh2(frame, true), false);
            Set(Color32.Black, 1);
            frame.ForEach(Lux.DrawPline);
            var lines = dwg.E2Plines.Where(a => a.Layer.Name == "Lines").Select(a => a.Pline.Clone().Open()).ToList();
            lines.ForEach(Lux.DrawPline);
            // First throws if the frame drawing has no closed pline on the Bed layer.
            var bed = dwg.ClosedPlines.Where(a => a.Layer.Name == "Bed").Select(a => a.Pline).First();
            Set(BA.Clr(0xFFB0A090), 0);
            Lux.FillPline(bed, 0);
            Set(BA.Clr(0xFF708050), 1);
            Lux.DrawPline(bed);
            // draw stations
            for (int t = 0; t < mPallet.Stations.Length; t++) {
                var station = mPallet.Stations[t];
                // Station Position is the top-left corner. For example, position (100, 500) with
                // size (200, 300) gives X 100..300 and Y 200..500.
                var rect = Pline.MakeRectangle(station.Position.X, station.Position.Y - station.Size.Y, station.Position.X + station.Size.X, station.Position.Y);
                Set(t == mPallet.SelStation ? BA.Clr(0xFFD0D0FF) : BA.Clr(0xFFD0C0A0), 2);
                Lux.FillPline(rect, 0);
                Set(BA.Clr(0xFF908060), 3);
                Lux.DrawPline(rect);
            }
            // draw sel part ref point
            if (mPallet.SelPart.Between(0, mPallet.Parts.Count - 1)) {
                var point = mPallet.Parts[mPallet.SelPart].StnRefPoint;
                Set(Color32.DarkGreen, 200);
                Lux.DrawPointMarker(point, 16, 99999, EPointMarker2D.Circle);
            }
            Set(Color32.Black, 0);
            Lux.Layer = ELayer.Mask;

            void Set(Color32 color, int zLevel) {
                Lux.Color = color;
                Lux.ZLevelAdd = (short)zLevel;
            }
        }

        /// <summary>
        /// Returns null past the last part. Otherwise it pads the cache with nulls up to the part
        /// count, builds the part's view model on first request and returns the cached one after
        /// that.
        /// </summary>
        public override VModel? GetChildVM(int n)
        {
            if (n >= mPallet.Parts.Count) return null;
            while (mChildren.Count < mPallet.Parts.Count) mChildren.Add(null!);
            return mChildren[n] ??= new KB40PartVM(mPallet.Parts[n]);
        }

        private void OnEntsChanged(object? sender, AListEventArgs e)
        {
            switch (e.Action)
            {
                case AListAction.Add: ChildAdded(); break;
                case AListAction.Remove:
                    // The removed child is notified with this parent's Id and dropped, so later
                    // cache indices shift down to match the parts list.
                    mChildren[e.Index].Removed(Id);
                    mChildren.RemoveAt(e.Index);
                    break;
            }
        }
    }
}
