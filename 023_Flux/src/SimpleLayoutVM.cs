/*
 * Builds a view-model tree for a simple preview of a layout: the root draws the sheet, and each
 * part placement becomes a child carrying its transform. Placements that use the same drawing
 * share one drawing view model, so each drawing's outline mesh is built once. Renderers walk the
 * tree through GetChildVM and apply GetXFM on the placement nodes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class SimpleLayoutVM : VModel
    {
        public readonly Layout Lay;
        public readonly bool DarkTheme;
        readonly List<PcmtVM> mChildren;

        public SimpleLayoutVM(Layout lay, bool darkTheme) : base(null)
        {
            Lay = lay;
            DarkTheme = darkTheme;
            // Keyed by drawing, so placements of the same part reuse one DwgVM and its mesh.
            var ht = new Dictionary<Drawing2, DwgVM>();
            mChildren = new List<PcmtVM>();
            foreach (var pp in lay.PartPlacements)
            {
                if (!ht.TryGetValue(pp.OriginalTech.Dwg, out var dvm))
                {
                    ht[pp.OriginalTech.Dwg] = dvm = new DwgVM(pp.OriginalTech.Dwg, darkTheme);
                }
                mChildren.Add(new PcmtVM(pp.Xfm, dvm));
            }
        }

        public override VModel GetChildVM(int n)
        {
            // Indexes past the last placement return null, which ends the child enumeration.
            return n < mChildren.Count ? mChildren[n] : null;
        }

        public override void Draw()
        {
            var sz = Lay.SheetSize;
            Lux.Layer = ELayer.Underlay;
            Lux.Color = DarkTheme ? Color32.Gray(128) : Color32.Gray(32);
            // The sheet outline is drawn first, then the sheet area is filled on the same underlay
            // layer in a contrasting gray.
            Lux.DrawRectangle(new Bound2d(0, 0, sz.X, sz.Y));
            var pl = Pline.MakeRectangle(0, 0, sz.X, sz.Y);
            Lux.Color = DarkTheme ? Color32.Gray(64) : Color32.Gray(224);
            Lux.FillPline(pl, 0);
        }

        class DwgVM : VModel
        {
            public readonly Drawing2 Dwg;
            public readonly bool DarkTheme;
            readonly Mesh2 Mesh;

            public DwgVM(Drawing2 dwg, bool darkTheme) : base(null)
            {
                Dwg = dwg;
                DarkTheme = darkTheme;
                // The fill mesh is built once from the standard outlines in the constructor, while
                // Draw strokes the outlines again on every call.
                Mesh = new Mesh2(Dwg.E2PlinesStd.Select(a => a.Pline), true);
            }

            public override void Draw()
            {
                Lux.Layer = ELayer.Highlight;
                Lux.Color = DarkTheme ? Color32.Gray(160) : Color32.Gray(30);
                foreach (var e2p in Dwg.E2PlinesStd)
                {
                    Lux.DrawPline(e2p.Pline);
                }
                Lux.Layer = ELayer.Midground;
                Lux.Color = DarkTheme ? Color32.Gray(128) : Color32.Gray(180);
                Lux.FillMesh(Mesh, false);
            }
        }

        /// <summary>
        /// Places a shared drawing on the sheet: its only child is the drawing, and its transform
        /// is the placement matrix.
        /// </summary>
        class PcmtVM : VModel
        {
            public readonly Matrix2 Xfm;
            public readonly DwgVM DwgVM;

            public PcmtVM(Matrix2 xfm, DwgVM dvm) : base(null)
            {
                Xfm = xfm;
                DwgVM = dvm;
            }

            public override VModel GetChildVM(int n)
            {
                return n == 0 ? DwgVM : null;
            }

            public override Matrix3 GetXFM()
            {
                return Xfm.ToMatrix3();
            }
        }
    }
}
