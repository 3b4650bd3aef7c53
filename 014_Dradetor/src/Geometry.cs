/*
 * Builds the vector geometry used to draw toolpaths and punches into a WPF StreamGeometryContext.
 * Contour collects a start point, a list of Seg entries and a running length. An arc or circle
 * takes two consecutive entries: the end point, flagged Arc and possibly Circle or CCW, followed
 * by its center. DrawSeg consumes both entries and advances the shared index. Punch drawing
 * switches on the record code, and spots, lines, arcs, rectangle patterns and zig holes each draw
 * either one chosen hit or the whole punch with an outline, with points optionally passed through
 * a transform.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Dradetor.ICode;
using Point2 = Flux.API.Point2;

namespace Dradetor
{
    /// <summary>
    /// For vector tracing. One contour per Profile pass.
    /// </summary>
    internal class Contour
    {
        /// <summary>
        /// Only the start point is stored here; segments are appended afterwards through LineTo,
        /// ArcTo or CircleTo.
        /// </summary>
        public Contour(Point2 ptStart, bool iClosed = false)
        {
            mpt = new Seg(ptStart.X, ptStart.Y);
            IsClosed = iClosed;
        }

        public Seg Pt => mpt;
        public IList<Seg> Segs => mSegs;
        public bool IsClosed { get; internal set; }

        /// <summary>
        /// Appends one plain point and counts one segment.
        /// </summary>
        public void AddSeg(Seg pt)
        {
            mSegs.Add(pt);
            mcSegs++;
        }
        /// <summary>
        /// An arc adds two entries, the end point and then its center, but counts as one segment;
        /// DrawSeg relies on the center directly following the end point.
        /// </summary>
        public void AddSeg(Seg pt, Seg ptCen, bool iCCW)
        {
            if (iCCW) pt.Flags |= ESeg.CCW;
            pt.Flags |= ESeg.Arc;
            mSegs.Add(pt);
            mSegs.Add(ptCen);
            mcSegs++;
        }

        /// <summary>
        /// Add a line to the contour, keeping a running total of the length.
        /// </summary>
        /// <param name="pt"></param>
        public void LineTo(Point2 pt, double len)
        {
            // The length is not measured here; the caller's len is added to the running total.
            AddSeg(new Seg(pt.X, pt.Y));
            Length += len;
        }

        /// Add a circle to the contour, keeping a running total of the length.
        /// <param name="pt"></param>
        public void CircleTo(Point2 pt, Point2 ptCen, bool iCCW, double len)
        {
            // A circle is an arc entry that is also flagged Circle, so DrawSeg draws it as two
            // half arcs.
            var seg = new Seg(pt.X, pt.Y) { Flags = ESeg.Circle };
            AddSeg(seg, new Seg(ptCen.X, ptCen.Y), iCCW);
            Length += len;
        }
        /// Add a arc to the contour, keeping a running total of the length.
        /// <param name="pt"></param>
        public void ArcTo(Point2 pt, Point2 ptCen, bool iCCW, double len)
        {
            AddSeg(new Seg(pt.X, pt.Y), new Seg(ptCen.X, ptCen.Y), iCCW);
            Length += len;
        }

        /// <summary>
        /// Counts AddSeg calls, so an arc counts once although it takes two entries.
        /// </summary>
        private int mcSegs;
        private Seg mpt; // starting point
        private readonly List<Seg> mSegs = new List<Seg>();
        public double Length;
    }

    /// <summary>
    /// A point with flags; for an arc entry, the next Seg in the list is the center.
    /// </summary>
    internal struct Seg
    {
        public Seg(double x, double y)
        {
            X = x;
            Y = y;
            Flags = ESeg.None;
        }
        public bool IsArc => Flags.HasFlag(ESeg.Arc);
        public bool IsCircle => Flags.HasFlag(ESeg.Circle);
        public bool CCW => Flags.HasFlag(ESeg.CCW);

        public double X, Y;
        public ESeg Flags;

        public override string ToString() => $"{X},{Y}";

        /// <summary>
        /// Results of the arithmetic operators start with no flags, since they go through the
        /// two-value constructor.
        /// </summary>
        public static Seg operator +(Seg A, Seg B) => new Seg(A.X + B.X, A.Y + B.Y);
        public static Seg operator -(Seg A, Seg B) => new Seg(A.X - B.X, A.Y - B.Y);
        public static Seg operator /(Seg A, double f) => new Seg(A.X / f, A.Y / f);
        public static Seg operator *(Seg A, double f) => new Seg(A.X * f, A.Y * f);
    }

    internal static class SimDwg
    {
        /// <summary>
        /// Multiplier on the tool radius that gives the ring spacing when a zig hole is filled with
        /// hits.
        /// </summary>
        private const double ToolSlack = .6;

        /// <summary> Point specified as if in WPF pixel coordinates (with a mirror transformation). </summary>
        public static Point ToP(this Seg pt, Transform xform)
        {
            var pp = new Point(pt.X, pt.Y);
            // A null transform leaves the coordinates unchanged.
            if (xform != null) pp = xform.Transform(pp);
            return pp;
        }

        /// <summary> The optional token requesting sweep direction. </summary>
        public static SweepDirection GetDir(this Seg seg)
            => seg.CCW ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;

        public static double DistTo(this Seg A, Seg B)
        {
            var dx = A.X - B.X;
            var dy = A.Y - B.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Draws a three-stroke marker inside a rectangle pattern: with flag 4 the strokes join
        /// into one zigzag, otherwise each stroke starts a new figure, and flag 8 runs the strokes
        /// vertically.
        /// </summary>
        public static void DrawPatIcon(this RectMacro rc, StreamGeometryContext ctx, double size, Transform xform)
        {
            Point ptAt = Geo.ToPt(rc.Pt, xform);
            var mat = Matrix.Identity;
            if (!rc.PatAngle.IsZero()) mat.RotateAt(rc.PatAngle.R2D(), ptAt.X, ptAt.Y);

            // Example: 4 columns at pitch 10 give a width of 30 and a half-width of 15; a single
            // row gives a depth of 0, so the half-depth falls back to one row pitch.
            var wide = (rc.Cols - 1) * rc.ColPitch;
            var deep = (rc.Rows - 1) * rc.RowPitch;
            var hw = Math.Abs(wide) / 2;  // half sizes
            if (hw == 0)
                hw = rc.ColPitch;
            var hd = Math.Abs(deep / 2);
            if (hd == 0)
                hd = rc.RowPitch;

            // make sure the icon fits inside the entire pattern rectangle
            size = Math.Min(size, Math.Min(hw, hd));
            // The icon is limited to the smaller half size and is skipped when it is under half a
            // unit.
            if (size < .5) return;  // don't draw tiny icons

            // The anchor moves to the pattern center and then half an icon further along the unit
            // direction of that offset.
            var offset = new Vector(wide / 2, deep / 2);   // center of the pattern rect

            ptAt += offset; offset.Normalize();
            ptAt += offset * size / 2;  // icon reference corner

            ctx.BeginFigure(mat.Transform(ptAt), false, false);

            bool vert = (rc.Flags & 8) > 0;
            bool zig = (rc.Flags & 4) > 0;
            var dim = size;
            // Each pass draws a stroke of length dim and then steps a third of the icon sideways;
            // dim flips sign so the strokes alternate direction, and no stroke follows the third
            // step.
            for (int i = 0; i < 3; i++)
            {
                if (vert)
                    ptAt.Y += dim;
                else
                    ptAt.X += dim;
                ctx.LineTo(mat.Transform(ptAt), true, true);

                if (vert)
                    ptAt.X += size / 3;
                else
                    ptAt.Y += size / 3;
                if (i < 2)
                {
                    if (zig)
                        ctx.LineTo(mat.Transform(ptAt), true, true);
                    else
                        ctx.BeginFigure(mat.Transform(ptAt), false, false);
                }
                dim = -dim;
            }
        }
        public static void DrawHitSymbol(this PTool tool, Point ptAt, double fAng, StreamGeometryContext ctx)
        {
            Dwg.DrawSymbol(ctx, ptAt, fAng, SymbolSize(tool));
        }
        /// <summary>
        /// Example: a tool 12 high gives 4, a tool with no height gives a quarter of its radius,
        /// and a null tool gives 5.
        /// </summary>
        public static double SymbolSize(this PTool tool)
            => tool == null ? 5 : (tool.Height > 0 ? tool.Height / 3 : tool.Radius / 4);

        /// <summary>
        /// Looks the tool up through the punch's Tool index into the list of tool ids.
        /// </summary>
        public static void Draw(this Punch punch, StreamGeometryContext ctx, IList<Guid> tools, ref Point ptAt,  int hit = -1, Transform xform = null)
            => Draw(punch, ctx, PTool.Get(tools[(int)punch.Tool]), ref ptAt, hit, xform);
        /// <summary>
        /// A negative hit draws the whole punch with its outline, while a hit of zero or more draws
        /// only that single hit. A null tool draws nothing and leaves ptAt as it was.
        /// </summary>
        public static void Draw(this Punch punch, StreamGeometryContext ctx, PTool tool, ref Point ptAt, int hit = -1, Transform xform = null)
        {
            if (tool == null) return;
            // ptAt is overwritten with the punch point, and on return it holds the last position
            // drawn.
            ptAt =  Geo.ToPt(punch.Pt, xform);
            var ptOrg = ptAt;
            var tAngle = punch.Angle.R2D();
            switch (punch.Code)
            {
                default: 
                    return; // nothing drawn
                
                case ICRec.ECode.Spot: // T3003
                    Dwg.Draw(tool, ptAt, tAngle, ctx, true);
                    // The hit symbol is drawn here only when the whole punch is drawn.
                    if (hit < 0) tool.DrawHitSymbol(ptAt, tAngle, ctx);
                    break;                    
                    
                case ICRec.ECode.Line: // T3004
                    LineMacro lm = punch as LineMacro;
                    var offset = new Vector(lm!.DX, lm.DY);
                    // Single hit: the hit index times the step vector gives the position, so hit 2
                    // with a step of (5,0) lands 10 to the right of the start.
                    if (hit >= 0)
                    {
                        if (hit == 0) tool.DrawHitSymbol(ptAt, tAngle, ctx);
                        ptAt += hit * offset;
                        Dwg.Draw(tool, ptAt, tAngle, ctx, true);
                        break;
                    }
                    Dwg.Draw(tool, ptAt, tAngle, ctx, true);
                    tool.DrawHitSymbol(ptAt, tAngle, ctx);
                    // For the whole line, the first and last punches are drawn and ptAt moves to
                    // the last one.
                    Dwg.Draw(tool, ptAt + (lm.PunchCount - 1) * offset, tAngle, ctx, false);
                    ptAt += (lm.PunchCount - 1) * offset;
                    // The outline's half width is half the tool height.
                    var dim = tool == null ? 5 : tool.Height/2;
                    Vector unitOff = offset;
                    unitOff.Normalize();
                    offset *= lm.PunchCount - 1;
                    // draw parallel lines along both sides of the line
                    var cross = new Vector(unitOff.Y, -unitOff.X);
                    // The two side lines are offset by dim along the perpendicular on either side
                    // and span the whole line; only the first figure is filled.
                    var temp = ptOrg + cross*dim;
                    ctx.BeginFigure(temp, true, false);
                    temp += offset;
                    ctx.LineTo(temp, true, true);
                    cross = new(-unitOff.Y, unitOff.X);
                    temp = ptOrg + cross * dim;
                    ctx.BeginFigure(temp, false, false);
                    temp += offset;
                    ctx.LineTo(temp, true, true);
                    break;
                    
                case ICRec.ECode.Circle: // T3005
                    ArcMacro am = punch as ArcMacro;
                    var first = Geo.ToPt(am!.Pt, xform);
                    var pt2 = Geo.ToPt(am.Pt2, xform);
                    var cen = Geo.ToPt(am.PtCenter, xform);
                    var step = am.AngStep.R2D();
                    // Single hit: the first punch is rotated about the center by the step angle
                    // times the hit index and drawn at angle 0.
                    if (hit >= 0)
                    {
                        Matrix rot = Matrix.Identity;
                        rot.RotateAt(step * hit, cen.X, cen.Y);
                        ptAt = rot.Transform(first);
                        Dwg.Draw(tool, ptAt, 0, ctx, true);
                        break;
                    }
                    Dwg.Draw(tool, first, tAngle, ctx, true);
                    tool.DrawHitSymbol(ptAt, tAngle, ctx);
                    Dwg.Draw(tool, pt2, tAngle, ctx, false);
                    // Unit directions from the center to the first and last punches give the start
                    // and end points of the outer and inner outline arcs, and sg is the radius the
                    // punches lie on.
                    var v1 = first - cen;
                    var v2 = pt2 - cen;
                    var sg = v1.Length;
                    v1.Normalize();
                    v2.Normalize();
                    // Example: a step of 30 with 13 punches sweeps 360 and is drawn as a full
                    // circle; 7 punches sweep 180, which stays a small arc because only sweeps
                    // above 180 set the large-arc flag.
                    var dAngle = Math.Abs(step * (am.PunchCount - 1));
                    if (dAngle.EQ(360) || dAngle > 360)
                    {
                        Dwg.DrawCircle(ctx, cen, sg + tool.Radius, false, true);
                        break;
                    }
                    // A positive step sweeps counterclockwise.
                    var sweepDir = am.AngStep >= 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
                    var iLarge = dAngle > 180.00000001;
                    var radius = sg + tool.Radius;
                    var arcStart = first + tool.Radius * v1;
                    var arcEnd = pt2 + tool.Radius * v2;
                    ctx.BeginFigure(arcStart, false, false);
                    ctx.ArcTo(arcEnd, new Size(radius, radius), dAngle, iLarge, sweepDir, true, true);
                    // The inner arc is drawn only while the punch radius exceeds the tool radius.
                    radius = sg - tool.Radius;
                    if (radius > 0)
                    {
                        arcStart = first - tool.Radius * v1;
                        arcEnd = pt2 - tool.Radius * v2;
                        ctx.BeginFigure(arcStart, false, false);
                        ctx.ArcTo(arcEnd, new Size(radius, radius), dAngle, iLarge, sweepDir, true, true);
                    }
                    ptAt = pt2;
                    break;
                    
                case ICRec.ECode.Rect: // T3006
                    RectMacro rm = punch as RectMacro;
                    // The pattern angle rotates every hole offset about the first hole.
                    var mat = Matrix.Identity;
                    var patAngle = rm.PatAngle.R2D();
                    if (!rm.PatAngle.IsZero())
                        mat.RotateAt(patAngle, ptAt.X, ptAt.Y);
                    bool fZiggin = (rm.Flags & 4) > 0;
                    bool fVertical = (rm.Flags & 8) > 0;
                    var nRows = rm.Rows;
                    var nCols = rm.Cols;
                    var pitchY = rm.RowPitch;
                    var pitchX = rm.ColPitch;
                    // A single hit, or a one-punch pattern, is drawn hole by hole; a one-punch
                    // pattern then also falls through to the whole-pattern drawing below.
                    if (hit >= 0 || rm.PunchCount == 1)
                    {
                        // In vertical mode, rows and columns and their pitches are swapped for the
                        // walk, and each offset is swapped back before it is used.
                        if (fVertical)
                        {
                            BA.Swap(ref nRows, ref nCols);
                            BA.Swap(ref pitchY, ref pitchX);
                        }
                        int row = 0;
                        int nMax = nRows;
                        int col = 0;
                        var nMayx = nCols;
                        // Example: hit 7 with 3 columns limits both loops to row 2 and column 1,
                        // so they make a single pass.
                        if (hit >= 0)
                        {
                            nMax = row = hit / nCols;
                            nMax++;
                            nMayx = (short)(col = hit % nCols);
                            nMayx++;
                        }
                        for (int j = row; j < nMax; j++)
                        {
                            for (int i = col; i < nMayx; i++)
                            {
                                int ii = i;
                                // Zig mode walks odd rows backwards, so with 3 columns, column 0
                                // of row 1 is placed at index 2.
                                if (fZiggin && ((j & 1) > 0))
                                    ii = (nCols - i - 1);
                                var ox = ii*pitchX;
                                var oy = j*pitchY;
                                if (fVertical)
                                    BA.Swap(ref ox, ref oy);
                                var p1 = ptOrg;
                                p1.Offset(ox, oy);
                                // Only the first position visited is highlighted.
                                var highlight = (j == row && i == col);
                                ptAt = mat.Transform(p1);
                                Dwg.Draw(tool, ptAt, tAngle, ctx, highlight);
                                if (j == 0 && i == 0)
                                {
                                    rm.DrawPatIcon(ctx, tool.SymbolSize() * 4, xform);
                                    tool.DrawHitSymbol(ptAt, patAngle, ctx);
                                }
                                // A single hit returns after its one hole, so no outline is drawn.
                                if (hit >= 0)
                                    return;
                            }
                        }
                    }
                    // draw the whole pattern, including the outer hole and surrounding rectangle.
                    Dwg.Draw(tool, ptOrg, tAngle, ctx, true);
                    tool.DrawHitSymbol(ptOrg, tAngle, ctx);
                    rm.DrawPatIcon(ctx, tool.SymbolSize() * 4, xform);
                    // The outline spans the pattern plus the tool size and is centered on the
                    // middle of the pattern.
                    var w = (nCols - 1) * pitchX;
                    var h = (nRows - 1) * pitchY;
                    var cp = ptOrg + new Vector(w / 2, h / 2);
                    cp = mat.Transform(cp);
                    // The tool angle is taken off the matrix before the tool size is transformed,
                    // and absolute values of the result are added to the span.
                    if (!tAngle.IsZero())
                        mat.RotateAt(-tAngle, ptOrg.X, ptOrg.Y);
                    var size = new Vector(tool.Width, tool.Height);
                    size = mat.Transform(size);
                    Dwg.DrawRectangle(ctx, cp, Math.Abs(w) + Math.Abs(size.X), Math.Abs(h) + Math.Abs(size.Y), patAngle, false, true);
                    break;
                    
                case ICRec.ECode.SHole: // T3007
                case ICRec.ECode.Path:  // T3008
                    return; // nothing drawn

                case ICRec.ECode.ZHole: // T3009
                    HoleMacro hm = punch as HoleMacro;
                    var hmCp = Geo.ToPt(hm!.PtCenter, xform);
                    // Hits are built once per hole, on the first single-hit request, and kept in
                    // the macro's Hits list, which also sets PunchCount.
                    if (hit >= 0)
                    {
                        // create Hits list, checking for mobile tooling conflicts.
                        if (hm.Hits.Count == 0)
                        {
                            // find a denser pattern if necessary, to make sure the tooling overlaps
                            // keep at least one place in the center for the tooling.
                            hm.Hits.Add(Geo.Pt2(0));
                            // ds is the room left for the tool center inside the hole, and the
                            // rings are ri apart.
                            var ds = hm.Radius - hm.ToolRad - .000001;
                            var ri = hm.ToolRad * ToolSlack;
                            var dPitch = ri * 1.5;
                            // Example: Radius 10 and ToolRad 2 give ds of nearly 8, ri 1.2, a
                            // pitch of 1.8 and 7 generations; rings fall at 3.2, 4.4, 5.6 and 6.8,
                            // then the fifth goes to 8 with pitch 0.9 and ends the loop.
                            var nGenerations = (int)(Math.Floor(ds / ri) + 1);

                            bool fHitPitch = false;
                            for (int j = 1; j < nGenerations; j++)       // for each generation:
                            {
                                if (fHitPitch) break;
                                var r = hm.ToolRad + j * ri;
                                // When the next ring comes too close to ds, it is placed at Radius
                                // minus ToolRad with a denser pitch and becomes the last ring.
                                if (r + 0.30000000000000004 * ri > ds)
                                {
                                    r = hm.Radius - hm.ToolRad;
                                    if (hm.NibblePitch > 0)
                                        dPitch = hm.NibblePitch;
                                    else
                                        dPitch /= 2;     // dense as possible
                                    fHitPitch = true;
                                }

                                // The points per ring are the ring circumference divided by the
                                // pitch, rounded down.
                                var n = (int)(2 * Math.PI * r / dPitch);	// for each point around circle
                                for (int i = 0; i < n; i++)
                                    hm.Hits.Add(Geo.Pt2(r, i * 360.0 / n));
                            }
                            hm.PunchCount = hm.Hits.Count;
                        }
                        var m2 = Matrix.Identity;
                        // Hit 0 is the center; other hits are read back as an X shift of pp.X
                        // followed by a rotation of pp.Y degrees about the center.
                        if (hit > 0)
                        {
                            var pp = hm.Hits[hit];
                            m2.Translate(pp.X, 0);
                            if (pp.Y > 0)
                                m2.RotateAt(pp.Y, hmCp.X, hmCp.Y);
                        }
                        ptAt = m2.Transform(ptOrg);
                        Dwg.Draw(tool, ptAt, tAngle, ctx, true);
                        if (hit == 0) tool.DrawHitSymbol(ptAt, tAngle, ctx);
                        break;
                    }

                    Dwg.Draw(tool, ptOrg, tAngle, ctx, true);
                    tool.DrawHitSymbol(ptAt, tAngle, ctx);
                    // For the whole hole, a symbol the size of the diameter and a circle of the
                    // hole radius are drawn.
                    Dwg.DrawSymbol(ctx, ptOrg, 0, 2 * hm.Radius, true);
                    Dwg.DrawCircle(ctx, hmCp, hm.Radius, false, true);
                    break;
            }
        }
        /// <summary>
        /// Draw a contour, optionally transformed.
        /// </summary>
        public static void Draw(this Contour C, StreamGeometryContext ctx, Transform xfrom = null)
        {
            // pt tracks the current point across segments, which arc drawing needs to work out its
            // sweep angle.
            Point pt = C.Pt.ToP(xfrom);
            ctx.BeginFigure(pt, false, C.IsClosed);
            // The count is read once, and DrawSeg advances i past each arc center through its ref
            // parameter.
            int c = C.Segs.Count;
            for (int i = 0; i < c; i++)
                C.Segs.DrawSeg(ref i, ref pt, ctx, xfrom);
        }
        /// <summary> Draw one element of the contour, advancing the index past an arc's center. </summary>
        public static void DrawSeg(this IList<Seg> segs, ref int i, ref Point ptAt, StreamGeometryContext ctx, Transform xform = null)
        {
            if (segs.Count == 0) return;
            Seg pte = segs[i];
            if (!pte.IsArc)
            {
                ptAt = pte.ToP(xform);
                ctx.LineTo(ptAt, true, true);
                return;
            }
            // An arc entry must be followed by its center entry.
            var cen = segs[i+1].ToP(xform);
                
            // get the start (also current) and end of arc and the center of rotation
            Point ptEnd = pte.ToP(xform);

            // calculate unit normal vector from center towards destination
            var v = ptEnd - cen;
            double r = v.Length;
            Size radii = new Size(r, r);

            if (pte.IsCircle)
            {
                // A circle is drawn as two 180-degree arcs, through the point opposite the end and
                // then back to the end.
                var p2 = cen - v;
                ctx.ArcTo(p2, radii, 180, false, pte.GetDir(), true, true);
                ctx.ArcTo(ptEnd, radii, 180, false, pte.GetDir(), true, true);
                i++;
                return;
            }
            // The sweep is the signed angle from the current point to the end, seen from the
            // center, negated for CCW and normalized; sweeps above 180 set the large-arc flag.
            double dAngle = Vector.AngleBetween(ptAt - cen, v);
            if (pte.CCW) dAngle = -dAngle;
            dAngle = Geo.NormalizeAngle(dAngle);
            bool iLarge = dAngle > 180;
            ctx.ArcTo(ptEnd, radii, dAngle, iLarge, pte.GetDir(), true, true);
            ptAt = ptEnd;
            // Skips over the center entry.
            i++;
        }
    }

} // namespace
