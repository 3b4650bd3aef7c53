/*
 * Assigns dense vertex numbers to position/normal index pairs for one HMesh at a time, between
 * BeginHMesh and EndHMesh. Per position it remembers only the last normal index used and the
 * number it got; the return value tells the caller when a new number was issued.
 */
namespace Flux;

/// <summary>
/// Joins various positions & normals to form a pool of vertices for a HMesh
/// </summary>
public class VertexPool
{
    public Point3f[] Position;
    public Vector3h[] Normal;

    //-------------------------------------------------------------
    // Constructor

    public VertexPool()
    {
    }

    //-----------------------------------------------------------------------
    // HMesh Operations

    public void BeginHMesh()
    {
        mNextVertex = 0;
        mMinPosition = int.MaxValue;
        mMaxPosition = int.MinValue;
    }

    public void EndHMesh()
    {
        // Only the touched range is reset to -1, so the next HMesh sees no earlier vertices;
        // mPosVertex needs no reset because it is read only after a match.
        for (int i = mMinPosition; i <= mMaxPosition; i++) {
            mPosNormal[i] = -1;
        }
    }

    public bool Vertex(int position, int normal, out uint vertex)
    {
        if (position < mMinPosition)
            mMinPosition = position;
        if (position > mMaxPosition)
            mMaxPosition = position;

        while (mPosNormal.Count <= position) {
            mPosNormal.Add(-1);
            mPosVertex.Add(0);
        }
        // Only one normal per position is remembered: (5,1) gives 0, (5,1) again 0, (5,2) gives 1,
        // then (5,1) a new 2.
        if (mPosNormal[position] == normal) {
            vertex = mPosVertex[position];
            return false;
        }
        mPosNormal[position] = normal;
        mPosVertex[position] = vertex = mNextVertex++;
        return true;
    }

    public bool Vertex(int position, out uint vertex)
    {
        if (position < mMinPosition)
            mMinPosition = position;
        if (position > mMaxPosition)
            mMaxPosition = position;

        while (mPosNormal.Count <= position) {
            mPosNormal.Add(-1);
            mPosVertex.Add(0);
        }
        // Any earlier use of the position, with any normal, is reused; a new one is marked with
        // normal 0.
        if (mPosNormal[position] != -1) {
            vertex = mPosVertex[position];
            return false;
        }
        mPosNormal[position] = 0;
        mPosVertex[position] = vertex = mNextVertex++;
        return true;
    }

    //-----------------------------------------------------------------------
    // Private data

    private readonly List<int> mPosNormal = new List<int>();
    private readonly List<uint> mPosVertex = new List<uint>();

    private uint mNextVertex;

    private int mMinPosition = int.MaxValue;
    private int mMaxPosition = int.MinValue;
}
