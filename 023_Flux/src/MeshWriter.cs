/*
 * Serializes meshes into the compressed format MeshReader reads. The format is a version-2 header
 * with a source name, then for each mesh an index-width byte, a reserved byte, the node,
 * triangle-index and total-index counts, raw 18-byte nodes and the indices. HMesh objects are
 * written as they are, while Mesh3 objects have their silhouette edges appended after the triangle
 * indices as separated strips. Save(Model3) gathers meshes from inserts, surfaces and mesh
 * entities and passes them to the list overload, which writes the length-prefixed payload through
 * Deflate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux
{
	using System.IO.Compression;
    public static class MeshWriter
    {
        unsafe public static void Save(IList<object> meshes, string filename, string name = null)
        {
			ByteStm Mesh = new ByteStm();
            Mesh.WriteInt32(0x1A48534D);
            Mesh.WriteByte(2); // Serialization version = 2
            Mesh.WriteString(name ?? ""); // LW file comes from
            Mesh.WriteInt32(meshes.Count);

            // Entries that are neither HMesh nor Mesh3 write nothing.
            foreach (object entity in meshes)
            {
                HMesh isSurface = entity as HMesh;
                if (isSurface != null)
                {
                    // ushort or uint
                    bool Has16 = isSurface.Index16 != null;
                    Mesh.WriteByte((byte)(Has16 ? 2 : 4));

                    // Padding, reserved for coord sys
                    Mesh.WriteByte(1);
                    
                    Mesh.WriteInt32(isSurface.Nodes.Length);
                    // TriIndices is the count of leading indices that are triangles; the next
                    // count is the full index length.
                    Mesh.WriteInt32(isSurface.TriIndices);

                    Mesh.WriteInt32(Has16 ? isSurface.Index16.Length : isSurface.Index32.Length);
                    fixed (void* pNodes = isSurface.Nodes) Mesh.Write(pNodes, isSurface.Nodes.Length * 18);
                    if (Has16) fixed (void* pIndex = isSurface.Index16) Mesh.Write(pIndex, isSurface.Index16.Length * 2);
                    else fixed(void* pIndex = isSurface.Index32) Mesh.Write(pIndex, isSurface.Index32.Length * 4);
                    continue;
                }

                Mesh3 isMesh = entity as Mesh3;
                if (isMesh != null)
                {
                    Mesh3.Node[] Nodes = isMesh.Nodes.ToArray();

                    // 16-bit indices are used only below 65535 nodes, which keeps 0xFFFF free: the
                    // UInt32.MaxValue separator becomes 65535 after the ushort cast and cannot
                    // equal a node index.
                    bool Has16 = Nodes.Length < 65535;
                    Mesh.WriteByte((byte)(Has16 ? 2 : 4));

                    // Padding, reserved for coord sys
                    Mesh.WriteByte(1);

                    Mesh.WriteInt32(Nodes.Length);
                    var Indices = isMesh.Indices.Select(a => (uint)a).ToList(); // <- Triangles...
                    // Only the triangle indices are counted here, before the silhouette is
                    // appended.
                    Mesh.WriteInt32(Indices.Count);
                    uint Last = UInt32.MaxValue;
                    // Edges sharing an endpoint extend one strip, and a break starts a new strip
                    // after a UInt32.MaxValue separator: edges (0,1),(1,2),(5,6) give
                    // 0,1,2,MAX,5,6.
                    foreach ((int I1, int I2) in isMesh.Silhouette) {
                        uint V1 = (uint)I1;
                        uint V2 = (uint)I2;
                        if (Last != V1) {
                            if (Last != UInt32.MaxValue) {
                                Indices.Add(UInt32.MaxValue);
                            }
                            Indices.Add(V1);
                        }
                        Indices.Add(V2);
                        Last = V2;
                    }
                    // Total count: triangles plus silhouette strips and separators.
                    Mesh.WriteInt32(Indices.Count);
                    fixed (void* pNodes = Nodes) Mesh.Write(pNodes, Nodes.Length * 18);
                    if (Has16) {
                        ushort[] Shorts = Indices.Select(a=> (ushort)a).ToArray();
                        fixed (void* pIndex = Shorts) Mesh.Write(pIndex, Shorts.Length * 2);
                    }
                    else {
                        uint[] uints = Indices.ToArray();
                        fixed (void* pIndex = uints) Mesh.Write(pIndex, uints.Length * 4);
                    }
                    continue;
                }
            }

            if (File.Exists(filename)) File.Delete(filename); // For some reason it won't overwrite an existing file..

            // Compress this to disk..
            Stream fl = BA.OpenWrite(filename);
            using (DeflateStream stmz = new DeflateStream(fl, CompressionLevel.Optimal)) {
	            // The uncompressed length goes first, because MeshReader reads it before the
	            // payload.
	            stmz.Write(Mesh.Data.Length);
	            stmz.Write(Mesh.Data, 0, Mesh.Data.Length);
            }
        }

        public static void Save(Model3 model, string filename, string name = "")
        {
            List<object> Meshes = new List<object>();
            foreach (E3Insert Insert in model.Entities.OfType<E3Insert>()) {
                foreach (E3Surface Surface in Insert.Block.Ents.OfType<E3Surface>()) {
                    HMesh? Mesh = Surface.Surface.HMesh;
                    if (Mesh != null) {
                        // The block's mesh is cloned before transforming, so the mesh held by the
                        // block is left unchanged.
                        if (!Insert.Xfm.IsIdentity) {
                            Mesh = Mesh.Clone();
                            Mesh.Xform(Insert.Xfm);
                        }
                        Meshes.Add(Mesh);
                    }
                }
            }

            // A surface contributes its HMesh when present, otherwise its Mesh3.
            foreach (E3Surface Surface in model.Entities.OfType<E3Surface>()) {
                HMesh? Mesh = Surface.Surface.HMesh;
                if (Mesh != null) Meshes.Add(Mesh);
                else {
                    Mesh3? Mesh3 = Surface.Surface.Mesh3;
                    if (Mesh3 != null) Meshes.Add(Mesh3);
                }
            }

            // Output order is insert meshes, then surfaces, then E3Mesh entities.
            foreach (E3Mesh Surface in model.Entities.OfType<E3Mesh>()) {
                Meshes.Add(Surface.Mesh);
            }



            Save(Meshes, filename, name);
        }
    }
}
