/*
 * Helpers for bend-cell setup: drawing a marker pair for a shift, choosing the in-plane axis that
 * best matches a world shift, picking an image point on a part outline, and building Recog
 * records. MakeRecogs and MakeSepRecog follow one path: move closed plines into a frame whose
 * transformed origin is at XY (0,0), and rasterize them into a 1-bit Figure with MakeFigure. They
 * then search outward in 5-unit rings at 45° steps for the first pixel IsOnMono accepts, mark it
 * with AddCross, and measure it from the figure bound's left and top edges. GetOriginAndRotate
 * supplies each Recog's rotation angle and corner offset. The other members mirror a frame across
 * the sheet thickness, build an error tooltip from status flags, and flip a gripper argument.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using Flux.BNC;

using static System.Math;

namespace Flux;

public static class BCellUtil
{
    /// <summary>
    /// Draws cs1 with a full-size marker and cs2 at three quarters of that size, joins their
    /// origins with a line, and resets the color to black.
    /// </summary>
    public static void DrawShiftVector(CoordSystem cs1, CoordSystem cs2, double size = 20)
    {
        using (new LuxNoHLR())
        {
            Lux.Color = Color32.Blue;
            Lux.DrawMarker(EMarker2D.UDimple, cs1, size, false);
            Lux.DrawMarker(EMarker2D.Dimple, cs2, size * 0.75, false);
            Lux.Draw(EDraw.Line, new[] { cs1.Org, cs2.Org });
            Lux.Color = Color32.Black;
        }
    }

    /// <summary>
    /// Tries the four in-plane unit steps +X, +Y, -X and -Y and returns the one whose mapped
    /// direction has the largest cosine to worldShift, scaled to worldShift's length. Because the
    /// comparison is strict, a tie keeps the earlier candidate. Starting max at -2 guarantees the
    /// first candidate is taken, since a cosine is never below -1. Example: if +Y maps straight
    /// along worldShift (cos 1), the result is YAxis * |worldShift|.
    /// </summary>
    public static Vector3 GetAdjustVector(Matrix3 target, Matrix3 suffix, Vector3 worldShift)
    {
        var nAxis = Vector3.XAxis;
        var max = -2.0;
        Vector3[] hs = [Vector3.XAxis, Vector3.YAxis, -Vector3.XAxis, -Vector3.YAxis];
        foreach (var n in hs)
        {
            // n is inserted after target and before suffix; subtracting p0 cancels the
            // translation, so only the direction that suffix gives the step is compared.
            var p0 = Point3.Zero * target * suffix;
            var p1 = Point3.Zero * target * Matrix3.Translation(n) * suffix;
            var cos = (p1 - p0).CosineTo(worldShift);
            if (cos > max)
            {
                max = cos;
                nAxis = n;
            }
        }

        return nAxis * worldShift.Length;
    }

    public static Point2 GetImagePoint(IEnumerable<Point2> existing, Bound2 field, Model3 model,
        Matrix3 partXfm)
    {
        var offset = Point3.Zero * partXfm;
        // Removes only the XY part of partXfm's translation, so the transformed origin lands at XY
        // (0,0) while Z is kept.
        var xfm = partXfm * Matrix3.Translation(-offset.X, -offset.Y, 0); // offset to Cell CS
        var image = new Pline(model.OuterPline.Discretize(0.1).Select(a => (Point2)(a * xfm))).Close();
        if (image.Winding == EWinding.CW)
        {
            image.Reverse();
        }

        var center = (Point2)image.Bound.Midpoint; // block origin 
        field = field.Translated(-field.Midpoint.X, -field.Midpoint.Y);
        var imgBound = field.InflatedF(0.75);
        var partBound = image.Bound;
        // Numbers a point against the outline bound's center: 1 upper right, 2 upper left, 3 lower
        // left, 4 lower right. Points exactly on a center line count as upper or right, so with
        // center (0,0) the point (-5,3) gives 2 and (0,0) gives 1.
        int Q(Point2 pt)
        {
            return pt.Y < center.Y
                ? pt.X < center.X
                    ? 3
                    : 4
                : pt.X < center.X
                    ? 2
                    : 1;
        }

        // Moves the field window onto an existing point and reports which part-bound sides it sits
        // nearest, numbered like Q: XMax with YMax gives 1, XMax with YMin 4, XMin with YMax 2,
        // XMin with YMin 3. An X tie falls to the XMin side (strict <), and a Y tie to the YMax
        // side (<=).
        int QField(Point2 a)
        {
            var ptA = (Point3)a * xfm;
            var field2 = imgBound.Translated(ptA.X, ptA.Y);
            var dXMax = Abs(partBound.XMax - field2.XMax);
            var dXMin = Abs(partBound.XMin - field2.XMin);
            var dYMax = Abs(partBound.YMax - field2.YMax);
            var dYMin = Abs(partBound.YMin - field2.YMin);
            return dXMax < dXMin
                ? dYMax <= dYMin
                    ? 1
                    : 4
                : dYMax <= dYMin
                    ? 2
                    : 3;
        }

        // Two or more existing points in quadrant 1 also block quadrant 4, and two or more in 2
        // also block 3. Example: QField results [1,1,3] become [1,3,4], leaving only 2 free.
        // Without such duplicates the raw list is returned; repeats in it do not matter to
        // Contains.
        IList<int> UsedQuadrants()
        {
            var qs = existing.Select(a => QField(a)).ToList();
            var b1 = qs.Count(a => a == 1) > 1;
            var b2 = qs.Count(a => a == 2) > 1;
            if (b1 || b2)
            {
                qs = qs.Distinct().ToList();
                if (b1)
                {
                    qs.Add(4);
                }

                if (b2)
                {
                    qs.Add(3);
                }
            }

            return qs;
        }

        var usedQs = UsedQuadrants();
        // Pass 0 tries only free quadrants in order 1 to 4; clearing usedQs at the end of a pass
        // lets pass 1 accept any quadrant, so Nil is returned only when the outline yields no node
        // at all.
        for (var pass = 0; pass < 2; pass++)
        {
            for (var q = 1; q <= 4; q++)
            {
                if (!usedQs.Contains(q))
                {
                    var nodes = new List<Point3>();
                    for (int i = 0, cnt = image.Count; i < cnt; i++)
                    {
                        var pt = image.GetNode(i);
                        if (Q(pt) == q)
                        {
                            var d = center.DistTo(pt);
                            if (image.GetTurnAngle(i) < -0.1)
                            {
                                // reflex vertex 
                                var len = image[i].Length;
                                // The 1.5 boost needs both segments meeting at node i (indices i
                                // and i-1, wrapped modulo cnt) to be longer than 2; a concave node
                                // at distance 10 then scores 15 and can beat a convex node at 12.
                                var len1 = image[(i + cnt - 1) % cnt].Length;
                                if (len > 2.0 && len1 > 2.0)
                                {
                                    d *= 1.5; // sharper concave the better   
                                }
                            }

                            nodes.Add(new Point3(pt.X, pt.Y, d));
                        }
                    }

                    // The score is carried in Z, so the farthest (or boosted) node in the quadrant
                    // comes first.
                    nodes = nodes.OrderByDescending(a => a.Z).ToList();
                    if (nodes.Count > 0)
                    {
                        var nd = nodes[0];
                        // The window is moved onto the chosen node, and the four checks below pull
                        // the node back by any overhang past the part bound. Example: window XMax
                        // 110 against part XMax 100 gives d1 = -10, moving the node 10 left. Every
                        // check uses the window position before any shift.
                        imgBound = imgBound.Translated(nd.X, nd.Y);
                        var d1 = partBound.XMax - imgBound.XMax;
                        if (d1 < 0)
                        {
                            nd.X += d1;
                        }

                        var d2 = partBound.XMin - imgBound.XMin;
                        if (d2 > 0)
                        {
                            nd.X += d2;
                        }

                        var d3 = partBound.YMax - imgBound.YMax;
                        if (d3 < 0)
                        {
                            nd.Y += d3;
                        }

                        var d4 = partBound.YMin - imgBound.YMin;
                        if (d4 > 0)
                        {
                            nd.Y += d4;
                        }

                        // The inverse xfm returns the point to partXfm's frame; Z is dropped by
                        // the cast and the result is rounded to whole units.
                        var pt = (Point2)(nd * xfm.GetInverse()); // in original cell cs
                        return pt.Round(0);
                    }
                }
            }

            usedQs.Clear();
        }

        return Point2.Nil;
    }

    /// <summary>
    /// Returns a Target Recog for the part origin, followed by one Workpiece Recog per image in
    /// images order. Pass 0 uses the whole drawing; each later pass crops it to an 80 by 80 window
    /// around that image's focus.
    /// </summary>
    public static ImmutableArray<Recog> MakeRecogs(Part part, IList<BCPickup.ImageData> images,
        Matrix3 partXfm)
    {
        Drawing2 dwg;
        var xfm = partXfm * Matrix3.Rotation(EAxis.Y, PI); // Y axis pointing in, not out for DUD
        var offset = Point3.Zero * xfm;
        xfm *= Matrix3.Translation(-offset.X, -offset.Y, 0);
        var xfm2 = xfm;
        // Parts from 3D sources, or parts without a drawing, are unfolded from the model. A stored
        // drawing is additionally shifted so the transformed HandleCS origin lands at XY (0,0);
        // only xfm2 gets this shift.
        if (part.Info.IsSrc3D || part.Dwg == null)
        {
            var unfolder = new Unfolder(part.Model);
            unfolder.Process(out dwg, EDoFlags.UseModelCS);
        }
        else
        {
            dwg = part.Dwg;
            offset = part.Model.HandleCS.Org * xfm;
            xfm2 *= Matrix3.Translation(-offset.X, -offset.Y, 0);
        }

        List<Recog> recogs = new();

        // Search start points use xfm, not xfm2; plocs[0] is the origin, which is (0,0) after the
        // offset was removed.
        List<Point2> plocs = [(Point2)(Point3.Zero * xfm)];
        foreach (var a in images)
        {
            plocs.Add((Point2)(a.Focus * xfm));
        }

        Figure figure = null; // model mask image, if any
        Matrix2 xfmFigure = null; // model to figure XForm
        Bound2 fbound = Bound2.Zero; // model bounds
        // Filled only on pass 0; figure, fbound and xfmFigure built then are reused by every
        // Workpiece pass.
        List<Pline> models = [];
        for (var pass = 0; pass < plocs.Count; pass++)
        {
            var ploc = (Point2)plocs[pass];
            var dwgR = MakeDwgForRecog();
            var window = new Bound2(ploc.X - 40, ploc.Y - 40, ploc.X + 40, ploc.Y + 40);
            foreach (var e in dwg.ClosedPlines)
            {
                var pline = e.Pline * xfm2;
                if (pline.Winding == EWinding.CW)
                {
                    pline.Reverse();
                }

                if (pass > 0)
                {
                    CropToWindow(dwgR, pline, window); //chop all other bits 
                }
                else
                {
                    dwgR.Add(pline);
                    models.Add(pline.Clone());
                }
            }

            var rotOffset = Point2.Zero;
            var angle = 0.0;
            // Only the Target Recog gets a rotation offset and angle; Workpiece Recogs keep
            // Point2.Zero and 0.
            if (pass == 0)
            {
                fbound = new Bound2(models);
                // Shifts the bound's lower-left corner to pixel (0,0), so figure pixels are model
                // units offset by fbound.XMin and fbound.YMin.
                xfmFigure = Matrix2.Translation(-fbound.XMin, -fbound.YMin);
                figure = MakeFigure(models, fbound, xfmFigure); // for HR search
                (rotOffset, angle) = GetOriginAndRotate(dwg, partXfm);
            }

            int radius;
            BCPickup.ImageData p2;
            if (pass == 0)
            {
                // The Target search reaches 1000 units from the start point, while each image
                // search reaches only 50.
                radius = 1000;
                p2 = null;
            }
            else
            {
                radius = 50;
                p2 = images[pass - 1];
            }

            var p1 = ploc;
            // A locked HRPoint is reused as it stands. Otherwise a hit from the ring search is
            // written back to the image's HRPoint, mapped through the inverse xfm.
            if (p2 != null && p2.HRLocked)
            {
                p1 = (Point2)(p2.HRPoint * xfm);
            }
            else
            {
                // Radii are tried as 0, 5, 10 and so on, with eight directions at each radius;
                // coordinates are truncated to ints before the pixel test. If nothing is hit, p1
                // stays at the start point.
                for (var dst = 0; dst <= radius; dst += 5)
                {
                    for (var ang = 0; ang < 360; ang += 45)
                    {
                        var pt = (p1.RadialMove(dst, ang.D2R()) * xfmFigure);
                        if (figure.IsOnMono((int)pt.X, (int)pt.Y))
                        {
                            p1 = pt * xfmFigure.GetInverse();
                            if (p2 != null)
                            {
                                p2.HRPoint = (Point2)(p1 * xfm.GetInverse());
                            }

                            goto hmm;
                        }
                    }
                }
            }

            hmm:
            p1 = Geo.P2(p1.X.RoundN(), p1.Y.RoundN());
            // The cross goes into the Recog drawing on layer 1.
            AddCross(dwgR, p1);
            // X is measured from the bound's left edge and Y downward from its top edge. Example:
            // a bound of X 10..110 and Y 0..50 with p1 = (30,20) gives u = (20,30).
            var u = Geo.P2(p1.X - fbound.XMin, fbound.YMax - p1.Y); //new target point
            recogs.Add(new Recog(u, dwgR, rotOffset, angle.R2D(),
                pass == 0 ? Recog.EType.Target : Recog.EType.Workpiece));
        }

        return recogs.ToIArray();
    }

    /// <summary>
    /// Builds the same kind of record as pass 0 of MakeRecogs, for the separator sheet in its pick
    /// frame, with a search radius of 1000.
    /// </summary>
    public static Recog MakeSepRecog(BCDeposit deposit)
    {
        var dwgR = MakeDwgForRecog();
        var dwg = deposit.SeparatorInfo.Sheet.Dwg;
        var dbTrans = deposit.SeparatorInfo.PickPos;
        var xfm = Matrix3.To(ref dbTrans);
        var xfm2 = xfm * Matrix3.Rotation(EAxis.Y, PI);
        var offset = Point3.Zero * xfm2;
        xfm2 *= Matrix3.Translation(-offset.X, -offset.Y, 0);
        // Receives xfm without the Y-axis half turn that xfm2 carries.
        var (rotOffset, angle) = GetOriginAndRotate(dwg, xfm);
        List<Pline> plines = [];
        foreach (var e in dwg.ClosedPlines)
        {
            var pline = e.Pline * xfm2;
            if (pline.Winding == EWinding.CW)
            {
                pline.Reverse();
            }

            dwgR.Add(pline);
            plines.Add(pline.Clone());
        }

        var ploc = (Point3.Zero * xfm2).ToPoint2();
        var p1 = ploc;
        var fbounf = new Bound2(plines);
        var mtxFigure = Matrix2.Translation(-fbounf.XMin, -fbounf.YMin);
        var figure = MakeFigure(plines, fbounf, mtxFigure);
        for (var dst = 0; dst <= 1000; dst += 5)
        {
            for (var ang = 0; ang < 360; ang += 45)
            {
                var pt = (p1.RadialMove(dst, ang.D2R()) * mtxFigure);
                if (figure.IsOnMono((int)pt.X, (int)pt.Y))
                {
                    p1 = pt * mtxFigure.GetInverse();
                    goto hmm;
                }
            }
        }

        hmm:
        AddCross(dwgR, p1);
        var u = Geo.P2(p1.X - fbounf.XMin,
            fbounf.YMax - p1.Y); //new target point
        // The rotation is applied after u was computed and after the cross was added, so it turns
        // the drawing together with its cross but leaves u unrotated.
        dwgR.XForm(Matrix2.Rotation(Point2.Zero, -deposit.SeparatorInfo.Pallet.NHeading.D2R()));
        return new Recog(u, dwgR, rotOffset, angle.R2D(),
            Recog.EType.SeparatorSheet);
    }

    /// <summary>
    /// Paints a white background, then fills the plines' largest-bound-area member black and
    /// strokes it with a 30-wide white pen. The other plines are then filled white under the
    /// even-odd rule and stroked with the same pen, so black remains only inside the outer outline,
    /// away from its edge and from the holes.
    /// </summary>
    static Figure MakeFigure(List<Pline> plines, Bound2 fbound, Matrix2 xfmFigure)
    {
        // Width is rounded up to a multiple of 32 pixels, for example 70 becomes 96 with a row
        // stride of 96 / 8 = 12 bytes.
        var dw = ((int)fbound.Width + 31) / 32 * 32; //align 32 bit word
        var dh = (int)fbound.Height;
        var figDraw = new DrawingVisual();
        var p1 = new Pen(Brushes.White, 30);
        using (var dc = figDraw.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, dw, dh));
            var modl = plines.MaxBy(a => a.Bound.Area);
            // Removes the outer outline from the caller's list, so that list no longer holds it
            // afterwards.
            plines.Remove(modl);
            var geoMc = modl.Clone().Xform(xfmFigure).ToGeometry();
            dc.DrawGeometry(Brushes.Black, null, geoMc);
            dc.DrawGeometry(null, p1, geoMc);
            dc.DrawGeometry(Brushes.White, p1,
                plines.Select(a => a.Xform(xfmFigure)).ToList().ToGeometry(FillRule.EvenOdd));
        }

        var pixels = figDraw.ToMonoBitmap(dw, dh, false);
        return new Figure(Figure.EFmt.Mono1bpp, pixels, dw, dh, dw / 8);
    }

    /// <summary>
    /// Layer index 1 ("1", green) must exist, because AddCross reads dwg.Layers[1].
    /// </summary>
    static Drawing2 MakeDwgForRecog()
    {
        Drawing2 dbTgt = new();
        dbTgt.Layers.Clear();
        dbTgt.Layers.Add(new Layer2("0", Color32.White, ELType.Continuous, Layer2.EUse.Unknown));
        dbTgt.Layers.Add(new Layer2("1", Color32.Green, ELType.Continuous, Layer2.EUse.Unknown));
        return dbTgt;
    }

    /// <summary>
    /// Adds two 5-unit green strokes centered on the point: one horizontal and one vertical.
    /// </summary>
    static void AddCross(Drawing2 dwg, Point2 cross)
    {
        var p1 = Pline.MakeLine(cross.Move(-2.5, 0), cross.Move(2.5, 0));
        var p2 = Pline.MakeLine(cross.Move(0, -2.5), cross.Move(0, 2.5));
        var layer = dwg.Layers[1];
        dwg.Entities.Add(new E2Pline(p1) { Layer = layer, Color = Color32.Green });
        dwg.Entities.Add(new E2Pline(p2) { Layer = layer, Color = Color32.Green });
    }

    /// <summary>
    /// The angle is that of the transformed Y axis measured from +Y, then normalized; for example,
    /// Y mapped onto -X gives π - π/2 = π/2. The offset is the outline bound's lower-left corner
    /// after rotation, taken relative to the minimum corner of the rotated nodes' bound.
    /// </summary>
    static (Point2 rotOffset, double angle) GetOriginAndRotate(Drawing2 dwg, Matrix3 xfm)
    {
        var pt = Vector3.YAxis * xfm;
        var angle = (Point2.Zero.AngleTo(Geo.P2(pt.X, pt.Y)) - PI / 2).NormalizeAngle();
        var xfmRotate = Matrix2.Rotation(angle);
        var opline = dwg.SafeOuterPline;
        var bnd = new Bound2(opline.Nodes.Select(a => a * xfmRotate));
        var ori = opline.Bound.GetCorner(ECorner.LD) * xfmRotate;
        ori = ori.Move(-bnd.XMin, -bnd.YMin);
        return (ori, angle);
    }

    /// <summary>
    /// A pline whose bound misses the window adds nothing, and one fully inside is added whole.
    /// Otherwise each crossing segment is split at its window-edge intersection parameters, plus 0
    /// and 1. A piece is kept when its midpoint lies in the window, and equal consecutive
    /// parameters are skipped.
    /// </summary>
    static void CropToWindow(Drawing2 db, Pline pline, Bound2 window)
    {
        var bnd = pline.Bound;
        if (!bnd.Intersects(window))
        {
            return;
        }

        if (window.Contains(bnd))
        {
            db.Add(pline);
            return;
        }

        foreach (var seg in pline.Segs)
        {
            bnd = seg.Bound;
            if (bnd.Intersects(window))
            {
                if (window.Contains(bnd))
                {
                    db.Add(seg.ToPline());
                }
                else
                {
                    List<double> lies = [0, 1];
                    foreach (var chop in Pline.MakeRectangle(window).Segs)
                    {
                        var pts2 = seg.GetIntersections(chop, true, false, false);
                        if (pts2 != null)
                        {
                            lies.AddRange(pts2.Select(a => seg.GetLie(a)));
                        }
                    }

                    lies.Sort();
                    for (var i = 1; i < lies.Count; i++)
                    {
                        var lie1 = lies[i - 1];
                        var lie2 = lies[i];
                        if (!lie1.EQ(lie2))
                        {
                            var ptMan = seg.GetPointAt((lie1 + lie2) / 2);
                            if (window.Contains(ptMan))
                            {
                                db.Add(seg.ToPline().Slice(lie1, lie2, true, false, false));
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves the origin along the frame's Z by the sheet thickness and negates the X axis, leaving
    /// Y and Z unchanged.
    /// </summary>
    public static Matrix3 OtherSide(BCellTech cell, Matrix3 xfm)
    {
        var c = xfm.ToCS();
        c.Org += c.VecZ * cell.Tech.Thickness;
        c.VecX = -c.VecX;
        return c.ToMatrix();
    }

    /// <summary>
    /// Keeps only error bits, then walks all 64 bit positions of each enum in order, adding a
    /// newline and an icon per set flag. The icon is err when red is true and mask otherwise.
    /// EBStatus text comes from ErrId when present, with the "({0}%)" placeholder stripped;
    /// EBCStatus text comes from CErrId. Trim drops the leading newline, and with no errors an
    /// empty string is rendered.
    /// </summary>
    public static object RenderErrorTip(EBStatus state, EBCStatus cstate, bool red)
    {
        state &= EBStatus.AllErrors;
        cstate &= EBCStatus.AllErrors;
        var res = "";
        var bad = red ? "\n{icon:err}" : "\n{icon:mask}";
        for (int i = 0; i < 64; i++)
        {
            var s = (EBStatus)(1UL << i);
            if ((state & s) != 0)
            {
                res += bad;
                if (BSimCell.ErrId.TryGetValue(s, out var id))
                {
                    res += id.XL().Replace("({0}%)", "");
                }
                else
                {
                    res += s.XL();
                }
            }
        }

        for (int i = 0; i < 64; i++)
        {
            var c = (EBCStatus)(1UL << i);
            if ((cstate & c) != 0)
            {
                res += bad;
                if (BSimCell.CErrId.TryGetValue(c, out var id))
                {
                    res += id.XL();
                }
                else
                {
                    res += c.XL();
                }
            }
        }

        return Markdown.Render(res.Trim(), double.NaN);
    }

    /// <summary>
    /// Applies only to BGripperS and only when the pose's arm side differs from the requested side
    /// (XOR). Argument 0 becomes 180 minus itself, so 30 becomes 150, and applying it twice
    /// restores the value.
    /// </summary>
    public static void AdjustGripperArgs(BRobotPose pose, BGripper gripper, bool towardsmachine)
    {
        if (gripper is BGripperS && pose.ArmTowardsMachine ^ towardsmachine)
        {
            pose.GripperArgs = pose.GripperArgs.SetItem(0, 180 - pose.GripperArgs[0]); // revert opening/blank rotation 
        }
    }
}
