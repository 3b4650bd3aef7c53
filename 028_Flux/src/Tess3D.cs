using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	/// <summary>
	/// 3D Tesselator
	/// </summary>
	public class Tess3D : Tesselator
	{
		/// <summary>
		/// These values must match the GLU header constants expected by the native library.
		/// </summary>
		const uint GLU_TESS_BEGIN = 100100;
		const uint GLU_TESS_ERROR = 100103;
		const uint GLU_TESS_EDGE_FLAG = 100104;
		const uint GLU_TESS_COMBINE = 100105;
		const uint GLU_TESS_VERTEX = 100107;
		const uint GLU_TESS_WINDING_RULE = 100140;

		/// <summary>
		/// Native tesselator handle
		/// </summary>
		nint mTess;

		/// <summary>
		/// Points, grown by combine callbacks
		/// </summary>
		readonly List<Point3f> mPts;

		/// <summary>
		/// Constructor
		/// </summary>
		public Tess3D(List<Point3f> pts, IList<int> split = null)
		{
			// split defaults to pts.count
			if (split == null)
			{
				split = new List<int>();
				split.AddM(0, pts.Count);
			}
			mPts = pts;
			mSplit = split;
		}

		/// <summary>
		/// Tesselate the contours
		/// </summary>
		public unsafe List<int> Tesselate(Vector3 normal)
		{
			// create
			if (mTess == IntPtr.Zero)
			{
				mTess = SafeNativeMethods.gluNewTess();
				// The delegates are kept in fields so the garbage collector keeps them alive while
				// native code holds their pointers.
				mcbBegin = TessBegin;
				mcbVertex = TessVertex;
				mcbCombine = TessCombine;
				mcbError = TessError;
				mcbEdgeFlag = TessEdgeFlag;
				SafeNativeMethods.gluTessCallback(mTess, GLU_TESS_BEGIN, mcbBegin);
				SafeNativeMethods.gluTessCallback(mTess, GLU_TESS_VERTEX, mcbVertex);
				SafeNativeMethods.gluTessCallback(mTess, GLU_TESS_COMBINE, mcbCombine);
				SafeNativeMethods.gluTessCallback(mTess, GLU_TESS_ERROR, mcbError);
			}

			// props
			SafeNativeMethods.gluTessProperty(mTess, GLU_TESS_WINDING_RULE, (int)WindingRule);
			// When an edge flag callback is registered, GLU emits only separate triangles; a null
			// callback allows strips and fans.
			if (NeedEdgeFlags)
				SafeNativeMethods.gluTessCallback(mTess, GLU_TESS_EDGE_FLAG, mcbEdgeFlag);
			else
				SafeNativeMethods.gluTessCallback(mTess, GLU_TESS_EDGE_FLAG, (void*)null);

			miUseEdgeFlags = NeedEdgeFlags;

			// get the points
			double[] pts = mPts
				.SelectMany(a => new double[] { a.X, a.Y, a.Z })
				.ToArray();

			// fix the array
			fixed (double* precs = pts)
			{
				// set the normals and go
				SafeNativeMethods.gluTessNormal(mTess, normal.X, normal.Y, normal.Z);
				// GLU keeps the coordinate pointers until EndPolygon, so the pinned block must
				// span the whole polygon.
				SafeNativeMethods.gluTessBeginPolygon(mTess, (void*)null);

				// tesselate split
				for (int i = 1; i < mSplit.Count; i++)
				{
					int first = mSplit[i - 1], last = mSplit[i];
					SafeNativeMethods.gluTessBeginContour(mTess);
					for (int q = first; q < last; q++)
						SafeNativeMethods.gluTessVertex(mTess, precs + q * 3, (void*)q);
					SafeNativeMethods.gluTessEndContour(mTess);
				}
				SafeNativeMethods.gluTessEndPolygon(mTess);
			}

			// cleanup and return
			SafeNativeMethods.gluDeleteTess(mTess);
			// The handle is freed after every run and rebuilt on the next call.
			mTess = IntPtr.Zero;
			return mResult;
		}

		/// <summary>
		/// Checks a triangle for potential collinearity, which we do not want
		/// </summary>
		void AddTriangle(int n1, int n2, int n3)
		{
			// Indices might be ORed with the edge flag, so need to mask off those bits or the points
			// return var results (surprise surprise!)
			Vector3 dir1 = (Vector3)(mPts[n1 & 0xffffff] - mPts[n2 & 0xffffff]);
			// The 0xffffff mask keeps 24 bits, so point indices must stay below 16,777,216.
			Vector3 dir2 = (Vector3)(mPts[n2 & 0xffffff] - mPts[n3 & 0xffffff]);
			// The cross product's squared length is (2 * area)^2. Near-degenerate triangles are
			// dropped only when no vertex carries the edge bit.
			if ((n1 & EdgeBit) == 0 && (n2 & EdgeBit) == 0 && (n3 & EdgeBit) == 0)
				if ((dir1 * dir2).LengthSquared < MinArea) return;

			// add it
			mResult.AddM(n1, n2, n3);
		}

		/// <summary>
		/// Create a new vertex
		/// </summary>
		int NewVertex(double x, double y, double z)
		{
			mPts.Add(new Point3f(x, y, z));
			// Combined points are appended to the caller's list, so their indices follow all input
			// points.
			return mPts.Count - 1;
		}

		/// <summary>
		/// Vertex callback
		/// </summary>
		void TessVertex(IntPtr data, IntPtr another)
		{
			// Each vertex takes the edge state last reported by the edge flag callback.
			miEdge[mnVerts] = miNextEdge ? EdgeBit : 0;
			mIdx[mnVerts] = (int) data;
			if (++mnVerts == 3)
			{
				if (miUseEdgeFlags)
					AddTriangle(mIdx[0] | miEdge[0], mIdx[1] | miEdge[1], mIdx[2] | miEdge[2]);
				else
					AddTriangle(mIdx[0], mIdx[1], mIdx[2]);
				// Only triangles, strips and fans are handled; any other primitive throws.
				switch (mnPrimType)
				{
					default: throw new NotImplementedException();
					case 4: mnVerts = 0; break;                     // triangles
					case 5:                                         // triangle-strip, winding alternates
						mnTriangles++;
						mnVerts = 2;
						// Example: strip 0,1,2,3,4 yields (0,1,2), (2,1,3), (2,3,4), all with the
						// same winding.
						if ((mnTriangles & 1) != 0) mIdx[0] = mIdx[2];
						else mIdx[1] = mIdx[2];
						break;
					// A fan keeps its first vertex: 0,1,2,3 yields (0,1,2), (0,2,3).
					case 6: mnVerts = 2; mIdx[1] = mIdx[2]; break;           // triangle fan
				}
			}
		}

		/// <summary>
		/// Combine callback
		/// </summary>
		unsafe void TessCombine(double* coords, void** d2, float* d3, int* pout)
		{
			// we do not use the optional coordinates
			*pout = NewVertex(coords[0], coords[1], coords[2]);
		}
	}
}
