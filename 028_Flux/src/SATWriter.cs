/*
 * Converts surfaces and triangle meshes into ACIS SAT text. Write stores the target in W and runs
 * Convert, which builds body, lump and shell entities and then a face per accepted surface or mesh
 * triangle, each entity constructed with this writer. Write then prints a fixed header, one line
 * per entry of Data in list order, and a terminator. Vertices are shared through mVertex, keyed by
 * points rounded to six decimals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Flux.Internal;

namespace Flux;

public class SATWriter
{
    internal          SATFace         Face;
    internal readonly List<SATEnt>    Data = new();
    internal          SATLoop         Loop;
    internal          SATShell        Shell;
    internal          SATSurface      Surface;
    internal          TextWriter      W;
    private readonly  List<Mesh3>     mMeshes;
    private readonly  List<Surface>   mSurfs;
    /// <summary>
    /// Holds one vertex per rounded point, so curves meeting at a common corner end on the same
    /// vertex object.
    /// </summary>
    private readonly  Dictionary<Point3, SATVertex> mVertex = [];

        public SATWriter(IEnumerable<Surface> surfs)
    {
        mSurfs  = surfs.ToList();
        mMeshes = [];
    }

    static string sEmpty;

    public static string Empty
    {
        // Read from the resource on first access and cached in sEmpty for later calls.
        get => sEmpty ??= BA.OpenRead("wad:io/empty.sat").ReadAllText();
    }

    public void Add(Mesh3 mesh)
    {
        mMeshes.Add(mesh);
    }

    public void Write(TextWriter tw)
    {
        W = tw;
        Convert();

        var date = BA.Testing
            ? new DateTime(2014, 1, 1, 8, 0, 0)
            : DateTime.Now;

        var s = date.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);

        W.WriteLine("300 0 1 0");
        // Each string is preceded by its character count, e.g. 15 for the writer name.
        W.WriteLine("{0} {1} 8 ACIS 3.0 {2} {3}", "Flux SAT Writer".Length, "Flux SAT Writer", s.Length, s);
        W.WriteLine("1 1e-6 1e-8");
        foreach (var Ent in Data)
        {
            // An entity without attributes is written with $-1; otherwise the first attribute's Id
            // is referenced.
            var attid = -1;
            var attrs = Ent.Attribs;
            if (attrs is { Count: > 0 })
            {
                attid = Ent.Attribs[0].Id;
            }


            W.Write("{0} ${1} ", Ent.Name, attid);
            Ent.Write();
            W.WriteLine("#");
        }

        W.WriteLine("End-of-ACIS-data");
    }

    void Convert()
    {
        new SATBody(this);
        new SATLump(this);
        new SATShell(this);

        foreach (var Surf in mSurfs)
        {
            // The as casts give null for other types and each Out method returns false on null, so
            // a surface goes to the first handler that accepts it.
            if (!OutPolygon(Surf as Polygon3) &&
                !OutPlane(Surf as Plane))
                OutCylinder(Surf as Cylinder);
        }

        foreach (var mesh in mMeshes)
        {
            OutMesh(mesh);
        }
    }

    void OutContour(Contour3 contour)
    {
        new SATLoop(this);
        var verts = new List<SATVertex>();
        var crvs = new List<SATCurve>();

        foreach (var Crv in contour.Curves)
        {
            var p1 = Hash(Crv.Start);
            var p2 = Hash(Crv.End);

            // Only the start point becomes a vertex; the end is reached as the next curve's start
            // when the edges are linked below.
            verts.Add(MakeVertex(p1));

            if (Crv is Arc3 Arc)
            {
                var ctr = Hash(Arc.Center);

                var pt1 = p1 - ctr;

                var maj = pt1;
                // maj combines the start radius vector with the unit direction from the center to
                // the point a quarter of the way through the arc's domain.
                var pt2 = Arc.Evaluate(DoubleExtensions.Along(0.25, Arc.Domain.T0, Arc.Domain.T1));
                maj *= (pt2 - Arc.Center).Normalized();

                crvs.Add(new SATEllipseCurve(this, ctr, maj, pt1, 1.0));
            }
            else
                crvs.Add(new SATStraightCurve(this, p1, (p2 - p1).Normalized()));
        }

        var n = crvs.Count;
        for (int i = 0, j = crvs.Count; i < j; i++)
        {
            // Edge i runs from vertex i to vertex i+1 with wraparound: with three curves the last
            // edge joins verts[2] back to verts[0], closing the loop.
            var edge = new SATEdge(this, verts[i], verts[(i + 1) % n], crvs[i]);
            var coedge = new SATCoedge(this, edge);
        }
    }

    bool OutCylinder(Cylinder cyl)
    {
        if (cyl == null)
            return false;

        // Only untrimmed cylinders are written, yet a non-null cylinder returns true in both
        // branches.
        if (cyl.NoTrimming)
        {
            var to = cyl.To;
            var cone = new SATConeSurface(this, Point3.Zero * to, Vector3.ZAxis * to, Geo.V3(cyl.Radius, 0, 0) * to,
                cyl.IsFlipped);

            Face = new SATFace(this);
            new SATRGBAttrib(this, Color32.White, Face);

            OutContour(cyl.OuterContour);

            return true;
        }

        return true;


    }

    bool OutPlane(Plane face)
    {
        if (face == null)
            return false;

        // All is true for an empty list, so a plane with no trims is rejected as well as one whose
        // trims are all open.
        if (face.XYZTrims.All(a => a.IsOpen))
            return false;

        var plane = new SATPlaneSurface(this, Hash(face.PtOnFace), face.Normal);

        Face = new SATFace(this);
        new SATRGBAttrib(this, Color32.White, Face);

        foreach (var contour in face.XYZTrims)
        {
            if (contour.IsOpen)
                continue;

            OutContour(contour);
        }

        return true;
    }

    void OutMesh(Mesh3 mesh)
    {
        var pts = mesh.Nodes.Select(a => a.Pos).ToList();
        var idx = mesh.Indices.ToList();
        var pt = new Point3[3];
        // Indices are taken three at a time, each triple becoming its own planar face after its
        // positions are rounded to four decimals.
        for (var i = 0; i < idx.Count; i += 3)
        {
            for (var k = 0; k < 3; k++)
            {
                var p = (Point3)pts[idx[i + k]];
                pt[k] = p.Round(4);
            }

            var poly = new Polygon3(pt, Geo.GetNormal(pt[0], pt[1], pt[2]));
            OutPlane(poly.ToPlane());
        }
    }

    bool OutPolygon(Polygon3 poly)
    {
        if (poly == null)
            return false;

        return OutPlane(poly.ToPlane());
    }

    static Point3 Hash(Point3 pt)
    {
        // Six decimals maps 1.0000004 and 0.9999996 to the same key 1.0.
        return pt.Round(6);
    }

    SATVertex MakeVertex(Point3 p1)
    {
        if (!mVertex.TryGetValue(p1, out var vert))
            mVertex[p1] = vert = new SATVertex(this, p1);

        return vert;
    }
}
