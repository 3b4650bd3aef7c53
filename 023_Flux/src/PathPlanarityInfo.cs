using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Flux;
/*
 *  Can assert no-plane, plane, or line information.
 */
class PathPlanarityInfo {
  /// <summary>
  /// 0.0017453292519943296 is pi/1800, so both angular thresholds equal 0.1 degrees expressed in
  /// radians.
  /// </summary>
  public static readonly double  PathPlanarityParallelityAngularThreshold = 0.0017453292519943296;   // 0.1 degrees
  public static readonly double  PathLineCollinearityAngularThreshold = 0.0017453292519943296;       // 0.1 degrees

  public const double PathPlanarityThreshold = 0.1;
  public const double PathLinearityThreshold = 0.2;

  public static PlaneDef? GetPlane(IReadOnlyList<Point3> pts) {     // Returns null if there is no plane determined by points. 
    return CreateFromPts(pts)?.PathPlane;
  }
  private PathPlanarityInfo(PlaneDef? pathPlane, (Point3 pos, Vector3 axis)? pathLine) {  // These parameters are mutually exclusive
    PathPlane = pathPlane;
    PathLine = pathLine;
  }
  public PlaneDef? PathPlane { get; }
  public (Point3 pos, Vector3 axis)? PathLine { get; }

  public bool HasPlaneInfo => PathPlane != null || PathLine != null;

  /// <summary>
  /// Returns line info when every point lies within 0.2 of the start-to-end chord, plane info when
  /// all points lie within PathPlanarityThreshold of the fitted plane, otherwise null. First()
  /// throws on an empty list.
  /// </summary>
  private static PathPlanarityInfo? CreateFromPts(IReadOnlyList<Point3> pts) {
    var start = pts.First();       // Good estimate of the start of the arc
    var end = pts.Last();       // Good estimate of the end of the arc

    // Same value as PathLinearityThreshold, squared because DistToLineSq returns squared
    // distances.
    double fErrorSq = 0.2 * 0.2;     // Linearity threshold, squared
    if (pts.All(a => a.DistToLineSq(start, end) < fErrorSq)) {        // All the points are collinear, no plane can be defined
      return new PathPlanarityInfo(null, (start.Midpoint(end), (end - start).Normalized()));
    }

    double maxDist = double.MinValue;     // From start-to-end line, biggest distance to any arc point
    int keyPtIdx = -1;
    // Picks the point farthest from the chord so the three plane points are as far from collinear
    // as the path allows. On ties the strict > keeps the lowest index, since the scan runs
    // backwards.
    for (int i = pts.Count - 1; i >= 0; --i) {
      double dist = pts[i].DistToLineSq(start, end);
      if (dist > maxDist)
        (maxDist, keyPtIdx) = (dist, i);
    }

    var pl = new PlaneDef(start, end, pts[keyPtIdx]);
    // Valid is checked before the distance test so a degenerate three-point plane never yields
    // plane info.
    if (pl.Valid && pts.All(a => pl.Dist(a) < PathPlanarityThreshold)) {
      return new PathPlanarityInfo(pathPlane: pl, pathLine: null);
    }
    return null;    // Couldn't determine a plane or linear representation
  }

  /// <summary>
  /// A path with neither plane nor line info is never reported as coplanar with anything.
  /// </summary>
  public static bool AreCoplanar(PathPlanarityInfo a, PathPlanarityInfo b) {
    if (!a.HasPlaneInfo || !b.HasPlaneInfo) {
      return false;
    }
    if (a.PathPlane != null && b.PathPlane != null) {
      return AreCoplanar(a.PathPlane.Value, b.PathPlane.Value);
    }
    if (a.PathLine != null && b.PathLine != null) {       // Both are defined by lines, test if they are coplanar
      // The angle test accepts axes near 0 or near pi, so lines pointing in opposite directions
      // also count as parallel.
      double lineAngle = a.PathLine.Value.axis.AngleTo(b.PathLine.Value.axis);
      if (lineAngle < PathLineCollinearityAngularThreshold || lineAngle > Math.PI - PathLineCollinearityAngularThreshold) {    // Parallel lines are always coplanar
        return true;
      }
      // The cross product of the two axes is the normal of the plane through line a that is
      // parallel to line b; b's point must lie on it.
      var pl = new PlaneDef(a.PathLine.Value.pos, a.PathLine.Value.axis * b.PathLine.Value.axis);
      return pl.Dist(b.PathLine.Value.pos) < PathPlanarityThreshold;
    }

    var plane = (a.PathPlane ?? b.PathPlane)!.Value;              // We've run out of options - one is a plane and the other is a line
    var line = a.PathLine ?? b.PathLine!.Value;
    // The line counts as lying in the plane when two points one axis unit apart are both within
    // the threshold.
    return plane.Dist(line.pos) < PathPlanarityThreshold && plane.Dist(line.pos + line.axis) < PathPlanarityThreshold;
  }

  private static bool AreParallel(PlaneDef a, PlaneDef b) {
    double angle = a.Normal.AngleTo(b.Normal);
    return angle < PathPlanarityParallelityAngularThreshold || angle > Math.PI - PathPlanarityParallelityAngularThreshold;
  }
  private static bool AreCoplanar(PlaneDef a, PlaneDef b) {
    if (!AreParallel(a, b))
      return false;

    // Snapping the origin onto b gives a point of plane b; after the parallel check, its distance
    // to a is the gap between the planes.
    return a.Dist(b.Snap(Point3.Zero)) < PathPlanarityThreshold;
  }
}
