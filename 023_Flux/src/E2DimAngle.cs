/*
 * Draws an angular dimension. The output is an arc centered on the vertex, with a radius equal to
 * the text point's distance, plus arrows at its ends, extension lines and text showing the swept
 * angle in degrees. MakeBlock orders the end angles so the arc passes the text point, measures the
 * text, and checks whether the text and arrows fit along the arc. When they do not fit, it extends
 * the arc outward. Style values come from the base class, and XForm moves the stored points so the
 * next build follows the transform.
 */
using Flux.Hula;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    using EDimTextPos = Sheaf.EDimTextPos;

    public sealed class E2DimAngle : E2Dimension
    {
        private readonly bool miFrom3P;
        private readonly bool _iExtLines = true;
        private Point2 mCen, mP1, mP2, mP1Ext, mP2Ext, mPTxt;
        private string mTxt;

        public E2DimAngle(Point2 pc, Point2 p1, Point2 p2, Point2 ptxt, string text, bool i3P = true, bool iExtLines = true)
            : base(null)
        {
            mCen = pc;
            mP1 = p1;
            mP2 = p2;
            mPTxt = ptxt;
            mTxt = text;
            miFrom3P = i3P;
            _iExtLines = iExtLines;
        }

        public E2DimAngle(Point2 pc, Point2 p1, Point2 p2, Point2 p1ext, Point2 p2ext, Point2 ptxt, string text, bool i3P = true, bool iCompleted = true)
            : base(null)
        {
            mP1 = p1;
            mP2 = p2;
            mP1Ext = p1ext;
            mP2Ext = p2ext;
            mCen = pc;
            mPTxt = ptxt;
            mTxt = text;
            miFrom3P = i3P;
            _iExtLines = iCompleted;
        }

        [UsedAttribute]
        private E2DimAngle()
        {
        }

        public override E2Dimension.EKind DimType { get { return E2Dimension.EKind.Angular; } }

        /// <summary>
        /// Builds a radial extension line at angle ang, running from radius ra toward the arc at
        /// radius rad. When ra is within Extend plus Offset of the arc, the line is only a tick of
        /// ±Extend around the arc. Otherwise it starts Offset away from ra, ends Extend past the
        /// arc, and a point entity marks ra. Example: ra 0, rad 10, Extend 1 and Offset 0.5 give a
        /// line from 0.5 to 11 and a point at the center.
        /// </summary>
        private void MakeExtensionLine(List<Entity2> ents, double ra, double rad, double ang)
        {
            var ra1 = rad;
            var d = Extend;
            var offset = Offset;

            var p = mCen.RadialMove(ra, ang);
            if (ra.EQ(ra1, d + offset))
            {
                ra = rad - d;
                ra1 = rad + d;
            }
            else
            {
                if (ra < rad)
                {
                    ra += offset;
                    ra1 += d;
                }
                else
                {
                    ra -= offset;
                    ra1 -= d;
                }

                ents.Add(new E2Point(p) { Mode = EPDMode.Point, Layer = Layer });
            }
            ents.Add(new E2Pline(Pline.MakeLine(mCen.RadialMove(ra, ang), mCen.RadialMove(ra1, ang))) { Layer = Layer });
        }

        private void MakeExtensionLine(List<Entity2> ents, Point2 p1, Point2 p2)
        {
            ents.Add(new E2Pline(Pline.MakeLine(p1, p2)) { Layer = Layer });
        }

        protected override Block2 MakeBlock()
        {
            double mArrowSize = ArrowSize;
            double mExtend = Extend;
            double mOffset = Offset;
            double mTextHeight = TxtSize;
            EDimTextPos mTextPos = TxtPos;
            // clear out the entity list
            var ents = new List<Entity2>();
            // it must cover the arc in the correct direction
            var sa = mCen.AngleTo(mP1);
            var angtxt = mCen.AngleTo(mPTxt);
            var enda = mCen.AngleTo(mP2);
            // Full turns are added so that sa < enda and sa <= angtxt, which makes the arc run
            // counterclockwise from P1 to P2.
            while(enda <= sa) {
                enda += Flux.Geo.Tol.PiTimes2;
            }
            while (angtxt < sa)
                angtxt += Flux.Geo.Tol.PiTimes2;

            // The text point lies outside that sweep, so the ends swap and the arc goes the other
            // way round. Example: P1 at 0, P2 at 90° and text at 180° give an arc from 90° to
            // 360°. The swap writes the fields, so the point properties report the swapped order
            // afterwards.
            if (angtxt > enda)
            {
                BA.Swap(ref sa, ref enda);
                BA.Swap(ref mP1, ref mP2);
                BA.Swap(ref mP1Ext, ref mP2Ext);
                while (enda <= sa)
                {
                    enda += Flux.Geo.Tol.PiTimes2;
                }
            }

            var as1 = mCen.AngleTo(mPTxt);

            // The radius is floored at 1e-6 because later angle steps divide by it.
            var rad = Math.Max(mCen.DistTo(mPTxt), 1e-6);
            if ((Flags & E2Flags.AutoTextPos) != 0) {
                as1 = (sa + enda) / 2;
            }
            if (mTxt == null)
            {
                mTxt = "";
            }
            var txts = GetTextEnts(mTxt, ((enda - sa).R2D()).ToS(AngDecimals) + "°", Point2.Zero, mTextHeight.Round(4),
                FontName, ETextAlign.MiddleCenter).ToArray();
            Text = txts.Select(e => e.Text).Aggregate((a, b) => a + "~" + b);
            if (txts.Length > 1)
            {
                var wTol = txts.Skip(1).MaxOrDefault(e => e.Width);
                txts.ForEach(e => e.XForm(Matrix2.Translation(-wTol / 2.0, 0)));
                if (mTextPos >= EDimTextPos.Over)
                {
                    var dy = txts[0].Height;
                    if (mTextPos == EDimTextPos.Under)
                        dy = -dy;
                    txts.ForEach(e => e.Pt = e.Pt.MoveY(dy));
                }
            }
            var txtsBound = new Bound2(txts.Select(e => e.Bound));
            bool driul = false, from3P1 = false, txt1 = true;
            var wText = txtsBound.Width;
            var alen = rad * (enda - sa);
            // alen is the arc length. If the text plus two arrows does not fit, the text moves
            // beyond an arc end, and if the arrows alone do not fit, driul turns them outward too.
            // Example: radius 10 and sweep 0.3 give alen 3; text width 4 with arrow size 1 needs
            // 6, so the text goes outside while the arrows, needing 2, stay inside. txt1 keeps the
            // text before the start unless the text point lies past the mid-angle.
            if (wText + 2 * mArrowSize > alen) // driulish
            {
                from3P1 = true;
                if (2 * mArrowSize > alen)
                    driul = true;
                if (mCen.AngleTo(mPTxt) > (sa + enda) / 2 + 1e-6)
                    txt1 = false;
            }

            if (_iExtLines)
            {
                if (miFrom3P)
                {
                    var p1 = mCen.RadialMove(rad, sa);
                    var p0 = mCen.RadialMove(rad, enda);
                    MakeExtensionLine(ents, p1.RadialMove(-mExtend / 2, sa), p1.RadialMove(mExtend / 2, sa));
                    MakeExtensionLine(ents, p0.RadialMove(-mExtend / 2, enda), p0.RadialMove(mExtend / 2, enda));
                }
                else
                {
                    // Each line runs along the P1Ext-to-P1 direction, from Offset past P1Ext to
                    // Extend beyond P1. It is skipped when the two points coincide.
                    var a1 = mP1Ext.AngleTo(mP1);
                    var a2 = mP2Ext.AngleTo(mP2);
                    if (!mP1Ext.EQ(mP1))
                    {
                        MakeExtensionLine(ents, mP1Ext.RadialMove(mOffset, a1), mP1.RadialMove(mExtend, a1));
                    }
                    if (!mP2Ext.EQ(mP2))
                    {
                        MakeExtensionLine(ents, mP2Ext.RadialMove(mOffset, a2), mP2.RadialMove(mExtend, a2));
                    }
                }
            }
            else
            {
                var r1 = 0.0;
                var r2 = 0.0;
                if (miFrom3P)
                {
                    r1 = mCen.DistTo(mP1);
                    r2 = mCen.DistTo(mP2);
                }
                MakeExtensionLine(ents, r1, rad, sa);
                MakeExtensionLine(ents, r2, rad, enda);
            }

            var seg = new Segment(mCen.RadialMove(rad, sa), mCen, mCen.RadialMove(rad, enda), true);
            // df is the fraction of the arc under half an arrow, capped below one half so both
            // slopes are read on the arc.
            var df = Math.Min(mArrowSize / (2 * seg.Length), 0.49);
            var slp1 = seg.GetSlopeAt(df);
            var slp0 = seg.GetSlopeAt(1 - df) + Math.PI;
            // Outward arrows read their slopes just past the ends. The arc grows at each end by
            // the arrow size plus Extend, converted to radians at this radius.
            if (driul)
            {
                slp1 = seg.GetSlopeAt(-df) + Math.PI;
                slp0 = seg.GetSlopeAt(1 + df);
                var del = (mArrowSize + mExtend) / rad;
                sa -= del;
                enda += del;
            }

            ents.Add(MakeArrow(seg.A, slp1));
            ents.Add(MakeArrow(seg.B, slp0));

            // Text outside the arc sits Offset plus half its width past the arrow tip, with one
            // arrow length more when the arrows point outward. The arc is lengthened on that side
            // so it runs under the text.
            if (from3P1)
            {
                var dac = (mOffset + wText / 2) / rad;
                if (driul)
                {
                    dac += mArrowSize / rad;
                }
                if (txt1)
                {
                    as1 = mCen.AngleTo(seg.A) - dac;
                }
                else
                {
                    as1 = mCen.AngleTo(seg.B) + dac;
                }
                var it = (mExtend * 0.5 / rad);
                if (mTextPos >= 0)
                {
                    it += wText / rad;
                }
                if (!driul)
                {
                    it += mExtend / rad;
                }
                if (txt1)
                {
                    sa -= it;
                }
                else
                {
                    enda += it;
                }
            }

            var gap = (mTextPos == EDimTextPos.Horizontal || mTextPos == EDimTextPos.BreakIn) ? -mTextHeight / 2.0
                : mTextPos == EDimTextPos.Over ? +mTextHeight / 3.0 : -mTextHeight * 4.0 / 3.0;

            var tp1 = gap;

            var bo = Pline.MakeRectangle(txtsBound.InflatedL(mOffset));
            // Text on the upper half turns so it reads along the tangent from left to right. The
            // gap sign swaps on the lower half, so a positive gap always moves the text toward its
            // own top.
            var normTa = Geo.NormalizeAngle(as1);
            var up = normTa > 0;
            var txtAng = up ? as1 - Math.PI / 2 : as1 + Math.PI / 2;
            var vsef = up ? rad + tp1 : rad - tp1;
            PtDef = mCen.RadialMove(vsef, as1);

            if (mTextPos != EDimTextPos.Horizontal)
            {
                txts.ForEach(e => e.XForm(Matrix2.Rotation(txtAng)));
            }
            txts.ForEach(e => e.XForm(Matrix2.Translation(PtDef.X, PtDef.Y)));
            PtTxtMid = mPTxt;

            var arc = Pline.MakeArc(mCen.RadialMove(rad, sa), mCen, mCen.RadialMove(rad, enda), true);
            // For text positions up to BreakIn, the arc is cut where the text box, inflated by
            // Offset, crosses it. If the box meets the arc fewer than twice, no arc entity is
            // added.
            if (mTextPos <= EDimTextPos.BreakIn)
            {
                if (mTextPos == EDimTextPos.BreakIn)
                    bo = bo.Rotate(txtAng);
                bo.Move(PtDef.X, PtDef.Y);
                var arts = bo.Segs.Select(s => s.GetIntersections(arc[0], true, false, false)).Where(s => !s.IsBlank())
                    .SelectMany(s => s).ToArray();
                if (arts.Length > 1)
                {
                    var lies = arts.Select(x => arc[0].GetLie(x)).OrderBy(x => x).ToArray();
                    ents.Add(new E2Pline(arc.Slice(0, lies[0], false, true, false)));
                    ents.Add(new E2Pline(arc.Slice(lies[1], 1, false, true, false)));
                }
            }
            else
                ents.Add(new E2Pline(arc));

            ents.AddRange(txts);
            // Every entity, arrows included, goes on the drawing's current layer.
            ents.ForEach(a => a.Layer = Dwg.CurrentLayer);
            return new Block2("", Point2.Zero, ents);
        }

        public override void XForm(Matrix2 m)
        {
            base.XForm(m);
            mCen *= m;
            mP1 *= m;
            mP2 *= m;
            mPTxt *= m;
            mP1Ext *= m;
            mP2Ext *= m;
        }

        public bool From3P => miFrom3P;

        public Point2 Cen => mCen;
        public Point2 P1 => mP1;
        public Point2 P2 => mP2;
        public Point2 P1Ext => mP1Ext;
        public Point2 P2Ext => mP2Ext;
    }
}
