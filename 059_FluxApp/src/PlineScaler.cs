/*
 * Fits the polylines' bounding box into a target box centred at (xCen, yCen), keeping aspect
 * ratio, and exposes the resulting geometry, scale and origin shift.
 */
using Flux.API.CircuitDesigns;
using Flux.UI.Designs.Render;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Flux.App
{
    internal class PlineScaler
    {
        public PlineScaler(IEnumerable<Pline> plines, double xCen, double yCen, double width, double height, bool iYMirror = true, bool iXMirror = false)
        {
            var b = plines.Bound();
            // The smaller ratio keeps the whole bound inside the box; a 10×5 bound into 100×100
            // gives min(10, 20) = 10.
            Scale = Math.Min(width / b.Width, height / b.Height);
            var iCen = b.MidPoint();
            // Scales (negative factors mirror) about the bound's centre, then moves that centre
            // onto (xCen, yCen).
            var m = Matrix2.Scaling(iCen, Scale * (iXMirror ? -1 : 1), Scale * (iYMirror ? -1 : 1))
                    * Matrix2.Translation(xCen - iCen.X, yCen - iCen.Y);
            // Records where the origin lands under the same transform.
            var p = Point2.Zero * m;
            ShiftFromOrgin = new Vector2(p.X, p.Y);
            Geometry = plines.Select(a => a.Clone().Xform(m)).ToList().ToGeometry(FillRule.EvenOdd);
        }
        public Geometry Geometry { get; private set; }
        public double Scale { get; private set; }
        public Vector2 ShiftFromOrgin { get; private set; }
    }
}
