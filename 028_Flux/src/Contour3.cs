/*
 * Keeps an ordered chain of 3D or UV curves forming a loop or an open path. AddCurve turns each
 * new curve, or the previous one, so that their endpoints meet, and both the Pline constructor and
 * Stitch build their contours through it. Polygon, cylinder and cone results are computed once and
 * cached in mFlags. The cylinder test first runs Simplify and then MergeSuccessive, so that
 * fragmented arcs collapse to the four curves it looks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

using Angle = Geo;

public class Contour3 {
  /// <summary>
  /// Each Checked bit records that its paired result bit is valid, so later reads skip the test.
  /// </summary>
  [Flags] enum EFlags { CylinderOutline = 1 << 0, CylinderOutlineChecked = 1 << 1,
    Simplified = 1 << 2, Polygon = 1 << 3, PolygonChecked = 1 << 4, ConeOutline = 1 << 5, UVCurve = 1 << 6,
    MergedSuccessive = 1 << 7}
  EFlags mFlags;

  readonly List<Curve3> mCurves = new List<Curve3>();

  public Contour3(IEnumerable<Curve3> curves) { curves.ForEach(AddCurve); }

  public void AdjustProxyCurves() {
    // Delete adjacent proxies
    for (int i = mCurves.Count - 1; i >= 0; i--) {
      if (mCurves[i] is ProxyCurve) {
        var prev = (i + mCurves.Count - 1) % mCurves.Count;
        if (mCurves[prev] is ProxyCurve) mCurves.RemoveAt(i);
      }
    }
    if (mCurves.Count == 0) return;
    // Fill in remaining proxies.
    for (var i = 0; i < mCurves.Count; i++) {
      if (mCurves[i] is ProxyCurve) {
        // Each remaining proxy becomes a straight line from the previous curve's end to the next
        // curve's start, and keeps its edge and pair ids.
        var pt0 = mCurves[(i + mCurves.Count - 1) % mCurves.Count].End;
        var pt1 = mCurves[(i + 1) % mCurves.Count].Start;
        mCurves[i] = new Line3(pt0, pt1) { EdgeId = mCurves[i].EdgeId, PairId = mCurves[i].PairId };
      }
    }
  }
  
  public Pline ToPline(Matrix3? xfm = null) {
    Pline ret = new Pline();
    xfm ??= Matrix3.Identity;
    foreach (var c in mCurves) {
      if (c is Arc3) ret.Add(xfm.Flatten(c.Start), xfm.Flatten(c.Midpoint), xfm.Flatten(c.End));
      else {
        // The last sampled point is dropped because the next curve's start supplies it.
        var pts = c.Discretize(0.001);
        for (int i = 0; i < pts.Count - 1; ++i) ret.Add(xfm.Flatten(pts[i]));
      }
    }
    return ret.Close().Cleanup();
  }

  public Contour3(Pline p, Matrix3? xfm = null) {
    // The UV flag is set before any curve is added, so AddCurve copies it to each curve.
    if (xfm == null) {
      xfm = Matrix3.Identity;
      IsUVCurve = true;
    }

    foreach (var original in p.Segs) {
      var seg = original;
      if (seg.IsCurved) {
        var cen = seg.Center;
        var ang = seg.Center.AngleTo(seg.A);
        var r = seg.Radius;
        // o and p1 lie one unit from the center, toward A and a quarter turn on in the segment's
        // sense, and they give the arc's frame axes. The span is length over radius, e.g. 31.4 /
        // 10 = 3.14.
        var o = cen.RadialMove(1, ang) * xfm;
        ang += seg.IsCCW ? Angle.HalfPI : -Angle.HalfPI;
        var p1 = cen.RadialMove(1, ang) * xfm;
        var cenB = cen * xfm;
        AddCurve(new Arc3(Matrix3.To(cenB, o - cenB, p1 - cenB), r) { Domain = new TDomain(0, seg.Length / r) });
      } else
        AddCurve(new Line3(seg.A * xfm, seg.B * xfm));
    }
  }
  
  public Contour3() { }
  
  public bool IsOpen => !mCurves[0].Start.EQ(mCurves[mCurves.Count - 1].End);

  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  public bool IsCylinderOutline {
    get {
      CheckCylinderOrCone(Geo.TessErr);
      return (mFlags & EFlags.CylinderOutline) != 0;
    }
    // Setting either value also marks the test as done, so the getter no longer runs
    // CheckCylinderOrCone.
    set {
      mFlags |= EFlags.CylinderOutlineChecked;
      if (value) {
        mFlags |= EFlags.CylinderOutline;
      } else {
        mFlags &= ~EFlags.CylinderOutline;
      }
    }
  }

  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  public bool IsConeOutline {
    get {
      CheckCylinderOrCone(Geo.TessErr);
      return (mFlags & EFlags.ConeOutline) != 0;
    }
  }

  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  public bool IsPolygon {
    get {
      if((mFlags & EFlags.PolygonChecked) == 0) {
        mFlags |= EFlags.PolygonChecked;
        if (mCurves.All(a => a is Line3)) mFlags |= EFlags.Polygon;
      }
      return (mFlags & EFlags.Polygon) != 0;
    }
  }

  public bool IsUVCurve {
    get => (mFlags & EFlags.UVCurve) != 0;
    set {
      if (value) mFlags |= EFlags.UVCurve;
      else mFlags &= ~EFlags.UVCurve;
      mCurves.ForEach(a => a.IsUVCurve = value);
    }
  }
  
  public bool HasSlits {
    get {
      for(var i = 0; i < mCurves.Count; ++i) {
        // A slit is two consecutive lines of length at least 0.1, including the wrap from last to
        // first. dir0 points back along l0, so a cosine above 0.99999 means l1 retraces l0.
        if (mCurves[i] is Line3 { Length: >= .1 } l0) {
          if (mCurves[(i + 1) % mCurves.Count] is Line3 { Length: >= .1 } l1) {
            var dir0 = l0.Start - l0.End;
            var dir1 = l1.End - l1.Start;
            if (dir0.CosineTo(dir1) > .99999) {
              return true;
            }
          }
        }
      }
      return false;
    }
  }
  
  public void AddCurve(Curve3 c) {
    if (c == null) return;
    c.IsUVCurve = IsUVCurve;
    if (mCurves.Count > 0) {
      var last = mCurves.Last();
      // When the ends miss, the closest of the four endpoint pairs picks a fix. Bit 0 of its index
      // flips the new curve and bit 1 flips the stored last one, so index 3 (last start to new
      // end) flips both. Only gaps under 1 are fixed.
      if (!last.End.EQ(c.Start)) {
        if (last is ProxyCurve || c is ProxyCurve) { }
        else {
          var others = new[] {
            last.End.DistTo(c.Start),
            last.End.DistTo(c.End),
            last.Start.DistTo(c.Start),
            last.Start.DistTo(c.End)
          };
          var mi = others.MinIndex();
          if (others[mi] < 1) {
            if ((mi & 1) != 0) c     = c.Flipped();
            if ((mi & 2) != 0) last  = mCurves[^1] = last.Flipped();
          }

          if (last.End.DistTo(c.Start) > 1) {
            Debug.Suspicious(26);
          }
        }
      }
    }
    mCurves.Add(c);
  }

  public List<Curve3> Curves => mCurves;

  public void Discretize(List<Point3> pts, double fTolerance) {
    mCurves.ForEach(a => a.Discretize(pts, fTolerance, false));
    // Curves add no end point, so the closing point is appended only for UV or closed contours.
    if (IsUVCurve || !IsOpen) pts.Add(mCurves[^1].End);
  }
  
  public void MergeSuccessive() {
    if((mFlags & EFlags.MergedSuccessive) != 0) return;
    mFlags |= EFlags.MergedSuccessive;

    var sz = mCurves.Count;
    if (sz < 2) return;
    // For an open contour the loop stops at index 1, so the first curve is never merged with the
    // last. When the contour is closed, index 0 is compared with the last curve across the wrap.
    for (int i = sz - 1, lower = IsOpen ? 1 : 0; i >= lower; i--) {
      var c0 = mCurves[i];
      var prev = (i + sz - 1) % sz;
      var c1 = mCurves[prev];
      if (c0.GetType() != c1.GetType()) continue;
      if (c0.Continues(c1)) {
        mCurves.RemoveAt(i);
        sz--;
      }
      if (sz == 1) break;
    }
  }

  public Contour3 Simplify(double err) {
    if((mFlags & EFlags.Simplified) == 0) {
      mFlags |= EFlags.Simplified;
      var sz = mCurves.Count;
      for (var i = 0; i < sz; ++i) mCurves[i] = mCurves[i].GetSimplified(err);
      // Simplified curves may merge differently, so the merge flag is cleared to let
      // MergeSuccessive run again.
      mFlags &= ~EFlags.MergedSuccessive;
    }
    return this;
  }

  public Contour3? Stitch(Contour3 other, double distSq, double minLen = 1) {
    for (var i = 0; i < Curves.Count; i++) {
      if (Curves[i] is not Line3 l0) continue;
      if(l0.Length < minLen) continue;
      for (int j = 0; j < other.Curves.Count; j++) {
        if (other.Curves[j] is not Line3 l1) continue;
        if(l0.PairId != l1.EdgeId) continue;
        if(l1.Length < minLen) continue;
        // distSq is a squared distance. The lines may match opposed (start to end) or in the same
        // direction, and the same-direction case walks the other contour backward with each curve
        // flipped.
        var startToEnd = l0.Start.DistToSq(l1.End  ) < distSq && l0.End.DistToSq(l1.Start) < distSq;
        var flippedToJoin = false;
        if (!startToEnd) flippedToJoin = l0.Start.DistToSq(l1.Start) < distSq && l0.End.DistToSq(l1.End) < distSq;        
        if(!startToEnd && !flippedToJoin) continue;
        var ret = new Contour3();
        // The result copies this contour's curves and puts in place of l0 the other contour's
        // curves, running from just after j around to just before it. It uses clones or flipped
        // copies, so neither input changes.
        for (var k = 0; k < Curves.Count; k++) {
          if (i == k) {
            for (var m = 1; m < other.Curves.Count; m++) {
              ret.AddCurve(startToEnd ?
                             BA.Clone<Curve3>(other.Curves[(j + m) % other.Curves.Count])
                           : other.Curves[(j + other.Curves.Count - m) % other.Curves.Count].Flipped());
            }
          } else ret.AddCurve(BA.Clone<Curve3>(Curves[k]));
        }
        return ret;
      }
    }
    return null;
  }
  
  public void Xform(Matrix3 mat) => mCurves.ForEach(a => a.Xform(mat));
  
  public bool CheckCylinderOrCone(double tolerance) {
    if((mFlags & EFlags.CylinderOutlineChecked) == 0) {
      mFlags |= EFlags.CylinderOutlineChecked;
      if (IsUVCurve) return false;
      Simplify(tolerance);
      MergeSuccessive();
      // Rolling by one turns arc, line, arc, line into line, arc, line, arc.
      if (mCurves.Count == 4) {
        // Typical of a patch on a cylinder.
        if (mCurves[0] is Arc3 && mCurves[1] is Line3) mCurves.Roll(1);
        if (mCurves[0] is Line3 && mCurves[1] is Arc3 a0 && mCurves[2] is Line3 && mCurves[3] is Arc3 a1) {
          // The line between the arc centers must run along both arcs' Z axes, and the two centers
          // must lie in a plane with each pair of opposite arc endpoints. Equal radii then mean a
          // cylinder, otherwise a cone.
          var aAxis = (a0.Center - a1.Center).Normalized();
          var aTest0 = Vector3.ZAxis * a0.Xfm;
          var aTest1 = Vector3.ZAxis * a1.Xfm;
          if (Math.Abs(aAxis.CosineTo(aTest0)) < .9999 || Math.Abs(aAxis.CosineTo(aTest1)) < .9999) return false;

          var a3 = new[] { a0.Center, a1.Center, a0.Start, a1.End};
          if (!Geo.ArePlanar(a3, tolerance)) return false;
          a3[2] = a1.Start;
          a3[3] = a0.End;
          if (!Geo.ArePlanar(a3, tolerance)) return false;

          if (a0.Radius.EQ(a1.Radius, tolerance)) mFlags |= EFlags.CylinderOutline;
          else mFlags |= EFlags.ConeOutline;
          return true;
        }
      }

      return false;
    }
    return (mFlags & (EFlags.CylinderOutline | EFlags.ConeOutline)) != 0;
  }

  public override string ToString() =>
    $"Contour3: {mCurves.Count} {(IsUVCurve ? "UV" : "3D")} curves, {mCurves[0].Start.ToS(-1)} to {mCurves[^1].End.ToS(-1)}";
}
