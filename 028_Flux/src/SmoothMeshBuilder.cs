/*
 * Generates smooth-shaded triangles from indexed points. Build makes three passes: it gives each
 * triangle a unit normal and area and links it into a face chain at each corner; at each vertex it
 * groups faces whose normals lie within 60 degrees, adds one mesh vertex per group with the
 * area-weighted average normal, and rewrites each face's group to that vertex id; finally it emits
 * every triangle with those ids and per-edge stencil flags. All points and index triples go in
 * through AddPt and AddIdx before Build.
 */
using System.Threading;

namespace Flux;

public class SmoothMeshBuilder
{
    // cosine of the smoothing angle
    private const double mCos = 0.5; // cos(60.0.ToRadians());

    public SmoothMeshBuilder(Mesh3 m, Matrix3 xfm)
    {
        mMesh = m;
        mXfm = xfm;
    }
    public void AddPt(Point3 pt)
    {
        // Points are transformed on entry, so normals and areas are computed in transformed space.
        Arr.Add(ref mVertex, ref mcVertex, new Vertex(pt * mXfm));
    }
    public void AddIdx(params int[] idx)
    {
        mIdx.AddRange(idx);
    }
    public void Build()
    {
        Build(default);
    }
    public void Build(CancellationToken cancel)
    {
        mCancel = cancel;
        for (int ii = 0; ii < mIdx.Count; ii += 3)
        {
            // Cancellation is checked once per 100 items in each pass; here ii steps by 3, so that
            // is every 100 triangles.
            if (ii % 100 == 0)
            {
                CheckCancel();
            }
            Face face = new Face(mIdx[ii], mIdx[ii+1], mIdx[ii+2]);
            Point3 pt1 = mVertex[face.A].Pos;
            Point3 pt2 = mVertex[face.B].Pos;
            Point3 pt3 = mVertex[face.C].Pos;
            Vector3 cross = (pt2 - pt1) * (pt3 - pt1);
            // Vec becomes the unit normal and Area the cross-product length (twice the triangle's
            // area), used later as a weight.
            face.Area = cross.Length;
            face.Vec = cross / face.Area;
            // mcFace is the index this face receives from the Arr.Add below.
            AddFaceToVert(face.A, mcFace);
            AddFaceToVert(face.B, mcFace);
            AddFaceToVert(face.C, mcFace);
            Arr.Add(ref mFace, ref mcFace, face);
        }
        for (int ii = 0; ii < mcVertex; ii++)
        {
            if (ii % 100 == 0)
            {
                CheckCancel();
            }
            GroupFaces(ref mVertex[ii]);
        }
        for (int iF = 0; iF < mcFace; iF++)
        {
            Face face = mFace[iF];
            if (iF % 100 == 0)
            {
                CheckCancel();
            }
            Vertex v1 = mVertex[face.A];
            Vertex v2 = mVertex[face.B];
            Vertex v3 = mVertex[face.C];
            // Each corner's flag concerns the edge to the next corner: A-B, B-C, C-A.
            mMesh.AddTriangle(
                GetVID(v1, iF), IsStencil(v1, face.B),
                GetVID(v2, iF), IsStencil(v2, face.C),
                GetVID(v3, iF), IsStencil(v3, face.A)
                );
        }
    }
    public int CVertex
    {
        get { return mcVertex; }
    }
    // PRIVATE, PRIVATE, PRIVATE

    private void AddFaceToVert(int nVert, int nFace)
    {
        FaceData fd = new FaceData();
        fd.NFace = nFace;
        fd.NGroup = -1;
        mChains.Add(ref mVertex[nVert].FaceChain, fd);
    }
    private void CheckCancel()
    {
        mCancel.ThrowIfCancellationRequested();
    }
    private void GroupFaces(ref Vertex c)
    {
        int cGroup = 0;
        mChains.GatherRawIndices(c.FaceChain, mVF);
        for (int ii = 0; ii < mVF.Count; ii++)
        {
            FaceData fdCur = mChains.Data[mVF[ii]];
            Vector3 vec1 = mFace[fdCur.NFace].Vec;
            // A face takes the group of each earlier face within 60 degrees, so with several
            // matches the last wins, and a face matching none starts a new group. Example: normals
            // f0, f1, f2 where only f0 and f2 are close give groups 0, 1, 0.
            for (int kk = 0; kk < ii; kk++)
            {
                FaceData fdPrev = mChains.Data[mVF[kk]];
                if (mFace[fdPrev.NFace].Vec.CosineToAlreadyNormalized(vec1) > mCos)
                {
                    fdCur.NGroup = fdPrev.NGroup;
                }
            }
            if (fdCur.NGroup == -1)
            {
                fdCur.NGroup = cGroup++;
            }
            mChains.Data[mVF[ii]] = fdCur;
        }
        // mAvgs and mVIDs are reused across vertices and only grow, so just the first cGroup slots
        // are cleared and used.
        while (mAvgs.Count < cGroup)
        {
            mAvgs.Add(Vector3.Zero);
            mVIDs.Add(0);
        }
        for (int ii = 0; ii < cGroup; ii++)
        {
            mAvgs[ii] = Vector3.Zero;
        }
        foreach (int iFDRaw in mVF)
        {
            FaceData fdCur = mChains.Data[iFDRaw];
            Face f = mFace[fdCur.NFace];
            mAvgs[fdCur.NGroup] += f.Vec * f.Area;
        }
        for (int ii = 0; ii < cGroup; ii++)
        {
            int iVID = mMesh.AddPos((Point3f)c.Pos);
            // Normalizing the area-weighted sum lets larger faces pull the group normal harder.
            mMesh.AddNormal((Vector3f)mAvgs[ii].Normalized());
            mVIDs[ii] = iVID;
        }
        foreach (int iFDRaw in mVF)
        {
            FaceData fdCur = mChains.Data[iFDRaw];
            // From here on NGroup holds the mesh vertex id rather than the local group number;
            // GetVID and IsStencil read it in that form.
            fdCur.NGroup = mVIDs[fdCur.NGroup];
            mChains.Data[iFDRaw] = fdCur;
        }
    }
    private int GetVID(Vertex v, int nFace)
    {
        foreach (FaceData fd in mChains.Enum(v.FaceChain))
        {
            if (fd.NFace == nFace)
                return fd.NGroup;
        }
        throw new InvalidOperationException("Face not found for vertex");
    }
    private bool IsStencil(Vertex c, int next)
    {
        if (Wireframe) {
            return true;
        }
        // Flags the edge from c to next when fewer than two faces at c contain next, or when the
        // first two that do lie in different groups; comparing vertex ids works because each group
        // at c got its own id.
        int cMatches = 0;
        int nMatchGroup = 0;
        foreach (FaceData fd in mChains.Enum(c.FaceChain))
        {
            if (mFace[fd.NFace].Contains(next))
            {
                if (++cMatches == 1)
                {
                    nMatchGroup = fd.NGroup;
                }
                else
                {
                    return (nMatchGroup != fd.NGroup);
                }
            }
        }
        return true;
    }
    private struct Vertex
    {
        public Point3 Pos;
        public int FaceChain;

        public Vertex(Point3 p)
        {
            Pos = p;
            FaceChain = 0;
        }
    }
    private struct Face
    {
        public int A;
        public int B;
        public int C;
        public Vector3 Vec;
        public double Area;

        public Face(int a, int b, int c)
        {
            A = a;
            B = b;
            C = c;
            Vec = Vector3.Zero;
            Area = 0;
        }
        public bool Contains(int n)
        {
            return (A == n || B == n || C == n);
        }
    }
    private struct FaceData
    {
        public int NFace;   // number of face in mFace
        public int NGroup;  // group number of this face within this vertex's groups
    }

    public bool Wireframe;
    private Vertex[] mVertex;
    private int mcVertex;
    private Face[] mFace;
    private int mcFace;
    private List<int> mVF = [];     // array of raw indices - reduces allocations
    private Mesh3 mMesh;
    private Matrix3 mXfm;
    private List<Vector3> mAvgs = [];          // reduce allocations
    private List<int> mVIDs = [];
    private Chains<FaceData> mChains = new Chains<FaceData>();
    private List<int> mIdx = [];
    private CancellationToken mCancel;
};
