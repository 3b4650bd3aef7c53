/*
 * Draws a callout: an arrow at the reference point aimed at the text point, then a polyline
 * through the text point that continues as a horizontal shelf, with the text set just above the
 * shelf.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public sealed class E2DimCallout : E2Dimension
    {
        private Point2 mPtRef;
        private Point2 mPt;
        private string mTxt;

        public E2DimCallout(Point2 pt, Point2 ptxt, string text) : base(null) {
            mPtRef = pt;
            mPt = ptxt;
            mTxt = text;
        }

        [UsedAttribute]
        private E2DimCallout()
        {

        }

        public override E2Dimension.EKind DimType { get { return E2Dimension.EKind.Callout; } }

        protected override Block2 MakeBlock()
        {
            var ents = new List<Entity2>
            {
                MakeArrow(mPtRef, mPtRef.AngleTo(mPt))
            };

            var txts = GetTextEnts(mTxt ?? "", "", mPt, TxtSize, FontName, ETextAlign.BaseLeft).ToArray();
            ents.AddRange(txts);

            // The joined text replaces mTxt, so later builds start from the expanded text rather
            // than the template.
            mTxt = Text = txts.Select(e => e.Text).Aggregate((a, b) => a + "~" + b);

            var left = mPt.X < mPtRef.X;

            var bounds = new Bound2(txts.Select(e => e.Bound));

            // Text goes Offset to the right of the text point, or left by Offset plus its width
            // when the text point lies left of the reference. The shelf runs Extend past the
            // text's far edge. Example: Offset 1, width 10 and Extend 2 on the right give a shelf
            // 13 long.
            var dx = Offset;
            if (left)
                dx = -Offset - bounds.Width;

            var dy = bounds.Height / 2f + TxtSize / 3.0;
            var pLenght = dx + (left ? -Extend : +bounds.Width + Extend);

            var p1 = mPt.RadialMove(pLenght, 0);
            ents.Add(new E2Pline(new Pline().AddM(new[] { mPtRef, mPt, p1 })));
            txts.ForEach(e => e.Pt = e.Pt.Move(dx, dy));

            PtDef = mPtRef;
            PtTxtMid = ((Point2)bounds.Midpoint).Move(dx, dy);

            ents.ForEach(e => e.Layer = Dwg.CurrentLayer);
            return new Block2("", Point2.Zero, ents);
        }

        public override void XForm(Matrix2 m)
        {
            base.XForm(m);
            mPtRef *= m;
            mPt *= m;
        }

        public Point2 PtRef => mPtRef;
        public Point2 Pt => mPt;
    }
}
