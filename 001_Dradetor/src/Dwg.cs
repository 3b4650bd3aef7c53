/*
 * Turns part, layout, remnant and punch tool data into WPF geometry. Part and tool shape bytes are
 * read through MMF, optionally wrapped in LegoDecode, while a punch tool without usable shape data
 * is traced by Draw. Draw switches on the tool shape and hands off to one StreamGeometryContext
 * helper per shape. Most helpers build their outline around the origin, rotate each point by an
 * angle in degrees, add the insert point, and emit figures into the caller's context; the caller
 * opens that context and disposes or freezes the result. Tool geometry is cached on each tool's
 * _Geom field, and a layout drawing that throws IOException is deleted and loaded once more.
 */
using Flux.API;
using Dradetor;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Geo = Dradetor.Geo;

namespace Dradetor
{
    public static partial class Dwg
    {
        // These method load part description from embedded mmf.
        public static IList<Geometry> GetPartGeometry(Stream stmMMF)
        {
            // A null stream gives null, the same result as a failed load below, so callers cannot
            // tell the two cases apart.
            if (stmMMF == null)
                return null;
            try
            {
                // Collects figures that MMF.LoadPart adds while reading the part; they go into a
                // separate geometry with a Nonzero fill rule instead of into pg.
                List<PathFigure> netCameos = new List<PathFigure>();
                PathGeometry pg = MMF.LoadPart(stmMMF, netCameos);
                // The part outline is always the first entry; a second entry is added only when
                // net cameo figures were found, so callers get one or two geometries.
                List<Geometry> geometry = new List<Geometry>() { pg };
                if (!netCameos.IsBlank())
                    geometry.Add(new PathGeometry(netCameos) {FillRule = FillRule.Nonzero});
                return geometry;
            }
            catch (Exception)
            {
                // Any exception from reading or parsing, not only IOException, is swallowed and
                // reported as null.
                return null;
            }
        }

        /// <summary>
        /// Get geometry from generated drawing. An unreadable drawing is deleted and loaded again.
        /// </summary>
        public static IList<Tuple<string, Geometry>> GetLayoutGeometry(Layout L)
        {
            // At most two attempts: the first passes true to MMF.LoadLayout and the second passes
            // false; only an IOException leads to the second attempt, and any other exception
            // leaves the method.
            for (int iTry = 1; iTry <= 2; iTry++)
            {
                // The path is fetched again on each attempt, after a failed file may have been
                // deleted below.
                string file = L.GetFile();
                try
                {
                    return MMF.LoadLayout(file, iTry == 1);
                }
                catch (IOException) // Can not read / parse drawing 
                {
                    // Only an existing path is deleted; the loop then tries once more with the
                    // flag false.
                    if (file.IsFile())
                        file.DeletePath(); // Remove unreadable drawing
                    continue;
                }
            }
            // Reached only when both attempts threw IOException.
            return null; // Can not load layout
        }
        /// <summary>
        /// Loads a drawing by path with the flag false, with no retry and no deletion, so an
        /// IOException reaches the caller.
        /// </summary>
        public static IList<Tuple<string, Geometry>> GetLayoutGeometry(string file)
            => MMF.LoadLayout(file, false);

        /// <summary>
        /// Asks MMF whether a cache entry exists for the layout's file; the cached value itself is
        /// discarded.
        /// </summary>
        public static bool IsDrawingCached(this Layout L)
            => MMF.GetDrawingCache(L.GetFile(), out _);

        /// <summary>
        /// Builds a filled, unrotated rectangle for the remnant's bound; a non-zero margin first
        /// passes the bound through InflatedL with the margin negated, while margin 0 uses the
        /// bound unchanged.
        /// </summary>
        public static Geometry GetGeometry(RemnantData remnant, int margin = 1)
        {
            StreamGeometry G = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (StreamGeometryContext ctx = G.Open())
            {
                Bound2 b = remnant.Bound;
                if (margin != 0)
                    b = b.InflatedL(-margin);
                DrawRectangle(ctx, b, 0, true);
            }
            return G;
        }

        /// <summary>
        /// Returns the cached geometry if present; otherwise the library named by bt.Library must
        /// be available through BToolLibrary.Get before the tool is found by UID and its shape
        /// converted. Null results are not cached, so a later call looks again.
        /// </summary>
        public static Geometry GetGeometry(this BTool bt)
        {
            if (bt._Geom != null)
                return bt._Geom;
            if (BToolLibrary.Get(bt.Library, false) == null) 
                return null;
            Flux.API.BTool Q = BToolLibrary.FindTool(bt.UID);
            if (Q == null)
                return null;

            bt._Geom = Q.Shape.ToGeometry();
            return bt._Geom;
        }

        /// <summary>
        /// Resolves and caches a punch tool's outline in three steps: the cached _Geom, then stored
        /// shape data through LoadShapeGeometry, then an outline traced by Draw.
        /// </summary>
        public static Geometry GetGeometry(this PTool tool)
        {
            if (tool._Geom != null)
                return tool._Geom;

            if (tool.ShapeData != null)
            {
                // A null result leaves _Geom null and falls through to the traced outline below.
                tool._Geom = LoadShapeGeometry(tool.ShapeData, tool.ShapeFmt);
                if (tool._Geom != null)
                    return tool._Geom;
            }

            // The fallback outline is traced at default(Point), which is (0,0), with angle 0, so
            // the shape is built around the origin and filled.
            StreamGeometry geom = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (StreamGeometryContext ctx = geom.Open())
                Draw(tool, default, 0, ctx, true);
            // Freezing makes the cached geometry read-only, so the same instance can be handed to
            // every caller and used across threads.
            geom.Freeze();
            tool._Geom = geom;
            return geom;
        }

        /// <summary>
        /// Decodes stored tool shape bytes; only the MCAMMMF format is handled, and null data or
        /// any other format returns null.
        /// </summary>
        public static Geometry LoadShapeGeometry(byte[] data, PTool.EShapeData format)
        {
            if (data.IsNull())
                return null;
            if (format == PTool.EShapeData.MCAMMMF)
            {
                Stream stm = new MemoryStream(data, 0, data.Length);
                try
                {
                    stm.Position = 0;
                    // When the first byte is 0x01 the stream is wrapped in LegoDecode, which then
                    // starts reading after that marker byte.
                    if (stm.ReadByte() == 0x01)
                        stm = new LegoDecode(stm);
                    return MMF.LoadPart(stm, null);
                }
                finally
                {
                    // The finally closes whichever stream stm refers to at that point, including
                    // the LegoDecode wrapper, even when LoadPart throws.
                    stm.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// Traces one punch tool at pt, rotated by ang degrees, into ctx, choosing the helper by
        /// tool.Shape; a null tool or a shape with no case adds nothing. The Params indices differ
        /// per shape and must match what each helper reads.
        /// </summary>
        public static void Draw(this PTool tool, Point pt, double ang, StreamGeometryContext ctx, bool iFill)
        {
            if (tool == null)
                return;
            switch (tool.Shape)
            {
                case PTool.EShape.CI:
                    // A circle needs no angle, so only the centre and Radius are passed.
                    DrawCircle(ctx, pt, tool.Radius, iFill);
                    break;
                case PTool.EShape.OB:
                    // The obround helper takes iFill before the angle, the reverse of the order
                    // its neighbours use.
                    DrawObround(ctx, pt, tool.Width, tool.Height, iFill, ang);
                    break;
                case PTool.EShape.RE:
                    DrawRectangle(ctx, pt, tool.Width, tool.Height, ang, iFill);
                    break;
                case PTool.EShape.SQ:
                    // A square is drawn as a rectangle with Width used for both sides.
                    DrawRectangle(ctx, pt, tool.Width, tool.Width, ang, iFill);
                    break;
                case PTool.EShape.RRE:
                    DrawRoundedRectangle(ctx, pt, tool.Params[0], tool.Params[1], tool.Params[2], ang, iFill);
                    break;
                case PTool.EShape.SP:
                    {
                        // Only a PathGeometry is drawn as a path; null or any other geometry type
                        // falls back to a circle of radius 2.5.
                        PathGeometry G = tool.GetGeometry() as PathGeometry;
                        if (G != null)
                            DrawPath(ctx, G, pt, ang, iFill, true);
                        else
                            DrawCircle(ctx, pt, 2.5, iFill);

                        // The marker size is a third of the smaller bound dimension but at least
                        // 0.5; bounds of 6 by 12 give 2.
                        double r = G == null ? 0.5  // For RC types
                            : Math.Max(0.5, Math.Min(G.Bounds.Width, G.Bounds.Height) / 3);
                        DrawSymbol(ctx, pt, ang, r, true);
                    }
                    break;
                case PTool.EShape.DJ:
                    DrawDiajoint(ctx, pt, tool.Width, tool.Height, tool.Params[2], ang, iFill);
                    break;
                case PTool.EShape.ROS:
                    // The countersink consists only of concentric circles, so no angle is passed.
                    DrawCountersink(ctx, pt, tool.Params[0], tool.Params[1], iFill);
                    break;
                case PTool.EShape.DD:
                    DrawDoubleD(ctx, pt, tool.Params[0], tool.Params[1], ang, iFill);
                    break;
                case PTool.EShape.SD:
                    DrawSingleD(ctx, pt, tool.Params[0], tool.Params[1], ang, iFill);
                    break;
                case PTool.EShape.LOU:
                    DrawLouver(ctx, pt, tool.Params[0], tool.Params[1], tool.Params[2], ang, iFill);
                    break;
                case PTool.EShape.CRE:
                    DrawChamferRectangle(ctx, pt, tool.Params[0], tool.Params[1], tool.Params[2], ang, iFill);
                    break;
                case PTool.EShape.CPU:
                    // Paired up and down variants share one helper, which receives tool.Shape to
                    // pick the direction of its inner marks.
                    DrawCenterPunch(ctx, pt, tool.Params[0], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.CPD:
                    DrawCenterPunch(ctx, pt, tool.Params[0], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.EMD:
                    DrawEmboss(ctx, pt, tool.Params[0], tool.Params[1], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.EMU:
                    DrawEmboss(ctx, pt, tool.Params[0], tool.Params[1], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.TPD:
                    DrawTapping(ctx, pt, tool.Params[0], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.TPU:
                    DrawTapping(ctx, pt, tool.Params[0], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.BRD:
                    DrawBarring(ctx, pt, tool.Params[0], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.BRU:
                    DrawBarring(ctx, pt, tool.Params[0], ang, iFill, tool.Shape);
                    break;
                case PTool.EShape.RTR:
                    DrawRightTriangle(ctx, pt, tool.Params[0], tool.Params[1], ang, iFill);
                    break;
                case PTool.EShape.CRD:
                    // Corner radius reads four parameters: full length, full width, corner radius
                    // and the step sh.
                    DrawCornerRadius(ctx, pt, tool.Params[0], tool.Params[1], tool.Params[2], tool.Params[3], ang,
                        iFill);
                    break;
                case PTool.EShape.TR:
                    DrawTriangle(ctx, pt, tool.Params[0], tool.Params[1], ang, iFill);
                    break;
                case PTool.EShape.FR:
                    // Four radius passes Params[0] as the side of the square and Params[1] to
                    // Params[4] as the radius of each corner in drawing order.
                    DrawFourRadius(ctx, pt, tool.Params[0], tool.Params[1], tool.Params[2], tool.Params[3],
                        tool.Params[4], ang, iFill);
                    break;
                case PTool.EShape.FW:
                    DrawFourWay(ctx, pt, tool.Params[0], tool.Params[1], ang, iFill);
                    break;
                case PTool.EShape.HSD:
                    DrawHalfShear(ctx, pt, tool.Params[0], ang, tool.Shape, iFill);
                    break;
                case PTool.EShape.HSU:
                    DrawHalfShear(ctx, pt, tool.Params[0], ang, tool.Shape, iFill);
                    break;
            }
        }

        /// <summary>
        /// Draws a full circle as two 180-degree arcs between the ends of a horizontal diameter;
        /// for centre (10,10) and radius 3 the figure starts at (7,10), arcs to (13,10) and back.
        /// The rotation angle has no effect on a circular arc, and stroke false keeps the fill
        /// without an outline.
        /// </summary>
        public static void DrawCircle(this StreamGeometryContext ctx, Point ptCen, double fRad, bool iFill, bool stroke = true)
        {
            Point ptBeg = ptCen;
            ptBeg.Offset(-fRad, 0);
            ctx.BeginFigure(ptBeg, iFill, true);
            Size size = new Size(fRad, fRad);
            Point ptEnd = ptCen;
            ptEnd.Offset(fRad, 0);
            ctx.ArcTo(ptEnd, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: stroke, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: stroke, isSmoothJoin: true);
        }

        /// <summary>
        /// Takes r as a diameter. Draws the circle, then a closed band across the horizontal
        /// diameter with a height of a quarter of the diameter, on the +y side for HSU and the -y
        /// side for HSD, then the same circle again. Diameter 10 gives radius 5 and the HSU band
        /// (5,0), (5,2.5), (-5,2.5), (-5,0).
        /// </summary>
        public static void DrawHalfShear(this StreamGeometryContext ctx, Point ptAt, double r, double fAng, PTool.EShape shape, bool iFill)
        {
            r /= 2;
            if (r < 1E-06)
                return;

            Point ptBeg = ptAt;
            ptBeg.Offset(-r, 0);
            ctx.BeginFigure(ptBeg, iFill, true);
            Size size = new Size(r, r);
            Point ptEnd = ptAt;
            ptEnd.Offset(r, 0);
            ctx.ArcTo(ptEnd, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            // For a shape other than HSU or HSD the four points stay at (0,0) and the band
            // collapses onto ptAt.
            Point[] pts = new Point[4];

            switch (shape)
            {
                case PTool.EShape.HSU:
                    pts = new[]
                    {
                        Geo.Pt(r, 0),
                        Geo.Pt(r, r / 2),
                        Geo.Pt(-r, r / 2),
                        Geo.Pt(-r, 0)
                    };
                    break;
                case PTool.EShape.HSD:
                    pts = new[]
                    {
                        Geo.Pt(r, 0),
                        Geo.Pt(r, -r / 2),
                        Geo.Pt(-r, -r / 2),
                        Geo.Pt(-r, 0)
                    };
                    break;
            }

            // The rotation used by every helper here: degrees become radians, then x' = x cos - y
            // sin and y' = x sin + y cos are applied before ptAt is added, so each shape turns
            // about its own centre; at 90 degrees (5,0) maps to about (0,5).
            double r2 = fAng * Math.PI / 180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for (int i = 0; i < 4; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;

                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for(int i=1; i<4; i++)
            {
                ctx.LineTo(pts[i], true, true);
            }

            ctx.BeginFigure(ptBeg, iFill, true);
            ctx.ArcTo(ptEnd, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
        }

        /// <summary>
        /// Draws a four-armed cross whose arms have half-width r1 and reach r1 + r2 from the
        /// centre: arcs of radius r1 cap each arm end and arcs of radius r2 join neighbouring arms.
        /// With r1 2 and r2 3 the arm ends lie at ±5, and one end arc runs from (5,-2) to (5,2).
        /// </summary>
        public static void DrawFourWay(this StreamGeometryContext ctx, Point ptAt, double r1, double r2, double fAng, bool iFill)
        {
            if (r1 < 1E-06 || r2 < 1E-06)
                return;

            // Nine points with the last repeating the first, so the loop below can emit the eighth
            // arc back to the start.
            Point[] pts =
            {
                Geo.Pt(r1, -(r1 + r2)),
                Geo.Pt(r1 + r2, -r1), 
                Geo.Pt(r1 + r2, r1), 
                Geo.Pt(r1, r1 + r2), 
                Geo.Pt(-r1, r1 + r2),
                Geo.Pt(-(r1 + r2), r1),
                Geo.Pt(-(r1 + r2), -r1),
                Geo.Pt(-r1, -(r1 + r2)),
                Geo.Pt(r1, -(r1 + r2))
            };

            double r = fAng * Math.PI / 180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);

            for (int i = 0; i < 9; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;

                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for (int i = 1; i < 9; i++)
            {
                // Even i ends an arm cap of radius r1 swept clockwise; odd i ends a joining arc of
                // radius r2 swept counterclockwise.
                if (i % 2 == 0)
                    ctx.ArcTo(pts[i], new Size(r1, r1), fAng, false, SweepDirection.Clockwise, true, true);
                else
                    ctx.ArcTo(pts[i], new Size(r2, r2), fAng, false, SweepDirection.Counterclockwise, true, true);
            }
        }

        /// <summary>
        /// Draws a square of full side size with each corner rounded by its own radius, starting
        /// with r1 at (-size/2,-size/2) and going on through r2, r3 and r4. Each corner arc has its
        /// own start and end point; size 10 with r1 2 gives the first arc from (-5,-3) to (-3,-5).
        /// No size or radius check is made.
        /// </summary>
        public static void DrawFourRadius(this StreamGeometryContext ctx, Point ptAt, double size, double r1, double r2, double r3, double r4, double fAng, bool iFill)
        {
            size /= 2;
            Point[] pts =
            {
                Geo.Pt(-size, -size + r1), Geo.Pt(-size + r1, -size), Geo.Pt(size - r2, -size), 
                Geo.Pt(size, -size + r2), Geo.Pt(size, size - r3), Geo.Pt(size - r3, size),
                Geo.Pt(-size + r4, size), Geo.Pt(-size, size - r4)
            };

            double r = fAng*Math.PI/180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);

            for(int i = 0; i < 8 ; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;

                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            // Odd i ends a corner arc with that corner's radius and even i draws a straight edge;
            // closing the figure adds the last edge from pts[7] back to pts[0].
            ctx.BeginFigure(pts[0], iFill, true);
            for(int i=1; i<8; i++)
            {
                if (i % 2 == 0)
                    ctx.LineTo(pts[i], true, true);
                else
                {
                    switch (i)
                    {
                        case 1:
                            {
                                ctx.ArcTo(pts[i], new Size(r1, r1), fAng, false, SweepDirection.Counterclockwise, true,
                                    true);
                            }
                            break;
                        case 3:
                            {
                                ctx.ArcTo(pts[i], new Size(r2, r2), fAng, false, SweepDirection.Counterclockwise, true,
                                    true);
                            }
                            break;
                        case 5:
                            {
                                ctx.ArcTo(pts[i], new Size(r3, r3), fAng, false, SweepDirection.Counterclockwise, true,
                                    true);
                            }
                            break;
                        case 7:
                            {
                                ctx.ArcTo(pts[i], new Size(r4, r4), fAng, false, SweepDirection.Counterclockwise, true,
                                    true);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Draws an isosceles triangle with its centroid at ptAt: the side of length h stands at x
        /// = -b/3 and the apex lies b further along x. For h 6 and b 9 the points are (-3,-3),
        /// (-3,3) and (6,0).
        /// </summary>
        public static void DrawTriangle(this StreamGeometryContext ctx, Point ptAt, double h, double b, double fAng, bool iFill)
        {
            if (b < 1E-06 || h < 1E-06)
                return;

            Point[] pts =
            {
                Geo.Pt(-b/3, -h/2),
                Geo.Pt(-b/3, h/2),
                Geo.Pt((b*2)/3, 0)
            };

            double r = fAng * Math.PI / 180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);

            for (int i = 0; i < 3; i++)
            {
                double a = pts[i].X;
                double c = pts[i].Y;

                pts[i].X = a * cos - c * sin;
                pts[i].Y = a * sin + c * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for(int i=1; i<3; i++)
            {
                ctx.LineTo(pts[i], true, true);
            }
        }

        /// <summary>
        /// Draws a rounded rectangle whose four straight sides are each pushed out by sh between
        /// the corner arcs. l and w are the full outer sizes: for l 20, w 10, sh 1 the body spans
        /// ±9 by ±4 and the raised sides reach ±10 and ±5.
        /// </summary>
        public static void DrawCornerRadius(this StreamGeometryContext ctx, Point ptAt, double l, double w, double r, double sh, double fAng, bool iFill)
        {
            // The assignments inside these tests halve l and w and subtract sh in place; a size
            // that leaves no body returns without drawing.
            if ((l = l / 2 - sh) < 1E-06)
                return;
            if ((w = w / 2 - sh) < 1E-06)
                return;
            if (r <= 1E-06 || l <= 1E-06 || w <= 1E-06)
                return;

            // The outline goes in runs of four: step out by sh, run along the side, step back in,
            // then a corner arc; the last point repeats the first so the final arc closes the
            // loop.
            Point[] pts =
            {
                Geo.Pt(-l + r, -w),
                Geo.Pt(-l + r, -w - sh),
                Geo.Pt(l - r, -w - sh),
                Geo.Pt(l - r, -w),
                Geo.Pt(l, -w + r),
                Geo.Pt(l + sh, -w + r),
                Geo.Pt(l + sh, w - r),
                Geo.Pt(l, w - r),
                Geo.Pt(l - r, w),
                Geo.Pt(l - r, w + sh),
                Geo.Pt(-l + r, w + sh),
                Geo.Pt(-l + r, w),
                Geo.Pt(-l, w - r),
                Geo.Pt(-l - sh, w - r),
                Geo.Pt(-l - sh, -w + r),
                Geo.Pt(-l, -w + r),
                Geo.Pt(-l + r, -w)
            };

            double r2 = fAng * Math.PI / 180; 
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for(int i=0; i<17; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for(int i=1; i<17; i++)
            {
                // Steps 4, 8, 12 and 16 are the corner arcs of radius r; every other step is a
                // straight line.
                if (i % 4 == 0)
                    ctx.ArcTo(pts[i], new Size(r, r), fAng, false, SweepDirection.Counterclockwise, true, true);
                else
                    ctx.LineTo(pts[i], true, true);
            }
        }

        /// <summary>
        /// Draws a right triangle with leg b along x and leg h along y, its centroid at ptAt and
        /// the right angle at (b/3,-h/3). For b 6 and h 9 the points are (-4,-3), (2,-3) and (2,6).
        /// Zero sizes are not rejected.
        /// </summary>
        public static void DrawRightTriangle(this StreamGeometryContext ctx, Point ptAt, double b, double h, double fAng, bool iFill)
        {
            Point[] pts =
            {
                Geo.Pt(-b*2/3, -h/3),
                Geo.Pt(b/3, -h/3),
                Geo.Pt(b/3, h*2/3)
            };

            double r = fAng * Math.PI / 180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);

            for (int i = 0; i < 3; i++)
            {
                double a = pts[i].X;
                double c = pts[i].Y;

                pts[i].X = a * cos - c * sin;
                pts[i].Y = a * sin + c * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for (int i = 1; i < 3; i++)
            {
                ctx.LineTo(pts[i], true, true);
            }

        }

        /// <summary>
        /// Takes r as a diameter and draws two concentric circles of radius r/2 and r/4, joined by
        /// two strokes at 45 degrees on the -y side for BRU or the +y side for BRD. With size =
        /// radius/√2, (±size, ±size) lies on the outer circle and half of it on the inner one;
        /// diameter 10 gives size about 3.54 and strokes from radius 5 to 2.5.
        /// </summary>
        public static void DrawBarring(this StreamGeometryContext ctx, Point ptAt, double r, double fAng, bool iFill, PTool.EShape shape)
        {
            r /= 2;
            double size = r / Math.Sqrt(2);
            if (r < 1E-06)
                return;

            Point ptBeg = ptAt;
            ptBeg.Offset(-r, 0);
            ctx.BeginFigure(ptBeg, iFill, true);
            Size size1 = new Size(r, r);
            Point ptEnd = ptAt;
            ptEnd.Offset(r, 0);
            ctx.ArcTo(ptEnd, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            Point[] pts = new Point[4];

            switch (shape)
            {
                case PTool.EShape.BRU:
                    pts = new[]
                    {
                        Geo.Pt(-size,-size), Geo.Pt(-size/2, -size/2), Geo.Pt(size, -size), Geo.Pt(size/2, -size/2)
                    };
                    break;
                case PTool.EShape.BRD:
                    pts = new[]
                    {
                        Geo.Pt(-size, size), Geo.Pt(-size/2, size/2), Geo.Pt(size, size), Geo.Pt(size/2, size/2)
                    };
                    break;
            }

            double r2 = fAng * Math.PI/180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for(int i = 0; i < 4; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            // The strokes are open figures, from point 0 to 1 and then a new figure from 2 to 3,
            // so no line joins the two strokes.
            ctx.BeginFigure(pts[0], iFill, false);
            for(int i = 1; i<4; i++)
            {
                if (i == 2)
                    ctx.BeginFigure(pts[i], iFill, false);
                else
                    ctx.LineTo(pts[i], true, true);
            }

            Point ptBeg2 = ptAt;
            ptBeg2.Offset(-r / 2, 0);
            ctx.BeginFigure(ptBeg2, iFill, true);
            Size size2 = new Size(r / 2, r / 2);
            Point ptEnd2 = ptAt;
            ptEnd2.Offset(r / 2, 0);
            ctx.ArcTo(ptEnd2, size2, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg2, size2, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
        }

        /// <summary>
        /// Takes r as a diameter and draws a circle with an arrow inside: a shaft along y with
        /// half-length 0.75 of the radius and a V head at +y for TPU or at -y for TPD. The variants
        /// list their points in different orders, so the second figure starts at index 2 for TPU
        /// and at index 3 for TPD.
        /// </summary>
        public static void DrawTapping(this StreamGeometryContext ctx, Point ptAt, double r, double fAng, bool iFill, PTool.EShape shape)
        {
            r /= 2;
            double size = r * 0.75;
            if (r < 1E-06)
                return;

            Point ptBeg = ptAt;
            ptBeg.Offset(-r, 0);
            ctx.BeginFigure(ptBeg, iFill, true);
            Size size1 = new Size(r, r);
            Point ptEnd = ptAt;
            ptEnd.Offset(r, 0);
            ctx.ArcTo(ptEnd, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            Point[] pts = new Point[5];

            switch (shape)
            {
                case PTool.EShape.TPU:
                    pts = new[]
                    {
                        Geo.Pt(0,-size), Geo.Pt(0,size), Geo.Pt(-size, 0), Geo.Pt(0, size), Geo.Pt(size, 0)
                    };
                    break;
                case PTool.EShape.TPD:
                    pts = new[]
                    {
                        Geo.Pt(0,size), Geo.Pt(0, -size), Geo.Pt(-size, 0), Geo.Pt(0,-size), Geo.Pt(size, 0)
                    };
                    break;
            }

            double r2 = fAng * Math.PI / 180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for(int i= 0; i < 5; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            // For diameter 8 the radius is 4 and size 3, so the shaft runs from (0,-3) to (0,3)
            // and the head arms end at (±3,0).
            ctx.BeginFigure(pts[0], iFill, false);
            for(int i=1; i<5; i++)
            {
                if (i == 2 && shape == PTool.EShape.TPU)
                    ctx.BeginFigure(pts[i], iFill, false);
                else if (i == 3 && shape == PTool.EShape.TPD)
                    ctx.BeginFigure(pts[i], iFill, false);
                else 
                    ctx.LineTo(pts[i], true, true);
            }
        }

        /// <summary>
        /// Halves both diameters, then draws an outer and an inner circle, a cross made of the
        /// inner circle's diameters, and two strokes from the outer circle at 45 degrees to the
        /// ends of the inner horizontal diameter, on the -y side for EMU or the +y side for EMD.
        /// Nothing is drawn unless the outer diameter is strictly larger than the inner one.
        /// </summary>
        public static void DrawEmboss(this StreamGeometryContext ctx, Point ptAt, double r1, double r2, double fAng, bool iFill, PTool.EShape shape)
        {
            r1 /= 2;
            r2 /= 2;
            if (r1 < 1E-06 || r2 < 1E-06 || r1 <= r2)
                return;

            double size = r1 / Math.Sqrt(2);

            Point[] pts = new Point[6];
            switch (shape)
            {
                case PTool.EShape.EMU:
                    pts = new[]
                    {
                        Geo.Pt(0,-r2), Geo.Pt(0, r2), Geo.Pt(-size, -size), Geo.Pt(-r2, 0), Geo.Pt(r2, 0), Geo.Pt(size, -size)
                    };
                    break;
                case PTool.EShape.EMD:
                    pts = new[]
                    {
                        Geo.Pt(0, -r2), Geo.Pt(0,r2), Geo.Pt(-size,size), Geo.Pt(-r2, 0), Geo.Pt(r2, 0), Geo.Pt(size, size)
                    };
                    break;
            }

            Size size1 = new Size(r1, r1);
            Point ptBeg = ptAt;
            ptBeg.Offset(-r1, 0);
            ctx.BeginFigure(ptBeg, iFill, true);
            Point ptEnd = ptAt;
            ptEnd.Offset(r1, 0);
            ctx.ArcTo(ptEnd, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            Size size2 = new Size(r2, r2);
            Point ptBeg2 = ptAt;
            ptBeg2.Offset(-r2, 0);
            ctx.BeginFigure(ptBeg2, iFill, true);
            Point ptEnd2 = ptAt;
            ptEnd2.Offset(r2, 0);
            ctx.ArcTo(ptEnd2, size2, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg2, size2, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            double r = fAng * Math.PI/180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);

            for(int i=0; i<6; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            // Figure one is the vertical inner diameter; figure two runs from the outer circle to
            // (-r2,0), across the inner circle and out to the opposite point on the outer circle.
            // The outer circle is emitted once more afterwards.
            ctx.BeginFigure(pts[0], iFill, false);
            for(int i = 1; i<6; i++)
            {
                if (i == 2)
                    ctx.BeginFigure(pts[i], iFill, false);
                else ctx.LineTo(pts[i], true, true);
            }

            ctx.BeginFigure(ptBeg, iFill, true);
            ctx.ArcTo(ptEnd, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
        }

        /// <summary>
        /// Draws a circle with an open zigzag inside: two diagonals joined by a chord at y = -size
        /// for CPU or +size for CPD, where size = radius/√2 puts every vertex on the circle. The
        /// size check runs on the full diameter, before halving.
        /// </summary>
        public static void DrawCenterPunch(this StreamGeometryContext ctx, Point ptAt, double r, double fAng, bool iFill, PTool.EShape shape)
        {
            if (r < 1E-06)
                return;
            r /= 2;
            double size = r / Math.Sqrt(2);

            Point[] pts = new Point[4];
            switch (shape)
            {
                case PTool.EShape.CPU:
                    pts = new[]
                    {
                        Geo.Pt(-size, size), Geo.Pt(size, -size), Geo.Pt(-size, -size), Geo.Pt(size, size)
                    };
                    break;
                case PTool.EShape.CPD:
                    pts = new[]
                    {
                        Geo.Pt(size, -size), Geo.Pt(-size, size), Geo.Pt(size, size), Geo.Pt(-size, -size)
                    };
                    break;
            }

            Size size1 = new Size(r, r);
            Point ptBeg = ptAt;
            ptBeg.Offset(-r, 0);
            ctx.BeginFigure(ptBeg, iFill, true);
            Point ptEnd = ptAt;
            ptEnd.Offset(r, 0);
            ctx.ArcTo(ptEnd, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            double r2 = fAng * Math.PI/180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for(int i=0; i<4; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, false);
            for (int i = 1; i < 4; i++)
            {
                ctx.LineTo(pts[i], true, true);
            }

            ctx.BeginFigure(ptBeg, iFill, true);
            ctx.ArcTo(ptEnd, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg, size1, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
        }

        /// <summary>
        /// Draws a rectangle of full length l and width w with each corner rounded to radius r. For
        /// l 10, w 6, r 1 the straight edges run from x -4 to 4 at y ±3 and from y -2 to 2 at x ±5;
        /// odd i are corner arcs swept clockwise, and even i and the closing edge are straight.
        /// </summary>
        public static void DrawRoundedRectangle(this StreamGeometryContext ctx, Point ptAt, double l, double w, double r, double fAng, bool iFill)
        {
            if (l < 1E-06 || w < 1E-06 || r < 1E-06)
                return;
            // A radius larger than the full length or width draws nothing.
            if (l < r || w < r)
                return;

            l /= 2;
            w /= 2;
            double x = l - r;
            double y = w - r;

            Point[] pts = {
                Geo.Pt(-l, -y),
                Geo.Pt(-x, -w), 
                Geo.Pt(x, -w), 
                Geo.Pt(l, -y), 
                Geo.Pt(l, y), 
                Geo.Pt(x, w), 
                Geo.Pt(-x, w), 
                Geo.Pt(-l, y)
            };

            double r2 = fAng * Math.PI / 180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for(int i = 0; i < 8; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for(int i = 1; i < 8; i++)
            {
                if (i % 2 == 0)
                    ctx.LineTo(pts[i], true, true);
                else ctx.ArcTo(pts[i], new Size(r, r), fAng, false, SweepDirection.Clockwise, true, true);
            }
        }

        /// <summary>
        /// Uses the same eight corner points as the rounded rectangle but joins them only with
        /// straight lines, so each corner is cut by a 45-degree chamfer with legs of ch. For l 10,
        /// w 6, ch 1 the first cut runs from (-5,-2) to (-4,-3).
        /// </summary>
        public static void DrawChamferRectangle(this StreamGeometryContext ctx, Point ptAt, double l, double w, double ch, double fAng, bool iFill)
        {
            if (l < 1E-06 || w < 1E-06 || ch < 1E-06)
                return;
            if (l < ch || w < ch)
                return;

            l /= 2;
            w /= 2;
            double x = l - ch;
            double y = w - ch;

            Point[] pts = {
                Geo.Pt(-l, -y),
                Geo.Pt(-x, -w),
                Geo.Pt(x, -w),
                Geo.Pt(l, -y),
                Geo.Pt(l, y),
                Geo.Pt(x, w),
                Geo.Pt(-x, w),
                Geo.Pt(-l, y)
            };

            double r = fAng * Math.PI / 180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);

            for (int i = 0; i < 8; i++)
            {
                double x1 = pts[i].X;
                double y1 = pts[i].Y;

                pts[i].X = x1 * cos - y1 * sin;
                pts[i].Y = x1 * sin + y1 * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for (int i = 1; i < 8; i++)
                ctx.LineTo(pts[i], true, true);
        }

        /// <summary>
        /// Draws a louver profile whose base spans the full width at y = -h/2 and whose arcs of
        /// radius h rise to a flat top at +h/2. A lower second profile of height h2 on the same
        /// base is added only when h2 is strictly less than h. For w 20, h 4, h2 2 the points are
        /// (-10,-2), (-6,2), (6,2), (10,-2) and then (-10,-2), (-8,1), (8,1), (10,-2).
        /// </summary>
        public static void DrawLouver(this StreamGeometryContext ctx, Point ptAt, double w, double h, double h2, double fAng, bool iFill)
        {
            if (w < 1E-06 || h < 1E-06 || h2 < 1E-06)
                return;
            // h must stay below w/2 so the top edge keeps a positive length, because its ends at
            // ±(w/2 - h) meet at the centre when h equals w/2. h2 may not exceed h.
            if (h >= (w / 2) || h2 > h)
                return;

            // r keeps the full height before h is halved below, and both profiles use it as their
            // arc radius.
            double r = h;

            // Shared by both profiles: rotates and offsets its four points in place, then emits a
            // closed figure with arcs at indices 1 and 3 and the top line at index 2; closing the
            // figure adds the base.
            void ConnectPoints(Point[] pts)
            {
                double r2 = fAng * Math.PI / 180;
                double cos = Math.Cos(r2);
                double sin = Math.Sin(r2);

                for (int i = 0; i < 4; i++)
                {
                    double a = pts[i].X;
                    double b = pts[i].Y;

                    pts[i].X = a * cos - b * sin;
                    pts[i].Y = a * sin + b * cos;
                    pts[i].X += ptAt.X;
                    pts[i].Y += ptAt.Y;
                }

                ctx.BeginFigure(pts[0], iFill, true);
                for (int i = 1; i < 4; i++)
                {
                    if (i % 2 == 0)
                        ctx.LineTo(pts[i], true, true);
                    else
                        ctx.ArcTo(pts[i], new Size(r, r), fAng, false, SweepDirection.Counterclockwise, true, true);
                }
            }

            w /= 2;
            h /= 2;

            ConnectPoints(new[]
            {
                Geo.Pt(-w, -h),
                Geo.Pt(-w + (h*2), h),
                Geo.Pt(w - (h*2), h),
                Geo.Pt(w, -h)
            });

            if (h2 < r)
            {
                h2 /= 2;
                ConnectPoints(new[]
                {
                    Geo.Pt(-w, -h),
                    Geo.Pt(-w + (h2*2), h2),
                    Geo.Pt(w - (h2*2), h2),
                    Geo.Pt(w, -h)
                });
            }
        }

        /// <summary>
        /// Draws a circle of diameter dia with one flat at y = w/2 in local coordinates. All four
        /// points lie on the circle because h² + (w/2)² = (dia/2)²; dia 10 and w 6 give (±4, ±3).
        /// The last arc joins (h, w/2) to (-h, -w/2), which are ends of one diameter, so a single
        /// half-circle covers both remaining sides.
        /// </summary>
        public static void DrawSingleD(this StreamGeometryContext ctx, Point ptAt, double dia, double w, double fAng, bool iFill)
        {
            if (w < 1E-06 || dia < 1E-06)
                return;
            // dia must exceed w so the flat length 2h is positive.
            if (dia <= w)
                return;

            double h = Math.Sqrt(dia * dia - w * w) / 2;
            double r = w / 2;
            double d = dia / 2;

            Point[] pts =
            {
                Geo.Pt(-h, -r),
                Geo.Pt(-h, r),
                Geo.Pt(h, r),
                Geo.Pt(h, -r)
            };

            double r2 = fAng * Math.PI / 180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for(int i=0; i<4; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for(int i=1; i<4; i++)
            {
                if (i % 2 == 0)
                    ctx.LineTo(pts[i], true, true);
                else ctx.ArcTo(i == 3 ? pts[0] : pts[i], new Size(d, d), r2, false, SweepDirection.Counterclockwise, true, true);
            }

        }

        /// <summary>
        /// Uses the same four points as the single D, but each arc ends at its own point, so the
        /// shape has flats at y = ±w/2 joined by arcs of radius dia/2. The second flat is the
        /// closing edge from pts[3] to pts[0]; dia 10 and w 6 give flats from x -4 to 4.
        /// </summary>
        public static void DrawDoubleD(this StreamGeometryContext ctx, Point ptAt, double dia, double w, double fAng, bool iFill)
        {
            if (w < 1E-06 || dia < 1E-06)
                return;
            if (dia <= w)
                return;

            double h = Math.Sqrt(dia * dia - w * w) / 2;
            double r = w / 2;
            double d = dia / 2;

            Point[] pts =
            {
                Geo.Pt(-h, -r),//0
                Geo.Pt(-h, r),//1
                Geo.Pt(h, r),//2
                Geo.Pt(h, -r)//3
            };

            double r2 = fAng * Math.PI / 180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);

            for(int i = 0; i < 4; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for(int i = 1; i < 4; i++)
            {
                if (i % 2 == 0)
                    ctx.LineTo(pts[i], true, true);
                else ctx.ArcTo(pts[i], new Size(d, d), r2, false, SweepDirection.Counterclockwise, true, true);
            }

        }

        /// <summary>
        /// Draws a w by h rectangle whose two short sides are each cut by a V notch reaching in to
        /// x = ±limit, where limit = w/4 - d. For w 20, h 8, d 1 the notches run from the corners
        /// at x ±10 to apexes at (±4,0).
        /// </summary>
        public static void DrawDiajoint(this StreamGeometryContext ctx, Point ptAt, double w, double h, double d, double fAng, bool iFill)
        {
            if (w < 1E-06 || h < 1E-06)
                return;
            // The width must exceed the height.
            if (w < h + 1E-06)
                return;

            double limit = (w / 4) - d;

            Point[] pts =
            {
                Geo.Pt(-w/2, -h/2),//0
                Geo.Pt(-limit, 0),//1
                Geo.Pt(-w/2, h/2),//2
                Geo.Pt((w/2), h/2),//3
                Geo.Pt(limit, 0),//4
                Geo.Pt(w/2, -h/2)//5
            };

            double r2 = fAng * Math.PI / 180;
            double cos = Math.Cos(r2);
            double sin = Math.Sin(r2);
            for(int i = 0; i < 6; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for (int i = 1; i < 6; i++)
                ctx.LineTo(pts[i], true, true);
        }

        /// <summary>
        /// Draws an obround from a rectangle of full width w and height h: arcs join the corners at
        /// the left and right ends, and straight lines run along y = ±h/2. The arc size d is half
        /// of the already halved h.
        /// </summary>
        public static void DrawObround(this StreamGeometryContext ctx, Point ptAt, double w, double h, bool iFill, double fAng)
        {
            if (w < 1E-06 || h < 1E-06)
                return;

            w /= 2;
            h /= 2;
            Point[] pts =
            {
                Geo.Pt(-w, -h),
                Geo.Pt(-w, h),
                Geo.Pt(w, h),
                Geo.Pt(w, -h)
            };

            double r = fAng * Math.PI / 180;
            double d = h / 2;
            Size size = new Size(d, d);
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);

            for(int i = 0; i < 4; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;

                pts[i].X = a * cos - b * sin;
                pts[i].Y = a * sin + b * cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            ctx.BeginFigure(pts[0], iFill, true);
            for (int i = 1; i < 4; i++)
            {
                if (i % 2 == 0)
                    ctx.LineTo(pts[i], true, true);
                else
                    ctx.ArcTo(pts[i], size, fAng, false, SweepDirection.Counterclockwise, true, true);
            }
        }

        /// <summary>
        /// Draws three concentric circles at ptCen, of radius d2/2, d1/2 - 1 and d1/2; d1 10 and d2
        /// 6 give radii 3, 4 and 5. The result does not change under rotation, so no angle is
        /// taken.
        /// </summary>
        public static void DrawCountersink(this StreamGeometryContext ctx, Point ptCen, double d1, double d2, bool iFill)
        {
            if (d1 < 1E-06 || d2 < 1E-06)
                return;

            double r = d2 / 2;
            double r2 = d1 / 2;

            Point ptBeg1 = ptCen;
            ptBeg1.Offset(-r, 0);
            ctx.BeginFigure(ptBeg1, iFill, true);
            Size size = new Size(r, r);
            Point ptEnd1 = ptCen;
            ptEnd1.Offset(r, 0);
            ctx.ArcTo(ptEnd1, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg1, size, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            // This ring sits a fixed 1 unit inside the d1 circle, whatever the scale.
            double r3 = (r2 - 1);
            Point ptBeg2 = ptCen;
            ptBeg2.Offset(-(r3), 0);
            Size size2 = new Size(r3, r3);
            Point ptEnd2 = ptCen;
            ptEnd2.Offset(r3, 0);

            ctx.BeginFigure(ptBeg2, iFill, true);
            ctx.ArcTo(ptEnd2, size2, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg2, size2, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);

            Point ptBeg3 = ptCen;
            ptBeg3.Offset(-r2, 0);
            Size size3 = new Size(r2, r2);
            Point ptEnd3 = ptCen;
            ptEnd3.Offset(r2, 0);

            ctx.BeginFigure(ptBeg3, iFill, true);
            ctx.ArcTo(ptEnd3, size3, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(ptBeg3, size3, rotationAngle: 180, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
        }

        /// <summary>
        /// Passes the bound's centre, width and height on, so the rectangle is drawn around that
        /// centre and then rotated by fAng.
        /// </summary>
        public static void DrawRectangle(this StreamGeometryContext ctx, Bound2 bound, double fAng, bool fill, bool stroke = true)
        {
            DrawRectangle(ctx, bound.Center, bound.Width, bound.Height, fAng, fill, stroke);
        }

        /// <summary>
        /// Draws a w by h rectangle centred on ptAt and rotated by fAng degrees; w and h are full
        /// sizes, halved here into corner offsets.
        /// </summary>
        public static void DrawRectangle(this StreamGeometryContext ctx, Point ptAt, double w, double h, double fAng, bool fill
            , bool stroke = true)
        {
            w /= 2;
            h /= 2;
            Point[] pts =
            {
                Geo.Pt(-w, -h),
                Geo.Pt(-w, h),
                Geo.Pt(w, h),
                Geo.Pt(w, -h)
            };
            double r = fAng*Math.PI/180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);
            for(int i=0; i<4; i++)
            {
                double a = pts[i].X;
                double b = pts[i].Y;
                pts[i].X = a*cos - b*sin;
                pts[i].Y = a*sin + b*cos;
                pts[i].X += ptAt.X;
                pts[i].Y += ptAt.Y;
            }

            // Closed figure when stroke != fill
            ctx.BeginFigure(pts[0], fill, true);
            // Running i to 4 with i % 4 makes the last LineTo go back to pts[0], so the closing
            // edge is an explicit segment that carries the stroke flag; at i = 4 the target is
            // pts[0].
            for (int i = 1; i <= 4; i++)
                ctx.LineTo(pts[i % 4], stroke, true);
        }
    }
}
