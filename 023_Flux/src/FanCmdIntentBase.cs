/*
 * Represents one segment of a fan command over a stretch of contour offsets, as a straight line, a
 * circular arc or a polyline, each carrying a path position and a fan attitude that vary along a
 * normalized lie from 0 at the start to 1 at the end. Subclasses never change their fields:
 * transforming, re-orienting an end, snapping attitudes to a plane and slicing each build new
 * intents that share the same owner contour. Stride sampling turns distances along the geometry
 * into absolute contour offsets by adding Offsets.Min. The base class lazily caches the
 * characteristic points and attitudes that each subclass yields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Flux;

/// <summary>
/// Length comes from the Offsets range, not from measuring the geometry, so the two can differ if
/// the range and the path disagree.
/// </summary>
abstract class FanCmdIntentBase {       // Stored offsets + flow & orientation
  /// <summary>
  /// Filled once on first access by the properties below and never reset, which works only because
  /// an intent's inputs never change after construction.
  /// </summary>
  List<Point3>? _characteristicPathPoints;
  List<Vector3>? _characteristicFanAttitudes;

  protected FanCmdIntentBase(DRange offsets) {
    Offsets = offsets;
  }
  public double Length => Offsets.Length;
  public DRange Offsets { get; }

  public IReadOnlyList<Point3> CharacteristicPathPoints => _characteristicPathPoints ??= GetCharacteristicPathPoints().ToList();
  public IReadOnlyList<Vector3> CharacteristicFanAttitudes => _characteristicFanAttitudes ??= GetCharacteristicFanAttitudes().ToList();
  /// <summary>
  /// Only the attitudes at lie 0 and lie 1 feed the pose range; attitudes between the ends are not
  /// consulted.
  /// </summary>
  public WristPoseRange ComputePoseRange(OffsetWristXform wfm) => WristPoseRange.Create(wfm, GetLieStance(0).Attitude, GetLieStance(1).Attitude);

  public abstract FanCmdIntentBase Transformed(Matrix3 xfm);
  public abstract IEnumerable<Stance> GetStrideStances(double stride);
  public abstract Vector3 GetPathTangent(double lie);
  public abstract Stance GetLieStance(double lie);
  /// <summary>
  /// Passing false makes EndAttitudeFixed replace the start attitude; EndAttitudeUpdated passes
  /// true to replace the end one.
  /// </summary>
  public FanCmdIntentBase StartAttitudeUpdated(Vector3 newAttitude) => EndAttitudeFixed(newAttitude, false);
  public FanCmdIntentBase EndAttitudeUpdated(Vector3 newAttitude) => EndAttitudeFixed(newAttitude, true);
  public abstract FanCmdIntentBase AttitudeFanSnapped(PlaneDef plane);
  public abstract (Vector3 posNormal, Vector3 pathTangent) GetSurfaceInfo(double lie);

  public abstract IEnumerable<Stance> GetFencePegs();

  /// <summary>
  /// Each implementation below puts the piece running from Offsets.Min to the slice point in the
  /// first tuple element, whatever the element names say.
  /// </summary>
  public abstract (FanCmdIntentBase secondSlice, FanCmdIntentBase firstSlice) Sliced(double sliceOffset);

  public abstract IEnumerable<(Point3 pos, double lie)> GetStridePointSamples(double stride);

  /// <summary>
  /// An intent is selected only if its midpoint lies in the range, so one that straddles the
  /// boundary belongs to whichever side holds its middle.
  /// </summary>
  public static IEnumerable<FanCmdIntentBase> GetRangedIntents(IReadOnlyList<FanCmdIntentBase> cmdIntents, DRange offsets)
    => cmdIntents.Where(a => offsets.Contains(a.Offsets.Mid));

  /// <summary>
  /// sliceOffset is a distance from r.Min, not a fraction, and it is not clamped; for r = [10, 30]
  /// and sliceOffset 5 the result is [10, 15] and [15, 30].
  /// </summary>
  public static (DRange sliced, DRange residual) LengthSlicedRanges(DRange r, double sliceOffset) {
    var fromMin = new DRange(r.Min, r.Min + sliceOffset);
    var toMax = new DRange(r.Min + sliceOffset, r.Max);
    return (fromMin, toMax);
  }

  protected abstract FanCmdIntentBase EndAttitudeFixed(Vector3 newAttitude, bool atEnd);
  protected abstract IEnumerable<Point3> GetCharacteristicPathPoints();
  protected abstract IEnumerable<Vector3> GetCharacteristicFanAttitudes(bool forPoseRange = false);
}

/*
 *    Line
 */
class FanLineCmdIntent : FanCmdIntentBase {
  /// <summary>
  /// The owner is passed unchanged to every intent derived from this one.
  /// </summary>
  readonly CmdIntentContour mOwner;
  /// <summary>
  /// mA is the stance at lie 0 and mB the stance at lie 1.
  /// </summary>
  readonly Stance mA;
  readonly Stance mB;

  public FanLineCmdIntent(CmdIntentContour owner, DRange offsets, Stance a, Stance b) : base(offsets) {
    mOwner = owner;
    mA = a;
    mB = b;
  }
  public override IEnumerable<Stance> GetStrideStances(double stride) => FanGeo.GetLineStrideStances(mA, mB, stride);

  public override FanCmdIntentBase Transformed(Matrix3 xfm) => new FanLineCmdIntent(mOwner, Offsets, mA * xfm, mB * xfm);
  public override Stance GetLieStance(double lie) => Stance.Along(mA, mB, lie);
  /// <summary>
  /// Only the chosen end is re-oriented; the other stance and the offsets carry over unchanged.
  /// </summary>
  protected override FanCmdIntentBase EndAttitudeFixed(Vector3 newAttitude, bool atEnd) {
    var (u, v) = (mA, mB);
    if (atEnd) {
      v = v.Reoriented(newAttitude);
    } else {
      u = u.Reoriented(newAttitude);
    }
    return new FanLineCmdIntent(mOwner, Offsets, u, v);
  }

  protected override IEnumerable<Point3> GetCharacteristicPathPoints() {
    yield return mA.Position;
    yield return mB.Position;
  }
  protected override IEnumerable<Vector3> GetCharacteristicFanAttitudes(bool forPoseRange = false) {
    yield return mA.Attitude;
    yield return mB.Attitude;
  }

  public override FanCmdIntentBase AttitudeFanSnapped(PlaneDef plane) => new FanLineCmdIntent(mOwner, Offsets, mA.AttitudeSnapped(plane), mB.AttitudeSnapped(plane));
  /// <summary>
  /// A straight segment has one direction, so lie is ignored.
  /// </summary>
  public override Vector3 GetPathTangent(double lie) => (mB.Position - mA.Position).Normalized();

  public override IEnumerable<Stance> GetFencePegs() {
    yield return mA;
    yield return mB;
  }

  public override (Vector3 posNormal, Vector3 pathTangent) GetSurfaceInfo(double lie) {
    Vector3 pathTangent = (mB.Position - mA.Position).Normalized();
    Stance s = GetLieStance(lie);
    // With * as the cross product, (t × a) × t equals a minus its component along t, so this keeps
    // the part of the attitude perpendicular to the path before normalizing.
    Vector3 posNormal = (pathTangent * s.Attitude * pathTangent).Normalized();
    return (posNormal, pathTangent);
  }

  public override (FanCmdIntentBase secondSlice, FanCmdIntentBase firstSlice) Sliced(double sliceOffset) {
    var (first, second) = FanCmdIntentBase.LengthSlicedRanges(Offsets, sliceOffset);
    // Converts the distance into a lie fraction; with Length 20 and sliceOffset 5 the split stance
    // sits at lie 0.25, and both halves share it as an end.
    var m = Stance.Along(mA, mB, sliceOffset / Length);      // Slerp attitudes
    return (new FanLineCmdIntent(mOwner, first, mA, m), new FanLineCmdIntent(mOwner, second, m, mB));
  }

  public override IEnumerable<(Point3 pos, double lie)> GetStridePointSamples(double stride) {
    (Point3 mA, Point3 mB) = (this.mA.Position, this.mB.Position);
    // The stride is spaced over the measured distance between the two positions, while the emitted
    // offsets start from Offsets.Min.
    double length = this.mA.Position.DistTo(this.mB.Position);
    var (akStride, nStrides) = TrimUtil.ComputeActualStride(length, stride);
    double lie = 0;
    double deltaLie = akStride / length;
    // The loop runs nStrides + 1 times, starting at lie 0, so the start point is always emitted
    // and each later sample is akStride further along.
    for (int i = 0; i <= nStrides; i++) {           // Stride points, length & number of strides
      yield return (Point3.Along(mA, mB, lie), Offsets.Min + lie * length);
      lie += deltaLie;
    }
  }


}

/*
 *  Arc
 */
class FanArcCmdIntent : FanCmdIntentBase {
  /// <summary>
  /// Built on first use by ArcIntr and reused for stance queries and fence pegs.
  /// </summary>
  SamplableArcStanceFlow? _arcIntr;

  readonly CmdIntentContour mOwner;
  readonly Stance mA;
  readonly Stance mB;
  readonly Point3 mArcThruPoint;
  readonly Point3 mCenter;
  public Point3 ThruPt => mArcThruPoint;
  public Point3 Center => mCenter;

  public FanArcCmdIntent(CmdIntentContour owner, DRange offsets, Stance a, Stance b, Point3 arcThruPoint, Point3 arcCenter) : base(offsets) {
    mOwner = owner;
    mA = a;
    mB = b;
    mArcThruPoint = arcThruPoint;
    mCenter = arcCenter;
  }
  public override IEnumerable<Stance> GetStrideStances(double stride) => ArcIntr.GetStrideStances(stride);

  public override FanCmdIntentBase Transformed(Matrix3 xfm) => new FanArcCmdIntent(mOwner, Offsets, mA * xfm, mB * xfm, mArcThruPoint * xfm, mCenter * xfm);
  /// <summary>
  /// The exact end stances are returned at 0 and 1 rather than being recomputed through the arc
  /// flow.
  /// </summary>
  public override Stance GetLieStance(double lie) => lie switch          // Position and orientation at lie
  {
    0 => mA,
    1 => mB,
    _ => ArcIntr.GetLieStance(lie)
  };
  protected override FanCmdIntentBase EndAttitudeFixed(Vector3 newAttitude, bool atEnd) {
    var (u, v) = (mA, mB);
    if (atEnd) {
      v = v.Reoriented(newAttitude);
    } else {
      u = u.Reoriented(newAttitude);
    }
    return new FanArcCmdIntent(mOwner, Offsets, u, v, mArcThruPoint, mCenter);
  }

  protected override IEnumerable<Point3> GetCharacteristicPathPoints() {
    yield return mA.Position;
    yield return mArcThruPoint;
    yield return mB.Position;
    yield return mCenter;
  }
  protected override IEnumerable<Vector3> GetCharacteristicFanAttitudes(bool forPoseRange = false) {
    yield return mA.Attitude;
    yield return mB.Attitude;
  }
  public override FanCmdIntentBase AttitudeFanSnapped(PlaneDef plane) => new FanArcCmdIntent(mOwner, Offsets, mA.AttitudeSnapped(plane), mB.AttitudeSnapped(plane), ThruPt, mCenter);
  public override Vector3 GetPathTangent(double lie) {
    var posVector = (GetLieStance(lie).Position - mCenter).Normalized();
    // The normal of the arc plane comes from the start and through-point radii; crossing it with
    // the radial direction gives a tangent perpendicular to the radius within that plane.
    var relVector = ((mA.Position - mCenter) * (mArcThruPoint - mCenter)).Normalized();      // Plane normal
    return relVector * posVector;
  }

  public override IEnumerable<Stance> GetFencePegs() {
    // Fence pegs are the arc's stride stances at a stride of 1.
    return ArcIntr.GetStrideStances(1);
  }

  public override (Vector3 posNormal, Vector3 pathTangent) GetSurfaceInfo(double lie) {
    var pathTangent = GetPathTangent(lie);
    // Unlike the line intent, the attitude at lie is used directly as the surface normal.
    var posNormal = GetLieStance(lie).Attitude;
    return (posNormal, pathTangent);
  }

  public override (FanCmdIntentBase secondSlice, FanCmdIntentBase firstSlice) Sliced(double sliceOffset) {
    var (firstInterval, secondInterval) = FanCmdIntentBase.LengthSlicedRanges(Offsets, sliceOffset);
    // The arc is cut at a distance along it, and each piece gets its own through point from the
    // slice results, while both keep the original center.
    var (arc1, arc2) = SamplableArc3.OffsetSliced(new SamplableArc3(mA.Position, mB.Position, mArcThruPoint, mCenter), sliceOffset);

    var arc1params = arc1.Arc3Params;
    var arc2params = arc2.Arc3Params;

    // The attitude fraction divides by Length from Offsets, not by the arc length.
    var slerpedAttitude = TrimUtil.Slerp(mA.Attitude, mB.Attitude, sliceOffset / Length);
    // The first piece's end point becomes the stance shared by both pieces.
    Stance cpt = new(arc1params.b, slerpedAttitude);

    var s1 = new FanArcCmdIntent(mOwner, firstInterval, mA, cpt, arc1params.thru, mCenter);
    var s2 = new FanArcCmdIntent(mOwner, secondInterval, cpt, mB, arc2params.thru, mCenter);

    return (s1, s2);
  }

  public override IEnumerable<(Point3 pos, double lie)> GetStridePointSamples(double stride) {
    (Point3 mA, Point3 mB) = (this.mA.Position, this.mB.Position);
    // Each sample's distance along the arc is shifted by Offsets.Min into a contour offset.
    foreach (var a in new SamplableArc3(mA, mB, mArcThruPoint, mCenter).GetStrideSamples(stride))
      yield return (a.pos, Offsets.Min + a.lieOffset);
  }

  SamplableArcStanceFlow ArcIntr => _arcIntr ??= new SamplableArcStanceFlow(mA, mB, mArcThruPoint, mCenter);

}




/*
 *  3 Point Line
 */
class FanPwlCmdIntent : FanCmdIntentBase {
  readonly CmdIntentContour mOwner;
  /// <summary>
  /// Only the two end attitudes are kept; positions come from mPwlPath.
  /// </summary>
  readonly Vector3 mA;
  readonly Vector3 mB;
  readonly SamplablePwl3 mPwlPath;

  public FanPwlCmdIntent(CmdIntentContour owner, DRange offsets, Vector3 a, Vector3 b, SamplablePwl3 pwlPath) : base(offsets) {
    mOwner = owner;
    mA = a;
    mB = b;
    mPwlPath = pwlPath;
  }
  /// <summary>Direction of the polyline over a short stretch at lie, kept inside the path at the ends.</summary>
  public override Vector3 GetPathTangent(double lie) {
    // Measures over a window of at most 1e-3 of path length, shrunk to the whole path if the path
    // is shorter.
    double length = mPwlPath.Length, d = Math.Min(1e-3, length);
    // Centers the window on lie but keeps it inside [0, length]; for length 10 and lie 0.5 it
    // spans 4.9995 to 5.0005, at lie 0 it spans 0 to 0.001, and at lie 1 it spans 9.999 to 10.
    double a = Math.Min(Math.Max(0, lie * length - d / 2), length - d);
    return (mPwlPath.GetOffsetSample(a + d) - mPwlPath.GetOffsetSample(a)).Normalized();
  }

  public override IEnumerable<Stance> GetStrideStances(double stride) {
    double length = mPwlPath.Length;

    foreach (var (p, offset) in mPwlPath.GetStrideSamples(stride)) {
      // Attitude is slerped by the fraction of polyline length reached, so a sample at offset 3 on
      // a length of 12 uses 0.25.
      Vector3 attitude = TrimUtil.Slerp(mA, mB, offset / length);
      yield return new Stance(p, attitude);
    }
  }
  public override FanCmdIntentBase Transformed(Matrix3 xfm) => new FanPwlCmdIntent(mOwner, Offsets, mA * xfm, mB * xfm, mPwlPath.Transformed(xfm));

  public override Stance GetLieStance(double lie) {          // Position and orientation at lie
    // Both position and attitude use the same lie fraction.
    return new Stance(mPwlPath.GetLieSample(lie), TrimUtil.Slerp(mA, mB, lie));
  }
  /// <summary>
  /// With atEnd true mA is kept and the new attitude becomes the end attitude; otherwise it
  /// replaces mA.
  /// </summary>
  protected override FanCmdIntentBase EndAttitudeFixed(Vector3 newAttitude, bool atEnd) => (new FanPwlCmdIntent(mOwner, Offsets, atEnd ? mA : newAttitude, atEnd ? newAttitude : mB, mPwlPath));

  protected override IEnumerable<Point3> GetCharacteristicPathPoints() => mPwlPath.CorePts;
  protected override IEnumerable<Vector3> GetCharacteristicFanAttitudes(bool forPoseRange = false) {
    yield return mA;
    yield return mB;
  }
  /// <summary>
  /// Raw attitude vectors are snapped through the plane itself, rather than through a stance method
  /// as the other intents do.
  /// </summary>
  public override FanCmdIntentBase AttitudeFanSnapped(PlaneDef plane) => new FanPwlCmdIntent(mOwner, Offsets, plane.Snap(mA), plane.Snap(mB), mPwlPath);

  public override IEnumerable<Stance> GetFencePegs() => mPwlPath.GetStrideSamples(1).Select(a => new Stance(a.pos, TrimUtil.Slerp(mA, mB, a.pathLenOffset / mPwlPath.Length)));

  public override (Vector3 posNormal, Vector3 pathTangent) GetSurfaceInfo(double lie) { // Tangent from the interval right after lie, or the last one at the end
    var l0 = lie;
    var l1 = lie + 0.01;
    // For lie 0.995, l1 would be 1.005, so the interval 0.99 to 1 is used instead to stay on the
    // path.
    if (l1 > 0.999999) {
      (l0, l1) = (0.99, 1);
    }
    var s0 = GetLieStance(l0);
    var s1 = GetLieStance(l1);

    var pathTangent = (s1.Position - s0.Position).Normalized();
    // The normal is the average of the two attitudes at the interval's ends.
    var posNormal = (s0.Attitude + s1.Attitude).Normalized();

    return (posNormal, pathTangent);
  }

  public override (FanCmdIntentBase secondSlice, FanCmdIntentBase firstSlice) Sliced(double sliceOffset) {
    var (firstInterval, secondInterval) = FanCmdIntentBase.LengthSlicedRanges(Offsets, sliceOffset);

    var (pwl1, pwl2) = SamplablePwl3.Sliced(mPwlPath, sliceOffset);
    // The attitude fraction here uses the polyline's own length, unlike the line and arc intents,
    // which divide by Length from Offsets.
    var attitude = TrimUtil.Slerp(mA, mB, sliceOffset / mPwlPath.Length);

    var s1 = new FanPwlCmdIntent(mOwner, firstInterval, mA, attitude, pwl1);
    var s2 = new FanPwlCmdIntent(mOwner, secondInterval, attitude, mB, pwl2);

    return (s1, s2);
  }

  public override IEnumerable<(Point3 pos, double lie)> GetStridePointSamples(double stride) {
    // Each sample's path-length offset is shifted by Offsets.Min into a contour offset.
    foreach (var a in mPwlPath.GetStrideSamples(stride))
      yield return (a.pos, Offsets.Min + a.pathLenOffset);
  }
}
