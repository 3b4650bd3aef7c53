/*
 * Holds a compact render mesh: an array of 18-byte nodes (position plus half-precision normal) and
 * one index buffer, 16-bit when the node count is small enough and 32-bit otherwise. The first
 * TriIndices entries are triangle corners; the rest are line strips split by an all-ones restart
 * value. The VertexPool constructor builds nodes and indices by deduplicating position/normal
 * pairs, ToMesh3 expands the buffer back into triangles and line segment pairs, and Xform
 * transforms the nodes in place.
 */
using System.Runtime.InteropServices;

namespace Flux;

public class HMesh
{
    public readonly Node[] Nodes;
    public readonly ushort[] Index16;
    public readonly uint[] Index32;
    public readonly int TriIndices;

    public HMesh(Node[] nodes, ushort[] idx16, uint[] idx32, int triIndices)
    {
        Nodes = nodes;
        TriIndices = triIndices;
        Index16 = idx16;
        Index32 = idx32;
    }

    /// <summary>
    /// tris holds (position index, normal index) pairs; wires holds position indices with -1 ending
    /// each strip. BeginHMesh and EndHMesh bracket the pool calls so vertex numbers start at 0 and
    /// follow the order nodes are appended here.
    /// </summary>
    public HMesh(VertexPool pool, List<int> tris, List<int> wires)
    {
        pool.BeginHMesh();
        var nodes = new List<Node>();
        var idx = new List<uint>();

        for (int i = 0; i < tris.Count; i += 2) {
            int iPos = tris[i];
            int iNormal = tris[i + 1];
            // The pool returns true only when it issues a new vertex number, so a node is added
            // exactly then and node i has vertex number i.
            if (pool.Vertex(iPos, iNormal, out uint iVertex)) {
                nodes.Add(new Node {
                    Pos = pool.Position[iPos],
                    Normal = pool.Normal[iNormal],
                });
            }
            idx.Add(iVertex);
        }
        TriIndices = idx.Count;

        uint prev = 0xFFFFFFFF;
        for (int i = 0; i < wires.Count; i++) {
            int p = wires[i];
            // A separator is written only after a real vertex, so leading or repeated -1 entries
            // add nothing.
            if (p == -1) {
                if (prev != 0xFFFFFFFF) {
                    idx.Add(prev = 0xFFFFFFFF);
                }
            } else {
                // Wire nodes borrow Normal[0]; a position already used by a triangle reuses that
                // node whatever its normal.
                if (pool.Vertex(p, out uint v)) {
                    nodes.Add(new Node { Pos = pool.Position[p], Normal = pool.Normal[0] });
                }
                // Skips a vertex equal to the one just written, so a strip never repeats a point
                // back to back.
                if (v != prev)
                    idx.Add(prev = v);
            }
        }

        Nodes = nodes.ToArray();
        if (nodes.Count < 65530) {    // do NOT use ushort.MaxValue here because it's used for lines
            Index16 = new ushort[idx.Count];
            for (int i = 0; i < idx.Count; i++) {
                // The restart value 0xFFFFFFFF narrows to 65535 here, which ToMesh3 reads as the
                // 16-bit separator.
                Index16[i] = (ushort)idx[i];
            }
        } else {
            Index32 = new uint[idx.Count];
            idx.CopyTo(Index32);
        }

        pool.EndHMesh();
    }

    private HMesh() {}

    [StructLayout(LayoutKind.Explicit, Size = 18), AuPrimitive]
    public struct Node
    {
        [FieldOffset(0)]
        public Point3f Pos;
        [FieldOffset(12)]
        public Vector3h Normal;

        public static unsafe void ToByteStm(Node node, ByteStm stm)
        {
            // Copies the struct's raw 18 bytes as laid out; FromByteArray instead reads the two
            // fields one after the other.
            stm.Write(&node, sizeof(Node));
        }
        public static unsafe Node FromByteStm(ByteStm stm)
        {
            Node node;
            stm.Read(&node, sizeof(Node));
            return node;
        }
        public static Node FromByteArray(ByteStm bs)
        {
            Node n;
            Point3f pos = Point3f.FromByteStm(bs);
            Vector3h normal = Vector3h.FromByteStm(bs);
            n.Pos = pos;
            n.Normal = normal;
            return n;
        }
    }

    public bool IsEmpty
    {
        get
        {
            if (Index16 == null && Index32 == null) {
                return true;
            }
            // A mesh holding only wire indices still counts as empty.
            if (TriIndices == 0) {
                return true;
            }
            return false;
        }
    }

    public HMesh Clone()
    {
        Node[] nodes = Nodes.ToArray();
        ushort[] idx16 = Index16?.ToArray();
        uint[] idx32 = Index32?.ToArray();
        return new HMesh(nodes, idx16, idx32, TriIndices);
    }

    public void GetOuterPoints(List<Point3f> pts)
    {
        for (int i = 0; i < Nodes.Length; i++) {
            pts.Add(Nodes[i].Pos);
        }
    }

    public Mesh3 ToMesh3()
    {
        var m = new Mesh3();
        m.Position.AddRange(Nodes.Select(a => a.Pos));
        m.Normal.AddRange(Nodes.Select(a => a.Normal));

        if (Index16 != null) {
            for (int i = 0; i < TriIndices; i++)
                m.Vertex.Add(Index16[i]);
            // a holds the previous index, with 65535 meaning none, so a strip of k points yields
            // k-1 segments.
            ushort a = 65535;
            for (int i = TriIndices; i < Index16.Length; i++) {
                ushort v = Index16[i];
                if (a != 65535 && v != 65535) {
                    m.AuxLine.Add(a);
                    m.AuxLine.Add(v);
                }
                a = v;
            }
        } else {
            for (int i = 0; i < TriIndices; i++)
                m.Vertex.Add((int)Index32[i]);
            uint a = uint.MaxValue;
            for (int i = TriIndices; i < Index32.Length; i++) {
                uint v = Index32[i];
                if (a != uint.MaxValue && v != uint.MaxValue) {
                    m.AuxLine.Add((int)a);
                    m.AuxLine.Add((int)v);
                }
                a = v;
            }
        }

        return m;
    }

    public void Xform(Matrix3 xfm)
    {
        for (int i = 0; i < Nodes.Length; i++) {
            ref Node iNode = ref Nodes[i];
            iNode.Pos *= xfm;
        }
        // Normals change only when the matrix rotates or mirrors, and then only by its scale-free
        // part, so scaling never changes their length.
        if (xfm.HasRotation || xfm.HasMirror) {
            Matrix3 basis = xfm.WithoutScaling();
            for (int i = 0; i < Nodes.Length; i++) {
                ref Node iNode = ref Nodes[i];
                iNode.Normal = (Vector3h)((Vector3f)iNode.Normal * basis);
            }
        }
    }
}
