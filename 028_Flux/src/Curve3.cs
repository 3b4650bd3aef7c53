/*
 * Serves as the base for curves parameterized over a TDomain. Subclasses supply Evaluate and
 * Xform, and Start, Midpoint, End, the default tangent and discretization all come from evaluating
 * points in the domain. mFlags caches whether the curve was found to be a line or an arc, and
 * GetSimplified uses this to swap in a Line3 or a four-point Arc3.
 */
using System;
using System.Collections.Generic;
using static Flux.Geo;

namespace Flux;

public abstract class Curve3 {
  /// <summary>
  /// A Checked bit means the matching result bit is final, so IsSpecialShape is asked only once per
  /// shape.
  /// </summary>
  [Flags]
  protected enum EFlags {
    Flip = 1 << 0,
    Line = 1 << 1,
    LineChecked = 1 << 2,
    Arc = 1 << 3,
    ArcChecked = 1 << 4,
    CantSimplify = 1 << 5,
    UVSpace = 1 << 6,
    Circular = 1 << 7,
    Used = 1 << 8
  }
  protected EFlags mFlags;

  protected Curve3() { }
  
  public abstract Point3 Evaluate(double t);
  public Point3 End => Evaluate(mDomain.T1);

  public virtual TDomain Domain { 
    get => mDomain;
    set => mDomain = value;
  }
  TDomain mDomain;

  public uint EdgeId { get => mEdgeId;
    set => mEdgeId = value; }
  uint mEdgeId;

  public uint PairId { get => mPairId;
    set => mPairId = value; }
  uint mPairId;

  public abstract void Xform(Matrix3 mat);

  public virtual Curve3 GetSimplified(double tolerance) {
    if((mFlags & EFlags.CantSimplify) != 0) return this;
    if(IsLine) return new Line3(Start, End) { EdgeId = EdgeId, PairId = PairId };
    if(IsArc ) {
      var dom = Domain;
      try {
        // The arc is fitted through the points at 0, 1/2, 3/4 and 1 of the domain. Collinear
        // points make the constructor throw, and the curve is then kept as it is.
        return new Arc3(Start, Midpoint, Evaluate(dom.T0 * 0.25 + dom.T1 * 0.75), End) { EdgeId = EdgeId, PairId = PairId };
      } catch { }
    }
    return this;
  }
  
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  public virtual bool IsLine {
    get {
      if((mFlags & EFlags.LineChecked) == 0) {
        mFlags |= EFlags.LineChecked;
        // UV curves are tested against UVErr and 3D curves against TessErr.
        if(IsSpecialShape(EFlags.Line, IsUVCurve ? UVErr : TessErr)) mFlags |= EFlags.Line;
      }
      return (mFlags & EFlags.Line) != 0;
    }
  }

  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  public virtual bool IsArc {
    get {
      if((mFlags & EFlags.ArcChecked) == 0) {
        mFlags |= EFlags.ArcChecked;
        if(IsSpecialShape(EFlags.Arc, IsUVCurve ? UVErr : TessErr)) mFlags |= EFlags.Arc;
      }
      return (mFlags & EFlags.Arc) != 0;
    }
  }

  public bool IsUsed {
    get => (mFlags & EFlags.Used) != 0;
    set {
      if (value) mFlags |= EFlags.Used;
      else mFlags &= ~EFlags.Used;      
    }
  }

  public Point3 Midpoint => Evaluate((mDomain.T0 + mDomain.T1) / 2);
  public bool IsUVCurve {
    get => (mFlags & EFlags.UVSpace) != 0;
    set {
      if (value) mFlags |= EFlags.UVSpace;
      else mFlags &= ~EFlags.UVSpace;
    }
  }

  public Point3 Start => Evaluate(mDomain.T0);

  public virtual bool Continues(Curve3 prev) { return false; }
  protected virtual bool IsSpecialShape(EFlags flags, double tolerance) { return false; }

  public virtual Vector3 EvalTangent(double t) {
    var a = mDomain.T0;
    var b = mDomain.T1;
    BA.Sort(ref a, ref b);
    // We step a little in each direction rather than take a derivative because the derivative at a corner may be zero.
    var step = (b - a) / 50;
    // On domain 0 to 10 the step is 0.2, so t = 0 samples 0 and 0.2; the result is negated for a
    // reversed domain.
    var s = (t - step).Clamp(a,b);
    var e = (t + step).Clamp(a,b);
    var p1 = Evaluate(e);
    var p0 = Evaluate(s);
    var ret = (p1 - p0).Normalized();
    return mDomain.Reversed ? -ret : ret;
  }

  public Curve3 Flipped() {
    var ret = this.Clone<Curve3>();
    ret.Flip();
    return ret;
  }
  
  /// <summary>
  /// Swapping T0 and T1 exchanges Start and End without moving any point.
  /// </summary>
  public void Flip() { Domain = Domain.Flipped(); }

  public List<Point3> Discretize(double fTolerance) {
    var pts = new List<Point3>();
    Discretize(pts, fTolerance, true);
    return pts;
  }

  public virtual void Discretize(List<Point3> pts, double fTolerance, bool iAddLast) {
    var t0 = mDomain.T0;
    var t1 = mDomain.T1;
    // The first level always splits, so a curve whose midpoint happens to lie on its chord is
    // still sampled as two halves. Each accepted piece adds only its start, so End is appended
    // separately.
    AddPts(pts, t0, Evaluate(t0), t1, Evaluate(t1), fTolerance * fTolerance, true);
    if (iAddLast) pts.Add(End);
  }
  private void AddPts(List<Point3> pts, double fA, Point3 pa, double fB, Point3 pb, double fTolSq, bool iForceSplit) {
    var fMid = (fA + fB) / 2;
    var pMid = Evaluate(fMid);
    // Squared distances are compared with the squared tolerance, so tolerance 0.01 compares
    // against 0.0001.
    if (iForceSplit || pMid.DistToLineSq(pa, pb) > fTolSq) {
      AddPts(pts, fA, pa, fMid, pMid, fTolSq, false);
      AddPts(pts, fMid, pMid, fB, pb, fTolSq, false);
    } else
      pts.Add(pa);
  }
  
  
  public override string ToString() => $"{this.GetType().Name}  {Start.ToS(-1)} to {End.ToS(-1)}";
}
