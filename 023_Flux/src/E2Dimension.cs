/*
 * Dimension entities that draw themselves as a cached block of plain entities (lines, arrows, text
 * and point markers). The base class either resolves a named block from the drawing or asks a
 * subclass's MakeBlock to build one on first access, and Redraw drops that cache so the next Block
 * access rebuilds it. Style values come from a Settings object over the sheaf site, and each style
 * setter triggers Redraw only when the value changes. The ordinate and two-point subclasses store
 * their defining points and angle, build geometry in a frame rotated by minus that angle, then
 * rotate it back; their XForm moves those inputs so a rebuild follows the transform.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using static Flux.Sheaf;

namespace Flux {
    public class E2Dimension : Entity2, ISheafSite {
        /// <summary>
        /// Cached block. Null means the next Block access builds it; while DummyBlock is set it is
        /// only a placeholder carrying a block name.
        /// </summary>
        private Block2 mBlock;
        [AuDefault("0,0")]
        private Point2 mInsPt;
        private Point2 mPtDef;
        private Point2 mPtTxtMid;
        private string _txt;
        private Dictionary<SH, object> mSHDict;

        public E2Dimension(Block2 block) {
            mBlock = block;
        }

        protected E2Dimension() { }

        /// <summary>
        /// Creates a placeholder block holding only the name; the DummyBlock flag makes the Block
        /// getter replace it by the drawing's block of that name, so Dwg must be set before Block
        /// is read.
        /// </summary>
        public E2Dimension(string name, Point2 insPt) {
            mBlock = new Block2(name, insPt, null);
            mFlags |= E2Flags.DummyBlock;
        }

        public override Bound2 Bound => Block.Bound.Translated(mInsPt.X, mInsPt.Y);

        /// <summary>
        /// Reading Block here may build the block before the drawing is passed to its entities;
        /// Redraw then clears it for non-default kinds so it is rebuilt against the new drawing's
        /// settings.
        /// </summary>
        public override void SetDwg(Drawing2 dwg) {
            base.SetDwg(dwg);
            Block.Entities.ForEach(a => a.SetDwg(dwg));
            Redraw();
        }

        /// <summary>
        /// Scale is the length of the matrix's first row, e.g. a rotation combined with a uniform
        /// scale of 2 gives 2. Style sizes are scaled so the rebuilt block keeps its proportions;
        /// each setter also calls Redraw.
        /// </summary>
        public override void XForm(Matrix2 m) {
            mBlock?.XForm(m);
            var scale = Geo.V2(m.M11, m.M12).Length;
            ArrowSize *= scale;
            Extend *= scale;
            Offset *= scale;
            TxtSize *= scale;
        }

        public override IEnumerable<Point2> GetOuterPoints() {
            return Block.GetOuterPoints().Select(a => a.Move(mInsPt.X, mInsPt.Y));
        }

        public override double DistTo(Point2 pt) {
            return Block.DistTo(pt - (Vector2)mInsPt);
        }

        /// <summary>
        /// Cheap bound rejection first; a dimension wholly inside the rectangle counts as crossing
        /// even when no child entity touches the edge.
        /// </summary>
        public override bool Crossing(Bound2 rect) {
            if (!Bound.Intersects(rect)) {
                return false;
            }
            return rect.Contains(Bound) || Block.Entities.Any(a => a.Crossing(rect));
        }

        /// <summary>
        /// Splits the text into at most three tokens on '|' or '~'. An empty first token becomes
        /// defaultTxt, the measured value. With three tokens the second and third get '+' and '-'
        /// prefixes, so "|0.1|0.2" with default "12.50" gives "12.50|+0.1|-0.2"; with two tokens
        /// they merge, so "|0.1" gives "12.50±0.1". Tokens are rejoined with '|' for GetMTexts, and
        /// its grouped output is flattened.
        /// </summary>
        protected IEnumerable<E2Text> GetTextEnts(string txt, string defaultTxt, Point2 ptxt, double height, string font, ETextAlign align) {
            var tokens = txt.Split(new[] { '|', '~' }, 3);
            if (tokens[0] == "") {
                tokens[0] = defaultTxt;
            }
            if (tokens.Length == 3) {
                if (!string.IsNullOrEmpty(tokens[1]) && tokens[1][0] != '+') {
                    tokens[1] = "+" + tokens[1];
                }
                if (!string.IsNullOrEmpty(tokens[2]) && tokens[2][0] != '-') {
                    tokens[2] = "-" + tokens[2];
                }
            } else if (tokens.Length == 2) {
                tokens[0] += "±" + tokens[1];
                tokens = tokens.Take(1).ToArray();
            }

            txt = tokens.Where(s => s != null).Aggregate((a, b) => a + "|" + b);
            return E2Text.GetMTexts(txt, ptxt, align, height, font, false).SelectMany(e => e);
        }

        public Block2 Block {
            // Order matters: the named block is looked up once and the flag cleared; if the lookup
            // or an earlier Redraw left the field null, MakeBlock builds the block and its
            // entities are attached to the drawing.
            get {
                if ((mFlags & E2Flags.DummyBlock) != 0) {
                    mBlock = Dwg.GetBlock(mBlock.Name);
                    mFlags &= ~E2Flags.DummyBlock;
                }
                if (mBlock == null) {
                    mBlock = MakeBlock();
                    mBlock.Entities.ForEach(a => a.SetDwg(Dwg));
                }
                return mBlock;
            }
        }

        public virtual EKind DimType => EKind.Default;

        protected virtual Block2 MakeBlock() {
            throw new NotImplementedException("E2Dimension.MakeBlock must be overridden.");
        }

        /// <summary>
        /// Default snap point is the centre of the first text entity's bound; First throws if the
        /// block holds no text.
        /// </summary>
        public virtual Point2 GetClosestPoint(Point2 pt) {
            return (Point2)Block.Entities.OfType<E2Text>().First().Bound.Midpoint;
        }

        /// <summary>
        /// Triangle with its tip at pt and its base ArrowSize away along angle, half as wide as
        /// ArrowSize/6 on each side; ArrowSize 3 gives a base 3 from the tip and 1 wide.
        /// </summary>
        protected E2Solid MakeArrow(Point2 pt, double angle) {
            var pts = new Point2[3];
            pts[0] = pt;

            var sz = ArrowSize / 6;
            var pt2 = pt.RadialMove(sz * 6, angle);
            pts[1] = pt2.RadialMove(-sz, angle + Geo.cHalfPI);
            pts[2] = pt2.RadialMove(sz, angle + Geo.cHalfPI);
            return new E2Solid(pts) { Layer = Layer };
        }

        public Point2 InsPt { get => mInsPt; set => mInsPt = value; }

        public Point2 PtDef { get => mPtDef; protected set => mPtDef = value; }

        public Point2 PtTxtMid { get => mPtTxtMid; protected set => mPtTxtMid = value; }

        public string Text { get => _txt; protected set => _txt = value; }

        /// <summary>
        /// Measured lengths are divided by 25.4 when the owner's unit is Inch, so 50.8 becomes 2;
        /// otherwise unchanged, including when there is no drawing or owner.
        /// </summary>
        protected double UnitScale => Dwg?.Owner?.Info.Unit == EUnit.Inch ? 1 / 25.4 : 1;

        public override void Redraw() {
            // Only subclasses with a real kind and a drawing drop the cache; a Default-kind
            // dimension keeps its block.
            if (DimType != EKind.Default && Dwg != null) {
                mBlock = null;
            }
            base.Redraw();
        }

        public DimSettings Settings => new DimSettings(this);

        string ISheafSite.SHName => "Dimension";

        /// <summary>
        /// Falls back to the global settings site when the dimension is not in a drawing.
        /// </summary>
        ISheafSite ISheafSite.SHParent => (ISheafSite)Dwg ?? FX.Settings.Site;

        Dictionary<SH, object> ISheafSite.SHDict { get => mSHDict; set => mSHDict = value; }

        #region Settings stuffs
        /// <summary>
        /// Getters read through a fresh DimSettings; setters compare first (doubles with EQ
        /// tolerance), narrow to short or float when storing, and only then rebuild.
        /// </summary>
        public int AngDecimals { get => Settings.DimAngDecimals; set { if (value != AngDecimals) { Settings.DimAngDecimals = (short)value; Redraw(); } } }
        public double ArrowSize { get => Settings.DimArrowSize; set { if (!ArrowSize.EQ(value)) { Settings.DimArrowSize = (float)value; Redraw(); } } }
        public double Extend { get => Settings.DimExtend; set { if (!Extend.EQ(value)) { Settings.DimExtend = (float)value; Redraw(); } } }
        public string FontName { get => Settings.DimFontname; set { if (value != FontName) { Settings.DimFontname = (string)value; Redraw(); } } }
        public int LinDecimals { get => Settings.DimLinDecimals; set { if (value != LinDecimals) { Settings.DimLinDecimals = (short)value; Redraw(); } } }
        public double Offset { get => Settings.DimOffset; set { if (!Offset.EQ(value)) { Settings.DimOffset = (float)value; Redraw(); } } }
        public double TxtSize { get => Settings.DimTxtSize; set { if (!(TxtSize).EQ(value)) { Settings.DimTxtSize = (float)value; Redraw(); } } }
        public EDimTextPos TxtPos { get => Settings.DimTxtPos; set { if (value != TxtPos) { Settings.DimTxtPos = value; Redraw(); } } }
        #endregion
        public enum EKind {
            Default,
            Linear,
            Angular,
            Radial,
            Ordinate,
            Leader,
            Callout
        }
    }

    public sealed class E2DimOrd : E2Dimension {
        private Point2 mPt;
        private Point2 mPtRef;
        private Point2 mPTxt;
        private double mAngle;
        private string mTxt;
        private readonly ETextAlign _align = ETextAlign.MiddleLeft;

        /// <summary>
        /// The block starts null so MakeBlock builds it lazily.
        /// </summary>
        public E2DimOrd(Point2 pt, Point2 ptRef, Point2 pTxt, double angle, string text, ETextAlign align)
            : base((Block2)null) {
            mPt = pt;
            mPtRef = ptRef;
            mPTxt = pTxt;
            mAngle = angle;
            mTxt = text;
            _align = align;
        }

        [Used]
        E2DimOrd() { }

        public override EKind DimType => EKind.Ordinate;

        /// <summary>
        /// In the frame rotated by minus mAngle the measured value is the vertical distance between
        /// pt and ptRef: angle 0, pt (10,25), ptRef (0,5) gives 20.
        /// </summary>
        protected override Block2 MakeBlock() {
            var ents = new List<Entity2>();

            var offset = Offset;
            Matrix2 rt = Matrix2.Rotation(-mAngle);
            Point2 pt = mPt * rt, ptRef = mPtRef * rt, pTxt = mPTxt * rt;

            if (mTxt == null) {
                mTxt = "";
            }
            var val = Math.Abs(pt.Y - ptRef.Y) * UnitScale;
            var ets = GetTextEnts(mTxt, val.ToS(LinDecimals), pTxt, TxtSize.Round(3), FontName, ETextAlign.MiddleLeft).ToArray();

            // Reads the alignment as a 0-based index into three rows of three: al / 3 picks the
            // vertical shift and al % 3 the horizontal one, applied to text first laid out
            // MiddleLeft. For example al 4 gives dy 0 and dx minus half the width.
            var al = (int)_align - 1;

            var bd = new Bound2(ets.Select(e => e.Bound));
            double dy = (al / 3) switch {
                0 => -bd.Height / 2,
                1 => 0,
                2 => bd.Height / 2,
                _ => 0,
            };

            double dx = (al % 3) switch {
                0 => 0,
                1 => -bd.Width / 2,
                2 => -bd.Width,
                _ => 0,
            };

            ets.ForEach(e => e.Pt = e.Pt.Move(dx, dy));

            bd = new Bound2(ets.Select(e => e.Bound));
            // The leader ends at the left-middle of the aligned text.
            pTxt = Geo.P2(bd.XMin, bd.Midpoint.Y);

            Text = ets.Select(e => e.Text).Aggregate((a, b) => a + "~" + b);
            PtDef = Point2.Zero;
            PtTxtMid = (Point2)bd.Midpoint;

            // When the text lies left of the point, the lines move left by the first line's width
            // plus the widest tolerance line, and sign flips the offset direction.
            var left = pTxt.X < pt.X;
            var sign = left ? -1 : 1;
            if (left) {
                var wTol = 0d;
                if (ets.Length > 1) {
                    wTol = ets.Skip(1).MaxOrDefault(t => t.Width);
                }
                ets.ForEach(e => e.Pt = e.Pt.MoveX(-(ets[0].Width + wTol)));
            }
            // The leader stops offset short of the text; shifting all entities by sign * offset
            // then makes the leader reach pTxt and leaves an offset gap before the text.
            var ptM = pTxt.MoveX(-sign * offset);
            ents.Add(new E2Pline(Pline.MakeLine(pt, ptM)));
            ets.ForEach(e => ents.Add(e));
            ents.ForEach(e => e.XForm(Matrix2.Translation(sign * offset, 0)));

            // The point marker is added after that shift so it stays on pt. Every entity is then
            // rotated back and moved to the drawing's current layer, which needs Dwg set.
            ents.Add(new E2Point(pt) { Mode = EPDMode.Point, Layer = Layer });
            var m = Matrix2.Rotation(mAngle);
            ents.ForEach(e => { e.XForm(m); e.Layer = Dwg.CurrentLayer; });
            PtTxtMid = PtTxtMid.Rotate(mAngle);

            return new Block2("", Point2.Zero, ents);
        }

        public override void XForm(Matrix2 m) {
            base.XForm(m);
            mPt *= m;
            mPtRef *= m;
            mPTxt *= m;

            // For a mirror the angle is recomputed from the transformed axis and reduced by π when
            // M11 is -1: angle 0 mirrored with M11 = -1 maps the axis to (-1,0), atan2 gives π,
            // and the result is 0. Otherwise the matrix's rotation angle is added.
            if (m.IsMirror) {
                var v = Vector2.XAxis.Rotated(mAngle) * m;
                mAngle = Math.Atan2(v.Y, v.X);
                if (m.M11.EQ(-1)) {
                    mAngle -= Math.PI;
                }
            } else {
                mAngle += Math.Atan2(m.M12, m.M11);
            }
        }

        public Point2 Pt => mPt;
        public Point2 PtRef => mPtRef;
        public double Angle => mAngle;
    }

    public sealed class E2Dim2P : E2Dimension {
        private Point2 mP1;
        private Point2 mP2;
        private Point2 mPTxt;
        private double mAngle;
        private string mTxt;

        public E2Dim2P(Point2 p1, Point2 p2, Point2 pt, double angle, string text)
            : base((Block2)null) {
            // Folds the angle by π into about (-π/2, π/2], so 3π/4 becomes -π/4.
            angle = angle.NormalizeAngle();
            if (angle > Geo.cHalfPI + 1e-6) {
                angle -= Math.PI;
            }
            if (angle < -Geo.cHalfPI + 1e-6) {
                angle += Math.PI;
            }

            mP1 = p1;
            mP2 = p2;
            mPTxt = pt;
            mAngle = angle;
            mTxt = text;
        }

        [Used]
        E2Dim2P() { }

        public override EKind DimType => EKind.Linear;

        public override Point2 GetClosestPoint(Point2 pt) {
            var defaultPT = base.GetClosestPoint(pt);
            var ptTxt1 = mP1.SnapToLine(mPTxt.RadialMove(-1, mAngle), mPTxt);
            var ptTxt2 = mP2.SnapToLine(mPTxt.RadialMove(1, mAngle), mPTxt);

            // Candidates are pt snapped onto the lines through consecutive pairs of p1, the two
            // points projected onto the dimension line, and p2; the nearest one wins only when
            // closer than the text centre by more than 1e-6.
            var cand = new Point2[] { mP1, ptTxt1, ptTxt2, mP2 }.SelectPair(pt.SnapToLine).MinBy(p => p.DistTo(pt));
            if (cand.DistTo(pt) < defaultPT.DistTo(pt) - 1e-6) {
                return cand;
            }
            return defaultPT;
        }

        protected override Block2 MakeBlock() {
            var ents = new List<Entity2>();

            var sz = ArrowSize;
            var ext = Extend;
            var offset = Offset;
            var txtSz = TxtSize;
            var txtPos = TxtPos;
            // In this frame the dimension line is horizontal at ptTxt.Y and the measured value is
            // the horizontal distance between the points.
            Matrix2 rt = Matrix2.Rotation(-mAngle);
            Point2 pt1 = mP1 * rt, pt2 = mP2 * rt, ptTxt = mPTxt * rt;

            var ptTxtX = ptTxt;
            if ((Flags & E2Flags.AutoTextPos) != 0) {
                ptTxtX = ptTxtX.WithX((pt1.X + pt2.X) / 2);
            }

            var showP1 = true;
            var showP2 = true;

            // Extension lines start offset from the point towards the dimension line and end ext
            // past it: pt1.Y 0, line at 10, offset 1, ext 2 gives 1 to 12. A point closer than
            // offset gets only a stub starting ext on the near side, and its marker is hidden.
            var sign = Geo.Sign(ptTxt.Y - pt1.Y);
            var ext_ = pt1.Y + sign * offset;
            var end = ptTxt.Y + sign * ext;
            if (Math.Abs(pt1.Y - ptTxt.Y) < offset) {
                ext_ = ptTxt.Y - sign * ext;
                showP1 = false;
            }
            ents.Add(new E2Pline(new Pline(Geo.P2(pt1.X, ext_, pt1.X, end))));
            sign = Geo.Sign(ptTxt.Y - pt2.Y);
            ext_ = pt2.Y + sign * offset;
            end = ptTxt.Y + sign * ext;
            if (Math.Abs(pt2.Y - ptTxt.Y) < offset) {
                ext_ = ptTxt.Y - sign * ext;
                showP2 = false;
            }
            ents.Add(new E2Pline(new Pline(Geo.P2(pt2.X, ext_, pt2.X, end))));

            var start = pt1.X;
            var stop = pt2.X;
            if (start > stop) {
                BA.Swap(ref start, ref stop);
            }
            // Under three arrow sizes of space the arrows flip to sit outside the extension lines,
            // pointing inwards.
            var narrow = stop - start < (3 * sz) - 1e-6;
            ents.Add(MakeArrow(new Point2(start, ptTxt.Y), narrow ? Math.PI : 0));
            ents.Add(MakeArrow(new Point2(stop, ptTxt.Y), narrow ? 0 : Math.PI));

            // Horizontal and BreakIn centre the text height on the line; Over lifts it a third of
            // the text size above; Under drops it by 4/3 of the size.
            Point2 pTxt = txtPos switch {
                EDimTextPos.Horizontal or EDimTextPos.BreakIn => ptTxtX.WithY(ptTxt.Y - txtSz / 2),
                EDimTextPos.Over => ptTxtX.WithY((ptTxt.Y + txtSz / 3).Round(4)),
                EDimTextPos.Under => ptTxtX.WithY((ptTxt.Y - 4 * txtSz / 3).Round(4)),
                _ => ptTxtX,
            };

            if (mTxt == null) {
                mTxt = "";
            }
            var ets = GetTextEnts(mTxt, (Math.Abs(pt1.X - pt2.X) * UnitScale).ToS(LinDecimals), pTxt, txtSz.Round(4), FontName, ETextAlign.Centered).ToArray();
            Text = ets.Select(e => e.Text).Aggregate((a, b) => $"{a}~{b}");

            var bdFirst = ets[0];
            var wTol = 0d;
            if (ets.Length > 1) {
                wTol = ets.Skip(1).MaxOrDefault(e => e.Width);
            }
            // Relies on Over and Under following the other positions in the enum; with more than
            // two text lines the block is shifted by the first line's height.
            if (ets.Length > 2 && txtPos >= EDimTextPos.Over) {
                double dy = bdFirst.Height;
                if (txtPos == EDimTextPos.Under) {
                    dy = -1 * dy;
                }
                ets.ForEach(e => e.Pt = e.Pt.MoveY(dy));
            }

            // Text goes outside when the span cannot hold three arrows plus the first line and
            // widest tolerance line.
            var narrowTxt = stop - start < (3 * sz) + bdFirst.Width + wTol - 1e-6;

            bool left = false;
            if (narrowTxt) {
                var bd = new Bound2(ets.Select(e => e.Bound));
                // The text goes to the side of ptTxt, past the extension by ext plus half its
                // width (plus an arrow when narrow). The line then stops just short of it for
                // Horizontal/BreakIn or runs under it for Over/Under; bd was measured before the
                // move, hence +dx.
                if (ptTxt.X > ((start + stop) / 2) - 1e-6) {
                    var dx = stop + ext + bdFirst.Width / 2 + (narrow ? sz : 0) - bdFirst.Pt.X;
                    ets.ForEach(e => e.Pt = e.Pt.MoveX(dx));

                    stop = txtPos switch {
                        EDimTextPos.Horizontal or EDimTextPos.BreakIn => bd.XMin + dx - Math.Min(ext, offset),
                        EDimTextPos.Over or EDimTextPos.Under => bd.XMax + dx,
                        _ => stop,
                    };
                } else {
                    var dx = start - ext - bdFirst.Width / 2 - (narrow ? sz : 0) - bdFirst.Pt.X;
                    ets.ForEach(e => e.Pt = e.Pt.MoveX(dx));
                    left = true;
                    start = txtPos switch {
                        EDimTextPos.Horizontal or EDimTextPos.BreakIn => bd.XMax + dx + Math.Min(ext, offset),
                        EDimTextPos.Over or EDimTextPos.Under => bd.XMin + dx,
                        _ => start,
                    };
                }
            } else {
                // Centres the main value and tolerance column together.
                ets.ForEach(e => e.Pt = e.Pt.MoveX(-wTol / 2));
            }

            // Outside arrows need line beyond them on the side away from the text.
            if (narrow) {
                if (left) {
                    stop += sz + ext;
                } else {
                    start -= sz + ext;
                }
            }

            var bd2 = new Bound2(ets.Select(e => e.Bound));
            PtDef = Geo.P2(start, ptTxt.Y);
            PtTxtMid = ((Point2)bd2.Midpoint).SnapToLine(Geo.P2(start, ptTxt.Y), Geo.P2(stop, ptTxt.Y));

            // BreakIn cuts the line around the text bound inflated by offset. Horizontal text
            // inside the span is cut after the final rotation below, once the text is upright.
            if (txtPos == EDimTextPos.BreakIn && !narrowTxt) {
                var tb = bd2.InflatedL(offset);
                var pts = tb.GetIntersections(new Segment(Geo.P2(start, ptTxt.Y), Geo.P2(stop, ptTxt.Y)), false).OrderBy(p => p.X).ToArray();
                if (pts.Length > 1) {
                    ents.Add(new E2Pline(new Pline(Geo.P2(start, ptTxt.Y, pts[0].X, ptTxt.Y))));
                    ents.Add(new E2Pline(new Pline(Geo.P2(pts[1].X, ptTxt.Y, stop, ptTxt.Y))));
                }
            } else if (txtPos != EDimTextPos.Horizontal || narrowTxt) {
                ents.Add(new E2Pline(new Pline(Geo.P2(start, ptTxt.Y, stop, ptTxt.Y))));
            }

            // Pre-rotates the text by minus mAngle about its centre, or its left edge when
            // outside, so the final rotation leaves it horizontal in the drawing.
            if (txtPos == EDimTextPos.Horizontal) {
                var cen = bd2.Center;
                if (narrowTxt) {
                    cen = cen.WithX(ets[0].Bound.XMin);
                }
                ets.ForEach(e => e.XForm(Matrix2.Rotation((Point2)cen, -mAngle)));
            }
            ents.AddRange(ets);

            if (showP1) {
                ents.Add(new E2Point(pt1) { Mode = EPDMode.Point, Layer = Layer });
            }
            if (showP2) {
                ents.Add(new E2Point(pt2) { Mode = EPDMode.Point, Layer = Layer });
            }

            Matrix2 m = Matrix2.Rotation(mAngle);
            PtDef = PtDef.Rotate(mAngle);
            PtTxtMid = PtTxtMid.Rotate(mAngle);
            ents.ForEach(a => { a.XForm(m); a.Layer = Dwg.CurrentLayer; });

            // The gap is found in drawing coordinates against the upright text's inflated bound,
            // intersections sorted by X.
            if (txtPos == EDimTextPos.Horizontal && !narrowTxt) {
                var first = Geo.P2(start, ptTxt.Y).Rotate(mAngle);
                var last = Geo.P2(stop, ptTxt.Y).Rotate(mAngle);
                var tb = new Bound2(ets.Select(e => e.Bound));
                tb = tb.InflatedL(offset);
                var pts = tb.GetIntersections(Pline.MakeLine(first, last)[0], false).OrderBy(p => p.X).ToArray();
                if (pts.Length > 1) {
                    ents.Add(new E2Pline(Pline.MakeLine(first, pts[0])) { Layer = Dwg.CurrentLayer });
                    ents.Add(new E2Pline(Pline.MakeLine(last, pts[1])) { Layer = Dwg.CurrentLayer });
                }
            }

            return new Block2("", Point2.Zero, ents);
        }

        public override void XForm(Matrix2 m) {
            base.XForm(m);
            mP1 *= m;
            mP2 *= m;
            mPTxt *= m;

            if (m.IsMirror) {
                var v = Vector2.XAxis.Rotated(mAngle) * m;
                mAngle = Math.Atan2(v.Y, v.X);
                if (m.M11.EQ(-1)) {
                    mAngle -= Math.PI;
                }
            } else {
                mAngle += Math.Atan2(m.M12, m.M11);
            }
        }

        public Point2 P1 => mP1;
        public Point2 P2 => mP2;
        public double Angle => mAngle;
    }
}
