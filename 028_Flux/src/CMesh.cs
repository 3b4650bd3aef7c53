/*
 * Builds compact indexed meshes of triangles and wire lines and converts them back into renderable
 * node lists. A Builder collects vertices through AddNode, AddLine and the AddMesh overloads,
 * sharing equal points and normals, and Build freezes them into a CMesh. The packed uint array
 * starts with a version, a triangle count and a line count, followed by one (normal index, point
 * index) pair per triangle vertex and then one pair of point indices per line. Every reader
 * (GetTriangles, UnpackForRender, GetWires) walks that same layout, so the builder and readers
 * must change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace Flux {
    /// <summary>
    /// Declarative mesh, built with a CMesh.Builder.
    /// </summary>
    public class CMesh {
        public class Builder {
            /// <summary>
            /// Holds one key per accepted line so the same index pair is stored once.
            /// </summary>
            private HashSet<ulong> mLinesDone = new HashSet<ulong>();  // eliminate repetition in lines
            private List<Point3f> mPts = new List<Point3f>();
            private List<Vector3h> mVecs = new List<Vector3h>();
            /// <summary>
            /// Each triangle vertex takes two entries, normal index then point index, so one
            /// triangle is six entries.
            /// </summary>
            private List<uint> mTris = new List<uint>();          // v1p1, v2p2, v3p3, etc
            private List<uint> mLines = new List<uint>();         // p1p2, p3p4, etc. 
            /// <summary>
            /// Points found equal by Point3f.Comparer(3) share one index, and triangles and lines
            /// both index into this list.
            /// </summary>
            private Dictionary<Point3f, uint> mPMap = new Dictionary<Point3f, uint>(Point3f.Comparer(3));
            private Dictionary<Vector3h, uint> mVMap = new Dictionary<Vector3h, uint>(Vector3h.Comparer(2));

            public void AddNode(Point3f pt, Vector3f vec) {
                // The normal is narrowed to Vector3h before lookup, so normals found equal by
                // Vector3h.Comparer(2) share one slot.
                Vector3h vec_ = (Vector3h)vec;
                uint ivec;
                if (!mVMap.TryGetValue(vec_, out ivec)) {
                    ivec = (uint)mVecs.Count;
                    mVMap.Add(vec_, ivec);
                    mVecs.Add(vec_);
                }
                uint ipt;
                if (!mPMap.TryGetValue(pt, out ipt)) {
                    ipt = (uint)mPts.Count;
                    mPMap.Add(pt, ipt);
                    mPts.Add(pt);
                }
                // The normal index goes first; GetTriangles and UnpackForRender read the pair in
                // this order.
                mTris.Add(ivec);
                mTris.Add(ipt);
            }
            public void AddNode(PosNormal node) {
                AddNode(node.Pos, (Vector3f)node.Normal);
            }


            public Builder AddMeshFlat(CMesh mesh, Matrix3 xfm = null) {
                xfm ??= Matrix3.Identity;
                // Every vertex gets the same +Z normal, whatever the source mesh's orientation.
                Vector3f normal = new Vector3f(0, 0, 1);
                var (tpts, tidx) = mesh.GetTriangles();
                // The triangle indices come in groups of three, so adding them in order keeps the
                // triangles intact.
                foreach (var idx in tidx)
                    AddNode(tpts[idx] * xfm, normal);
                return this;
            }
            public Builder AddMeshFlat(IEnumerable<CMesh> mesh, Matrix3 xfm = null) {
                foreach (var m in mesh)
                    AddMeshFlat(m, xfm);
                return this;
            }


            // Add a Mesh3: its triangles and its silhouette lines
            public Builder AddMesh(Mesh3 mesh, Matrix3 xfm = null) {
                // A null mesh is ignored, and the builder is returned unchanged for chaining.
                if (mesh == null) return this;
                xfm ??= Matrix3.Identity;
                var nodes = mesh.Nodes.ToList();
                foreach (var idx in mesh.Indices) {
                    AddNode(nodes[idx].Pos * xfm, (Vector3f)nodes[idx].Normal * xfm);
                }

                // The silhouette comes as a flat list of endpoints, taken two at a time as (start,
                // end).
                var lines = mesh.GetSilhouetteLines().ToList();   // shareation of points prevents indices from working here
                for (int i = 0; i < lines.Count; i += 2)
                    AddLine(lines[i] * xfm, lines[i + 1] * xfm);
                return this;
            }
            // Add an HMesh: triangle indices first, then line strips
            public Builder AddMesh(HMesh mesh) {
                // A non-null Index16 selects 16-bit indices, and the separator value then becomes
                // 0xffff instead of 0xffffffff.
                var small = mesh.Index16 != null;
                uint GetN(int n) => small ? mesh.Index16[n] : mesh.Index32[n];
                var count = small ? mesh.Index16.Length : mesh.Index32.Length;
                uint nClear = small ? 0xffffU : 0xffffffffU;

                // The first TriIndices entries are triangle vertices; these are added without any
                // transform.
                for (var i = 0; i < mesh.TriIndices; i++) {
                    var node = mesh.Nodes[(int)GetN(i)];
                    AddNode(node.Pos, (Vector3f)node.Normal);
                }

                uint lpi = nClear;      // last part index
                for (var i = mesh.TriIndices; i < count; i++) {
                    var pi = GetN(i);
                    if (lpi != nClear && pi != nClear)
                        AddLine(mesh.Nodes[(int)lpi].Pos, mesh.Nodes[(int)pi].Pos);
                    lpi = pi;
                }
                return this;
            }

            public void AddLine(Point3f a, Point3f b) {
                if (!mPMap.TryGetValue(a, out uint ia)) {
                    ia = (uint)mPts.Count;
                    mPMap.Add(a, ia);
                    mPts.Add(a);
                }
                if (!mPMap.TryGetValue(b, out uint ib)) {
                    ib = (uint)mPts.Count;
                    mPMap.Add(b, ib);
                    mPts.Add(b);
                }
                BA.Sort(ref ia, ref ib);
                // The key puts ia in the high 32 bits and ib in the low 32. For example, ia=2 and
                // ib=5 give (2<<32)|5.
                ulong SSS = ((ulong)ia << 32) | ib;     // sortable sequence (hah)
                // HashSet.Add returns false for a key already seen, so a repeated line adds
                // nothing.
                if (mLinesDone.Add(SSS)) {
                    mLines.Add(ia);
                    mLines.Add(ib);
                }
            }

            public CMesh Build() {
                var u32 = new List<uint>();
                uint version = 1;
                // Divides by six because each triangle has three vertices of two entries each. For
                // example, 12 entries give ctri = 2.
                uint ctri = (uint)mTris.Count / (2 * 3);
                uint cline = (uint)mLines.Count / 2;
                u32.Add(version);
                u32.Add(ctri);      // for things that support it. 
                u32.Add(cline);
                u32.AddRange(mTris);
                u32.AddRange(mLines);
                // With nothing added, the code array is just [1, 0, 0].
                return new CMesh(mPts.ToIArray(), mVecs.ToIArray(), u32.ToIArray());
            }
        }

        private static CMesh sEmpty;

        private ImmutableArray<Point3f> mPts;       // Indexable array of vertices
        private ImmutableArray<Vector3h> mVecs;     // Only used for rendering
        private ImmutableArray<uint> mCode64;       // code-64 rows for ptx
        private Bound3 _bound = Bound3.Empty;

        private CMesh() { }
        private CMesh(ImmutableArray<Point3f> pts, ImmutableArray<Vector3h> vecs, ImmutableArray<uint> code) {
            mPts = pts;
            mVecs = vecs;
            mCode64 = code;
        }

        /// <summary>
        /// Built on first use and reused after that.
        /// </summary>
        public static CMesh Empty => sEmpty ?? (sEmpty = new Builder().Build());

        public Bound3 Bound {
            get {
                // Computed lazily and cached. If the result is itself empty, as with no points, it
                // is computed again on every call.
                if (_bound.IsEmpty)
                    _bound = new Bound3(Pts);

                return _bound;
            }
        }

        public Bound3 GetBound(Matrix3 xfm) => new Bound3(Pts, xfm);

        /// <summary>
        /// Return a list of triangles
        /// </summary>
        public (ImmutableArray<Point3f> pts, int[] indices) GetTriangles() {
            // Only the point index of each vertex pair is kept. The normal index is read and
            // dropped so the cursor stays aligned.
            var tris = (int)mCode64[1];
            var o = 3;                      // index of first tri vertex
            var o_ = 0;
            var idx = new int[tris * 3];
            for (int i = 0; i < tris * 3; i++) {
                var _ = mCode64[o++];
                var pt = mCode64[o++];
                idx[o_++] = (int)pt;
            }
            return (Pts, idx);
        }

        public static CMesh operator +(CMesh a, Vector3 vec) {
            return new CMesh(
                a.Pts.Select(pt => (Point3f)((Point3)pt + vec)).ToIArray(),
                a.mVecs,
                a.mCode64);
        }

        // rotation is not invalid: normals must be transformed
        public static CMesh operator *(CMesh mesh, Matrix3 xfm) {
            // Only the points are transformed. The code array is shared as is, because point and
            // normal indices stay valid.
            var pts = mesh.Pts.Select(a => a * xfm).ToIArray();    // row 1..num_pts
            // Normals are recomputed only when the matrix has rotation; otherwise the existing
            // normals are reused.
            ImmutableArray<Vector3h> vecs = (xfm.HasRotation ?
                mesh.mVecs.Select(a => (Vector3h)((Vector3f)a * xfm)).ToIArray() :
                mesh.mVecs);
            return new CMesh(pts, vecs, mesh.mCode64);
        }

        // If we ever care about performance here, this create thousands of garbage classes along the way. 
        // It would be faster to directory operate on PosNormal array rather than deal in CMeshbuilder classes.
        public static CMesh operator +(CMesh a, CMesh b) {
            var anodes = new List<PosNormal>();
            var atris = new List<int>();
            var alines = new List<int>();
            // Both meshes go through render unpacking and a fresh Builder, so points equal across
            // a and b share one index and lines repeated between them are dropped.
            a.UnpackForRender(anodes, atris, alines, 0);

            CMesh.Builder bld = new CMesh.Builder();
            foreach (int tii in atris)
                bld.AddNode(anodes[tii]);
            for (int i = 0; i < alines.Count; i += 2)
                bld.AddLine(anodes[alines[i]].Pos, anodes[alines[i + 1]].Pos);

            var bnodes = new List<PosNormal>();
            var btris = new List<int>();
            var blines = new List<int>();
            b.UnpackForRender(bnodes, btris, blines, 0);
            foreach (int tii in btris)
                bld.AddNode(bnodes[tii]);
            for (int i = 0; i < blines.Count; i += 2)
                bld.AddLine(bnodes[blines[i]].Pos, bnodes[blines[i + 1]].Pos);

            return bld.Build();
        }

        /// <summary>
        /// Returns list of index in UNROTATED points in nodes starting at pts list offset
        /// </summary>
        public void UnpackForRender(List<PosNormal> nodes, List<int> indices, List<int> wires, int offset = 0) {
            nodes.Clear();
            indices.Clear();
            wires.Clear();

            var tris = (int)mCode64[1];
            var lines = (int)mCode64[2];
            var o = 3;           // index of first tri vertex
            // Keyed by (normal index << 32 | point index), so each distinct point and normal pair
            // becomes one output node.
            var PNmap = new Dictionary<ulong, int>();       // (PN) to index in out array
            var Pmap = new Dictionary<uint, int>();

            for (int i = 0; i < tris * 3; i++) {
                uint vecIdx = mCode64[o++];
                uint ptsIdx = mCode64[o++];     // these are rows (of 2.5)
                ulong cat = ((ulong)vecIdx << 32) | ptsIdx;
                if (!PNmap.TryGetValue(cat, out int ioff)) {
                    ioff = nodes.Count; ;
                    PNmap.Add(cat, ioff);
                    // Records the last node made for each point, so a line endpoint can reuse a
                    // triangle node at that point.
                    Pmap[ptsIdx] = ioff;
                    nodes.Add(new PosNormal(mPts[(int)ptsIdx], mVecs[(int)vecIdx]));
                }
                // The offset is added to every emitted index. This lets a caller append these
                // nodes after others already in a shared buffer.
                indices.Add(ioff + offset);
            }

            for (int i = 0; i < lines * 2; i++) {
                uint ptsIdx = mCode64[o++];
                if (!Pmap.TryGetValue(ptsIdx, out int ioff)) {
                    ioff = nodes.Count; ;
                    Pmap.Add(ptsIdx, ioff);
                    // A point used only by lines gets the first stored normal through SafeGet(0).
                    nodes.Add(new PosNormal(mPts[(int)ptsIdx], mVecs.SafeGet(0)));
                }
                wires.Add(ioff + offset);
            }
        }

        // return list of points (not dup'ed) suitable for wires in an array. 
        public List<Point3f> GetWires() {
            var tris = (int)mCode64[1];
            var lines = (int)mCode64[2];
            // Skips the three header entries and six entries per triangle, leaving the line pairs.
            // For example, with 2 triangles the skip is 15.
            return mCode64                  
                .Skip(3 + 3 * 2 * tris)
                .Take(2 * lines)
                .Select(a => mPts[(int)a])
                .ToList();
        }

        public string ToTMesh() {
            var str = new StringBuilder();
            var nodes = new List<PosNormal>();
            var tris = new List<int>();
            var lines = new List<int>();
            UnpackForRender(nodes, tris, lines);
            // Writes the TMESH header, a 1, then the node count, then one line per node with its
            // position and normal.
            str.Append($"TMESH\n1\n{nodes.Count}\n");
            foreach (var node in nodes)
                str.Append($"{node.Pos},  {node.Normal}\n");
            str.Append($"{tris.Count / 3}\n");
            for (int i = 0; i < tris.Count; i += 3)
                str.Append($"{tris[i]} {tris[i+1]} {tris[i+2]}\n");
            str.Append($"{lines.Count / 2}\n");
            for (int i = 0; i < lines.Count; i += 2)
                str.Append($"{lines[i]} {lines[i+1]}\n");
            str.Append("EOF\n");
            return str.ToString();
        }

        [PostLoad]
        private void PostLoad(Dictionary<string, object> extra) {
            // Any non-blank extra data left after loading raises NotImplementedException.
            if (!extra.IsBlank())
                throw new NotImplementedException();
        }

        public ImmutableArray<Point3f> Pts => mPts;
    }
}
