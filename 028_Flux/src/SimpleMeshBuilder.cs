/*
 * Appends transformed triangle corners to a Mesh3 one at a time, reusing a recent position when
 * both position and normal match, and can flip each finished triangle's winding.
 */
namespace Flux;

public class SimpleMeshBuilder
{
    public bool ReverseTriangles; // for shelling, reverse the triangles to make surfaces face outwards (negative volumes)
    private Matrix3 mXfm;
    private Mesh3 mMesh;

    public SimpleMeshBuilder(Mesh3 mesh, Matrix3 xfm)
    {
        mXfm = xfm;
        mMesh = mesh;
    }

    public void AddVertex(Point3 pos, Vector3 vec, bool edge = false)
    {
        Point3f tpos = (Point3f)(pos * mXfm);
        Vector3h tvec = (Vector3h)(vec * mXfm);
        // Only the last 10 positions are searched, so an equal vertex added earlier gets a new
        // entry.
        int first = Math.Max(mMesh.Position.Count-10, 0);
        int iPos = -1;
        for (int i = mMesh.Position.Count - 1; i >= first; i--) {
            if (mMesh.Position[i].EQ(tpos))
                if (mMesh.Normal[i].EQ(tvec)) {  // only return existing vertex if normal matches
                    iPos = i;
                    break;
                }
        }
        if (iPos == -1) {
            iPos = mMesh.Position.Count;
            mMesh.Position.Add(tpos);
            mMesh.Normal.Add(tvec);
        }
        mMesh.Vertex.Add(iPos);
        mMesh.Edge.Add(edge);

        // for shelling, reverse the polarity of the triangle
        if (ReverseTriangles) {
            int i = mMesh.Vertex.Count - 1;
            // On each triangle's third corner, swapping the last two indices reverses the winding;
            // swapping the first and third edge flags keeps each flag on its edge when flag k
            // describes the edge from corner k to the next.
            if (i % 3 == 2) {
                int q = mMesh.Vertex[i];
                mMesh.Vertex[i] = mMesh.Vertex[i - 1];
                mMesh.Vertex[i - 1] = q;
                bool f = mMesh.Edge[i];
                mMesh.Edge[i] = mMesh.Edge[i - 2];
                mMesh.Edge[i - 2] = f;
            }
        }
    }
}
