/*
 * Draws a radius or diameter dimension toward the text point. MakeBlock first lays everything out
 * along the positive X axis from the center, with the arrow at the rim and the text inside or
 * outside the circle. It then rotates all entities about the center to the text point's direction.
 * Text that would read upside down is turned half a turn, and Horizontal text is counter-rotated
 * so it ends up level. An optional arc runs from the rim toward an extension point, and each build
 * sets Pt, PtDef and PtTxtMid.
 */
using Flux.Hula;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    using EDimTextPos = Sheaf.EDimTextPos;

    public sealed class E2DimRad : E2Dimension
    {
        public enum EKind : byte
        {
            Radius,
            Diameter
        }

        private readonly EKind mKind;
        private readonly bool miCenterPoint;
        private Point2 _pt;
        private Point2 mCenter;
        private double mRadius;
        /// <summary>
        /// Nil means no extension arc is drawn.
        /// </summary>
        [AuDefaultAttribute("NaN,NaN")]
        private Point2 mPExt = Point2.Nil;
        private Point2 mPTxt;
        private string mTxt;

        public E2DimRad(Point2 cen, double rad, Point2 ptxt, EKind kind, string txt, bool iCenter)
            : base(null)
        {
            mCenter = cen;
            mRadius = rad;
            mPTxt = ptxt;
            mTxt = txt;
            mKind = kind;
            miCenterPoint = iCenter;
        }

        [UsedAttribute]
        private E2DimRad()
        {
        }

        public E2DimRad(Point2 cen, double rad, Point2 ptxt, EKind kind, string txt, bool iCenter, Point2 pext)
            : base(null)
        {
            mCenter = cen;
            mRadius = rad;
            mPTxt = ptxt;
            mTxt = txt;
            mKind = kind;
            mPExt = pext;
            miCenterPoint = iCenter;
        }

        public override E2Dimension.EKind DimType => E2Dimension.EKind.Radial;

        protected override Block2 MakeBlock()
        {
            double mArrowSize = ArrowSize;
            double mExtend = Extend;
            double mOffset = Offset;
            double mTextHeight = TxtSize;
            EDimTextPos mTextPos = TxtPos;
            var ents = new List<Entity2>();
            var angle = mCenter.AngleTo(mPTxt);
            // flipText is set when the text lies on the left half, where text laid along the
            // leader would otherwise read upside down.
            var flipText = angle > Math.PI / 2.0 + 1e-6 || angle < -Math.PI / 2.0 + 1e-6;
            var heightAdj = 0.0;
            // This is the vertical shift of the text off the leader. For Over and Under the sign
            // swaps on the flipped side because that text is later turned half a turn.
            switch (mTextPos)
            {
                case EDimTextPos.Horizontal:
                case EDimTextPos.BreakIn:
                    heightAdj = -mTextHeight / 2.0;
                    break;

                case EDimTextPos.Over:
                    heightAdj = flipText ? -mTextHeight * 4.0 / 3.0 : mTextHeight / 3.0;
                    break;

                case EDimTextPos.Under:
                    heightAdj = flipText ? mTextHeight / 3.0 : -mTextHeight * 4.0 / 3.0;
                    break;
            }

            if (mTxt == null)
            {
                mTxt = "";
            }
            var isD = mKind == EKind.Diameter;
            // The label is R or D followed by the radius, doubled for a diameter and scaled by
            // UnitScale.
            var newText = (isD ? "D" : "R") + (mRadius * (isD ? 2 : 1) * UnitScale).ToS(LinDecimals);
            var txts = GetTextEnts(mTxt, newText, Point2.Zero, mTextHeight.Round(3), FontName, ETextAlign.MiddleCenter).ToArray();
            // The text parts are joined with "~"; mTxt keeps the template, so the next rebuild
            // measures again.
            Text = txts.Select(e => e.Text).Aggregate((a, b) => (a + "~" + b));
            var txtsBound = new Bound2(txts.Select(e => e.Bound));
            var txtUW = txtsBound.Width;
            var awMax = 0.0;
            if (txts.Length > 1)
                awMax = txts.Skip(1).MaxOrDefault(e => e.Width);

            ents.AddRange(txts);

            if (txts.Length > 2 && mTextPos >= EDimTextPos.Over)
            {
                var dy = txts[0].Height;
                if (flipText ^ mTextPos == EDimTextPos.Under)
                    dy = -dy;
                txts.ForEach(e => e.Pt = e.Pt.MoveY(dy));
            }

            Point2 p1, p0;
            Point2 ptTxt;
            // flip means the text point lies outside the circle. ailgn is the room needed for the
            // arrow, Extend and the text width, plus one more Extend for Horizontal.
            var flip = mCenter.DistTo(mPTxt) > mRadius + 1e-6;
            var ailgn = mArrowSize + mExtend + txtUW;
            if (mTextPos == EDimTextPos.Horizontal)
                ailgn += mExtend;

            if (!flip)
            {
                p0 = mCenter.MoveX(mRadius);
                ents.Add(MakeArrow(p0, Math.PI));

                // The leader starts at the center, or at the opposite rim with a second arrow for
                // a diameter. The text is centered halfway along the radius, or on the center for
                // a diameter.
                if (miCenterPoint)
                {
                    p1 = mCenter;
                    if (isD)
                    {
                        p1 = mCenter.MoveX(-mRadius);
                        ents.Add(MakeArrow(p1, 0));
                    }

                    ptTxt = mCenter.Move(isD ? 0 : mRadius / 2.0, heightAdj);
                }
                else
                {
                    // The text start is the text point's distance, clamped so the text, arrow and
                    // Extend still fit inside the rim. Example: radius 20, arrow 2, Extend 1 and
                    // text width 6 give ailgn 9, so a text point at 15 is clamped to 11 and the
                    // text centers at 14.
                    var ex = Math.Min(mRadius - ailgn, mCenter.DistTo(mPTxt));
                    if (mTextPos <= EDimTextPos.BreakIn)
                        p1 = mCenter.MoveX(ex + txtUW + mOffset);
                    else
                        p1 = mCenter.MoveX(ex - mExtend / 2.0);
                    ptTxt = mCenter.Move(ex + txtUW / 2.0, heightAdj);
                }
                ptTxt = ptTxt.MoveX(-awMax / 2.0);
            }
            else
            {
                if (miCenterPoint)
                {
                    p1 = mCenter;
                    if (isD)
                    {
                        p1 = mCenter.MoveX(-mRadius);
                        ents.Add(MakeArrow(p1, Math.PI));
                    }
                }
                else
                    p1 = mCenter.MoveX(mRadius);

                ents.Add(MakeArrow(mCenter.MoveX(mRadius), 0));

                // Outside the circle, the text start is pushed at least ailgn beyond the rim.
                var ex = Math.Max(mRadius + ailgn, mCenter.DistTo(mPTxt));
                if (mTextPos <= EDimTextPos.BreakIn)
                    p0 = mCenter.MoveX(ex - txtUW - mOffset);
                else
                    p0 = mCenter.MoveX(ex + mExtend / 2.0);
                ptTxt = mCenter.Move(ex - txtUW / 2.0 - awMax / 2.0, heightAdj);
            }

            txts.ForEach(e =>
            {
                e.XForm(Matrix2.Translation(ptTxt.X, ptTxt.Y));
            });
            txtsBound = new Bound2(txts.Select(e => e.Bound));

            // driul marks a centered leader with the text inside the circle. For BreakIn the line
            // is split around the inflated text box, while for Horizontal the line is drawn only
            // after the rotation.
            var driul = miCenterPoint && !flip;

            if (mTextPos == EDimTextPos.BreakIn && driul)
            {
                var bp = txtsBound.InflatedL(mOffset).GetIntersections(new Segment(p1, p0), false).OrderBy(p => p.X).ToArray();
                if (bp.Length > 1)
                {
                    ents.Add(new E2Pline(Pline.MakeLine(p1, bp[0])));
                    ents.Add(new E2Pline(Pline.MakeLine(bp[1], p0)));
                }
            }
            else if (mTextPos != EDimTextPos.Horizontal || !driul)
                ents.Add(new E2Pline(Pline.MakeLine(p1, p0)));

            // ptEnd is the extension point turned into the unrotated frame and shifted by da,
            // which is Offset as an angle. da is set to zero when the two directions compare
            // within it. ptStart sits de, which is Extend as an angle, off the leader on the same
            // side.
            if (!mPExt.IsNil)
            {
                var ptLast = mCenter.RadialMove(mRadius, angle);
                var da = mOffset / mRadius;
                var de = mExtend / mRadius;
                var side = ptLast.LeftOf(mCenter, mPExt) ? 1 : -1;
                if (Math.Abs(angle - mCenter.AngleTo(mPExt)).Sign(0, da, true) <= 0)
                    da = 0;

                var ptEnd = mPExt.Rotate(mCenter, -angle + side * da);
                var ptStart = mCenter.RadialMove(mRadius, side * de);

                ents.Add(new E2Pline(Pline.MakeArc(ptEnd, mCenter, ptStart, mCenter.LeftOf(mPExt, ptLast))) { Layer = Layer });
            }

            // Horizontal text is turned by minus the leader angle about its anchor, so the later
            // rotation leaves it level.
            if (mTextPos == EDimTextPos.Horizontal)
            {
                var cen = flip ? p0 : p1;
                if (driul)
                    cen = (Point2)txtsBound.Center;
                txts.ForEach(e => e.XForm(Matrix2.Rotation(cen, -angle)));
            }
            else if (flipText)
                txts.ForEach(e => e.XForm(Matrix2.Rotation((Point2)txtsBound.Center, Math.PI)));

            // Everything laid out along +X is now turned about the center toward the text point.
            var m = Matrix2.Rotation(mCenter, angle);
            ents.ForEach(e => e.XForm(m));

            txtsBound = new Bound2(txts.Select(e => e.Bound));
            _pt = mCenter.RadialMove(mRadius, angle);
            PtTxtMid = (Point2)txtsBound.Midpoint;
            PtDef = !isD ? mCenter : (PtDef = mCenter.RadialMove(mRadius, Math.PI + angle));
            // With the text level, a centered leader is cut around the text box in the rotated
            // frame. The order is reversed on the flipped side so each piece joins its own end.
            // Otherwise a level landing line of length Extend is added at the leader end and the
            // text moves with it. When flipped, the text first jumps across by its width plus two
            // Offsets.
            if (mTextPos == EDimTextPos.Horizontal)
            {
                if (driul)
                {
                    var pr1 = p1.Rotate(mCenter, angle);
                    var pr0 = p0.Rotate(mCenter, angle);

                    var bp = txtsBound.InflatedL(mOffset).GetIntersections(new Segment(pr1, pr0), false).OrderBy(p => p.X).ToArray();
                    if (flipText)
                        bp.ReverseInPlace();
                    if (bp.Length > 1)
                    {
                        ents.Add(new E2Pline(Pline.MakeLine(pr1, bp[0])));
                        ents.Add(new E2Pline(Pline.MakeLine(pr0, bp[1])));
                    }
                }
                else
                {
                    if (flipText)
                    {
                        var d = txtUW + 2 * mOffset;
                        if (flip)
                            d = -d;
                        txts.ForEach(e => e.Pt = e.Pt.MoveX(d));
                    }
                    var l = flipText ^ !flip;
                    var pr = (flip ? p0 : p1).Rotate(mCenter, angle);
                    var prl = l ? pr.MoveX(-mExtend) : pr.MoveX(mExtend);
                    ents.Add(new E2Pline(Pline.MakeLine(pr, prl)));
                    txts.ForEach(e => e.Pt = e.Pt.MoveX(prl.X - pr.X));
                }
            }

            ents.ForEach(e => e.Layer = Dwg.CurrentLayer);
            return new Block2("", Point2.Zero, ents);
        }

        public override void XForm(Matrix2 m)
        {
            base.XForm(m);

            mPExt *= m;
            mCenter *= m;
            mPTxt *= m;

            // The radius scales by the length of the matrix's transformed x axis.
            mRadius *= Geo.V2(m.M11, m.M12).Length;
        }

        public EKind RadKind => mKind;
        public bool CenterPoint => miCenterPoint;
        public Point2 Pt => _pt;
    }
}
