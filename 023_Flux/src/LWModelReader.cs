/*
 * Reads a version-4 LW model from the "Data" stream of a storage file into point, normal, layer
 * and command arrays, then replays the command array to build one mesh per selected layer. The
 * constructor does all the reading, and MakeModel walks A, switching between triangle and line
 * mode, selecting layers and setting the current normal. It feeds points to a per-layer
 * L3DMeshBuilder. In triangle mode every three points form a triangle whose directed edges are
 * registered, and in line mode point pairs flag those registered edges.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Flux {
//----------------------------------------------------------------------------

public class LWModelReader {
	/// <summary>
	/// Entries of A equal to these values are read as commands; every other entry is a point or
	/// normal reference.
	/// </summary>
	private const int OP_TRIANGLES = int.MaxValue;
	private const int OP_LINES = int.MaxValue - 1;
	private const int OP_LINE_LOOP = int.MaxValue - 2;
	private const int OP_QUADS = int.MaxValue - 3;
	private const int OP_LAYER = int.MaxValue - 4;
	private const int OP_BRUSH = int.MaxValue - 5;
	private const int OP_BEGINPOLY = int.MaxValue - 6;
	private const int OP_ENDPOLY = int.MaxValue - 7;

	private readonly int[] A;
	private readonly Layer[] Layers;
	private readonly Vector3[] Pts;
	private readonly Vector3[] Vecs;
	private readonly bool mOptimize;

	//------------------------------------------------------------------------

	public static Model3 Load(string file, bool optimize = false) {

		LWModelReader reader = new LWModelReader(file, optimize);
		return reader.MakeModel();
	}

	//------------------------------------------------------------------------

	private class Layer {
		private string Name;
		private Color32 Color;

		public static LWModelReader.Layer LegacyLoad(Stream stm) {

			Layer layer = new Layer();
			layer.Name = stm.ReadSz(16);
			for (int i = 0; i < 16; i++) { // Ignore model matrix
				stm.ReadDouble();
			}
			stm.ReadByte();		// Unknown
			uint clr = stm.ReadUInt32();
			// Only the low three bytes of clr are used, low byte first: clr 0x00336699 passes
			// 0x99, 0x66, 0x33 after the constant 255.
			layer.Color = new Color32(255, (byte)clr, (byte)(clr >> 8), (byte)(clr >> 16));
			stm.ReadInt32();	// Unknown
			stm.ReadByte();		// Unknown
			return layer;
		}

		public Layer3 ToLayer3() {
			return new Layer3(this.Name, this.Color);
		}
	}

	//------------------------------------------------------------------------

	private LWModelReader(string file, bool optimize = false) {

		using (StorageStream ss = new StorageStream(file, "Data", true))
		using (LegoDecode stm = new LegoDecode(ss)) {
			// Only version 4 is accepted; the four arrays follow in fixed order, and the entries
			// of A index into Pts, Vecs and Layers.
			int version = stm.ReadInt32();
			if (version != 4)
				throw new NotImplementedException("Can't load LWModel unless version=4");

			Pts = stm.ReadLegoArray(s => s.ReadVector3(), 12);
			Vecs = stm.ReadLegoArray(s => s.ReadVector3(), 12);
			Layers = stm.ReadLegoArray(Layer.LegacyLoad, 154);
			A = stm.ReadLegoArray(s => s.ReadInt32(), 4);
		}
		mOptimize = optimize;
	}

	//------------------------------------------------------------------------

	private class L3DMeshBuilder {
		private readonly Mesh3 mMesh;
		/// <summary>
		/// Vertex ids of the current triangle; mTriState counts how many of its three vertices have
		/// arrived, from 0 to 2.
		/// </summary>
		private int mFirstVertexId = -1;
		private int mSecondVertexId = -1;
		private int mFirstEdgeId = -1;
		private int mTriState = 0;
		private int mEdgeState = 0;
		/// <summary>
		/// Maps a directed vertex pair, keyed as (first id &lt;&lt; 32) + second id, to its index
		/// in mMesh.Edge; ids 3 then 7 give 12884901895.
		/// </summary>
		private readonly Dictionary<long, int> mEdgeMap = new Dictionary<long, int>();
		private readonly bool mOptimize;

		//--------------------------------------------------------------------

		public L3DMeshBuilder(bool optimize = false) {
			mMesh = new Mesh3();
			mOptimize = optimize;
		}

		public Mesh3 Mesh {
			get { return mMesh; }
		}

		/// <summary>
		/// With mOptimize, an existing equal position or normal (the normal compared after
		/// conversion to Vector3h) is reused instead of appended, but a mesh vertex is always
		/// added. Every third call closes a triangle, registering the edges first→second,
		/// second→third and third→first.
		/// </summary>
		public void AddVertex(Point3 pos, Vector3 vec, int id) {

			int Pos = -1;
			int Norm = -1;
			if (mOptimize) {
				Pos = mMesh.Position.IndexOf(pos);
				Norm = mMesh.Normal.IndexOf((Vector3h)vec);
			}

			if (Pos == -1)
				Pos = mMesh.AddPos(pos);

			if (Norm == -1)
				Norm = mMesh.AddNormal(vec);

			mMesh.AddVertex(Pos, Norm);

			switch (mTriState) {
				case 0:
					mFirstVertexId = id;
					mTriState = 1;
					break;
				case 1:
					AddEdgeMap(mFirstVertexId, id);
					mSecondVertexId = id;
					mTriState = 2;
					break;
				case 2:
					AddEdgeMap(mSecondVertexId, id);
					AddEdgeMap(id, mFirstVertexId);
					mTriState = 0;
					break;
			}
		}

		//--------------------------------------------------------------------

		public void MarkEdge(int id) {

			// Ids arrive in pairs. Each pair must match a directed edge already registered by
			// AddVertex in the same order, otherwise the dictionary lookup throws.
			switch (mEdgeState) {
				case 0:
					mFirstEdgeId = id;
					mEdgeState = 1;
					break;
				case 1:
					Int64 vid = ((Int64)mFirstEdgeId << 32) + (Int64)id;
					mMesh.Edge[mEdgeMap[vid]] = true;
					mEdgeState = 0;
					break;
			}
		}

		//--------------------------------------------------------------------

		private void AddEdgeMap(int id, int id2) {
			Int64 vid = ((Int64)id << 32) + (Int64)id2;
			// The flag is appended at the current count, so the stored value is its index; a
			// repeated pair keeps only the newest index.
			mEdgeMap[vid] = mMesh.Edge.Count;
			mMesh.Edge.Add(false);
		}
	}

	//------------------------------------------------------------------------

	private Model3 MakeModel() {

		// Current normal, +Z until a negative entry in A replaces it; it applies to every later
		// triangle vertex.
		Vector3 temp = Geo.V3(0, 0, 1);

		int opcode = OP_TRIANGLES;
		int L = 0;

		Model3 model = new Model3();

		var builders = new List<L3DMeshBuilder>();
		var layer3s = new List<Layer3>();

		for (int i = 0, Count = A.Length; i < Count; ++i) {

			int p = A[i];
			switch (p) {
				case OP_TRIANGLES:
				case OP_LINES:
					opcode = p;
					continue;
				case OP_LAYER:
					// The operand after OP_LAYER is the layer index. The lists are padded with
					// nulls so they can be indexed by it, and each layer gets its builder only
					// once.
					L = A[++i];
					while (builders.Count <= L) {
						builders.Add(null);
						layer3s.Add(null);
					}
					if (builders[L] == null) {
						builders[L] = new L3DMeshBuilder(mOptimize);
						layer3s[L] = this.Layers[L].ToLayer3();
					}
					continue;
				case OP_BRUSH:
					// Skips the brush operand.
					i += 1;
					continue;
				case OP_LINE_LOOP:
				case OP_QUADS:
				case OP_BEGINPOLY:
				case OP_ENDPOLY:
					throw new NotImplementedException();
			}

			// A point or normal must come after an OP_LAYER, since builders is empty until then.
			L3DMeshBuilder builder = builders[L];

			if (p < 0) {
				// Negative entries select a normal by negated index: -5 reads Vecs[5].
				Vector3 v = this.Vecs[-p];
				temp = Geo.V3(v.X, v.Y, v.Z);
			} else {
				Vector3 v = this.Pts[p];
				Point3 pnt = Geo.P3(v.X, v.Y, v.Z);
				// In line mode points are not added; they only mark edges of triangles already
				// built.
				if (opcode == OP_TRIANGLES) {
					builder.AddVertex(pnt, temp, p);
				} else {
					builder.MarkEdge(p);
				}
			}
		}

		// Layers with no builder were never selected and are left out; output follows layer index
		// order.
		for (int i = 0; i < builders.Count; ++i) {
			if (builders[i] == null) continue;
			model.Layers.Add(layer3s[i]);
			Mesh3 mesh = builders[i].Mesh;
			model.Entities.Add(new E3Mesh(mesh) { Layer = layer3s[i] });
		}

		return model;
	}
}
}
