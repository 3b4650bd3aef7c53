using System.Runtime.InteropServices;

namespace Flux {
	/// <summary>
	/// Shared state of the tessellators: the contour splits, the triangle indices gathered, the
	/// edge flag bit and the GLU callbacks that Tess3D hands to the native tessellator.
	/// </summary>
	public abstract class Tesselator {
		/// <summary>GLU winding rules (GLU_TESS_WINDING_*).</summary>
		public enum EWindingRule {
			Odd = 100130,
			NonZero = 100131,
			Positive = 100132,
			Negative = 100133,
			AbsGeqTwo = 100134,
		}

		[UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void BeginCallback(int type);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void VertexCallback(IntPtr data, IntPtr another);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] public unsafe delegate void CombineCallback(double* coords, void** data, float* weight, int* pout);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void ErrorCallback(int error);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void EdgeFlagCallback(byte flag);

		/// <summary>
		/// OR'ed into a triangle corner index when the edge from that corner to the next one lies on
		/// an input contour.
		/// </summary>
		public const int EdgeBit = 1 << 30;

		/// <summary>Winding rule deciding which regions are inside.</summary>
		public EWindingRule WindingRule = EWindingRule.Odd;
		/// <summary>When set, corners carry EdgeBit for boundary edges; otherwise the indices are plain.</summary>
		public bool NeedEdgeFlags;
		/// <summary>Triangles whose squared doubled area is below this, with no boundary edge, are dropped.</summary>
		public double MinArea = 1e-12;

		protected IList<int> mSplit;
		protected List<int> mResult = new List<int>();

		// Triangle assembly state for the GLU callbacks
		protected BeginCallback mcbBegin;
		protected VertexCallback mcbVertex;
		protected CombineCallback mcbCombine;
		protected ErrorCallback mcbError;
		protected EdgeFlagCallback mcbEdgeFlag;
		protected int mnVerts, mnPrimType, mnTriangles;
		protected readonly int[] mIdx = new int[3];
		protected readonly int[] miEdge = new int[3];
		protected bool miNextEdge = true, miUseEdgeFlags;

		protected void TessBegin(int type) {
			mnPrimType = type;
			mnVerts = 0;
			mnTriangles = 0;
		}

		protected void TessError(int error) => throw new InvalidOperationException($"Tessellation error {error}");

		protected void TessEdgeFlag(byte flag) => miNextEdge = flag != 0;
	}

	/// <summary>
	/// 2D tessellator: triangulates a set of contours (given as cumulative split indices into the
	/// point list) with the odd winding rule, through FastTriangulator.
	/// </summary>
	public class Tess2D : Tesselator {
		readonly List<Point2> mPts;

		public Tess2D(List<Point2> pts, IList<int> split = null) {
			mPts = pts;
			if (split == null) {
				split = new List<int>();
				split.AddM(0, pts.Count);
			}
			mSplit = split;
		}

		public Tess2D(List<Point2f> pts, IList<int> split = null) : this(pts.Select(a => (Point2)a).ToList(), split) { }

		public static List<int> Tesselate(List<Point2f> pts, List<int> split, bool needEdgeFlags) => new Tess2D(pts, split) { NeedEdgeFlags = needEdgeFlags }.Process();

		public static List<int> Tesselate(List<Point2> pts) => new Tess2D(pts) { NeedEdgeFlags = false }.Process();

		/// <summary>Returns the triangles as index triples into the point list.</summary>
		public List<int> Process() {
			// Gather the contours, dropping a closing point that repeats the first one.
			var rings = new List<List<int>>();
			for (int i = 1; i < mSplit.Count; i++) {
				var ring = new List<int>();
				for (int q = mSplit[i - 1]; q < mSplit[i]; q++)
					if (ring.Count == 0 || !mPts[q].EQ(mPts[ring[^1]])) ring.Add(q);
				if (ring.Count > 1 && mPts[ring[0]].EQ(mPts[ring[^1]])) ring.RemoveAt(ring.Count - 1);
				if (ring.Count >= 3) rings.Add(ring);
			}
			// A contour inside an even number of others is an outline (CCW), else a hole (CW).
			var pts = new List<Point2>();
			var map = new List<int>();
			var splits = new List<int> { 0 };
			foreach (var ring in rings) {
				int depth = rings.Count(other => other != ring && Inside(mPts[ring[0]], other));
				bool ccw = Area(ring) > 0;
				var ordered = ccw == (depth % 2 == 0) ? ring : Enumerable.Reverse(ring).ToList();
				foreach (int q in ordered) { pts.Add(mPts[q]); map.Add(q); }
				splits.Add(pts.Count);
			}
			mResult = new List<int>();
			if (pts.Count == 0) return mResult;
			var tris = new FastTriangulator(pts, splits).Triangulate();
			// Contour edges in both directions, to flag the triangle edges on the boundary.
			var boundary = new HashSet<(int, int)>();
			foreach (var ring in rings)
				for (int k = 0; k < ring.Count; k++) {
					int a = ring[k], b = ring[(k + 1) % ring.Count];
					boundary.Add((a, b));
					boundary.Add((b, a));
				}
			for (int t = 0; t + 2 < tris.Count; t += 3) {
				int a = map[tris[t] & ~FastTriangulator.STENCIL], b = map[tris[t + 1] & ~FastTriangulator.STENCIL], c = map[tris[t + 2] & ~FastTriangulator.STENCIL];
				int fa = boundary.Contains((a, b)) ? EdgeBit : 0, fb = boundary.Contains((b, c)) ? EdgeBit : 0, fc = boundary.Contains((c, a)) ? EdgeBit : 0;
				double cross = (mPts[b].X - mPts[a].X) * (mPts[c].Y - mPts[a].Y) - (mPts[b].Y - mPts[a].Y) * (mPts[c].X - mPts[a].X);
				if ((fa | fb | fc) == 0 && cross * cross < MinArea) continue;
				if (NeedEdgeFlags) mResult.AddM(a | fa, b | fb, c | fc);
				else mResult.AddM(a, b, c);
			}
			return mResult;
		}

		double Area(List<int> ring) {
			double sum = 0;
			for (int k = 0; k < ring.Count; k++) {
				Point2 p = mPts[ring[k]], n = mPts[ring[(k + 1) % ring.Count]];
				sum += p.X * n.Y - n.X * p.Y;
			}
			return sum / 2;
		}

		bool Inside(Point2 pt, List<int> ring) {
			bool inside = false;
			for (int k = 0, j = ring.Count - 1; k < ring.Count; j = k++) {
				Point2 a = mPts[ring[k]], b = mPts[ring[j]];
				if ((a.Y > pt.Y) != (b.Y > pt.Y) && pt.X < (b.X - a.X) * (pt.Y - a.Y) / (b.Y - a.Y) + a.X)
					inside = !inside;
			}
			return inside;
		}
	}
}
