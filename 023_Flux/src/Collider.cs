using C  = Flux.Collider;

using System.Collections.Generic;
using System.Linq;

namespace Flux
{
  using Idx = System.Int32;

  // Collider is a bounding-volume hierarchy (BVH).

  // A collider is a set of all the triangles of a mesh, however
  // several colliders can be bound together to form a cohesive
  // collider set.  After generating a collider, it would
  // be a waste to have to regenerate identical triangles, so
  // we strive to avoid this.

  // Once Concat is called, colliders are chained together and can be
  // recalled without having to recompute.

  /// <summary>Collider is a bounding-volume BVH using SAH.
  /// A collider is composed of 1 or more sub-colliders,
  /// each of which has their own world transformation.</summary>
  public class Collider
  {
    // Node contains 2 pieces: the AABB and the indexes of its children.
    // Children denote their position though the sign.  Negative children
    // are nodes (need to map them) and positives maps directly to triangle
    // lists.  For triangles, an index mapping is required as the nodes
    // are sorted.
    internal struct Node
    {
      public Vector3f Center; // Center of Node AABB
      public Vector3f Extent; // Extent of Node AABB

      public int Left;       // Left Node/Tri indexes
      public int Right;      // Right Node/Tri indexes

      public override string ToString()
        => $"L={Left} R={Right} C=({Center}) E=({Extent})";
    }

    // Basic data.  Points have no normals or UV.  They are used in
    // the wholesale bounds test.  Faces are triangles and stored
    // as sequences of vertex indexes mapping into Verts.
    private static C mEmpty;
    public bool Frozen;
    private C mNext;
    /// <summary>
    /// Vertices and faces are shared by copies made with Collider(C, Matrix3), so they must never
    /// be changed after construction.
    /// </summary>
    private readonly Point3f[] mVerts;
    private readonly Idx[] mFaces;
    public readonly Matrix3 World;

    /// <summary>
    /// This is cached lazily by InvWorld. It is never reset, which is safe only because World is
    /// readonly.
    /// </summary>
    private Matrix3 mInvWorld;

    // Node data is stored similarly to polyhedra.  The Node index array
    // will always consist of valid data.  Node count may be less than
    // the array for in-place construction.
    internal Node[] mNodes;
    /// <summary>
    /// Node 0 is never written. The first MakeNode call takes slot 1 as the root, so an index of 0
    /// can mean "no node".
    /// </summary>
    private Idx mcNodesUsed;

    // Triangle centers are used in sorting and calculating volumes.
    // They are never used again so they are deleted by the time construction is done.
    private Idx[] mTriIdx;
    private Vector3f[] mTriCen;

    // Primary Constructors ///////////////////////////////////////////////

    public Collider(IList<Point3f> node, List<Idx> index)
    {
      World = Matrix3.Identity;

      // This removes degenerate or nearly degenerate triangles.  Degenerates
      // are caused by any of the edges being (nearly) zero or contiguous,
      // or the area being nearly zero.  While such a cull may hurt outside
      // collisions, it prevents strange triangle intersections and
      // breaking an expectation of solidity.
      for (var i = index.Count - 3; i >= 0; i -= 3)
      {
        var a = (Vector3f) node[index[i]];
        var b = (Vector3f) node[index[i + 1]];
        var c = (Vector3f) node[index[i + 2]];

        var ab = b - a;
        var ac = c - a;
        var bc = c - b;

        var deg = false;

        // The third is needed only if either the other 2 or the area are
        // not coherent.  However, an edge being degenerate does not mean
        // the other 2 are coherent throug (duh), specifically -- one may
        // pass through the other.  For safety all 3 are checked.
        if (bc.LengthSquared > 1e-6 && ac.LengthSquared > 1e-6 && ab.LengthSquared > 1e-6)
        {
          var area = (bc * ac).LengthSquared;
          if (area > 0.01)
            deg = true;
        }

        if (!deg)
          index.RemoveRange(i, 3);
      }

      mVerts = node.ToArray();
      mFaces = index.ToArray();

      DoBuild();
    }

    /// <summary>Constructs a new <see cref="C"/>.</summary>
    public Collider(IEnumerable<Mesh3> meshes, Matrix3 mat)
    {
      World = mat;

      var points = new List<Point3f>();
      var index = new List<Idx>();

      foreach (var m in meshes)
      {
        if (m == null)
          continue;

        // Face indices from each mesh are offset by the number of points already gathered. For
        // example, a second mesh after 8 points has its vertex 0 stored as 8.
        var n = points.Count;

        points.AddRange(m.Position);

        var triVerts = m.TriFaces.ToArray();
        for (var i = 0; i < triVerts.Length; i += 3)
        {
          var v0 = triVerts[i];
          var v1 = triVerts[i + 1];
          var v2 = triVerts[i + 2];

          var a = (Vector3f) m.Position[v0];
          var b = (Vector3f) m.Position[v1];
          var c = (Vector3f) m.Position[v2];

          var ab = b - a;
          var ac = c - a;
          var bc = c - b;

          if (bc.LengthSquared > 1e-6 && ac.LengthSquared > 1e-6 && ab.LengthSquared > 1e-6)
          {
            var area = (bc * ac).LengthSquared;
            if (area > 0.01)
            {
              index.Add(v0 + n);
              index.Add(v1 + n);
              index.Add(v2 + n);
            }
          }
        }
      }

      mVerts = points.ToArray();
      mFaces = index.ToArray();

      DoBuild();
    }

    public Collider(IEnumerable<Mesh3> meshes)
    : this(meshes, Matrix3.Identity) { }

    public Collider(Mesh3 mesh, Matrix3 mat)
    : this(new Mesh3[] { mesh }, mat) { }

    public Collider(Mesh3 mesh)
    : this(new Mesh3[] { mesh }, Matrix3.Identity) { }

    public Collider(CMesh mesh, Matrix3 xfm = null)
    : this(new CMesh[] { mesh }, xfm) { }

    public Collider(IEnumerable<CMesh> meshes, Matrix3 xfm = null)
    {
      World = xfm ?? Matrix3.Identity;

      var index = new List<Idx>();
      var vert = new List<Point3f>();
      foreach (var mesh in meshes)
      {
        var (v, idxs) = mesh.GetTriangles();
        var n = vert.Count;
        vert.AddRange(v);

        for (var i = 0; i < idxs.Length; i += 3)
        {
          var v0 = idxs[i];
          var v1 = idxs[i + 1];
          var v2 = idxs[i + 2];

          var a = (Vector3f) v[v0];
          var b = (Vector3f) v[v1];
          var c = (Vector3f) v[v2];

          // This removes degenerate or nearly degenerate triangles.  Degenerates
          // are caused by any of the edges being (nearly) zero or contiguous,
          // or the area being nearly zero.  While such a cull may hurt outside
          // collisions, it prevents strange triangle intersections and
          // breaking an expectation of solidity.
          var ab = b - a;
          var ac = c - a;
          var bc = c - b;
          // This uses the same cull limits as the list constructor, so every build path drops the
          // same triangles.
          if (bc.LengthSquared > 1e-6 && ac.LengthSquared > 1e-6 && ab.LengthSquared > 1e-6)
          {
            var area = (bc * ac).LengthSquared;
            if (area > 0.01)
            {
              index.Add(v0 + n);
              index.Add(v1 + n);
              index.Add(v2 + n);
            }
          }
        }
      }

      mVerts = vert.ToArray();
      mFaces = index.ToArray();

      DoBuild();
    }

    // Common Constructors ////////////////////////////////////////////////

    /// <summary>Duplicate an existing collider.</summary>
    public Collider(C other, Matrix3 mat)
    {
      // The arrays and the tree are shared, not rebuilt. mNext and Frozen are not copied, so the
      // result is a single unfrozen link.
      mVerts = other.mVerts;
      mFaces = other.mFaces;
      mNodes = other.mNodes;

      World = mat;
    }

    /// <summary>Clones the entire chain of colliders.</summary>
    public C Clone()
    {
      var rt = new C(this, World);
      var tail = rt;
      // Each link keeps its own World, so the copied chain keeps every link's placement.
      for (var edge = mNext; edge != null; edge = edge.mNext)
        tail = tail.mNext = new C(edge, edge.World);

      return rt;
    }

    /// <summary>Adds collider 'next', as a new list, to collider 'first'.</summary>
    public static void Concat(ref C first, C next)
    {
      if (next == null || next.IsEmpty)
        return;

      if (first == null || first.IsEmpty)
      {
        first = next;
        return;
      }

      // The whole chain of next is spliced in right after the head of first. The head stays first,
      // and the old tail of first follows the spliced chain.
      var edge = next;
      while (edge.mNext != null)
        edge = edge.mNext;

      edge.mNext = first.mNext;
      first.mNext = next;
    }

    public C Xformed(Vector3 translation)
    {
      C c = null;
      for (var edge = this; edge != null; edge = edge.mNext)
        Concat(ref c, new C(edge, edge.World.Append(translation)));
      return c;
    }

    public C Xformed(double x, double y, double z)
      => Xformed(new Vector3(x, y, z));

    /// <summary>Moved by a point taken as the offset from the origin.</summary>
    public C Xformed(Point3 offset)
      => Xformed((Vector3)offset);

    public C Xformed(Matrix3 xform)
    {
      C c = null;
      for (var edge = this; edge != null; edge = edge.mNext)
        Concat(ref c, new C(edge, edge.World * xform));
      return c;
    }

    public static C Empty
    {
      get
      {
        var i = mEmpty;
        if (i == null)
        {
          // This is built once from an empty mesh and frozen, and the same instance is then
          // returned on every call.
          i = new C(new Mesh3());
          i.Frozen = true;
          mEmpty = i;
        }

        return i;
      }
    }

    /// <summary>
    /// A collider with fewer than one whole triangle counts as empty. Concat skips empty colliders.
    /// </summary>
    public bool IsEmpty => mFaces.Length < 3;
    public C Next => mNext;

    public IEnumerable<Point3f> Verts => mVerts;
    public IEnumerable<Idx> Indices => mFaces;

    public Matrix3 InvWorld => mInvWorld ?? (mInvWorld = World.GetInverse());

    ////////////////////////////////////////////////////////////////////////

    public static readonly List<Model3> CapturedCollisions = new();

    // Binary Search //

    public static Vector3 BinarySearch(
      C         floor,
      C         ball,
      Matrix3   xfm,
      Vector3   shift,
      double    max,
      double    threshold,
      double    backoff
    )
    => BinarySearch(new[] { floor }, ball, xfm, shift, max, threshold, backoff);

    public static Vector3 BinarySearch(
      IReadOnlyList<C> floors,
      C         ball,
      Matrix3   xfm,
      Vector3   shift,
      double    max,
      double    threshold,
      double    backoff
    )
    => BinarySearch(floors, ball, xfm, shift, max, -max, threshold, backoff);

    /// <summary>Search for position where we have just ceased to collide with floors</summary>
    public static Vector3 BinarySearch(
      IReadOnlyList<C> floors,
      C         ball,
      Matrix3   xfm,
      Vector3   shift,
      double    max,
      double    min,
      double    threshold,
      double    backoff
    )
    {
      // The search assumes the object collides at max and is clear at min. Each step keeps that
      // pair around the contact point.
      var i = 0d;
      // The order taken has no effect on the final answer.
      // It will always converge to be within the threshold.
      // The only impact is if max and min are off, one will be much
      // faster than the other.
      for (var n = 0; n < 32; n++)  // Required break at threshold.
      {
        i = (min + max) / 2;

        var moving = new C(ball, xfm * Matrix3.Translation(shift * i));

        if (floors.Any(f => Crash(f, moving)))
          max = i;
        else
          min = i;

        if (max - min < threshold)
          break;
      }
      // The result uses the last midpoint tested, minus backoff, scaled along shift. That midpoint
      // may be on either side of contact.
      return shift * (i - backoff);
    }

    // Acual Collisions //
    // ==============================
    public static bool Crash(C a, C b, bool iCapture = false)
    {
      // A null on either side counts as no collision.
      if (a == null || b == null)
        return false;

      return a.CollidesWith(b, iCapture);
    }
    // ==============================

    // Full Volume Measures //

    /// <summary>Compute the full AABB of the chain.</summary>
    public Bound3 GetBound()
    {
      var rt = Bound3.Empty;
      for (var edge = this; edge != null; edge = edge.mNext)
        foreach (var p in edge.mVerts)
          rt.Union(p * edge.World);
      return rt;
    }

    // Debugging //

    public Mesh3 ToMesh()
    {
      var m = new Mesh3();
      for (var edge = this; edge != null; edge = edge.mNext)
      {
        var start = m.Position.Count;
        // Every triangle gets three new positions, so with i stepping by 3 the vertex indices are
        // start + i, start + i + 1 and start + i + 2.
        for (var i = 0; i < edge.mFaces.Length; i += 3)
        {
          var a0 = edge.mVerts[edge.mFaces[i +0]] * edge.World;
          var a1 = edge.mVerts[edge.mFaces[i +1]] * edge.World;
          var a2 = edge.mVerts[edge.mFaces[i +2]] * edge.World;

          m.AddPIdx(m.AddPos(a0));
          m.AddPIdx(m.AddPos(a1));
          m.AddPIdx(m.AddPos(a2));

          var n = (Vector3f) Geo.GetNormal((Point3) a0, (Point3) a1, (Point3) a2);

          var x = m.AddNormal(n);

          m.NIdx.AddM(x, x, x);
          m.Vertex.AddM(start + i, start + i + 1, start + i + 2);
          m.Edge.AddM(true, true, true);
        }
      }
      return m;
    }

    // Mesh structure //

    public void GetTriangle(Idx nTri, out Point3f a, out Point3f b, out Point3f c)
    {
      // Face nTri starts at entry 3 * nTri in mFaces.
      nTri *= 3;
      a = mVerts[mFaces[nTri++]];
      b = mVerts[mFaces[nTri++]];
      c = mVerts[mFaces[nTri  ]];
    }

    public void GetTransformedTriangle(Idx nTri, out Point3 a, out Point3 b, out Point3 c)
    {
      GetTriangle(nTri, out var a_, out var b_, out var c_);

      a = (Point3) (a_ * World);
      b = (Point3) (b_ * World);
      c = (Point3) (c_ * World);
    }

    // Chalk //

    public Collider Freeze()
    {
      Frozen = true;
      return this;
    }

    /// <summary>Gets the current chalk into 'chalk'.</summary>
    public void GetChalk(C other, List<Point3f> chalk)
    {
      var collide = Collision.It;
      for (var a = this; a != null; a = a.mNext)
        for (var b = other; b != null; b = b.mNext)
          if (collide.Check(a, b, false))
            collide.GatherChalk(chalk);
    }

    // Private Implementation //
    // ======================================
    private bool CollidesWith(C other, bool iCapture)
    {
      if (iCapture && BA.DeveloperMC)
      {
        var model = new Model3();

        // Old captures are trimmed before the add, so up to 11 models are kept.
        while (CapturedCollisions.Count > 10)
          CapturedCollisions.RemoveAt(0);

        CapturedCollisions.Add(model);

        var es = model.Entities;

        es.Add(new E3Marker(Geo.P3(0, 0, 0, 100, 0, 0, 0, 0, 0, 0, 100, 0, 0, 0, 0, 0, 0, 100)));

        var random = new System.Random();

        for (var a = this; a != null; a = a.mNext)
          es.Add(new E3Mesh(a.ToMesh()) { Color = BA.Clr(255, random.Next(128), random.Next(128)) });

        for (var b = other; b != null; b = b.mNext)
          es.Add(new E3Mesh(b.ToMesh()) { Color = BA.Clr(random.Next(128), random.Next(128), 255) });
      }

      var collide = Collision.It;

      for (var a = this; a != null; a = a.mNext)
        for (var b = other; b != null; b = b.mNext)
          if (a.mNodes.Length < b.mNodes.Length)
          {
            if (collide.Check(a, b, true))
              return true;
          }
          else
          {
            if (collide.Check(b, a, true))
              return true;
          }

      return false;
    }

    // Build /////////////////////////////////////////////////////////////

    private void DoBuild()
    {
      var cTri = mFaces.Length / 3;
      // Leaves hold one or two triangles, so the tree needs fewer than cTri nodes. The +1 covers
      // the unused slot 0, and the Max keeps at least one entry when there are no triangles.
      mNodes = new Node[System.Math.Max(cTri + 1, 1)];
      mTriIdx = IntExtensions.Generate(cTri).ToArray();
      mTriCen = new Vector3f[cTri];

      // Compute Triangle Centers (Per-Triangle)
      var wrk = new Vector3f(0, 0, 0);
      for (var i = 0; i < mFaces.Length; i++)
      {
        wrk += (Vector3f) mVerts[mFaces[i]];

        // Every third vertex closes a triangle. The sum becomes its centroid and is then cleared
        // for the next triangle.
        if (i % 3 == 2)
        {
          mTriCen[i / 3] = wrk * (1.0/3.0);
          wrk.X = wrk.Y = wrk.Z = 0;
        }
      }

      MakeNode(0, cTri);

      // Convert triangle index _locations_ to their proper _value_
      for (int i = 1; i < mNodes.Length; i++)
      {
        var l = mNodes[i].Left;
        if (l >= 0)
          mNodes[i].Left = mTriIdx[l];

        var r = mNodes[i].Right;
        if (r >= 0)
          mNodes[i].Right = mTriIdx[r];
      }

      // Centroids and sort order are only needed during the build, so they are dropped here.
      mTriIdx = null;
      mTriCen = null;
    }

    // Level 1 == Root.
    private Idx MakeNode(Idx start, Idx end)
    {
      // An empty range makes no node and returns 0. This only happens for the root when there are
      // no triangles.
      if (end <= start) return 0;

      // Create Bound
      var min = Vector3f.Max;
      var max = Vector3f.Min;
      for (var i = start; i < end; i++)
      {
        var idx = mTriIdx[i] * 3;
        for (var j = 0; j < 3; j++)
        {
          var v = (Vector3f) mVerts[mFaces[idx + j]];
          min.X = System.Math.Min(min.X, v.X);
          max.X = System.Math.Max(max.X, v.X);
          min.Y = System.Math.Min(min.Y, v.Y);
          max.Y = System.Math.Max(max.Y, v.Y);
          min.Z = System.Math.Min(min.Z, v.Z);
          max.Z = System.Math.Max(max.Z, v.Z);
        }
      }

      var n = new Node();
      // Slots are claimed in pre-order, before the children recurse, so a parent's index is always
      // lower than its children's indices.
      var a = ++mcNodesUsed;

      n.Center = (min + max) * 0.5;
      n.Extent = (max - min) * 0.5;

      if (end > start + 2)
      {
        // Binning ///////////////////////////
        // Our split algorithm needs to pick a pivot,
        // which is selected by an approximation of
        // surface-area heuristics (SAH) based on the
        // variance in the distribution.

        Vector3f pavg;
        {
          // Compute average value (at O(n))
          pavg = new Vector3f(0, 0, 0);
          for (var i = start; i < end; i++)
            pavg += mTriCen[mTriIdx[i]];

          pavg *= 1.0 / (end - start);
        }

        Vector3f pvar;
        {
          // Compute variance by SSD (O(n))
          pvar = Vector3f.Zero;
          for (var i = start; i < end; i ++)
          {
            var w = mTriCen[mTriIdx[i]] - pavg;
            pvar.X += w.X * w.X;
            pvar.Y += w.Y * w.Y;
            pvar.Z += w.Z * w.Z;
          }
        }

        bool ok = false;
        Idx pivot = 0;

        // The axis order is packed as decimal digits, with the largest variance in the lowest
        // digit. Each % 10 takes the next axis to try, and each / 10 moves on.
        var axes = GetOrderedAxes(pvar);

        // This loop is highly unlikely to iterate more than once,
        // if at all.  Usually the maximum variances put it all in one.
        for (var x = 0; x < 3; x++)
        {
          // pivot ...is usually == end, and may == start.
          pivot = Split(start, end, pavg, axes % 10);

          // A split that leaves either side empty is useless, so the next axis is tried.
          if (pivot > start && pivot < end)
          {
            ok = true;
            break;
          }

          axes /= 10;
        }

        if (!ok)
          pivot = (start + end) / 2;

        // Link/add nodes for left/right children.
        // If 2 or less elements are present, just make a leaf on that side.
        if (pivot > start + 1)
          n.Left = -MakeNode(start, pivot);
        else
          n.Left = start;

        if (end > pivot + 1)
          n.Right = -MakeNode(pivot, end);
        else
          n.Right = pivot;
      }
      else
      {
        // Make a leaf when there are 1 or 2 elements.
        n.Left = start;
        // With one triangle, Left and Right both name it.
        n.Right = end - 1;
      }

      mNodes[a] = n;
      return a;
    }

    private static Idx GetOrderedAxes(Vector3f vec)
    {
      // The values returned are 1 = X, 2 = Y and 3 = Z. For example, 321 means try X first, then
      // Y, then Z.
      if (vec.X > vec.Y)
      {
        if (vec.Z < vec.Y) return 321;
        if (vec.Z > vec.X) return 213;
        return 231;
      }
      if (vec.Z < vec.X) return 312;
      if (vec.Z > vec.Y) return 123;
      return 132;
    }

    private int Split(Idx start, Idx end, Vector3f mean, Idx axis)
    {
      // This is an in-place partition. Triangles whose centroid lies below the mean on the chosen
      // axis are swapped to the front, and rt ends at the first index of the upper group.
      var rt = start;  // Return is 'start' of the right half.
      var val = false;

      for (var idx = start; idx < end; idx++)
      {
        var cen = mTriCen[mTriIdx[idx]];
        val = axis switch
        {
          1 => cen.X < mean.X,
          2 => cen.Y < mean.Y,
          3 => cen.Z < mean.Z,

          // This case is never hit.  All use sites explicitly
          // handle this case, but the compiler requires it to
          // be valid.
          _ => val,
        };
        if (val)
        {
          (mTriIdx[rt], mTriIdx[idx]) = (mTriIdx[idx], mTriIdx[rt]);
          rt++;
        }
      }

      return rt;
    }
  }

  ////////////////////////////////////////////////////////////////////////////
  // Collider Builder ////////////////////////////////////////////////////////
  ////////////////////////////////////////////////////////////////////////////

  /// <summary>Helper class to combine multiple colliders.</summary>
  public struct ColliderBuilder
  {
    /// <summary>
    /// Both lists are null until the first Add, because a default struct runs no initializer.
    /// Copies of the builder made after that share the same lists.
    /// </summary>
    private List<Point3f> mPts;
    private List<Idx> mIndex;

    /// <summary>Add a collideer to the build</summary>
    public void Add(C c)
    {
      // Points are baked into world space with c.World, so a Build result uses identity World.
      // Only the head link is added, not the chain.
      var n = Init();
      mPts.AddRange(c.Verts.Select(a => a * c.World));
      mIndex.AddRange(c.Indices.Select(a => a + n));
    }

    public void Add(C c, Matrix3 xfm)
    {
      var n = Init();
      mPts.AddRange(c.Verts.Select(a => a * xfm));
      mIndex.AddRange(c.Indices.Select(a => a + n));
    }

    /// <summary>Build the composed collider.</summary>
    public C Build()
      => new C(mPts ?? new List<Point3f>(), mIndex ?? new List<Idx>());

    private Idx Init()
    {
      mPts ??= new List<Point3f>();
      mIndex ??= new List<Idx>();
      // The current point count is the offset for the indices being added.
      return mPts.Count;
    }
  }
}
