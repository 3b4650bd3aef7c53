/*
 * Reads binary STL triangles into shared vertex indices, links each triangle edge to its reversed
 * twin, and groups faces into connected bodies. ToModel turns each body with enough area into a
 * mesh, while Check reports whether the model is a single closed body. Both call BuildFaces first,
 * which does its work only once. STLHealer separately welds nearby points, finds edges with no
 * opposite twin, pulls nearly matching pairs together and writes a new binary STL.
 */
using System.Text;

namespace Flux;

// STL triangle model
public class STLModel
{
	readonly Point3f[] mPts;
	readonly int[] mIdx;
	/// <summary>
	/// Owning face of each edge; edges are stored three per face, so edge 7 belongs to face 2.
	/// </summary>
	readonly List<int> mEdgeToFace = new List<int>();
	readonly List<Face> mFaces = new List<Face>();
	readonly List<Edge> mEdges = new List<Edge>();
	int mBodies;
	int mUnpaired;

	public STLModel(byte[] data)
	{
		var f = new float[9];
		var pts = new List<Point3f>();
		var ints = new Dictionary<Point3f, int>();
		var idx = new List<int>();
		var count = BitConverter.ToInt32(data, 80);
		// Rejects counts whose triangle records would run past the end of the data.
		if(count < 0 || (long)count * 50 + 82 > data.Length)
			throw new InvalidDataException("Invalid STL triangle count");
		for(int n = 0; n < count; n++)
		{
			// Each triangle record is 50 bytes, and its vertices begin 96 bytes in, after the
			// header, the count and the record's normal, which is skipped; triangle 1's first
			// vertex starts at 146.
			for(int i = 0; i < 9; i++) f[i] = BitConverter.ToSingle(data, 96 + n * 50 + i * 4);
			for(int i = 0; i < 3; ++i)
			{
				var p = new Point3f(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]);
				// Vertices merge only when exactly equal, so tiny float differences give separate
				// indices.
				if(!ints.TryGetValue(p, out var x))
				{
					x = pts.Count;
					pts.Add(p);
					ints.Add(p, x);
				}

				idx.Add(x);
			}
		}

		mPts = pts.ToArray();
		mIdx = idx.ToArray();
	}

	public Model3 ToModel()
	{
		BuildFaces();
		var r = new Model3();

		var maxBody = mFaces.Count == 0 ? 0 : mFaces.Max(a => a.Body);
		for(int nBody = 1; nBody <= maxBody; nBody++)
		{
			if(!IsBodyNonEmpty(nBody))
				continue;
			var mb = new CMesh.Builder();

			foreach(var face in mFaces.Where( a => a.Body == nBody ))
			{
				// A face's vertices are the start points of its three consecutive edges.
				var tri = 3.Generate( n => mPts[mEdges[face.Edge + n].A] ).ToList();
				var vec = ( Vector3f ) Geo.GetNormal( tri[ 0 ], tri[ 1 ], tri[ 2 ] );
				// A degenerate face falls back to a +Z normal.
				if( vec.Length < 0.0001 )
					vec = new Vector3f( 0, 0, 1 );
				tri.ForEach( pt => mb.AddNode( pt, vec ) );
			}

			// Edges with no co-edge are taken from the whole model, so each body's mesh draws all
			// such edges as lines.
			foreach(var ed in mEdges.Where(a => a.CoEdge == -1))
			{
				var p1 = mPts[ed.A];
				var p2 = mPts[ed.B];
				mb.AddLine(p1, p2);
			}

			r.Entities.Add(new E3Mesh(mb.Build()) {Color = Color32.Random});
		}

		return r;
	}

	void BuildFaces()
	{
		if(mFaces.Count > 0)
			return;

		var lk = new Dictionary<ulong, int>();
		for(int n = 0; n < mIdx.Length; n += 3)
		{
			// Face.Edge is the index of the face's first edge; triangle a, b, c yields a→b, b→c,
			// c→a.
			mFaces.Add(new Face {Edge = mEdges.Count});
			for(int i = 0; i < 3; i++)
			{
				var a = mIdx[n + i];
				var b = mIdx[n + (i + 1) % 3];
				var e = new Edge {A = a, B = b, CoEdge = -1};
				// If the same directed edge appears twice, the map keeps only the later one.
				lk[e.Key] = mEdges.Count;
				mEdgeToFace.Add(mFaces.Count - 1);
				mEdges.Add(e);
			}
		}

		for(int n = 0; n < mEdges.Count; n++)
		{
			var e = mEdges[n];
			// The first pass pairs each edge with the mapped reversed edge if that one is still
			// free. Edge and Face are structs, so every change is written back into its list.
			if(lk.TryGetValue(e.PairKey, out int x))
			{
				var e1 = mEdges[x];
				if(e1.CoEdge == -1)
				{
					e.CoEdge = x;
					mEdges[n] = e;
					e1.CoEdge = n;
					mEdges[x] = e1;
				}
			}
		}

		lk.Clear();
		// The second pass gives still-unpaired edges another chance: the map now holds only
		// unpaired edges, and each match is removed so it pairs once.
		for(int n = 0; n < mEdges.Count; n++)
		{
			var e = mEdges[n];
			if(e.CoEdge == -1)
				if(lk.TryGetValue(e.PairKey, out var x))
				{
					var e1 = mEdges[x];
					e.CoEdge = x;
					mEdges[n] = e;
					e1.CoEdge = n;
					mEdges[x] = e1;
					lk.Remove(e.PairKey);
				}
				else
					lk[e.Key] = n;
		}

		var nBody = 0;
		// Faces still at body 0 seed a new id, and the flood fill marks every face reached through
		// co-edges, so ids start at 1.
		for(int n = 0; n < mFaces.Count; n++)
			if( mFaces[ n ].Body <= 0 )
				SetBodyID( n, ++nBody );

		mUnpaired = mEdges.Count(a => a.CoEdge == -1);
		// Counts only the body ids whose faces pass IsBodyNonEmpty.
		mBodies = (nBody + 1).Generate().Count( IsBodyNonEmpty );
	}

	/// <summary>
	/// Sums face areas and stops once the total passes 10, so a body at or below 10 counts as
	/// empty.
	/// </summary>
	bool IsBodyNonEmpty( int nBody )
	{
		double area = 0;
		foreach( var face in mFaces.Where( a => a.Body == nBody ) )
		{
			area += face.GetArea( mPts, mEdges );
			if( area > 10 )
				return true;
		}
		return false;
	}

	// face id is simply its index in Faces
	// body id is any positive number - identifies a set of interconnected faces
	void SetBodyID(int seed, int nBody)
	{
		// Breadth-first walk: the set keeps each face from being queued twice, and unpaired edges
		// are never crossed.
		var done = new HashSet<int>();
		var qt = new Queue<int>();
		done.Add( seed );
		qt.Enqueue( seed );

		while(qt.Count > 0)
		{
			var n = qt.Dequeue();
			var f = mFaces[n];
			f.Body = nBody;
			mFaces[n] = f;
			for(int i = 0; i < 3; i++)
			{
				var e = mEdges[f.Edge + i];
				if( e.CoEdge == -1 )
					continue;
				var pf = mEdgeToFace[e.CoEdge];
				if(done.Add(pf)) 
					qt.Enqueue(pf);
			}
		}
	}

	
	/// <summary>
	/// Fails unless exactly one body passes the area test and no edge is unpaired. On failure it
	/// throws when asked and otherwise logs the counts.
	/// </summary>
	public bool Check( bool throwExceptions )
	{
		BuildFaces();
		if(mBodies != 1 || mUnpaired != 0)
		{
			if( !throwExceptions )
				Log.OutL("{0} bodies, {1} unpaired", mBodies, mUnpaired);
			else if(throwExceptions )
				throw new Exception( "Disjoint STL Model" );
			return false;
		}
		return true;
	}

	struct Face
	{
		public int Body;
		public int Edge;

		public double GetArea( Point3f[] pts, List<Edge> edges )
		{
			var edge = Edge;
			var tri = 3.Generate( n => pts[ edges[ edge + n ].A ] ).ToList();
			return ( ( tri[ 1 ] - tri[ 0 ] ) * ( tri[ 2 ] - tri[ 0 ] ) ).Length;
		}
	}

	struct Edge
	{
		public int A;
		public int B;
		public int CoEdge;

		/// <summary>
		/// Packs A high and B low, and PairKey swaps them, so the PairKey of edge 5→9 equals the
		/// Key of 9→5.
		/// </summary>
		public ulong Key => ((ulong)(uint)A << 32) + (uint)B;
		public ulong PairKey => ((ulong)(uint)B << 32) + (uint)A;
	}
}

public class STLHealer
{
	readonly List<uint> mIndex = new List<uint>();
	readonly List<Point3> mPts = new List<Point3>();
	readonly Dictionary<Point3, uint> mPointMap = new Dictionary<Point3, uint>();
	readonly Dictionary<ulong, Edge> mEdge = new Dictionary<ulong, Edge>();

	public STLHealer(IReadOnlyList<Point3> pts)
	{
		foreach(var pt0 in pts)
		{
			// Points are rounded before lookup so that nearly equal points share one index.
			var pt = pt0.Round(3);
			if(!mPointMap.TryGetValue(pt, out var i))
			{
				i = (uint)mPts.Count;
				mPts.Add(pt);
				mPointMap.Add(pt, i);
			}

			mIndex.Add(i);
		}

		int max = 0;
		for(int n = 0; n < mIndex.Count; n += 3)
		{
			for(int nn = 0; nn < 3; nn++)
			{
				var a = mIndex[n + nn];
				var b = mIndex[n + (nn + 1) % 3];
				var e = new Edge {A = (int)a, B = (int)b};

				// An edge cancels a stored edge running the other way, so whatever remains in
				// mEdge has no opposite twin.
				if(!mEdge.Remove(e.PairKey))
					mEdge[e.Key] = e;
				max = Math.Max(max, mEdge.Count);
			}
		}

		var stack = mEdge.Values.ToList();

		for(int n = 0; n < stack.Count; n++)
		{
			var e = stack[n];
			var p1 = mPts[e.A];
			var p2 = mPts[e.B];
			int closest = -1;
			double dist = double.MaxValue;
			// Looks for a later edge running back the other way, scored by the squared distance
			// from p1 to its end plus that from p2 to its start.
			for(int m = n + 1; m < stack.Count; m++)
			{
				var e1 = stack[m];
				var d = p1.DistToSq(mPts[e1.B]) + p2.DistToSq(mPts[e1.A]);
				if(d < dist)
				{
					dist = d;
					closest = m;
				}
			}

			// Below 0.0002 both edges are welded at midpoints: an offset of 0.005 at each end
			// scores 0.00005 and merges, while 0.01 scores 0.0002 and does not. Moving a shared
			// point moves every triangle that uses it.
			if(dist < 0.0002)
			{
				var n2 = stack[closest];
				var pm1 = p1.Midpoint(mPts[n2.B]);
				var pm2 = p2.Midpoint(mPts[n2.A]);
				mPts[e.A] = mPts[n2.B] = pm1;
				mPts[e.B] = mPts[n2.A] = pm2;
				stack.RemoveAt(closest);
			}
		}
	}

	public byte[] Output(string name)
	{
		var r = new ByteStm();
		var sres = new List<double>();

		for(int n = 0; n < mIndex.Count; n += 3)
		{
			var p1 = mPts[(int)mIndex[n]];
			var p2 = mPts[(int)mIndex[n + 1]];
			var p3 = mPts[(int)mIndex[n + 2]];
			var nv = Geo.GetNormal( p1, p2, p3 );
			if( nv.Length < 0.00001 )
				nv = new Vector3( 0, 0, 1 );

			sres.AddM( nv.X, nv.Y, nv.Z, p1.X, p1.Y, p1.Z, p2.X, p2.Y, p2.Z, p3.X, p3.Y, p3.Z);
		}

		var sa = Encoding.ASCII.GetBytes( name );
		// The name is cut or zero-padded to fill the 80-byte header.
		Array.Resize( ref sa, 80 );
		foreach( byte b in sa )
			r.WriteByte( b );
		r.WriteInt32( sres.Count / 12 );

		// Each triangle writes twelve values, its normal then its three vertices, with a zero
		// 2-byte attribute after the twelfth.
		for(var s = 0; s < sres.Count; s++)
		{
			r.WriteSingle( ( float )sres[ s ].Round( 0.01 ) );
			if( s % 12 == 11 )
				r.WriteUInt16( 0 );
		}
		return r.Data;
	}

	struct Edge
	{
		public int A;
		public int B;

		public ulong Key => ((ulong)(uint)A << 32) | (uint)B;
		public ulong PairKey => ((ulong)(uint)B << 32) | (uint)A;
	}
}
