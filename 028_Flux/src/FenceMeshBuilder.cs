/*
 * Turns fence polylines into a Mesh3, where each polyline is a flat list of point pairs (even
 * index p, odd index q) and consecutive pairs bound one panel. AddFence stores every point as a
 * shared position, gives each pair one normal averaged across its neighbouring panels, then adds
 * two triangles per panel. AddPicket and AddFencePanel instead build one panel at a time with four
 * unshared positions and a flat normal.
 */
namespace Flux;

/// <summary>
/// Creates a Mesh3 version of a Fence
/// </summary>
internal class FenceMeshBuilder
{
    private FenceMeshBuilder(Mesh3 mesh)
    {
        mMesh = mesh;
    }

    public static Mesh3 CreateFenceMesh(IReadOnlyList<Point3> lines)
    {
        return CreateFenceMesh(new [] { lines });
    }

    public static Mesh3 CreateFenceMesh(IEnumerable<IReadOnlyList<Point3>> linesList)
    {
        Mesh3 mesh = new Mesh3();
        FenceMeshBuilder bldr = new FenceMeshBuilder(mesh);
        linesList.ForEach(lines => bldr.AddFence(lines));
        return mesh;
    }

    private void AddFence(IReadOnlyList<Point3> lines)
    {
        int idx0 = mMesh.Position.Count;
        // Panel count: four pairs give a Count of 8, so n = 3.
        int n = lines.Count/2 - 1;
        lines.ForEach(pt => mMesh.Position.Add((Point3f)pt));
        // Parameters a,t are the previous pair and u,v the current one; returns zero when a-to-u
        // or t-to-v is under 0.001 long (squared under 1e-6), otherwise crosses the two quad edges
        // meeting at t if a-to-u is the shorter side, or at a if t-to-v is shorter.
        static Vector3 ComputePanelNormal(Point3 a, Point3 t, Point3 u, Point3 v)
        {
            var dvt2 = t.DistToSq(v);
            var dau2 = a.DistToSq(u);
            const double cUnit2 = 0.000001;
            if (Math.Min(dvt2, dau2) < cUnit2)
                return Vector3.Zero;
            return dau2 <= dvt2 ? ((a-t) * (u-t)).Normalized() : ((v-a) * (t-a)).Normalized();
        };

        var vp = Point3.Nil;
        var vq = Point3.Nil;
        var lastNormal = (Vector3)Vector3f.Zero;
        for (int i = 0; i < lines.Count; i += 2) {
            var p = lines[i + 0];
            var q = lines[i + 1];
            if (i == 0) {
                vp = p;
                vq = q;
                continue;
            }
            var v = p;
            var u = q;
            var normal = ComputePanelNormal(vp, vq, v, u);
            // A single panel: all four points share its normal, with nothing to average.
            if (n == 1) {
                var n1 = (Vector3h)normal;
                mMesh.Normal.AddM(n1, n1, n1, n1);
                break;
            }
            if (i == 2) {
                var n1 = (Vector3h)normal;
                mMesh.Normal.Add(n1);
                mMesh.Normal.Add(n1);
            }
            else if (i == lines.Count - 2) {
                // Last panel: the shared pair gets the mean with the previous panel's normal and
                // the final pair takes this panel's own, so the normal count ends equal to the
                // position count.
                var n1 = (Vector3h)((lastNormal + normal) * 0.5);
                mMesh.Normal.Add(n1);
                mMesh.Normal.Add(n1);
                n1 = (Vector3h)normal;
                mMesh.Normal.Add(n1);
                mMesh.Normal.Add(n1);
            }
            else {
                // Interior pair shared by two panels takes the plain mean of both panel normals,
                // without re-normalizing.
                var n1 = (Vector3h)((lastNormal + normal) * 0.5);
                mMesh.Normal.Add(n1);
                mMesh.Normal.Add(n1);
            }

            vp = v;
            vq = u;
            lastNormal = normal;
        }
        Debug.Assert(mMesh.Position.Count == mMesh.Normal.Count,
            "FenceMeshBuilder.AddFence2");

        // Panel k (positions idx0+2k to idx0+2k+3) becomes triangles (2k+2, 2k+1, 2k) and (2k+1,
        // 2k+2, 2k+3), both relative to idx0.
        int ii = idx0 + 2;
        int oo = idx0 + 1;
        for (int i = ((lines.Count-2)/2) - 1; i >= 0; i--)
        {
            mMesh.Vertex.AddM(ii, ii-1, ii-2);
            mMesh.Vertex.AddM(oo, oo+1, oo+2);
            ii += 2;
            oo += 2;
        }
    }

    private void AddPicket(Point3 pos, Point3 pos2)
    {
        // The first picket only records its two points; each later call emits a panel from the
        // previous picket to this one.
        if (!mGotFirstPicket)
        {
            mPt1 = (Point3f)pos;
            mPt2 = (Point3f)pos2;
            mGotFirstPicket = true;
            return;
        }
        Point3f pt3 = (Point3f)pos;
        Point3f pt4 = (Point3f)pos2;
        AddFencePanel(mMesh, mPt1, mPt2, pt3, pt4);
        mPt1 = pt3;
        mPt2 = pt4;
    }
    private static void AddFencePanel(Mesh3 mesh, Point3f p1, Point3f p2, Point3f p3, Point3f p4)
    {
        var dist2 = p2.DistToSq(p4);
        var dist1 = p1.DistToSq(p3);
        const double cUnit2 = 0.000001;
        if (Math.Min(dist2, dist1) < cUnit2)
            return;
        Vector3h normal = (Vector3h)(dist2 > dist1 ? (p4 - p1)*(p2 - p1) : (p1 - p2)*(p3 - p2));
        int idx0 = mesh.Position.Count;
        mesh.Position.AddM(p1, p2, p3, p4);
        // All four unshared corners take the one cross-product normal, which is not normalized
        // here.
        mesh.Normal.AddM(normal, normal, normal, normal);
        mesh.Vertex.AddM(
            idx0 + 0, idx0 + 1, idx0 + 2,
            idx0 + 3, idx0 + 2, idx0 + 1);
    }

    private Mesh3 mMesh;
    private bool mGotFirstPicket;
    private Point3f mPt1;
    private Point3f mPt2;
};
