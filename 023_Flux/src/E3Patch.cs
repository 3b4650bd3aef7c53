/*
 * Describes a thick strip as matching rows of bottom points, top points and rib normals, one row
 * per station. From these it builds a cached render mesh, a cached outline point list and an
 * unfolded flex form. Transforming the patch clears both caches, while FlushTrueShape clears only
 * the mesh and redraws.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public class E3Patch : E3Thick
{
    public double                 FlatWidth;
    public double                 KFactor;
    public double                 Radius;
    public Hole[] Holes;

    /// <summary>
    /// The three sequences are indexed in step, so they must have equal length; ToFlex also reads
    /// index 1, so it needs at least two stations.
    /// </summary>
    public E3Patch(IEnumerable<Point3> bottom, IEnumerable<Point3> top, IEnumerable<Vector3> ribs)
    {
        mBottom = bottom.ToArray();
        mTop = top.ToArray();
        mRibNormal = ribs.ToArray();
    }

    Point3f[] _OuterPoints;
    private readonly Point3[] mBottom;
    private readonly Point3[] mTop;
    private readonly Vector3[] mRibNormal;

    public override IEnumerable<E3Thick> Windward
    {
        get
        {
            yield break;
        }
        set { }
    }
    public override E3Thick Leeward
    {
        get => null;
        set { }
    }
    public override void PrepareToRemove() { }

    public override void Detach(E3Thick other) { }

    public override E3Thick Mirrored() => null;
    public override void FlushTrueShape()
    {
        _thickMesh = null;
        Redraw();
    }
    public E3Flex ToFlex()
    {

        // Radii under 0.1 yield no flex form, and callers get null.
        if (Radius < 1e-1) return null;
        // The origin is the middle of the first section: halfway between its edge points, pushed
        // half a thickness along the rib normal.
        Point3 origin = mBottom[0].Midpoint(mTop[0]) + mRibNormal[0] * Thickness / 2;
        Vector3 ang = (mBottom[0] - mTop[0]).Normalized(),
                 bring = mRibNormal[0].Normalized(),
                 deg = (bring * ang).Normalized();
        Point3 alt = mBottom[1].Midpoint(mTop[1]) + mRibNormal[1] * Thickness / 2;
        // The flips make deg point toward the second station, bring toward the last station, and
        // ang agree with the product of deg and bring.
        if ((alt - origin).Opposing(deg)) deg = -deg;

        var sz = mTop.Length - 1;
        Point3 axis = mBottom[sz].Midpoint(mTop[sz]) + mRibNormal[sz] * Thickness / 2;
        if ((axis - origin).Opposing(bring)) bring = -bring;
        if ((deg * bring).Opposing(ang)) ang = -ang;

        List<Pline> sta1 = new();
        // end is the total bend angle between the first and last rib normals; aR is the inner
        // radius.
        var end = mRibNormal[0].AngleTo(mRibNormal[sz]);
        var aR = Radius - Thickness;
        var kFact = KFactor;

        // A given width sets the K factor from FlatWidth = (aR + k·Thickness)·end, clamped to
        // -0.5..1.5; e.g. width 10, end π/2, aR 4, thickness 2 gives about 1.18. Otherwise the
        // width is derived from k (k 0.5 gives 5·π/2 ≈ 7.85) and stored, so later calls take this
        // branch.
        if (FlatWidth > 0.01)
        {
            var extFlatLen = FlatWidth / end;
            kFact = ((extFlatLen - aR) / Thickness).Clamp(-0.5, 1.5);
        }
        else
            FlatWidth = (aR + kFact * Thickness) * end;
        var zero = new List<Point2>();
        var sideBends = new AirBendSpine(Thickness, end, aR, kFact);
        // Each station lies at an even share of the flat width, with its points projected onto the
        // line through origin along ang. One point of each pair is appended and the other
        // prepended, so the list runs back along one edge and forward along the other, closing the
        // outline.
        for (var i = 0; i <= sz; i++)
        {
            var len = i * FlatWidth / sz;
            var Pi = mBottom[i].SnappedLieOn(origin, origin + ang);
            var Pt = mTop[i].SnappedLieOn(origin, origin + ang);
            BA.Swap(ref Pi, ref Pt);
            zero.Add(Geo.P2(Pi, len));
            zero.Insert(0, Geo.P2(Pt, len));
        }
        sta1.Add(new Pline(zero).Close().Cleanup());
        return new E3Flex(sideBends, sta1, 0) {Socket = new CoordSystem(origin, ang, deg)};
    }

    public override Mesh3 ThickMesh
    {
        get
        {
            if (_thickMesh != null) return _thickMesh;
            List<Point3> pA = new();
            List<Vector3> nmA = new();
            var len = mTop.Length;
            var mesh = new Mesh3();
            // Each station adds four corners with one normal each, plus eight index entries, one
            // pair per side edge; the same entry on the next station is therefore 8 further on.
            for (var pi = 0; pi < len; pi++)
            {
                var btm = mBottom[pi];
                var top = mTop[pi];
                Vector3 ext = mRibNormal[pi],
                          opt = ext * Thickness;
                pA.AddM(btm, top, top + opt, btm + opt);
                nmA.AddM(-ext, (top - btm).Normalized(), ext, (btm - top).Normalized());
                var p0 = pi * 4;
                var i0 = pi * 8;
                mesh.PIdx.AddM(p0, p0 + 1, p0 + 1, p0 + 2, p0 + 2, p0 + 3, p0 + 3, p0);
                mesh.NIdx.AddM(p0, p0, p0 + 1, p0 + 1, p0 + 2, p0 + 2, p0 + 3, p0 + 3);
                if (pi < len - 1)
                {
                    var nbtm = pi == 0;
                    var nend = pi == len - 2;
                    // Two triangles join each side edge to the matching edge on the next station,
                    // with flags depending on whether this is the first or last gap.
                    for (var si = 0; si < 8; si += 2)
                    {
                        var ss = (i0 + si);
                        mesh.AddTriangle(ss, true, ss + 8, nend, ss + 9, false);
                        mesh.AddTriangle(ss, false, ss + 9, true, ss + 1, nbtm);
                    }
                }
            }

            // Each end cap reuses its four corners with one new normal; s0 skips past all side
            // indices, then advances four for the second cap.
            var ofs = nmA.Count;
            var s0 = mesh.PIdx.Count;
            var nrm = Geo.GetNormal(pA[0], pA[2], pA[1]);
            nmA.Add(nrm);
            mesh.PIdx.AddM(0, 1, 2, 3);
            mesh.NIdx.AddM(ofs, ofs, ofs, ofs);
            mesh.AddTriangle(s0,       false, s0 + 1, false, s0 + 2, false);
            mesh.AddTriangle(s0, false, s0 + 2, false, s0 + 3, false);


            var s2 = pA.Count - 4;
            ofs++;
            s0 += 4;

            var nrm2 = Geo.GetNormal(pA[s2], pA[s2 + 1], pA[s2 + 2]);
            nmA.Add(nrm2);
            mesh.PIdx.AddM(s2, s2 + 1, s2 + 2, s2 + 3);
            mesh.NIdx.AddM(ofs, ofs, ofs, ofs);
            mesh.AddTriangle(s0, false, s0 + 1, false, s0 + 2, false);
            mesh.AddTriangle(s0,      false, s0 + 2,      false, s0 + 3, false);

            mesh.Position.AddRange(pA.Select(a => (Point3f)a));
            mesh.Normal.AddRange(nmA.Select(a => (Vector3h)a));
            return _thickMesh = mesh;
        }
    }

    /// <summary>
    /// This is built once and then reused until the next transform.
    /// </summary>
    public override Point3f[] OuterPoints => _OuterPoints ??= mBottom.Concat(mTop).Select(a => (Point3f)a).ToArray();

    protected override void XformImp(Matrix3 xfm)
    {
        // Rib normals move with the points, and both caches are cleared so the next read rebuilds
        // them.
        xfm.Transform(mBottom);
        xfm.Transform(mTop);
        xfm.Transform(mRibNormal);
        _thickMesh = null;
        _OuterPoints = null;
    }

    public override void UpdateThickness(double oldT, double newT, bool outer) { }

    public class Hole
    {
        public Pline Shape;
        public Matrix3 Xfm;
        public int From, To;
        public int Side;
    }
}
