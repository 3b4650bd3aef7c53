/*
 * Reads a Deflate-compressed mesh file into HMesh objects and wraps them as surface entities in a
 * Model3. The decompressed stream starts with the payload length. The whole payload is buffered
 * and its header checked, then each mesh's nodes and indices are copied as raw bytes, with every
 * count bounded by the payload size first. LoadMesh2 pulls two such files from a zip archive. The
 * layout matches what MeshWriter.Save writes.
 */
namespace Flux {
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

public class MeshReader {
	private readonly string mName = "";
	private readonly List<HMesh> mMeshes = new List<HMesh>();

	//------------------------------------------------------------------------

	unsafe public MeshReader(Stream stm, string filename = "<Untitled>") {

		// A null stream leaves the reader with no meshes and a blank name.
		if (stm == null) {
			Debug.Suspicious(35, filename);
			return;
		}


		using (DeflateStream dfl = new DeflateStream(stm, CompressionMode.Decompress)) {
			// The first Int32 of the decompressed data gives the payload length.
			byte[] data = ReadPayload(dfl, dfl.ReadInt32(), filename);
			ByteStm ubs = new ByteStm(data);

			int Magic = ubs.ReadInt32();
			int Version = ubs.ReadByte();
			// Only versions 1 and 2 are accepted; version 2 adds the source name string.
			if (Magic != 0x1A48534D /* "MSH\x1A" */ || Version < 1 || Version > 2) {
				Except.IOException("Mesh file {0} is damaged", filename);
			}
			if (Version >= 2) mName = ubs.ReadString();
			int Mc = ubs.ReadInt32();
			for (int m = 0; m < Mc; ++m) {
				bool Has16 = ubs.ReadByte() == 2; // Index format, 2 or 4 bytes
				// Read and not used; MeshWriter always stores 1 here.
				byte B2 = ubs.ReadByte();
				// Each node takes 18 bytes, so a count whose bytes exceed the payload length is
				// rejected before allocation.
				HMesh.Node[] Nodes = new HMesh.Node[CheckCount(ubs.ReadInt32(), 18, data.Length, filename)];
				int TC = ubs.ReadInt32();
				uint[] Index32 = null;
				ushort[] Index16 = null;
				int IC = CheckCount(ubs.ReadInt32(), Has16 ? 2 : 4, data.Length, filename);
				// TC is the number of leading indices that form triangles, so it must lie between
				// 0 and the index count.
				if (TC < 0 || TC > IC) {
					Except.IOException("Mesh file {0} is damaged", filename);
				}
				if (Has16) {
					Index16 = new ushort[IC];
				} else {
					Index32 = new uint[IC];
				}
				// Node and index bytes are copied straight into the arrays' memory, in the order
				// MeshWriter emits them.
				fixed (void* pn = Nodes) ubs.Read(pn, Nodes.Length * 18);

				if (Has16) {
					fixed (void* ppp = Index16) ubs.Read(ppp, Index16.Length * 2);
				} else {
					fixed (void* ppp = Index32) ubs.Read(ppp, Index32.Length * 4);

				}
				mMeshes.Add(new HMesh(Nodes, Index16, Index32, TC));
			}
		}
	}

	//------------------------------------------------------------------------

	public MeshReader(string filename) : this(BA.OpenRead(filename), filename) {}

	//------------------------------------------------------------------------

	private static byte[] ReadPayload(Stream stm, int length, string filename) {
		if (length < 0) Except.IOException("Mesh file {0} is damaged", filename);
		MemoryStream ms = new MemoryStream();
		byte[] buf = new byte[81920];
		// Reads in chunks of at most 81920 bytes until length bytes are buffered; a read returning
		// 0 before that means the stream is short.
		while (ms.Length < length) {
			long left = length - ms.Length;
			int n = stm.Read(buf, 0, left < buf.Length ? (int)left : buf.Length);
			if (n <= 0) {
				Except.IOException("Mesh file {0} is damaged", filename);
				break;
			}
			ms.Write(buf, 0, n);
		}
		return ms.ToArray();
	}

	private static int CheckCount(int count, int width, int limit, string filename) {
		// The product is taken as long so a huge count cannot wrap: 200,000,000 nodes × 18 is 3.6
		// billion, beyond int range, and still fails the check.
		if (count < 0 || (long)count * width > limit) {
			Except.IOException("Mesh file {0} is damaged", filename);
		}
		return count;
	}

	//------------------------------------------------------------------------

	public static (Model3 nocrash, Model3 crash) LoadMesh2(Stream stm, bool iShowSrc = false) {
		Model3 model = null, crash = null;
		try {
			if (stm != null) {
				// The archive must hold the entries model.mesh and crash.mesh; any failure in
				// either, including a missing entry, returns both as null.
				using (ZipArchive zip = new ZipArchive(stm)) {
					using (Stream stm2 = zip.Open("model.mesh")) {
						MeshReader reader = new MeshReader(stm2, "<Untitled>");
						if (iShowSrc) reader.ShowSourceFile();
						model = reader.MakeModel();
					}

					using (Stream stm2 = zip.Open("crash.mesh")) {
						MeshReader reader = new MeshReader(stm2, "<Untitled>");
						if (iShowSrc) reader.ShowSourceFile();
						crash = reader.MakeModel();
					}
				}
			}
		} catch {
			crash = null;
			model = null;
		}

		return (model, crash);
	}

	//------------------------------------------------------------------------

	public static (Model3 nocrash, Model3 crash) LoadMesh2(string filename, bool iShowSrc = false) {
		using (Stream stm = BA.OpenRead(filename)) {
			return LoadMesh2(stm, iShowSrc);
		}
	}

	//------------------------------------------------------------------------

	public void ShowSourceFile() {
		// Prints the stored source name only when one was saved and a developer or analysis flag
		// is set.
		if (!Name.IsBlank()) {
			if (BA.DeveloperMC || Experimental.MCAnalysis) {
				FX.Out(EOut.Info, "Original source: " + Name);
			}
		}
	}

	//------------------------------------------------------------------------

	public Model3 MakeModel() {

		// Builds a new Model3 on every call, wrapping each HMesh in its own ProxySurface entity.
		Model3 Model = new Model3();

		foreach (HMesh Mesh in Meshes) {
			Model.Entities.Add(new E3Surface(new ProxySurface { HMesh = Mesh }));
		}

		return Model;
	}

	//------------------------------------------------------------------------

	public string Name { get { return mName; } }
	public IEnumerable<HMesh> Meshes { get { return mMeshes; } }
}
}
