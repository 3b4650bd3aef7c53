using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

#region global using Ambiguities
using Brush = System.Windows.Media.Brush;
using Path = System.Windows.Shapes.Path;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
#endregion

namespace Flux;

public static class PlineExtensions
{
    public static Bound2 GetBound(this IEnumerable<Pline> plines)
    {
        Bound2 bound = Bound2.Empty;
        foreach (var pl in plines)
            bound.Union(pl.Bound);
        return bound;
    }

    public static Bound2 GetBound(this IEnumerable<Pline> plines, Matrix2 xfm)
    {
        Bound2 bound = Bound2.Empty;
        foreach (var pl in plines)
            bound.Union(pl.GetBound(xfm));
        return bound;
    }

    /// <summary>
    /// Every outline is flattened into points spaced by fDiscretize before the hull is taken, so
    /// arcs come out as polygon edges.
    /// </summary>
    public static Pline GetConvexHull(this IEnumerable<Pline> plines, double fDiscretize = 0.01)
    {
        return new Pline(Geo.GetConvexHull(plines.SelectMany(a=>a.Discretize(fDiscretize)).ToList())) { IsClosed = true };
    }


    public static Geometry ToGeometry(this Pline pline)
    {
        return new[] { pline }.ToGeometry();
    }

    /// <summary>
    /// Each pline becomes one figure that starts at its P1. The fill rule decides how overlapping
    /// closed figures combine, and the result is frozen.
    /// </summary>
    public static Geometry ToGeometry(this IList<Pline> plines, FillRule rule = FillRule.EvenOdd)
    {
        StreamGeometry sg = new StreamGeometry();
        using (StreamGeometryContext sgc = sg.Open()) // start at p1 of pline.
        {
            foreach(Pline pline in plines)
            {
                sgc.BeginFigure(pline.P1.ToPoint(), true, pline.IsClosed);
                foreach (Segment s in pline.Segs)
                {
                    Segment seg = s;
                    if (seg.IsCurved)
                    {
                        double r = seg.Center.DistTo(seg.A); // start point.
                        // IsCCW turns the positive-angle way, which WPF (its y axis downwards) calls Clockwise.
                        // When a full-circle segment starts and ends at the same point, one ArcTo
                        // cannot draw it. It is split into a half-arc to the diametrically
                        // opposite point and then a second arc back to B.
                        if (seg.IsCircle) // are there coincident start/end points but are actually a circle?
                        {
                            Vector2 v = (seg.Center - seg.A);
                            sgc.ArcTo(
                                (seg.Center + v).ToPoint(), // end point is opposite A 
                                new Size(r, r),
                                0, // rotationAngle is ignored since arc is a circle.
                                seg.IsMajorArc,
                                seg.IsCCW ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                                true,
                                true);
                        }
                        // then arc goes to the actual end point.
                        sgc.ArcTo(
                            seg.B.ToPoint(),
                            new Size(r, r),
                            0, // rotationAngle is ignored since arc is a circle.
                            seg.IsMajorArc,
                            seg.IsCCW ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                            true,
                            true);
                    }
                    else
                    {
                        sgc.LineTo(seg.B.ToPoint(), true, true);
                    }
                }
            }
        }
        sg.FillRule = rule;
        // Mono's WindowsBase does not implement Freeze; there the geometry (stubs/PresentationCore) cannot freeze.
        if (sg.CanFreeze)
            sg.Freeze();
        return sg;
    }

    /// <summary>
    /// Truncates areas below 50%. for better speed and accuracy : 
    /// always draw the closed unfilled plines and open plines seperately from the closed filled plines.
    /// This is because WPF only supports drawing closed filled plines
    /// </summary>
    public static Byte[] ToMonoBitmap(this IList<Pline> plines, double closedPlineThickness, double openPlineThickness, Int32 cx, Int32 cy)
    {
        // Closed plines are filled and stroked together in one geometry. Open plines are only
        // stroked, so they never get filled.
        DrawingVisual dv = new DrawingVisual();
        Pen closedPen = new Pen
        {
            Brush = Brushes.Black,
            Thickness = closedPlineThickness,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        Pen openPen = new Pen //ensures min thickness for open plines for DPI settings over 100%
        {
            Brush = Brushes.Black,
            Thickness = Math.Max(1.3, openPlineThickness),
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        using (DrawingContext dc = dv.RenderOpen())
        {
            var closedPlines = new List<Pline>(plines.Count);
            var openPlines = new List<Pline>();
            foreach (var pline in plines)
                (pline.IsClosed ? closedPlines : openPlines).Add(pline);
            if (closedPlines.Count > 0) // draw black brushed plines using closedPen
                dc.DrawGeometry(Brushes.Black, closedPen, closedPlines.ToGeometry());
            
            if (openPlines.Count > 0) //draw non-brushed plines using openPen
            {
                var geometry = openPlines.ToGeometry();
                dc.DrawGeometry(null, openPen, geometry);
            }
        }

        return dv.ToMonoBitmap(cx, cy);
    }


    /// <summary>
    /// The result packs 8 pixels per byte with the leftmost pixel in the high bit, and rows are
    /// cx/8 bytes wide. If cx is not a multiple of 8, the trailing pixels of each row are dropped.
    /// </summary>
    public static Byte[] ToMonoBitmap(this DrawingVisual dv, Int32 cx, Int32 cy, bool alpha = true)
    {
        RenderTargetBitmap rtb = new RenderTargetBitmap(
            cx, cy, 96, 96, PixelFormats.Pbgra32);

        rtb.Render(dv);
        UInt32[] pixels = new UInt32[cx * cy];
        rtb.CopyPixels(pixels, cx * sizeof(UInt32), 0);
        // cbs is the number of whole bytes per row. For example, cx = 20 gives cbs = 2, so 16
        // pixels are kept per row.
        Int32 cbs = cx / 8;
        int ip = 0;
        Byte[] mono = new Byte[cbs * cy];
        if (alpha) // 0 --> white in memoryDC
        {
            for (Int32 y = 0; y < cy; ++y)
            {
                for (Int32 xs = 0; xs < cbs; ++xs)
                {
                    Int32 bits = 0;
                    for (Int32 x = 7; x >= 0; --x)
                    {
                        // A bit is set only when alpha is above 0x80. This alpha threshold is what
                        // truncates partially covered areas at about 50%.
                        if ((pixels[ip++] & 0xFF000000u) > 0x80000000u)
                            bits |= 1 << x;
                    }
                    mono[y * cbs + xs] = (Byte)bits;
                }
                ip += cx % 8;
            }
        }
        else // 1 --> white in memoryDC
        {
            for (Int32 y = 0; y < cy; ++y)
            {
                for (Int32 xs = 0; xs < cbs; ++xs)
                {
                    Int32 bits = 0;
                    for (Int32 x = 7; x >= 0; --x)
                    {
                        // Here a bit is set when the red channel is below 0x80, that is, for
                        // pixels darker than about half intensity.
                        if ((pixels[ip++] & 0x00FF0000u) < 0x00800000u)
                            bits |= 1 << x;
                    }
                    mono[y * cbs + xs] = (Byte)bits;
                }
                ip += cx % 8;
            }
        }
        return mono;
    }

    public static Pline GetWidenedPline(this Pline openPline, double strokeThickness, double tolerance)
    {
        Geometry wpg = openPline.ToGeometry();
        PathGeometry wog = wpg.GetWidenedPathGeometry(new Pen(Brushes.Black, strokeThickness)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        }, tolerance, ToleranceType.Absolute)
            .GetOutlinedPathGeometry(tolerance, ToleranceType.Absolute)
            .GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute);
        // Only the last flattened figure of the widened outline is kept. It is closed
        // counter-clockwise.
        return wog.Figures.Last().ToPline().CloseCCW();
    }

    /// <summary>
    /// This returns the total length of the horizontal line y = dY, between range.Min and
    /// range.Max, that lies inside the plines. Sorted crossing x values are paired up as in/out.
    /// With an odd count, or fewer than two crossings, the result is 0.
    /// </summary>
    public static double GetOverlap(this IList<Pline> plines, DRange range, double dY, bool includeEndPoints = false)
    {
        double overlap = 0.0;
        Point2 start = new Point2(range.Min, dY);
        Point2 end = new Point2(range.Max, dY);
        var xs = plines.SelectMany(b => b.GetIntersections(start, end, false)).Select(a=>a.Item1.X).ToList();
        // When includeEndPoints is set, a range end that lies inside a pline is added as an extra
        // crossing so the pairing stays balanced.
        if(includeEndPoints && plines.Any(a=>a.Contains(start)==1))
            xs.Add(start.X);
        if (includeEndPoints && plines.Any(a => a.Contains(end)==1))
            xs.Add(end.X);
        xs.Sort();
        if (xs.Count>1 && xs.Count % 2 == 0)
            for (int i = 0; i < xs.Count; i += 2)
                overlap += new DRange(xs[i], xs[i + 1]).Length;
        return overlap;
    }

    /// <summary>
    /// This returns true for circles of radius below 20.1 and for small pieces under 20.1 by 20.1.
    /// The exception is a small rectangle or obround whose Args[1] is within 0.9 to 2.1 times thick
    /// while Args[0] is outside that band.
    /// </summary>
    public static bool CanIgnoreForNC(this Pline pline, double thick)
    {
        //Check for circles of radius below 20.1 mils
        if (pline.IsCircle && pline[0].Radius < 20.1)
        {
            return true;
        }

        bool no_fill = true;
        Bound2 inbox = pline.Bound;

        // If both dimensions of a pline are less than 20 mils, we don't consider it a fill
        if (inbox.Width < 20.1 && inbox.Height < 20.1)
        {
            no_fill = false;
            StdShapeDesc ssd = pline.ShapeDesc;
            if (ssd.Id == ShapeId.Rectangle || ssd.Id == ShapeId.Obround)
            {
                double size_small = ssd.Args[1];
                double size_big = ssd.Args[0];
                if (size_small.Between(thick * 0.9, thick * 2.1) &&
                    !size_big.Between(thick * 0.9, thick * 2.1))
                {
                    no_fill = true;
                }
            }
        }

        return !no_fill;
    }
}
