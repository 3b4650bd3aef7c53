/*
 * Refines a triangulation given in the surface's uv space into a 3D Mesh3. Tesselate wraps each
 * index triple in UV3D values, and AddTriangle splits triangles recursively where the surface
 * bends away from their edges. AddToMesh appends positions, normals and per-corner edge flags to
 * the shared mesh.
 */
using System.Collections.Generic;

namespace Flux;

// Tesselates a bounded surface, like a cylindrical bend. uv is in normalized [0,1]
internal struct UV3D {
  public int VertexID;
  public readonly double U;
  public readonly double V;
  public Point3 P3D;
  public readonly int Edge;
  public bool IsSharp;
  public UV3D(Surface surf, IReadOnlyList<Point2f> pts, int n) {
    // Bit 30 of n marks a boundary vertex and the remaining bits are the point index; (1 << 30) |
    // 5 reads point 5 with Edge 1.
    var pt = pts[VertexID = n & ~(1 << 30)];
    U = pt.X; V = pt.Y; P3D = surf.Evaluate(U, V);
    Edge = (n & (1 << 30)) != 0 ? 1 : 0;
    IsSharp = false;
  }
  
  UV3D(Surface surf, double u, double v, int edge) {
    U = u; V = v;
    P3D = surf.Evaluate(U, V);
    Edge = edge;
    IsSharp = false;
    VertexID = -1;
  }
  
  public override string ToString() => $"[{U.ToS(3)},{V.ToS(3)}] = ({P3D.X.ToS(2)},{P3D.Y.ToS(2)},{P3D.Z.ToS(2)})";

  public UV3D Mid(Surface surf, ref UV3D other) {
    var ret = new UV3D(surf, (U + other.U) / 2, (V + other.V) / 2, Edge);
    // IsSharp marks a midpoint where the two 3D halves oppose each other, and it forces a four-way
    // split.
    if ((other.P3D - ret.P3D).Opposing(ret.P3D - P3D)) ret.IsSharp = true;
    return ret;
  }

  public double Error(ref UV3D a, ref UV3D b) {
    return P3D.DistToLineSq(a.P3D, b.P3D);
  }
}

public class CurvedTesselator {
  readonly Surface        mSurf;
  readonly double         mfErrSq;
  readonly Mesh3          mMesh = new ();

  public CurvedTesselator(Surface surf, double fTolerance) {
    mSurf = surf;
    mfErrSq = fTolerance * fTolerance;
  }
  
  void AddToMesh(ref UV3D a, bool edge) {
    // A vertex gets a position and normal only once. Because it is passed by ref, later triangles
    // that share the same variable reuse its index.
    if (a.VertexID == -1) {
      a.VertexID = mMesh.Position.Count;
      mMesh.Position.Add((Point3f)a.P3D);
      mMesh.Normal.Add((Vector3h)mSurf.EvalNormal(a.U, a.V));
    }

    mMesh.Vertex.Add(a.VertexID);
    mMesh.Edge.Add(edge);
  }

  CurvedTesselator AddTriangle(ref UV3D a, ref UV3D b, ref UV3D c, int nEdge, int nDepth) {
    if (nDepth < 10) {
      var d = a.Mid(mSurf, ref b);
      var e = b.Mid(mSurf, ref c);
      var f = c.Mid(mSurf, ref a);
      // The first level always splits into four, and so does any level with a sharp midpoint.
      // Otherwise only the edge whose midpoint strays furthest from its chord is halved, and only
      // if that squared error exceeds the squared tolerance. Depth 10 stops all splitting.
      if (nDepth < 1 || d.IsSharp || e.IsSharp || f.IsSharp) {
        AddTriangle(ref a, ref d, ref f, nEdge & ~2, nDepth + 1);
        AddTriangle(ref d, ref b, ref e, nEdge & ~4, nDepth + 1);
        AddTriangle(ref d, ref e, ref f, 0, nDepth + 1);
        AddTriangle(ref f, ref e, ref c, nEdge & ~1, nDepth + 1);
        return this;
      }
      var errDa = d.Error(ref a, ref b);
      var errEb = e.Error(ref b, ref c);
      var errFc = f.Error(ref c, ref a);
      if (errDa > errEb && errDa > errFc) {
        if (errDa > mfErrSq) 
          return AddTriangle(ref a, ref d, ref c, nEdge & ~2, nDepth + 1).
                 AddTriangle(ref d, ref b, ref c, nEdge & ~4, nDepth + 1);
      } else if (errEb > errFc) {
        if (errEb > mfErrSq) 
          return AddTriangle(ref a, ref b, ref e, nEdge & ~4, nDepth + 1).
                 AddTriangle(ref a, ref e, ref c, nEdge & ~1, nDepth + 1);
      } else {
        if (errFc > mfErrSq) 
          return AddTriangle(ref a, ref b, ref f, nEdge & ~2, nDepth + 1).
                 AddTriangle(ref f, ref b, ref c, nEdge & ~1, nDepth + 1);
      }
    }
    
    AddToMesh(ref a, (nEdge & (1 << 0)) > 0);
    AddToMesh(ref b, (nEdge & (1 << 1)) > 0);
    AddToMesh(ref c, (nEdge & (1 << 2)) > 0);
    return this;
  }
  
  public Mesh3 Tesselate(List<Point2f> pts, List<int> tess) {
    for (var i = 0; i < tess.Count; i += 3) {
      var a = new UV3D(mSurf, pts, tess[i]  );
      var b = new UV3D(mSurf, pts, tess[i+1]);
      var c = new UV3D(mSurf, pts, tess[i+2]);
      // Resetting the IDs makes each input triangle add its own copies of its corners.
      a.VertexID = b.VertexID = c.VertexID = -1;
      AddTriangle(ref a, ref b, ref c, 
        (a.Edge     ) + 
        (b.Edge << 1) + 
        (c.Edge << 2),
        0);
    }
    return mMesh;
  }
}
