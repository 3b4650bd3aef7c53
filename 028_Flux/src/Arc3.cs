/*
 * Models a circular arc as a radius plus a frame: a point at angle t on a circle about the origin
 * is mapped through mXfm, and Domain holds the start and end angles. Every constructor ends in
 * Init, which presets flags so the base class treats the curve as a known arc and never simplifies
 * it. Continues lets a contour fold one arc into the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Flux;

using Angle = Geo;

public sealed class Arc3 : Curve3{
  double     mRadius;
  Matrix3    mXfm;
  
  public Arc3(CoordSystem cs, double radius) { Init(Matrix3.To(in cs), radius); }
  public Arc3(Matrix3 xfm, double radius) { Init(xfm, radius); }
  public Arc3(Matrix3 xfm, double radius, double span) {
    Init(xfm, radius);
    Domain = new TDomain(0, span);
  }
  public Arc3(Point3 start, Point3 mid, Point3 threeQ, Point3 end) {
    Matrix3 tgtToWorld; // This transform dictates the radius of the circle and the order of the angles.
    Matrix3 worldToTgt;
    Point3 center;
    {
      // The circle goes through start, mid and end unless end is nearly as close to start as
      // threeQ is, as when the arc almost closes; in that case threeQ stands in for end.
      if(start.DistTo(end) > start.DistTo(threeQ) - 0.001) {
        center = Geo.Get3PCircleCenter(start, mid, end);
        if(center.IsNil) throw new ArgumentException("Cannot make an Arc through collinear points");
        Matrix3.ToAndFrom(center, start - center, mid - center, out tgtToWorld, out worldToTgt);
      } else {
        center = Geo.Get3PCircleCenter(start, mid, threeQ);
        if(center.IsNil) throw new ArgumentException("Cannot make an Arc through collinear points");
        // Well past a half turn, mid sits near the point opposite start, so mid - center nearly
        // opposes start - center; the point opposite threeQ, 2·center - threeQ, then sets the
        // second direction instead.
        if(start.DistTo(threeQ) > start.DistTo(mid))
          Matrix3.ToAndFrom(center, start - center, mid - center, out tgtToWorld, out worldToTgt);
        else {
          var proxy = threeQ + (center - threeQ) * 2;
          Matrix3.ToAndFrom(center, start - center, proxy - center, out tgtToWorld, out worldToTgt);
        }
      }
    }

    // A zero angle puts end on the start ray and is taken as a full turn; negative angles wrap, so
    // -π/2 becomes 3π/2.
    var end2 = worldToTgt.Flatten(end);
    var andEnd = Point2.Zero.AngleTo(end2);
    if(andEnd.IsZero()) andEnd = Angle.TwoPI; // Semicircle, since end is on top of start.
    else if(andEnd < 0) andEnd += Angle.TwoPI;
    
    Init(tgtToWorld, center.DistTo(start));
    Domain = new TDomain(0, andEnd);
  }

  [MemberNotNull(nameof(mXfm))]
  void Init(Matrix3 xfm, double radius) {
    mXfm = xfm;
    mRadius = radius;
    mFlags |= EFlags.LineChecked | EFlags.Arc | EFlags.ArcChecked | EFlags.CantSimplify;
    Domain = new TDomain(0, Angle.TwoPI);
  }

  public Point3 Center => Point3.Zero * mXfm;

  /// <summary>
  /// True if this arc is precisely a semicircle (180 degrees).
  /// </summary>
  public bool IsSemiCircle => Math.Abs(Domain.TSpan).EQ(Angle.PI, 0.0017);

  public double Radius => mRadius;

  public Matrix3 Xfm => mXfm;

  public override bool Continues(Curve3 prev) {
    // MergeSuccessive calls this only after checking that both curves have the same type. Radius
    // and center must agree within radius/1000, which is 0.05 for radius 50, and both spans
    // together must stay under a full turn.
    var prevArc = (Arc3)prev;
    var tol = Radius / 1000d;
    if(!prevArc.Radius.EQ(Radius, tol) || prevArc.Center.DistToSq(Center) > tol * tol) return false;
    if(Math.Abs(Domain.TSpan) + Math.Abs(prev.Domain.TSpan) > Angle.TwoPI - 0.001) return false;

    var zAxis0 = Vector3.ZAxis * mXfm;
    var zAxis1 = Vector3.ZAxis * prevArc.Xfm;
    // zDir flips the cosine for arcs swept in opposite senses, whose Z axes must then be opposite;
    // with radius 100 the test admits cosines down to 0.99999.
    var zDir = Math.Sign(Domain.TSpan) * Math.Sign(prev.Domain.TSpan);
    var cosDiff = Radius * (1 - zDir * zAxis0.CosineTo(zAxis1));
    if (cosDiff > .001) return false;
    // On success the previous arc absorbs this one by moving its T1 further from T0 by this span.
    var prevDom = prev.Domain;
    prev.Domain = prevDom.Reversed 
      ? new TDomain(prevDom.T0, prevDom.T1 - Math.Abs(Domain.TSpan))
      : new TDomain(prevDom.T0, prevDom.T1 + Math.Abs(Domain.TSpan));
    return true;
  }

  public override void Discretize(List<Point3> pts, double fTolerance, bool iAddLast) {
    var arcAngle = Domain.TSpan;
    var n = Geo.GetArcSteps(mRadius, arcAngle, fTolerance, 0, true);
    var deltaAngle = arcAngle / n;
    var angle = Domain.T0;
    // With iAddLast the loop emits n + 1 points ending at T1, otherwise n; span π with n = 4 gives
    // 0, π/4, π/2 and 3π/4, and then π only with iAddLast.
    var iSzMinusOne = iAddLast ? n : n - 1; 
    for (var i = 0; i <= iSzMinusOne; i++) {
      pts.Add(Point2.Zero.RadialMove(mRadius, angle) * mXfm);
      angle += deltaAngle;
    }
  }

  public override Point3 Evaluate(double t) => Point2.Zero.RadialMove(mRadius, t) * mXfm;

  public override Vector3 EvalTangent(double t) {
    var tgtAngle = t + Angle.HalfPI;
    var ret = Vector2.UnitVec(tgtAngle) * mXfm;
    return Domain.Reversed ? -ret : ret;
  }

  public override void Xform(Matrix3 mat) {
    var p = Point3.Zero  * mXfm * mat;
    var x = Vector3.XAxis * mXfm * mat;
    var y = Vector3.YAxis * mXfm * mat;
    mXfm = Matrix3.To(p, x, y);
    var scaleX = (Vector3.XAxis * mat).Length;
    mRadius *= scaleX;
  }

  public override string ToString() => $"Arc3 Cen:{Center} Rad:{Radius}";

  [Used] Arc3() { }
}
