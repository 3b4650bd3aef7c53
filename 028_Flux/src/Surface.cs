using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Flux
{
  /// <summary>
  /// Base class of all surfaces
  /// A surface defines its own domain and provides its own 3D point generator from a (u, v)-coordinate.
  /// Surfaces are parametric, (u, v) coordinate may exceed its domain, but surfaces are finite
  /// and therefore, cannot be completely defined by using a surface equation. Trimming contours are
  /// used to trim away the excess, but keep their shape.
  /// A surface comes with two sets of trimming contours, (u, v)-curves and 3D-curves
  /// Some applications need to work directly on (u, v)-space (e.g. loft), and some on 3D-space, most
  /// on actual, 3D-curves
  /// If there is no 3D trimming contours yet. They are evaluated from the (u, v)-trimming contours as needed.
  /// When the surface equation is changed, such 3D-trimmings becomes invalid and would need to be re-evaluated
  /// To simply things, a surface should adhere to following design principle:
  /// 1) Surface Domain
  ///    By convention, surfaces (but not specialized surfaces such as cylinders) should have (u,v) coordinate starting at
  ///    (0,0) and extending to (du, dv) where du and dv are actual width and height in 3D of plane surfaces, and in case
  ///    of circularly shaped surfaces, e.g. cylinder, sphere, torus, cones, etc., du = angle of arc / 360 deg * 2Pi and
  ///    dv = the altitude of the icyliner in its canonical form.
  /// 2) Trimming contours
  ///    At most a surface only has one outer trim contour which is wound counter-clockwise. All the rest of the trimming
  ///    contours are oriented clockwise (usually, but not always holes).
  ///    Trimmings are generated on the fly for committed surfaces which implies the contours are arranged counter-orked at the
  ///    fist place.
  /// 3-) Normal Vector:
  ///    Its normal vector is oriented outward, and is right-handed toward the (u x v) direction.
  ///    Facing the outside, the (u,v)-domain would be arranged in counter-clockwise order.
  /// A tri-mesh of a surface can be generated either by the tesselator or by the surface generators on-demand.
  /// </summary>
  public abstract class Surface
  {
    #region Members

    /// <summary>
    /// Bit flags caching shape traits and lazy-state markers; each member must stay a distinct
    /// power of two so they combine with | and test with &amp;.
    /// </summary>
    [Flags]
    protected enum EFlags
    {
      ULinear                 = 1 << 0,
      VLinear                 = 1 << 1,
      UCircular               = 1 << 2,
      VCircular               = 1 << 3,
      BoundValid              = 1 << 4,
      UVCurvesMade            = 1 << 5,
      UWrap2PI                = 1 << 6,
      VWrap2PI                = 1 << 7,
      FlipNormal              = 1 << 8,
      GetUVFast               = 1 << 9,
     Planar                  = 1 << 10,
     RectangularTrimChecked  = 1 << 11,
     OuterTrimAt0            = 1 << 12,
     DomainRestricted        = 1 << 13,
     InvertedNormal          = 1 << 14,
     };
    private HMesh               mHMesh;
    private Mesh3               mMesh;
    private UVDomain            mDomain;
    protected List<Contour3>    mTrims;
    private static bool         siWarned;
    private Internal.Unlofter   mUnloft;
    protected EFlags            mFlags;
    #endregion
    public abstract Point3 Evaluate(double u, double v);
    #region Properties
    public HMesh HMesh
    {
      get => mHMesh;
      set => mHMesh = value;
    }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Mesh3 Mesh3
    {
      get
      {
        if (mMesh == null)
        {
          // A surface-specific fast mesh wins; the tessellation below runs only when GetFastMesh
          // returns null, and the result is cached until Xform or the setter replaces it.
          mMesh = GetFastMesh(Geo.TessErr);
          if (mMesh == null)
          {
            var pts         = new List<Point3>();
            var pts2D       = new List<Point2f>();
            // Counts holds running end indices, starting with 0, so contour k spans
            // pts2D[counts[k]..counts[k+1]); e.g. loops of 12 and 8 points give {0, 12, 20}.
            var counts      = new List<int> { 0 };
            // The tessellator works in (u, v), so UV trims must exist before the loop below reads
            // them.
            MakeUVCurves();
            foreach (var con in this.UVCurves)
            {
              pts.Clear();
              con.Discretize(pts, .001);
              pts2D.AddRange(pts.Select(static a => (Point2f) a));
              counts.Add(pts2D.Count);
            }
            var tess = new Tess2D(pts2D, counts) { NeedEdgeFlags = true };
            var inds = tess.Process();
            var msh = new CurvedTesselator(this, Geo.TessErr);
            mMesh   = msh.Tesselate(pts2D, inds);
          }
        }
        return mMesh;
      }
      set => mMesh = value;
    }
    /// <summary>
    /// The evalution of (u, v)->(x,y,z) might have producded the opposite
    /// normal direction as convention has listed. InvertedNormal = true
    /// makes EvalNormal(u, v), etc., to evaluate and produce correct normal.
    /// </summary>
    public bool InvertedNormal
    {
      get => (mFlags & EFlags.InvertedNormal) != 0;
      set
      {
        if (value)
          mFlags |= EFlags.InvertedNormal;
        else
          mFlags &= ~EFlags.InvertedNormal;
      }
    }
    public bool IsFlipped
    {
      get => (mFlags & EFlags.FlipNormal) != 0;
      set
      {
        if (value)
          mFlags |= EFlags.FlipNormal;
        else
          mFlags &= ~EFlags.FlipNormal;
      }
    }
    public bool IsGetUVFast => (mFlags & EFlags.GetUVFast) != 0;
    public bool IsLinearU => (mFlags & EFlags.ULinear) != 0;
    public bool IsLinearV => (mFlags & EFlags.VLinear) != 0;
    public bool IsCircularU => (mFlags & EFlags.UCircular) != 0;
    public bool IsCircularV => (mFlags & EFlags.VCircular) != 0;
    public bool IsUWrap2PI => (mFlags & EFlags.UWrap2PI) != 0;
    public bool IsPlanar => (mFlags & EFlags.Planar) != 0;
    public bool IsOuterTrimAt0
    {
      get => (mFlags & EFlags.OuterTrimAt0) != 0;
      set
      {
        if (value)
          mFlags |= EFlags.OuterTrimAt0;
        else
          mFlags &= ~EFlags.OuterTrimAt0;
      }
    }
    public virtual UVDomain Domain
    {
      get
      {
        // The bound is computed once; the flag is set first so the GetUV calls below, which may
        // read Domain, do not recurse into this block.
        if ((mFlags & EFlags.DomainRestricted) == 0 && !NoTrimming)
        {
          mFlags |= EFlags.DomainRestricted;
          var bound = Bound2.Empty;
          var outer = OuterTrim;   // ensures outer trim is at 0
          foreach (var cc in outer.Curves)
          {
            // calculates the tight fitting rectangle that enloses the trim countours
            var pt  = cc.Start;
            // Only curve start points are used, so a trim made of one closed curve yields a single
            // point and a zero-width bound.
            var pt2 = outer.IsUVCurve ? (Point2) pt : GetUV(pt);
            bound.Union(pt2);
          }
          // A degenerate bound falls back to the midpoints of every trim curve, which adds
          // interior samples of arcs and loops.
          if (bound.XMin.EQ(bound.XMax) || bound.YMin.EQ(bound.YMax))
          {
            // Sometimes the outer trim contour doesn't give sufficient bounds
            foreach (var con in Trims)
            {
              foreach (var cc in con.Curves)
              {
                var pt  = cc.Midpoint;
                var pt2 = con.IsUVCurve ? (Point2) pt : GetUV(pt);
                bound.Union(pt2);
              }
            }
          }
          // When the bound stays empty or flat, the domain keeps its previous value.
          if (!bound.IsEmpty && !bound.XMin.EQ(bound.XMax) && !bound.YMin.EQ(bound.YMax))
          {
            Domain = new UVDomain(bound.XMin, bound.YMin, bound.XMax, bound.YMax);
          }
        }
        return mDomain;
      }
      set => mDomain = value;
    }
    /// <summary>
    /// True when there are no trims or none of them is in (u, v).
    /// </summary>
    public bool NoUVTrims => mTrims?.Any(static a => a.IsUVCurve) != true;
    /// <summary>
    /// True when there are no trims or every trim is in (u, v), that is, no 3D trim exists.
    /// </summary>
    public bool NoXYZTrims => mTrims?.All(static a => a.IsUVCurve) != false;
    public bool NoTrimming => mTrims == null || mTrims.Count == 0;
    public Contour3 OuterTrim
    {
      get
      {
        if (mTrims == null)
          return null;
        // Index 0 is the outer contour only after this call.
        EnsureOuterTrimAt0();
        return mTrims[0];
      }
    }
    public List<Contour3> Trims => mTrims;
    public IEnumerable<Contour3> UVCurves => mTrims?.Where(static a => a.IsUVCurve) ?? Array.Empty<Contour3>();
    public IEnumerable<Contour3> XYZTrims => mTrims?.Where(static a => !a.IsUVCurve) ?? Array.Empty<Contour3>();
    #endregion

    /// <summary>
    /// Eval at (u, v) with normalized direction.
    /// If the surface InvestedNormal = false, the normal is determined as such: if normal x tangentU => tangentV, the surface normal is pointing away from the viewer.
    /// </summary>
    public virtual Vector3 EvalNormal(double u, double v)
    {
      if (!siWarned)
      {
        siWarned = true;
        Debug.Suspicious(27, GetType().Name);
      }
      // This is not an exact calculation, and would apply only for planar or linearily ruled surfaces
      var dom = Domain;
      // A central difference over 1/40 of each span; e.g. USpan 2 gives du = 0.05. Clamping keeps
      // the samples inside the domain, so at an edge the step becomes one-sided.
      var du = dom.USpan / 40.0;
      var dv = dom.VSpan / 40.0;
      var u0 = (u - du).Clamp(dom.U0, dom.U1);
      var u1 = (u + du).Clamp(dom.U0, dom.U1);
      var v0 = (v - dv).Clamp(dom.V0, dom.V1);
      var v1 = (v + dv).Clamp(dom.V0, dom.V1);
      var vec1 = (Evaluate(u1, v) - Evaluate(u0, v));
      var vec2 = (Evaluate(u, v1) - Evaluate(u, v0));
      // The cross product of the u and v tangents follows the right-handed (u x v) convention of
      // the class summary.
      var nm = (vec1 * vec2).Normalized();
      if (!InvertedNormal)
        return nm;

      return -nm;
    }

    public virtual void GetOuterPoints(List<Point3f> pts)
    {
      if (HMesh != null)
        HMesh.GetOuterPoints(pts);
      else
      {
        var edge = XYZTrims.FirstOrDefault();
        if (edge != null)
        {
          var pts2 = new List<Point3>();
          // Only the first 3D trim is used, sampled at a coarse tolerance of 1.0.
          edge.Discretize(pts2, 1.0);
          pts.AddRange(pts2.Select(static a => (Point3f) a));
        }
        else
        {
          // With no mesh and no 3D trims, the four domain corners serve as the outline.
          var dom = Domain;
          pts.Add((Point3f) Evaluate(dom.U0, dom.V0));
          pts.Add((Point3f) Evaluate(dom.U1, dom.V0));
          pts.Add((Point3f) Evaluate(dom.U1, dom.V1));
          pts.Add((Point3f) Evaluate(dom.U0, dom.V1));
        }
      }
    }
    public virtual Surface GetSimplified(double tolerance)
    {
      if (NoXYZTrims)
        LoftTrimmingCurves();
      XYZTrims.ForEach(a => a.Simplify(tolerance));
      return this;
    }
    public virtual Mesh3 GetFastMesh(double fTolerance)
    {
      return null;
    }
    public virtual Point2 GetUV(Point3 pt)
    {
      // The unlofter is created lazily and dropped on Xform and MakeUVCurves, because it depends
      // on the current geometry and trims.
      return (mUnloft ?? (mUnloft = new Internal.Unlofter(this))).GetUV(pt);
    }
    public virtual void Xform(Matrix3 mat)
    {
      // UV trims are not transformed: (u, v) coordinates stay valid under a rigid transform of the
      // surface, but 3D trims, meshes and the cached unlofter do not.
      mFlags &= ~EFlags.BoundValid;
      mTrims?.Where(static a => !a.IsUVCurve)
             .ForEach(a => a.Xform(mat));
      mMesh?.Xform(mat);
      mHMesh?.Xform(mat);
      mUnloft = null;
    }
    #region Paths
    public void AddContour(Contour3 con)
    {
      // Null and curveless contours are ignored, so callers may pass them without checking.
      if (con == null || con.Curves.Count == 0) return;
      (mTrims ?? (mTrims = [])).Add(con);
    }
    public Surface AddTrimPline(Pline p)
    {
      AddContour(new Contour3(p, Matrix3.Identity) { IsUVCurve = true });
      return this;
    }
    /// <summary>
    /// If a surface trimming contains some 4-edged loops consist of lines that are parallel
    /// to either u or v directions, those loops will become its own domain, removing the other
    /// trimming curves.
    /// </summary>
    public void CheckRectangularTrim()
    {
      // The check runs at most once per surface, even when it bails out early.
      if ((mFlags & EFlags.RectangularTrimChecked) != 0) return;
      mFlags |= EFlags.RectangularTrimChecked;
      if (mTrims != null && mTrims.Count == 1 && mTrims[0].IsUVCurve)
      {
        var con = mTrims[0];
        // The 1e-6 merge is meant to fold collinear pieces together so a rectangle split into more
        // segments still reduces to four.
        con.Simplify(1e-6);
        if (con.Curves.Count == 4)
        {
          var bnd = Bound2d.Empty;
          for (var i = 0; i < 4; i++)
          {
            if (con.Curves[i] is not Line3 crv)
              return;
            var pt0 = crv.Start;
            var pt1 = crv.End;
            // Every edge must be axis-aligned in (u, v); any diagonal or non-line edge leaves the
            // surface unchanged.
            if (pt0.X.EQ(pt1.X) || pt0.Y.EQ(pt1.Y))
            {
              bnd.Union((Point2) pt0);
              bnd.Union((Point2) pt1);
            }
            else
              return;
          }
          Domain = new UVDomain(bnd.XMin, bnd.YMin, bnd.XMax, bnd.YMax);
          IsOuterTrimAt0 = true;
          LoftTrimmingCurves();
        }
      }
    }
    protected Surface CopyToSimplified(Surface surface, double tolerance)
    {
      surface.HMesh = HMesh;
      XYZTrims.ForEach(a =>
      {
        a.Simplify(tolerance);
        surface.AddContour(a);
      });
      if (IsOuterTrimAt0)
        surface.IsOuterTrimAt0 = true;
      if (NoTrimming)
      {
        // With no trims, the domain corners are mapped onto the new surface to give it a matching
        // domain.
        var pt0 = Evaluate(mDomain.U0, mDomain.V0);
        var pt1 = Evaluate(mDomain.U1, mDomain.V1);
        var uv0 = surface.GetUV(pt0);
        var uv1 = surface.GetUV(pt1);
        var udom = new UVDomain(uv0.X, uv0.Y, uv1.X, uv1.Y);
        if (this.IsUWrap2PI && surface.IsUWrap2PI)
        {
          // The two corners alone cannot tell the short arc from the long one on a wrapped u axis.
          // When the spans disagree about exceeding PI, the domain is swapped to the other arc: u
          // from U1 to U0 + 2PI.
          var isgt0 = mDomain.USpan > Math.PI;
          var isgt1 = udom.USpan > Math.PI;
          if (isgt0 != isgt1)
          {
            udom = new UVDomain(udom.U1, udom.V0, udom.U0 + Math.PI * 2, udom.V1);
          }
        }
        surface.Domain = udom;
      }
      return surface;
    }
    public virtual void EnsureOuterTrimAt0()
    {
      if (IsOuterTrimAt0)
        return;
      if (mTrims == null || mTrims.Count < 2)
      {
        IsOuterTrimAt0 = true;
        return;
      }
      // With several trims and no known outer loop, the flag is still set, so mTrims[0] is taken
      // as the outer contour without reordering.
      Debug.Suspicious(19);
      IsOuterTrimAt0 = true;
    }
    public Contour3 Evaluate(Contour3 conUV)
    {
      var con = new Contour3();
      foreach (var crv in conUV.Curves)
        con.AddCurve(Evaluate(crv));
      return con;
    }
    public Curve3 Evaluate(Curve3 uv)
    {
      if (uv is NurbCurve3 nurbs)
      {
        var ctrl = nurbs.Ctrl.Select(a => Evaluate(a.X, a.Y)).ToArray();
        // A two-point control polygon is not rebuilt as a NURBS; it falls through to the sampling
        // below.
        if (ctrl.Length != 2)
          return new NurbCurve3(ctrl, nurbs.Knot, nurbs.Weight) { EdgeId = uv.EdgeId, PairId = uv.PairId };
      }
      // we sample points along the curve and evaluate
      var n = 10;
      if (uv is Line3)
      {
        // we know it's a straight line
        var p0 = uv.Start;
        var p1 = uv.End;
        // An iso-line along a linear parameter maps to a straight 3D line, so two samples suffice.
        // Along a circular parameter it maps to an arc, so four samples are taken for the arc fit.
        // Later checks override earlier ones.
        if (IsLinearV && p0.X.EQ(p1.X))
          n = 1;
        if (IsLinearU && p0.Y.EQ(p1.Y))
          n = 1;
        if (IsCircularV && p0.X.EQ(p1.X))
          n = 3;
        if (IsCircularU && p0.Y.EQ(p1.Y))
          n = 3;
      }
      var pts = new List<Point3>();
      for (var i = 0; i <= n; i++)
      {
        var t0 = uv.Domain.T0;
        var t1 = uv.Domain.T1;
        var pt = uv.Evaluate(((double) i / n).Along(t0, t1));
        pts.Add(Evaluate(pt.X, pt.Y));
      }
      Curve3 crv;
      if (n == 1)
        crv = new Line3(pts[0], pts[1]);
      else if (n == 3)
      {
        try
        {
          crv = new Arc3(pts[0], pts[1], pts[2], pts[3]);
        }
        catch (Exception)
        {
          // When the four points cannot define an arc, for example collinear points, the end
          // points are joined by a line.
          crv = new Line3(pts[0], pts[3]);
        }
      }
      else
        crv = new Polyline3(pts);
      crv.EdgeId = uv.EdgeId;
      crv.PairId = uv.PairId;
      return crv;
    }
    public void FlipTrims()
    {
      var cons = mTrims.ToList();
      mTrims.Clear();
      foreach (var con in cons)
      {
        // Each curve is flipped and the curve order reversed, so the whole loop changes winding
        // while staying connected.
        con.Curves.ForEach(static a => a.Flip());
        var newcon = new Contour3(con.Curves.Reversed()) { IsUVCurve = con.IsUVCurve };
        AddContour(newcon);
      }
    }
    public List<Point3f> GetUnloftTileOutlines()
    {
      return mUnloft == null ? new List<Point3f>() : mUnloft.GetTileOutlines();
    }
    /// <summary>
    /// A set of common simplifications to surfaces
    /// </summary>
    protected Surface TryCommonSimplifications(double tolerance)
    {
      CheckRectangularTrim();
      if (IsPlanar)
      {
        LoftTrimmingCurves();
        var bnd = Domain;
        var plane = new Plane(new CoordSystem(Evaluate(bnd.U0, bnd.V0), Evaluate(bnd.U1, bnd.V0), Evaluate(bnd.U0, bnd.V1)));
        return CopyToSimplified(plane, tolerance);
      }
      // Exactly one linear direction, a single 3D trim, and curves 1 and 3 being arcs of equal
      // radius are read as a cylinder.
      if (IsLinearU != IsLinearV && NoUVTrims && mTrims != null && mTrims.Count == 1 && mTrims[0].CheckCylinderOrCone(tolerance))
      {
        if (mTrims[0].Curves[1] is Arc3 arc0)
        {
          if (mTrims[0].Curves[3] is Arc3 arc1)
          {
            if (arc0.Radius.EQ(arc1.Radius, tolerance))
            {
              var cyl = new Cylinder(arc0, arc1);
              return CopyToSimplified(cyl, tolerance);
            }
          }
        }
      }
      return null;   // not simplifiable
    }
    public bool LoftTrimmingCurves()
    {
      if (mTrims == null) return false;
      for (var i = 0; i < mTrims.Count; i++)
      {
        if (mTrims[i].IsUVCurve)
          mTrims[i] = Evaluate(mTrims[i]);
      }
      return !NoXYZTrims;
    }
    public void MakeUVCurves()
    {
      // Runs once; later changes to mTrims do not regenerate UV curves unless the flag is cleared.
      if ((mFlags & EFlags.UVCurvesMade) != 0) return;
      mFlags |= EFlags.UVCurvesMade;
      if (mTrims == null || mTrims.Count == 0)
        mTrims = [];
      if (mTrims.Any(static a => a.IsUVCurve)) return;
      EnsureOuterTrimAt0();
      var cons = mTrims.Where(static a => !a.IsUVCurve).ToArray();
      if (cons.Length == 0 || Debug.GetBool(EDbg.NoTrimming))
      {
        // it's just the same rectangle as its domain
        var dom = Domain;
        var pl2 = Pline.MakeRectangle(dom.U0, dom.V0, dom.U1, dom.V1);
        mTrims.Add(new Contour3(pl2, Matrix3.Identity) {IsUVCurve = true});
        return;
      }
      // The count is captured before the loop because UV contours are appended to the same list.
      var cnt = mTrims.Count;
      var pts = new List<Point3>();
      // Sample the 3D curve

      for (var i = 0; i < cnt; i++)
      {
        pts.Clear();
        mTrims[i].Discretize(pts, Geo.TessErr);
        var uvs = new Contour3() { IsUVCurve = true };
        var pts2 = pts.Select(GetUV).ToArray();
        // make sure there is no seems on the curves
        if (IsUWrap2PI)
        {
          // remove seems
          var prev = pts2[0].X;
          for (var j = 1; j < pts2.Length; j++)
          {
            // make sure u is close to previous point
            var curr = Geo.WithinPI(pts2[j].X, prev);
            pts2[j] = pts2[j].WithX(curr);
            prev = curr;
          }
        }
        if ((mFlags & EFlags.VWrap2PI) != 0)
        {
          // remove seems
          var prev = pts2[0].Y;
          for (var j = 1; j < pts2.Length; j++)
          {
            // make sure v is close to previous point
            var curr = Geo.WithinPI(pts2[j].Y, prev);
            pts2[j] = pts2[j].WithY(curr);
            prev = curr;
          }
        }
        uvs.AddCurve(new Polyline3(pts2.Select(a => a.ToPoint3(0))));
        mTrims.Add(uvs);
      }
      // New trims can change the domain the unlofter relies on, so it is rebuilt on next use.
      mUnloft = null;
    }
    #endregion
  }
}
