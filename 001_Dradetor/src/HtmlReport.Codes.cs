using System.Windows.Media;

namespace Dradetor
{
    public abstract partial class HtmlReport
    {
        /// <summary>
        /// A Code 128 barcode of text, cx wide and cy high, with its top left corner at at; the bars
        /// (with their quiet zones) are stretched to the width.
        /// </summary>
        protected void DrawBarcode(string text, (float X, float Y) at, float cx, float cy)
        {
            var code = Barcode.Encode(text, cy);
            if (code.Data.Count == 0)
                return;
            // The quiet zone before the first bar is left after the last one too.
            var width = code.Data.Max(b => b.Bound.XMax) + code.Data.Min(b => b.Bound.XMin);
            var mat = Matrix.Identity;
            mat.Scale(cx / width, 1);
            mat.Translate(at.X, at.Y);
            Dev.FillColor = Color32.Black;
            Dev.StrokeWidth = 0;
            Dev.PushMatrix(mat);
            foreach (var bar in code.Data)
                Dev.DrawRectangle(new Bound2(bar.Bound));
            Dev.PopMatrix();
        }

        /// <summary>The remnants the layouts leave: per layout its title, then the size of each remnant.</summary>
        protected void DrawRemnantsInfo(IEnumerable<LytVM> lyts)
        {
            using (NewSection())
            {
                H2(Str.RemnantsTitle.XL());
                foreach (var vm in lyts)
                {
                    H3(vm.Title);
                    foreach (var r in vm.Remnants)
                        KV(Str.RemnantSize, $"{r.Bound.Width.ToUnit(-1)} × {r.Bound.Height.ToUnit(-1)}");
                }
            }
        }
    }
}
