using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
    public static partial class Dwg
    {
        /// <summary>
        /// Draws the figures of G rotated by fAng degrees about its origin and moved to ptAt.
        /// </summary>
        public static void DrawPath(this StreamGeometryContext ctx, PathGeometry G, Point ptAt, double fAng, bool iFill, bool stroke = true)
        {
            var mat = Matrix.Identity;
            mat.Rotate(fAng);
            mat.Translate(ptAt.X, ptAt.Y);
            AddFigures(ctx, G, mat, iFill, stroke);
        }

        /// <summary>
        /// The centre mark of a tool hit: a cross of half-length r turned by fAng, and the two
        /// opposite quarter discs of radius r/2 between its arms (filled when iFill).
        /// </summary>
        public static void DrawSymbol(this StreamGeometryContext ctx, Point ptAt, double fAng, double r, bool iFill = false)
        {
            var mat = Matrix.Identity;
            mat.Rotate(fAng);
            mat.Translate(ptAt.X, ptAt.Y);
            Point P(double x, double y) => mat.Transform(new Point(x, y));
            ctx.BeginFigure(P(-r, 0), false, false);
            ctx.LineTo(P(r, 0), true, false);
            ctx.BeginFigure(P(0, -r), false, false);
            ctx.LineTo(P(0, r), true, false);
            var h = r / 2;
            var size = new Size(h, h);
            foreach (var s in new[] { 1, -1 })
            {
                ctx.BeginFigure(ptAt, iFill, true);
                ctx.LineTo(P(s * h, 0), true, false);
                ctx.ArcTo(P(0, s * h), size, 0, false, SweepDirection.Counterclockwise, true, false);
            }
        }

        /// <summary>
        /// Writes the figures of g, each point put through mat, into ctx. Arcs keep their kind:
        /// their radii scale with mat and their sweep turns over when mat mirrors. A null iFill
        /// keeps each figure's own fill.
        /// </summary>
        internal static void AddFigures(StreamGeometryContext ctx, PathGeometry g, Matrix mat, bool? iFill, bool stroke)
        {
            var scale = Math.Sqrt(Math.Abs(mat.Determinant));
            var mirrored = mat.Determinant < 0;
            foreach (var fig in g.Figures)
            {
                ctx.BeginFigure(mat.Transform(fig.StartPoint), iFill ?? fig.IsFilled, fig.IsClosed);
                foreach (var seg in fig.Segments)
                {
                    switch (seg)
                    {
                        case LineSegment ls:
                            ctx.LineTo(mat.Transform(ls.Point), stroke, ls.IsSmoothJoin);
                            break;
                        case PolyLineSegment pls:
                            ctx.PolyLineTo(pls.Points.Select(mat.Transform).ToList(), stroke, pls.IsSmoothJoin);
                            break;
                        case ArcSegment arc:
                            var dir = arc.SweepDirection;
                            if (mirrored)
                                dir = dir == SweepDirection.Clockwise ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
                            ctx.ArcTo(mat.Transform(arc.Point), new Size(arc.Size.Width * scale, arc.Size.Height * scale),
                                arc.RotationAngle, arc.IsLargeArc, dir, stroke, arc.IsSmoothJoin);
                            break;
                        case BezierSegment bz:
                            ctx.BezierTo(mat.Transform(bz.Point1), mat.Transform(bz.Point2), mat.Transform(bz.Point3), stroke, bz.IsSmoothJoin);
                            break;
                        case PolyBezierSegment pbz:
                            ctx.PolyBezierTo(pbz.Points.Select(mat.Transform).ToList(), stroke, pbz.IsSmoothJoin);
                            break;
                        case QuadraticBezierSegment qb:
                            ctx.QuadraticBezierTo(mat.Transform(qb.Point1), mat.Transform(qb.Point2), stroke, qb.IsSmoothJoin);
                            break;
                        case PolyQuadraticBezierSegment pqb:
                            ctx.PolyQuadraticBezierTo(pqb.Points.Select(mat.Transform).ToList(), stroke, pqb.IsSmoothJoin);
                            break;
                    }
                }
            }
        }
    }
}
