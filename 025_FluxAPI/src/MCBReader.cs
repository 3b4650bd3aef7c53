/*
 * Reads an MCB file into MCBData and builds geometry from it: a 2D flat drawing in Dwg, a 3D model
 * of the part in Model, and one 3D model per process step in PModels. The constructor reads the
 * file and then calls ProcessData, which fills those three in that order. Convert works on its
 * own, returning the data's text dump joined with CRLF line breaks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;
internal class MCBReader
{
    public readonly MCBData MCB = new MCBData();
    public readonly Drawing2 Dwg = new Drawing2();
    public readonly Model3 Model = new Model3 { NoCrashBoxes = true };
    /// <summary>
    /// Filled with one model per Process.Data entry, in the same order.
    /// </summary>
    public readonly List<Model3> PModels = new List<Model3>();

    public MCBReader(string file)
    {
        MCB.ReadMCB(file);
        ProcessData();
    }

    public static string Convert(string mcbFile)
    {
        MCBData mcb = new MCBData();
        mcb.ReadMCB(mcbFile);
        return string.Join("\r\n", mcb.Dump());
    }

    private void ProcessData()
    {
        AList<Entity2> dwg = Dwg.Entities;
        double thick = MCB.Info.Header.Thickness;
        MCBData.ModelBlock mod = MCB.Model;

        foreach (var flat in MCB.Flat.Contours)
        {
            Pline pl = new Pline();
            foreach (var edg in flat.Edges)
            {
                Point2 a = (Point2)edg.Start;
                Point2 b = (Point2)edg.End;
                // Kind-100 edges become bend lines, using the angle of the process entry at their
                // SeqNo, with blue end points. They are left out of the outline, so the closed
                // polyline joins only the other edges' start points.
                if (edg.Kind == 100)
                {
                    double alfa = MCB.Process.Data[edg.SeqNo].Info.Angle;
                    dwg.Add(new E2Bendline(new[] { a, b }, alfa, 1, double.NaN, double.NaN));
                    dwg.Add(new E2Point(a) { Color = Color32.Blue });
                    dwg.Add(new E2Point(b) { Color = Color32.Blue });
                }
                else
                {
                    pl.Add(a);
                }
            }
            dwg.Add(new E2Pline(pl.Close()));
        }
        // A point at the origin is added once, after all flat contours.
        dwg.Add(new E2Point(Point2.Zero));

        // These are shared across iterations and set only when j is 0, so each hole is flattened
        // in its outer contour's frame.
        Matrix3 from = null;
        Matrix3 to = null;
        foreach (var mcti in mod.Contours)
        {
            List<Pline> plns = new List<Pline>();
            var hdr = mcti.Header;
            // Only outer contours (NContour 0) start a plane; CHoles 2 gives j = 0, 1, 2, the
            // outer loop plus two holes found by NPlane and NContour, and First throws if one is
            // absent.
            if (hdr.NContour != 0) continue;
            for (int j = 0; j <= hdr.CHoles; j++)
            {
                List<Point3> pnts = mod.Contours.Where(a => a.Header.NPlane == hdr.NPlane && a.Header.NContour == j).First().Edges.Select(a => (Point3)a.Start).ToList();
                if (j == 0)
                {
                    Geo.GetBasisPoints(pnts, out int basPt1, out int basPt2, out int basPt3);
                    // from maps 3D points into the plane's local 2D frame, and to maps them back
                    // for E3Plane.
                    Matrix3.ToAndFrom(pnts[basPt1], pnts[basPt2] - pnts[basPt1], pnts[basPt3] - pnts[basPt1], out to, out from);
                }
                plns.Add(new Pline(pnts.Select(a => from.Flatten(a))) { IsClosed = true }.Cleanup(true));
            }
            Model.Entities.Add(new E3Plane(plns, to, false));
        }

        foreach (var prn in MCB.Process.Data)
        {
            var mdl = new Model3 { NoCrashBoxes = true };
            PModels.Add(mdl);

            foreach (var prc in prn.Contours)
            {
                List<Pline> plns = new List<Pline>();
                var hdr = prc.Header;
                if (hdr.NContour != 0) continue;
                for (int j = 0; j <= hdr.CHoles; j++)
                {
                    List<Point3> pnts = prn.Contours.Where(a => a.Header.NPlane == hdr.NPlane && a.Header.NContour == j).First()
                        .Edges.Where(a => a.Kind != 100).Select(a => (Point3)a.Start).ToList();
                    if (j == 0)
                    {
                        Geo.GetBasisPoints(pnts, out int basPt1, out int basPt2, out int basPt3);
                        Matrix3.ToAndFrom(pnts[basPt1], pnts[basPt2] - pnts[basPt1], pnts[basPt3] - pnts[basPt1], out to, out from);
                    }
                    plns.Add(new Pline(pnts.Select(a => from.Flatten(a))) { IsClosed = true }.Cleanup(true));
                }
                Vector3 rai = (Vector3)prc.Header.Ray;
                Vector3 zad = Vector3.ZAxis * to;
                // The last argument is whether the contour's Ray opposes the plane's local Z axis
                // carried through to.
                var e3d = new E3Plane(plns, to, rai.Opposing(zad));
                // Each process step's planes are shifted along Y by that step's Decentering.
                e3d.Xform(Matrix3.Translation(0, prn.Info.Decentering, 0));
                mdl.Entities.Add(e3d);
            }

            foreach (var tol in MCB.Tools.Data)
            {
                if (tol.Geometry.Count == 0) continue;
                // Only tool types 2 and 3 are drawn; with thick 1.5, a type 2 profile with YMin -4
                // moves up 7 to bottom at 3, and a type 3 profile's top ends at -1.5.
                if (tol.Tool.Type == 2 || tol.Tool.Type == 3)
                {
                    var pl = new Pline(tol.Geometry.Select(a => Geo.P2(a.Start.X, a.Start.Y))).Close();
                    switch (tol.Tool.Type)
                    {
                        case 2: pl.Move(0, -pl.Bound.YMin + 2 * thick); break;
                        case 3: pl.Move(0, -pl.Bound.YMax - thick); break;
                    }

                    foreach (var use in tol.Usage)
                    {
                        // Each usage extrudes the profile by its Length, then places it at XPos
                        // with a quarter turn about Z; every tool is added to every process model.
                        Mesh3 m = Mesh3.MakeXTube(pl, use.Length, true);
                        m.Xform(Matrix3.Translation(use.XPos, 0, 0) * Matrix3.Rotation(EAxis.Z, Math.PI / 2));
                        mdl.Entities.Add(new E3Mesh(m) { Color = Color32.Green });
                    }
                }
            }

        }
    }
}
