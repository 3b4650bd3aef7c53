/*
 * Classifies a closed Pline, a loop of straight and arc segments, as one of a set of standard
 * shapes, and fills a StdShapeDesc with a shape id, a centre point, a rotation angle and size
 * values. Recognize switches on the segment count and tries a fixed list of IsXxx predicates in
 * order. Each predicate tests geometric rules such as equal lengths, parallel sides, turn angles,
 * arc radii and shared centres, and on success ends by calling mSD.Set and returning its result.
 * The predicates share measurements computed lazily from the Pline on first use: segment lengths,
 * chord slopes, turn angles, the base segment index and several yes/no properties. Helper indices
 * may run past the segment count, because Length, Node and Slope wrap them with % mC.
 */
using System;
using System.Linq;
using static System.Math;

namespace Flux {
  /// <summary>
  /// Each instance works on one Pline. Every cache field below is filled on first use and never
  /// cleared, so a reused instance does not see later changes to that Pline.
  /// </summary>
  public class ShapeRecognizer {
    /// <summary>
    /// This and the other bool? fields cache shape-wide tests. Null means the matching property has
    /// not run yet; the first read stores the answer for every later predicate.
    /// </summary>
    private bool? mAltSegsEqual;
    private bool? mAllCurved;
    private bool? mAllStraight;
    /// <summary>
    /// Turn angle at each segment index, from Pline.GetTurnAngle. Filled by the first read of Angle
    /// and sized by the Pline count.
    /// </summary>
    private double[] mAngle;
    private bool? mAltArcs;
    private bool? mAnglesEqual;
    /// <summary>
    /// Segment lengths in Pline order, built by the first Length call and read with a wrapped index
    /// afterwards.
    /// </summary>
    private double[] mLength;
    private bool? mLengthsEqual;
    /// <summary>
    /// Direction from each node to the next, built by the first Slope call. For an arc this is the
    /// direction of its chord, not a tangent.
    /// </summary>
    private double[] mSlopes;
    /// <summary>
    /// Shared result. A predicate that matches writes the shape id, centre, angle and sizes into it
    /// through Set, and Recognize returns it whether or not any Set ran.
    /// </summary>
    private StdShapeDesc mSD;
    private Pline mPline;
    /// <summary>
    /// Segment count, fixed at construction. Length, Node and Slope use it as the modulus to wrap
    /// indices such as Base + 7.
    /// </summary>
    private int mC;
    /// <summary>
    /// Cache for Base; -1 means the Base getter has not picked its segment yet.
    /// </summary>
    private int mnBase = -1;

    /// <summary>
    /// Stores the Pline and its count only; no measurement is taken until a predicate asks for one.
    /// </summary>
    public ShapeRecognizer(Pline p) {
      mPline = p;
      mC = p.Count;
    }

    public StdShapeDesc Recognize() {
      // An open or empty loop gets no Set call, so mSD comes back as it was.
      if (!mPline.IsClosed || mC < 1)
        return mSD;
      // The segment count selects the candidates. Within one case, || stops at the first predicate
      // that returns true, so earlier entries win when several could match. AllStraight,
      // AlternateArcs and the like are cached after first use, so repeating them across predicates
      // is cheap.
      switch (mC) {
        case 1:
          if (IsCircle)
            return mSD;
          break;
        case 2:
          // Two segments: IsSingleD needs one straight and one arc, IsForm38 needs two arcs.
          if (IsSingleD || IsForm38)
            return mSD;
          break;
        case 3:
          if (IsIsocelesTriangle || IsForm20 || IsForm21)
            return mSD;
          break;
        case 4:
          // Seventeen four-segment candidates. IsSquare precedes IsRectangle. IsForm1 precedes
          // IsForm3 and IsForm4 precedes IsForm5, which decides the winner where the boundary
          // tests of a pair both accept the exact same value.
          if (IsSquare || IsRectangle || IsObround || IsDoubleD || IsTrapezoid || IsDiamond || IsSquareArcSlot || IsRoundedArcSlot || IsQuadD ||
              IsParallelogram || IsForm1 || IsForm3 || IsForm4 || IsForm5 || IsForm23 || IsForm24 || IsForm39)
            return mSD;
          break;
        case 5:
          if (IsForm35 || IsForm15)
            return mSD;
          break;
        case 6:
          // Six segments: the equal-sided hexagon first, then the all-straight IsDiajoint, then
          // the layouts with arcs.
          if (IsHexagon || IsDiajoint || IsForm17 || IsForm22 || IsForm28)
            return mSD;
          break;
        case 7:
          if (IsForm15)
            return mSD;
          break;
        case 8:
          // IsFilletedRect and IsChamferedRect reject equal flats, which IsFilletedSquare and
          // IsChamferedSquare can then take.
          if (IsFilletedRect || IsChamferedRect || IsFilletedSquare || IsChamferedSquare || IsForm2 || IsForm8 || IsForm11 || IsForm14 ||
              IsForm18 || IsForm29 || IsForm31 || IsForm37)
            return mSD;
          break;
        case 12:
          if (IsHShape)
            return mSD;
          break;
        case 16:
          if (IsForm27 || IsForm40)
            return mSD;
          break;
        case 24:
          // Twenty-four segments are tested only as an ellipse traced by arcs at 15° steps.
          if (IsEllipse)
            return mSD;
          break;
      }
      // Reached when no case matched or the count has no case. The bool is discarded: a regular
      // polygon shows up only through the Set inside IsRegularPolygon, and mSD is returned in
      // either event.
      _ = IsRegularPolygon;
      return mSD;
    }

    private bool IsCircle {
      get {
        // The test itself is Pline.IsCircle. The single segment's Center and Radius describe the
        // shape, and the angle is 0 because a circle has no orientation.
        if (!mPline.IsCircle)
          return false;
        return mSD.Set(ShapeId.Circle, mPline[0].Center, 0.0, mPline[0].Radius);
      }
    }

    private bool IsSquare {
      get {
        // Needs straight sides, equal lengths and four equal turns of ±π/2. The centre is the
        // midpoint of the diagonal from node 0 to node 2, and Symm90 folds the base direction
        // because a quarter turn leaves a square unchanged.
        if (!(AllStraight && AnglesEqual && Abs(Angle[0]).EQ(PI / 2.0) && LengthsEqual))
          return false;
        return mSD.Set(ShapeId.Square, Node(0).Midpoint(Node(2)), Symm90(BaseAngle), Length(0));
      }
    }

    private bool IsChamferedRect {
      get {
        // Eight straights with every turn ±π/4. Flats sit at even offsets from Base and chamfers
        // at odd offsets.
        if (!(AllStraight && AnglesEqual && Abs(Angle[0]).EQ(PI / 4.0)))
          return false;
        double n = Length(Base + 1);
        // A chamfer of length n at 45° reaches n/√2 along each axis, so two chamfers add n·√2 to
        // each outer side; n = 2√2 adds 4.
        double chamferSpan = n * Sqrt(2.0);
        // Offsets 1, 3, 5 and 7 are the chamfers, and all must match n.
        for (int n1 = 1; n1 <= 7; n1 += 2) {
          if (!Length(Base + n1).EQ(n))
            return false;
        }
        if (!Length(Base + 4).EQ(Length(Base)))
          return false;
        if (!Length(Base + 6).EQ(Length(Base + 2)))
          return false;
        // Equal flats are rejected here and left to IsChamferedSquare later in the case list.
        if (Length(Base).EQ(Length(Base + 2)))
          return false;
        // Outer width and height are each flat plus n·√2. Flats 10 and 4 with n = 2√2 give 14 by
        // 8, with a chamfer leg of n/√2 = 2.
        return mSD.Set(ShapeId.ChamferedRectangle, Node(Base).Midpoint(Node(Base + 4)), Symm180(BaseAngle), Length(Base) + chamferSpan, Length(Base + 2) + chamferSpan, n / Sqrt(2.0));
      }
    }

    private bool IsDoubleD {
      get {
        // Four segments alternating straight and arc, opposite segments equal, all turns equal.
        // Base is straight, so Base+1 and Base+3 are the arcs.
        if (!(AlternateArcs && AlternateSegsEqual && AnglesEqual))
          return false;
        Segment seg1 = mPline[(Base + 1) % mC];
        Segment seg2 = mPline[(Base + 3) % mC];
        // Both arcs must run the same way and share a radius and a centre, so they lie on one
        // circle.
        if (seg1.IsCCW != seg2.IsCCW || !seg1.Radius.EQ(seg2.Radius) || !seg1.Center.EQ(seg2.Center))
          return false;
        // n1 is the chord of arc Base+3, from node Base+3 to node Base, and n2 is the chord of arc
        // Base+1; the two must match.
        double n1 = Node(Base).DistTo(Node(Base + 3));
        double n2 = Node(Base + 1).DistTo(Node(Base + 2));
        if (!n1.EQ(n2))
          return false;
        // Reported by the circle's centre, its diameter 2r and the chord length n1.
        return mSD.Set(ShapeId.DoubleD, seg1.Center, Symm180(BaseAngle), seg1.Radius * 2.0, n1);
      }
    }

    private bool IsFilletedRect {
      get {
        // Eight segments alternating straight and arc, with zero turn at every join, so each arc
        // is tangent to both neighbours.
        if (!(AlternateArcs && NoCorners))
          return false;
        double n = Length(Base + 1);
        // Radius of the arc after Base. The loop below compares the lengths of all four arcs.
        double radius = mPline[(Base + 1) % mC].Radius;
        for (int n1 = 1; n1 <= 7; n1 += 2) {
          if (!Length(Base + n1).EQ(n))
            return false;
        }
        if (!Length(Base + 4).EQ(Length(Base)))
          return false;
        if (!Length(Base + 6).EQ(Length(Base + 2)))
          return false;
        // Equal flats are rejected here and left to IsFilletedSquare.
        if (Length(Base).EQ(Length(Base + 2)))
          return false;
        // Node Base and node Base+4 start opposite straights, so their midpoint is the centre.
        // Each outer size adds a radius at both ends: straights 10 and 6 with r = 2 give 14 by 10.
        return mSD.Set(ShapeId.RoundRectangle, Node(Base).Midpoint(Node(Base + 4)), Symm180(BaseAngle), Length(Base) + 2.0 * radius, Length(Base + 2) + 2.0 * radius, radius);
      }
    }

    private bool IsIsocelesTriangle {
      get {
        if (!AllStraight)
          return false;
        // Tries each side as the base. Side baseIdx is the base when the two sides after it are
        // equal, and the first such side wins, so an equilateral triangle uses side 0.
        for (int baseIdx = 0; baseIdx < 3; ++baseIdx) {
          if (Length(baseIdx + 1).EQ(Length(baseIdx + 2))) {
            Point2 p1 = Node(baseIdx).Midpoint(Node(baseIdx + 1));
            Point2 p2 = Node(baseIdx + 2);
            // p1 is the base midpoint and p2 the apex; the centroid lies one third of the way from
            // p1 to p2. The angle is p1→p2 without folding, and the sizes are the base length and
            // the height p1–p2.
            return mSD.Set(ShapeId.Triangle, (1.0 / 3.0).Along(p1, p2), p1.AngleTo(p2), Length(baseIdx), p1.DistTo(p2));
          }
        }
        return false;
      }
    }

    private bool IsObround {
      get {
        // Four segments alternating straight and arc, with tangent joins.
        if (!(AlternateArcs && NoCorners))
          return false;
        Segment segment = mPline[(Base + 1) % mC];
        // The arc after Base must span π within 0.001, a half-circle end cap.
        if (!segment.AngularSpan.EQ(PI, 0.001))
          return false;
        double radius = segment.Radius;
        // Nodes Base and Base+2 start the two straights, so their midpoint is the centre. A
        // straight of 8 with r = 3 gives 14 by 6.
        return mSD.Set(ShapeId.Obround, Node(Base).Midpoint(Node(Base + 2)), Symm180(BaseAngle), Length(Base) + 2.0 * radius, 2.0 * radius);
      }
    }

    public bool IsRectangle {
      get {
        // All straight with equal turns; unlike IsSquare, the size of the turn is not checked
        // here.
        if (!(AllStraight && AnglesEqual))
          return false;
        // Node 0 and node 2 are opposite corners, so their midpoint is the centre whatever Base
        // is.
        Point2 p = Node(0).Midpoint(Node(2));
        double current = Length(Base);
        double n2 = Length(Base + 1);
        // Equal adjacent sides are reported as a square, folded by Symm90 as in IsSquare.
        if (current.EQ(n2))
          return mSD.Set(ShapeId.Square, p, Symm90(BaseAngle), current);
        return mSD.Set(ShapeId.Rectangle, p, Symm180(BaseAngle), current, n2);
      }
    }

    private bool IsRegularPolygon {
      get {
        // Only even counts qualify, because the centre is taken from two opposite vertices. Only
        // side lengths are compared, not turns.
        if (mC % 2 != 0 || !AllStraight || !LengthsEqual)
          return false;
        // p1, the midpoint of node Base and node Base+mC/2, is the centre. p2 is the midpoint of
        // side Base, so p1–p2 is the centre-to-side distance, ≈ 1.732 for a hexagon of side 2.
        Point2 p1 = Node(Base).Midpoint(Node(Base + mC / 2));
        Point2 p2 = Node(Base).Midpoint(Node(Base + 1));
        double maxSine = -1.0;
        double angle = 0.0;
        // The reported angle points from the centre to the midpoint of the side whose slope has
        // the largest sine, the side heading closest to +π/2. On a tie the first such side is
        // kept.
        for (int index = 0; index < mC; ++index) {
          double sine = Sin(Slope(index));
          if (sine > maxSine) {
            angle = p1.AngleTo(Node(index).Midpoint(Node(index + 1)));
            maxSine = sine;
          }
        }
        // The sizes are the side count and the centre-to-side distance.
        return mSD.Set(ShapeId.Polygon, p1, angle, mC, p1.DistTo(p2));
      }
    }

    private bool IsRoundedArcSlot {
      get {
        // Every join must be tangent. The arcs are found by trying index 0 and then index 1 as the
        // first arc.
        if (!NoCorners)
          return false;
        // For a candidate baseIdx, the two segments between the arcs (baseIdx+1 and baseIdx+3)
        // must have equal lengths.
        for (int baseIdx = 0; baseIdx < 2; ++baseIdx) {
          if (Length(baseIdx + 1).EQ(Length(baseIdx + 3))) {
            Segment seg1 = mPline[baseIdx];
            Segment seg2 = mPline[(baseIdx + 2) % mC];
            // The two arcs must run opposite ways around one centre, as the inner and outer edges
            // of a slot do.
            if (seg1.IsCCW != seg2.IsCCW && seg1.Center.EQ(seg2.Center)) {
              // Radii 10 and 6 give a width of 4 and a centre-line radius of 8.
              double width = Abs(seg1.Radius - seg2.Radius);
              double midRadius = (seg1.Radius + seg2.Radius) / 2.0;
              // Arc length over radius gives the sweep in radians before R2D; 10π/3 over 10 gives
              // π/3.
              double sweep = seg1.Length / seg1.Radius;
              Point2 midpoint = seg1.Midpoint;
              // The angle points from the shared centre to the midpoint of the first arc.
              return mSD.Set(ShapeId.ArcSlot, seg1.Center, seg1.Center.AngleTo(midpoint), midRadius, sweep.R2D(), width);
            }
          }
        }
        return false;
      }
    }

    private bool IsSingleD {
      get {
        if (!AlternateArcs)
          return false;
        // Base is 0 with only one straight segment, so arcIdx is the arc.
        int arcIdx = (Base + 1) % mC;
        // Parameters 0.5 and 1.5 are the mid-parameters of segment 0 and segment 1, so this
        // measures from the middle of one segment to the middle of the other.
        double height = mPline.GetPointAt(0.5).DistTo(mPline.GetPointAt(1.5));
        Segment segment = mPline[arcIdx];
        // Direction from the arc centre to the arc's mid-parameter point, turned by π/2 and
        // normalised by Geo.NormalizeAngle.
        double angle = Geo.NormalizeAngle(segment.Center.AngleTo(mPline.GetPointAt(arcIdx + 0.5)) + PI / 2.0);
        ShapeId shapeId = ShapeId.Form6;
        segment = mPline[arcIdx];
        Point2 center = segment.Center;
        double[] propAry = new double[2];
        segment = mPline[arcIdx];
        // The sizes are the arc diameter and the height measured above.
        propAry[0] = segment.Radius * 2.0;
        propAry[1] = height;
        return mSD.Set(shapeId, center, angle, propAry);
      }
    }

    private bool IsSquareArcSlot {
      get {
        // Alternating straight and arc, as in IsRoundedArcSlot but with straight ends.
        if (!AlternateArcs)
          return false;
        Segment segment1 = mPline[(Base + 1) % mC];
        Segment segment2 = mPline[(Base + 3) % mC];
        // Arcs Base+1 and Base+3 must turn opposite ways around one centre.
        if (segment1.IsCCW == segment2.IsCCW || !segment1.Center.EQ(segment2.Center))
          return false;
        double width = Abs(segment1.Radius - segment2.Radius);
        double midRadius = (segment1.Radius + segment2.Radius) / 2.0;
        // Both straight ends must equal the radial width; radii 12 and 8 need ends of length 4.
        if (!Length(Base).EQ(width) || !Length(Base + 2).EQ(width))
          return false;
        // The sweep is arc length over radius; the rest of the description matches
        // IsRoundedArcSlot.
        double sweep = segment1.Length / segment1.Radius;
        Point2 midpoint = segment1.Midpoint;
        return mSD.Set(ShapeId.SquareArcSlot, segment1.Center, segment1.Center.AngleTo(midpoint), midRadius, sweep.R2D(), width);
      }
    }

    private bool IsTrapezoid {
      get {
        if (!AllStraight)
          return false;
        Segment segment1 = mPline[Base];
        Segment segment2 = mPline[(Base + 2) % mC];
        // First layout: sides Base and Base+2 are parallel, and Base+1 and Base+3 are the legs.
        if (segment1.IsParallelTo(segment2)) {
          // The legs must be equal and not parallel; parallel legs are left to the parallelogram
          // and rectangle tests.
          if (!Length(Base + 1).EQ(Length(Base + 3)) || AreParallel(Slope(Base + 1), Slope(Base + 3)))
            return false;
          // Distance between the midpoints of the two parallel sides, used as the height. In an
          // isosceles trapezoid that line is perpendicular to both sides.
          double height = segment1.Midpoint.DistTo(segment2.Midpoint);
          // Half the difference of the parallel sides. Base is the longest straight, so this is
          // not negative. Sides 10 and 6 with height 4 give offset 2 and atan2(2, 4) ≈ 0.4636 rad
          // before R2D.
          double legOffset = (Length(Base) - Length(Base + 2)) / 2.0;
          ShapeId shapeId = ShapeId.IsoscelesTrapezoid;
          Point2 midpoint = segment1.Midpoint;
          Point2 other = midpoint.Midpoint(segment2.Midpoint);
          double angle = Symm180(Slope(Base));
          double length = Length(Base);
          double method2 = Atan2(legOffset, height).R2D();
          return mSD.Set(shapeId, other, angle, length, height, method2);
        }
        // Second layout: Base+1 and Base+3 are parallel, and Base and Base+2 are the equal legs.
        Segment segment3 = mPline[(Base + 1) % mC];
        Segment segment4 = mPline[(Base + 3) % mC];
        if (!AreParallel(Slope(Base + 1), Slope(Base + 3)) || !Length(Base).EQ(Length(Base + 2)))
          return false;
        double current1 = Length(Base + 1);
        double n3 = Length(Base + 3);
        ShapeId shapeId1 = ShapeId.IsoscelesTrapezoid;
        Point2 midpoint1 = segment3.Midpoint;
        Point2 other1 = midpoint1.Midpoint(segment4.Midpoint);
        // The angle and length come from the longer parallel side, and legShift is half the length
        // difference.
        double longerAngle = Symm180(current1 > n3 ? Slope(Base + 1) : Slope(Base + 3));
        double propA = Max(current1, n3);
        double sideDiff = current1 - n3;
        double legShift = Abs(sideDiff) / 2.0;
        midpoint1 = segment3.Midpoint;
        double n4 = midpoint1.DistTo(segment4.Midpoint);
        double method3 = Atan2(legShift, n4).R2D();
        return mSD.Set(shapeId1, other1, longerAngle, propA, n4, method3);
      }
    }

    private bool IsQuadD {
      get {
        // Exactly one arc, located through FirstArc.
        if (ArcsCount != 1)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        Segment arc = firstArc.Item1;
        int index = firstArc.Item2;
        // The arc must be a half circle, its chord passing through its centre.
        if (!IsHalfCircle(arc))
          return false;
        double sideLength = Length(index + 1);
        double diameter = 2.0 * arc.Radius;
        // The straights on both sides of the arc must match. Together with the side opposite the
        // arc, they must make two right-angle turns in the same sense.
        if (!sideLength.EQ(Length(index + 3)) || !FormsARectCup(index + 1))
          return false;
        // The side opposite the arc must equal the arc's diameter.
        if (!Length(index + 2).EQ(diameter))
          return false;
        ShapeId shapeId = ShapeId.Form43;
        Point2 midpoint = arc.Midpoint;
        // The centre lies halfway between the arc midpoint and the midpoint of the opposite side.
        Point2 other = midpoint.Midpoint(mPline[(index + 2) % mC].Midpoint);
        double slope = mPline[(index + 1) % mC].Slope;
        double angle = Symm180(slope);
        // propA is the side length plus the radius: sides of 10 with r = 3 give 13, with a width
        // of 6.
        double propA = sideLength + diameter / 2.0;
        double propC = diameter;
        return mSD.Set(shapeId, other, angle, propA, propC);
      }
    }

    private bool IsEllipse {
      get {
        // Every segment must be an arc, and there must be exactly 24 of them.
        if (!AllCurved || ArcsCount != 24)
          return false;
        // Nodes 0, 6, 12 and 18 lie a quarter of the way round the loop from each other. Nodes 0
        // and 12 set one axis, and its midpoint p3 is the centre.
        Point2 p1 = Node(0);
        Point2 p2 = Node(mC / 4);
        Point2 node1 = Node(mC / 2);
        Point2 node2 = Node(3 * mC / 4);
        Point2 p3 = p1.Midpoint(node1);
        double axisAngle = p3.AngleTo(p1);
        // The other axis, node 6 to node 18, must bisect at the same centre.
        if (!p2.Midpoint(node2).EQ(p3))
          return false;
        double semiAxis1 = p1.DistTo(node1) / 2.0;
        double semiAxis2 = p2.DistTo(node2) / 2.0;
        // π/12 is 15°, so node k should sit at parameter angle k·15° on the ellipse.
        double step = PI / 12.0;
        for (int index = 0; index < mC; ++index) {
          double t0 = index * step;
          double t1 = (index + 1) * step;
          // Expected node positions: the parametric point (a cos t, b sin t), rotated by the axis
          // angle and moved to the centre, for t at both ends of this arc.
          Point2 p4 = Geo.P2(semiAxis1 * Cos(t0), semiAxis2 * Sin(t0));
          Point2 p5 = p4.Rotate(axisAngle);
          Point2 p6 = p5.Move(p3.X, p3.Y);
          p4 = Geo.P2(semiAxis1 * Cos(t1), semiAxis2 * Sin(t1));
          Point2 p7 = p4.Rotate(axisAngle);
          Point2 p8 = p7.Move(p3.X, p3.Y);
          Point2 node3 = Node(index);
          Point2 node4 = Node(index + 1);
          // If either end misses, both expected points are mirrored across the axis through nodes
          // 0 and 12, which fits a loop traced the other way. A miss after mirroring rejects the
          // shape.
          if (!p6.EQ(node3) || !p8.EQ(node4)) {
            p6 = p6.Mirror(p1, node1);
            p8 = p8.Mirror(p1, node1);
            if (!p6.EQ(node3) || !p8.EQ(node4))
              return false;
          }
        }
        // The larger semi-axis is reported first. The angle is the node-0 axis folded by Symm180,
        // whichever axis is longer.
        return mSD.Set(ShapeId.Ellipse, p3, Symm180(axisAngle), Max(semiAxis1, semiAxis2), Min(semiAxis1, semiAxis2));
      }
    }

    private bool IsFilletedSquare {
      get {
        // Alternating with tangent joins and alternate segments equal, so all straights match and
        // all arcs match.
        if (!(AlternateArcs && NoCorners && AlternateSegsEqual))
          return false;
        double radius = mPline[(Base + 1) % mC].Radius;
        // The side is a straight plus two radii (10 with r = 2 gives 14), and the angle is folded
        // by Symm90.
        return mSD.Set(ShapeId.FilletedSquare, Node(Base).Midpoint(Node(Base + 4)), Symm90(BaseAngle), Length(Base) + 2.0 * radius, radius);
      }
    }

    private bool IsChamferedSquare {
      get {
        // Eight straights, alternate lengths equal, every turn ±π/4.
        if (!(AllStraight && AlternateSegsEqual && AnglesEqual && Abs(Angle[0]).EQ(PI / 4.0)))
          return false;
        ShapeId shapeId = ShapeId.Form50;
        Point2 midpoint = Node(Base).Midpoint(Node(Base + 4));
        double angle = Symm90(BaseAngle);
        double[] propAry = new double[2];
        // First the distance between midpoints of opposite flats (Base and Base+4), then between
        // midpoints of opposite chamfers (Base+1 and Base+5).
        propAry[0] = mPline[Base].Midpoint.DistTo(mPline[(Base + 4) % mC].Midpoint);
        propAry[1] = mPline[(Base + 1) % mC].Midpoint.DistTo(mPline[(Base + 5) % mC].Midpoint);
        return mSD.Set(shapeId, midpoint, angle, propAry);
      }
    }

    private bool IsDiamond {
      get {
        if (!AllStraight || !LengthsEqual)
          return false;
        // Equal sides plus both pairs of opposite sides parallel make a rhombus. Squares are
        // already claimed by IsSquare earlier in the list.
        if (!AreParallel(Slope(Base), Slope((Base + 2) % mC)) || !AreParallel(Slope((Base + 1) % mC), Slope((Base + 3) % mC)))
          return false;
        Point2 p1 = Node(Base);
        Point2 p2 = Node(Base + 1);
        Point2 p3 = Node(Base + 2);
        Point2 p4 = Node(Base + 3);
        double diagonal1 = p1.DistTo(p3);
        double diagonal2 = p2.DistTo(p4);
        ShapeId shapeId = ShapeId.Diamond;
        Point2 other = p1.Midpoint(p3);
        double angle = Symm180(p1.AngleTo(p3));
        double propA = diagonal1;
        // Half of diagonal2 over half of diagonal1 is the tangent of the half-angle at node Base,
        // so doubling atan2 gives that vertex angle. Diagonals 8 and 6 give 2·0.6435 ≈ 1.287 rad
        // before R2D.
        double vertexAngle = (2.0 * Atan2(diagonal2, diagonal1)).R2D();
        return mSD.Set(shapeId, other, angle, propA, vertexAngle);
      }
    }

    public bool IsParallelogram {
      get {
        // Straight sides, opposite lengths equal, opposite directions parallel.
        if (!AllStraight || !AlternateSegsEqual)
          return false;
        if (!AreParallel(Slope(Base), Slope((Base + 2) % mC)) || !AreParallel(Slope((Base + 1) % mC), Slope((Base + 3) % mC)))
          return false;
        // propC is what Segment.DistTo reports from side Base to node Base+2, which lies on the
        // opposite side; it serves as the height.
        double propC = mPline[Base % mC].DistTo(Node((Base + 2) % mC), true);
        // The last size is asin(height / other side): a side of 5 with height 4 gives asin(0.8) ≈
        // 0.9273 rad before R2D.
        return mSD.Set(ShapeId.Parallelogram, Node(0).Midpoint(Node(2)), Symm180(BaseAngle), Length(Base), propC, Asin(propC / Length(Base + 1)).R2D());
      }
    }

    public bool IsDiajoint {
      get {
        if (!AllStraight)
          return false;
        // Six straights, each parallel to the segment three ahead of it.
        for (int index = 0; index < 3; ++index) {
          if (!mPline[(Base + index) % mC].IsParallelTo(mPline[(Base + index + 3) % mC]))
            return false;
        }
        // Two turn patterns are accepted. In this one, the turns at Base-1, Base, Base+2 and
        // Base+3 match, and the turns at Base+1 and Base+4 match. Adding mC keeps Base - 1
        // non-negative before %.
        if (Angle[Base].EQ(Angle[(Base - 1 + mC) % mC])) {
          if (!Angle[Base].EQ(Angle[(Base + 2) % mC]) || !Angle[(Base + 2) % mC].EQ(Angle[(Base + 3) % mC]))
            return false;
          int index1 = (Base + 1) % mC;
          int index2 = (Base + 4) % mC;
          if (!Angle[index1].EQ(Angle[index2]))
            return false;
          ShapeId shapeId = ShapeId.Diamagraph;
          Point2 midpoint1 = mPline[(Base + 2) % mC].Midpoint;
          Point2 midpoint2 = mPline[(Base + 5) % mC].Midpoint;
          Point2 other = midpoint1.Midpoint(midpoint2);
          double method2 = Symm180(Slope(Base + 2));
          double[] propAry = new double[3];
          propAry[0] = Length(Base + 2);
          // Distance from side Base+2 to the start point of the opposite side, Base+5.
          propAry[1] = mPline[(Base + 2) % mC].DistTo(mPline[(Base + 5) % mC].A, true);
          double length2 = Length(Base + 1);
          // Length of side Base+1 times cos(π − turn at Base). A side of 5 with a turn of 2π/3
          // gives 5·cos(π/3) = 2.5.
          double cos = Cos(PI - Angle[Base]);
          propAry[2] = length2 * cos;
          return mSD.Set(shapeId, other, method2, propAry);
        }
        // Other pattern: the turns at Base and Base+1 match, those at Base+3 and Base+4 match, and
        // those at Base+2 and Base+5 match. The description is then built on side Base.
        if (!Angle[Base].EQ(Angle[(Base + 1) % mC]) || !Angle[(Base + 3) % mC].EQ(Angle[(Base + 4) % mC]))
          return false;
        int index5 = (Base + 2) % mC;
        int index6 = (Base + 5) % mC;
        if (!Angle[index5].EQ(Angle[index6]))
          return false;
        ShapeId shapeId1 = ShapeId.Diamagraph;
        Point2 midpoint3 = mPline[Base].Midpoint;
        Point2 midpoint4 = mPline[(Base + 3) % mC].Midpoint;
        Point2 other1 = midpoint3.Midpoint(midpoint4);
        double method3 = Symm180(BaseAngle);
        double[] propAry1 = new double[3];
        propAry1[0] = Length(Base);
        propAry1[1] = mPline[Base % mC].DistTo(mPline[(Base + 3) % mC].A, true);
        double length4 = Length(Base + 1);
        double cos1 = Cos(PI - Angle[Base]);
        propAry1[2] = length4 * cos1;
        return mSD.Set(shapeId1, other1, method3, propAry1);
      }
    }

    private bool IsHexagon {
      get {
        // Six equal straights with every turn ±π/3.
        if (!(AllStraight && AnglesEqual && Abs(Angle[0]).EQ(PI / 3.0) && LengthsEqual))
          return false;
        // Opposite nodes Base and Base+3 give the centre. Side·√3 is the distance across flats
        // (3.464 for side 2). Symm60 folds the rotation because a sixth of a turn leaves the
        // hexagon unchanged.
        return mSD.Set(ShapeId.Hexagon, Node(Base).Midpoint(Node(Base + 3)), Symm60(BaseAngle), Length(Base) * Sqrt(3.0));
      }
    }

    private bool IsHShape {
      get {
        // Twelve segments with exactly four arcs.
        if (ArcsCount != 4)
          return false;
        // Two index layouts. If the segment after Base is an arc, the arcs sit at Base+1, +5, +7
        // and +11; otherwise they sit at Base+2, +4, +8 and +10.
        Segment segment = mPline[(Base + 1) % mC];
        if (segment.IsCurved) {
          if (!IsHalfCircle(segment))
            return false;
          double radius = segment.Radius;
          // index runs 0, 1 and then 3, because 2 is bumped, giving offsets 5, 7 and 11.
          for (int index = 0; index < 3; ++index) {
            if (index == 2)
              ++index;
            Segment seg = mPline[(Base + 5 + index * 2) % mC];
            if (!seg.IsCurved || !IsHalfCircle(seg) || !seg.Radius.EQ(radius))
              return false;
          }
          // Sides Base and Base+6 match, and so do Base+3 and Base+9. Side Base equals 2·(side
          // Base+2 + r), and sides Base+2, +4, +8 and +10 share one length; r = 1 with side Base+2
          // = 3 requires side Base = 8.
          if (!Length(Base).EQ(Length(Base + 6)) || !Length(Base + 3).EQ(Length(Base + 9)) || !Length(Base).EQ(2.0 * (Length(Base + 2) + radius)) || !Length(Base + 2).EQ(Length(Base + 4)) || (!Length(Base + 2).EQ(Length(Base + 8)) || !Length(Base + 2).EQ(Length(Base + 10))) || !Length(Base + 3).EQ(Length(Base + 9)))
            return false;
          // Right-angle cups at Base+2 and Base+8, and sides Base+2, Base+6 and Base+8 parallel to
          // side Base.
          if (!FormsARectCup(Base + 2) || !FormsARectCup(Base + 8) || (!AreParallel(Slope(Base), Slope(Base + 2)) || !AreParallel(Slope(Base), Slope(Base + 6))) || !AreParallel(Slope(Base), Slope(Base + 8)))
            return false;
          Point2 midpoint1 = segment.Midpoint;
          Segment segment1 = mPline[(Base + 11) % mC];
          Point2 midpoint2 = segment1.Midpoint;
          // The squared distance between the midpoints of arcs Base+1 and Base+11 is compared with
          // 4·r²·L², where L is side Base. When that fails, the same comparison on arcs Base+5 and
          // Base+7 must also fail, otherwise the loop is rejected.
          if (!midpoint1.DistToSq(midpoint2).EQ((4.0 * radius * radius * Length(Base) * Length(Base))))
          {
            Segment segment2 = mPline[(Base + 5) % mC];
            midpoint1 = segment2.Midpoint;
            segment1 = mPline[(Base + 7) % mC];
            Point2 midpoint3 = segment1.Midpoint;
            if (midpoint1.DistToSq(midpoint3).EQ(4.0 * radius * radius * Length(Base) * Length(Base)))
              return false;
          }
          // The centre lies between the midpoints of sides Base and Base+6. The angle is side
          // Base's slope minus π/2, folded.
          ShapeId shapeId = ShapeId.Erehwon;
          Point2 midpoint4 = mPline[(Base + 6) % mC].Midpoint;
          segment1 = mPline[Base];
          Point2 midpoint5 = segment1.Midpoint;
          Point2 other = midpoint4.Midpoint(midpoint5);
          double angle = Symm180(Slope(Base) - PI / 2.0);
          double[] propAry = new double[3];
          propAry[0] = Length(Base + 3) + 4.0 * radius;
          propAry[1] = Length(Base) + 2.0 * radius;
          propAry[2] = radius;
          return mSD.Set(shapeId, other, angle, propAry);
        }
        Segment segment3 = mPline[(Base + 2) % mC];
        if (!segment3.IsCurved || !IsHalfCircle(segment3))
          return false;
        double radius1 = segment3.Radius;
        // index runs 0, 2 and 3, because 1 is bumped, giving arcs at offsets 4, 8 and 10.
        for (int index = 0; index <= 3; ++index) {
          if (index == 1)
            ++index;
          Segment seg = mPline[(Base + 4 + index * 2) % mC];
          if (!seg.IsCurved || !IsHalfCircle(seg) || !seg.Radius.EQ(radius1))
            return false;
        }
        // Mirrors the first branch with offsets shifted by one. Side Base+3 equals 2·(side Base+1
        // + r), and sides Base+1, +5, +7 and +11 share a length.
        if (!Length(Base + 3).EQ(Length(Base + 9)) || !Length(Base).EQ(Length(Base + 6)) || !Length(Base + 3).EQ(2.0 * (Length(Base + 1) + radius1)) || !Length(Base + 1).EQ(Length(Base + 5)) || (!Length(Base + 1).EQ(Length(Base + 7)) || !Length(Base + 1).EQ(Length(Base + 11))) || !Length(Base + 3).EQ(Length(Base + 9)))
          return false;
        // Cups at Base+5 and Base+11, and sides Base+5, Base+9 and Base+11 parallel to side
        // Base+3.
        if (!FormsARectCup(Base + 5) || !FormsARectCup(Base + 11) || (!AreParallel(Slope(Base + 3), Slope(Base + 5)) || !AreParallel(Slope(Base + 3), Slope(Base + 9))) || !AreParallel(Slope(Base + 3), Slope(Base + 11)))
          return false;
        Point2 midpoint6 = segment3.Midpoint;
        Segment segment4 = mPline[(Base + 4) % mC];
        Point2 midpoint7 = segment4.Midpoint;
        // The same paired midpoint test as in the first branch, on arcs Base+2 and Base+4 and then
        // Base+8 and Base+10, with side Base+3 as L.
        if (!midpoint6.DistToSq(midpoint7).EQ((4.0 * radius1 * radius1 * Length(Base + 3) * Length(Base + 3))))
        {
          Segment segment5 = mPline[(Base + 8) % mC];
          midpoint6 = segment5.Midpoint;
          segment4 = mPline[(Base + 10) % mC];
          Point2 midpoint8 = segment4.Midpoint;
          if (midpoint6.DistToSq(midpoint8).EQ(4.0 * radius1 * radius1 * Length(Base + 3) * Length(Base + 3)))
            return false;
        }
        // The centre lies between the midpoints of sides Base+3 and Base+9; the first two sizes
        // swap roles compared with the first branch.
        ShapeId shapeId1 = ShapeId.Erehwon;
        Point2 midpoint9 = mPline[(Base + 3) % mC].Midpoint;
        segment4 = mPline[(Base + 9) % mC];
        Point2 midpoint10 = segment4.Midpoint;
        Point2 other1 = midpoint9.Midpoint(midpoint10);
        double method2 = Symm180(Slope(Base));
        double[] propAry1 = new double[3];
        propAry1[0] = Length(Base) + 4.0 * radius1;
        propAry1[1] = Length(Base + 3) + 2.0 * radius1;
        propAry1[2] = radius1;
        return mSD.Set(shapeId1, other1, method2, propAry1);
      }
    }

    private bool IsForm1 {
      get {
        return CheckForm1AndForm3(true);
      }
    }

    private bool IsForm3 {
      get {
        return CheckForm1AndForm3(false);
      }
    }

    /// <summary>
    /// iKey true tests Form1 and false tests Form3. Both need one arc with a key notch after it,
    /// and they differ only in how deep the notch runs.
    /// </summary>
    private bool CheckForm1AndForm3(bool iKey) {
      if (ArcsCount != 1)
        return false;
      Tuple<Segment, int> firstArc = FirstArc;
      int arcIdx = firstArc.Item2;
      Segment segment = firstArc.Item1;
      double radius = segment.Radius;
      // Rejects unless the arc exceeds a half circle by at least 1e-6; with r = 5 (πr ≈ 15.708),
      // an arc of 20 passes. The three straights after the arc must form a key facing the arc
      // centre.
      if (segment.Length - PI * radius < 1E-06 || !FormsAKey((arcIdx + 1) % mC, segment.Center))
        return false;
      Point2 midpoint = mPline[(arcIdx + 2) % mC].Midpoint;
      // The depth runs from the key bottom (segment arcIdx+2) through the centre to the far side
      // of the circle. A bottom 7 from the centre with r = 5 gives 12.
      double depth = midpoint.DistTo(segment.Center) + radius;
      double keyWidth = Length(arcIdx + 2);
      double diameter = 2.0 * radius;
      // Form1 needs depth ≥ diameter and Form3 needs depth ≤ diameter. With r = 5, a depth of 12
      // is Form1 and a depth of 8 is Form3. A depth exactly equal passes both, and Form1 is tried
      // first.
      if (iKey && depth < diameter)
        return false;
      if (!iKey && depth > diameter)
        return false;
      ShapeId shapeId = iKey ? ShapeId.Form1 : ShapeId.Form3;
      Point2 center = segment.Center;
      double angle = midpoint.AngleTo(segment.Center);
      double[] propAry = new double[3];
      propAry[0] = depth;
      propAry[1] = keyWidth;
      propAry[2] = diameter;
      return mSD.Set(shapeId, center, angle, propAry);
    }

    private bool IsForm2 {
      get {
        // Exactly two arcs, the second four segments after the first.
        if (ArcsCount != 2)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        int arcIdx = firstArc.Item2;
        int n1 = (arcIdx + 4) % mC;
        Segment segment1 = firstArc.Item1;
        Segment segment2 = mPline[n1];
        if (!segment2.IsCurved)
          return false;
        double radius1 = segment1.Radius;
        double radius2 = segment2.Radius;
        // Equal radius and length, same direction, shared centre.
        if (!CurvesSimilar(arcIdx, radius1, arcIdx + 4, radius2))
          return false;
        Point2 center = segment1.Center;
        int n2 = (arcIdx + 1) % mC;
        int n3 = (arcIdx + 2) % mC;
        int n4 = (arcIdx + 3) % mC;
        int n5 = (n1 + 1) % mC;
        int n6 = (n1 + 2) % mC;
        int n7 = (n1 + 3) % mC;
        // n2..n4 is the key after the first arc and n5..n7 the key after the second. Both keys
        // must face the centre and mirror each other.
        if (!FormsAKey(n2, center))
          return false;
        if (!FormsAKey(n5, center))
          return false;
        if (!AreKeysDiametricallyOpposite(n2, n3, n4, n5, n6, n7))
          return false;
        Point2 midpoint1 = mPline[n3].Midpoint;
        Point2 midpoint2 = mPline[n6].Midpoint;
        // The two key bottoms must be centred on the circle centre.
        if (!midpoint1.Midpoint(midpoint2).EQ(center))
          return false;
        Point2 midpoint3 = segment1.Midpoint;
        Point2 midpoint4 = segment2.Midpoint;
        double n8 = midpoint1.AngleTo(midpoint2);
        // The arc midpoints must also be centred there, and the line between them must be
        // perpendicular to the key axis.
        if (!midpoint3.Midpoint(midpoint4).EQ(center) || !ArePerpendicular(n8, midpoint3.AngleTo(midpoint4)))
          return false;
        // Sizes: distance between the key bottoms, key width, circle diameter.
        return mSD.Set(ShapeId.Form2, center, Symm180(n8), midpoint1.DistTo(midpoint2), Length(n3), 2.0 * radius1);
      }
    }

    private bool IsForm27 {
      get {
        if (ArcsCount != 4)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        int arcIdx = firstArc.Item2;
        Segment segment1 = firstArc.Item1;
        // The arcs must sit at offsets 0, 4, 8 and 12 from the first one.
        Segment segment2 = mPline[(arcIdx + 4) % mC];
        if (!segment2.IsCurved)
          return false;
        Segment segment3 = mPline[(arcIdx + 8) % mC];
        if (!segment3.IsCurved)
          return false;
        Segment segment4 = mPline[(arcIdx + 12) % mC];
        if (!segment4.IsCurved)
          return false;
        double radius1 = segment1.Radius;
        double radius2 = segment2.Radius;
        double radius3 = segment3.Radius;
        double radius4 = segment4.Radius;
        // Each arc is compared with the first for radius, length, direction and centre.
        if (!CurvesSimilar(arcIdx, radius1, arcIdx + 4, radius2) || !CurvesSimilar(arcIdx, radius1, arcIdx + 8, radius3) || !CurvesSimilar(arcIdx, radius1, arcIdx + 12, radius4))
          return false;
        Point2 center = segment1.Center;
        // Collects the twelve straight indices in loop order, skipping offsets 4, 8 and 12 where
        // the arcs sit. That gives offsets 1–3, 5–7, 9–11 and 13–15, three per key.
        int[] numArray = new int[12];
        int index1 = 0;
        int index2 = 1;
        while (index1 < 12) {
          if (index2 % 4 != 0)
            numArray[index1++] = (arcIdx + index2) % mC;
          ++index2;
        }
        // Entries 0, 3, 6 and 9 start the four keys, and each key must face the centre.
        for (int index3 = 0; index3 <= 10; index3 += 3) {
          if (!FormsAKey(numArray[index3], center))
            return false;
        }
        // Key 1 must mirror key 3, and key 2 must mirror key 4.
        if (!AreKeysDiametricallyOpposite(numArray[0], numArray[1], numArray[2], numArray[6], numArray[7], numArray[8]) || !AreKeysDiametricallyOpposite(numArray[3], numArray[4], numArray[5], numArray[9], numArray[10], numArray[11]))
          return false;
        // Visits entries 0, 1, 6 and 7 (2 jumps to 6) and pairs each with the entry three later.
        // Matching sides of neighbouring keys must be perpendicular and of equal length.
        for (int index3 = 0; index3 < 8; ++index3) {
          if (index3 == 2)
            index3 += 4;
          if (!ArePerpendicular(Slope(numArray[index3]), Slope(numArray[index3 + 3])))
            return false;
          if (!Length(numArray[index3]).EQ(Length(numArray[index3 + 3])))
            return false;
        }
        Point2 midpoint1 = mPline[numArray[1]].Midpoint;
        Point2 midpoint2 = mPline[numArray[4]].Midpoint;
        Point2 midpoint3 = mPline[numArray[7]].Midpoint;
        Point2 midpoint4 = mPline[numArray[10]].Midpoint;
        // Opposite key bottoms must be centred on the circle centre.
        if (!midpoint1.Midpoint(midpoint3).EQ(center) || !midpoint2.Midpoint(midpoint4).EQ(center))
          return false;
        Point2 midpoint5 = segment1.Midpoint;
        Point2 midpoint6 = segment2.Midpoint;
        Point2 midpoint7 = segment3.Midpoint;
        Point2 midpoint8 = segment4.Midpoint;
        if (!midpoint5.Midpoint(midpoint7).EQ(center) || !midpoint6.Midpoint(midpoint8).EQ(center))
          return false;
        if (!ArePerpendicular(midpoint5.AngleTo(midpoint7), midpoint6.AngleTo(midpoint8)))
          return false;
        // Symm90 folds the angle, since the four keys repeat every quarter turn. Sizes:
        // bottom-to-bottom distance, key width, diameter.
        return mSD.Set(ShapeId.Form27, center, Symm90(Slope(numArray[1])), midpoint1.DistTo(midpoint3), Length(numArray[1]), 2.0 * radius1);
      }
    }

    /// <summary>
    /// Key notch test. Segments idx..idx+2 form a right-angle cup with equal walls, and the bottom
    /// idx+1 is perpendicular to the line from its midpoint to ptCen, so the cup faces that point.
    /// </summary>
    private bool FormsAKey(int idx, Point2 ptCen) {
      if (!FormsARectCup(idx) || !Length(idx).EQ(Length(idx + 2)))
        return false;
      return ArePerpendicular(Slope(idx + 1), mPline[(idx + 1) % mC].Midpoint.AngleTo(ptCen));
    }

    /// <summary>
    /// idx..idx3 is one key and idx4..idx6 the other, each given as wall, bottom, wall.
    /// </summary>
    private bool AreKeysDiametricallyOpposite(int idx, int idx2, int idx3, int idx4, int idx5, int idx6) {
      // The first wall of one key and the last wall of the other must share a slope, and the two
      // bottoms' slopes must differ by π, so the bottoms point opposite ways.
      if (!Slope(idx).EQ(Slope(idx6)) || !Abs(Slope(idx2) - Slope(idx5)).EQ(PI))
        return false;
      // The length test passes when the bottoms match or, failing that, when walls idx and idx6
      // match.
      if (!Length(idx2).EQ(Length(idx5)))
        return Length(idx).EQ(Length(idx6));
      return true;
    }

    /// <summary>
    /// Same as the five-argument overload with the shared-centre check turned on.
    /// </summary>
    private bool CurvesSimilar(int idx, double r, int idx2, double r2)
{
      return this.CurvesSimilar(idx, r, idx2, r2, true);
    }
    
    private bool CurvesSimilar(int idx, double r, int idx2, double r2, bool iSameCen)
{
      Segment segment1 = mPline[idx % mC];
      Segment segment2 = mPline[idx2 % mC];
      // Rejects a mismatch in radius or length; the IsCCW xor rejects arcs turning opposite ways.
      if (!r.EQ(r2) || !Length(idx).EQ(Length(idx2)) || segment1.IsCCW ^ segment2.IsCCW)
        return false;
      if (iSameCen)
        return segment1.Center.EQ(segment2.Center);
      return true;
    }

    private bool IsForm4 {
      get {
        return IsForm4OrForm5(true);
      }
    }

    private bool IsForm5 {
      get {
        return IsForm4OrForm5(false);
      }
    }

    /// <summary>
    /// iForm4 true tests Form4 and false tests Form5. Both are straight-arc-straight-arc loops with
    /// two arcs of different sizes, joined by equal parallel straights.
    /// </summary>
    private bool IsForm4OrForm5(bool iForm4) {
      if (!AlternateArcs)
        return false;
      if (!Length(Base + 2).EQ(Length(Base)))
        return false;
      Segment segment1 = mPline[(Base + 2) % mC];
      Segment segment2 = mPline[Base];
      if (!segment1.IsParallelTo(segment2))
        return false;
      Segment segment3 = mPline[(Base + 1) % mC];
      Segment segment4 = mPline[(Base + 3) % mC];
      // Both arcs must turn the same way.
      if (segment3.IsCCW ^ segment4.IsCCW)
        return false;
      double radius1 = segment3.Radius;
      double radius2 = segment4.Radius;
      if (radius1.EQ(radius2))
        return false;
      // The smaller arc must be a half circle and the larger must not be.
      if (radius1 < radius2) {
        if (!IsHalfCircle(segment3) || IsHalfCircle(segment4))
          return false;
      }
      if (radius1 > radius2) {
        if (!IsHalfCircle(segment4) || IsHalfCircle(segment3))
          return false;
      }
      // Line from the smaller arc's centre to the larger arc's centre; it must be parallel to the
      // straights.
      Segment seg = radius1 < radius2 ? new Segment(segment3.Center, segment4.Center) : new Segment(segment4.Center, segment3.Center);
      if (!seg.IsParallelTo(segment1))
        return false;
      // Form4 allows the squared centre distance to be at most 1e-6 above (r1 + r2)²; Form5 needs
      // it at least 1e-6 above. For r1 = 2, r2 = 5 with centres 6 apart, 36 − 49 = −13, so Form4.
      if (iForm4 && segment3.Center.DistToSq(segment4.Center) - (radius1 + radius2) * (radius1 + radius2) > 1E-06)
        return false;
      if (!iForm4 && segment3.Center.DistToSq(segment4.Center) - (radius1 + radius2) * (radius1 + radius2) < 1E-06)
        return false;
      // The centre is the larger arc's centre. The sizes are the overall length (centre distance
      // plus both radii, 6 + 2 + 5 = 13), then the small and large diameters (4 and 10).
      return mSD.Set(iForm4 ? ShapeId.Form4 : ShapeId.Form5, radius1 < radius2 ? segment4.Center : segment3.Center, Symm180(seg.Slope), segment3.Center.DistTo(segment4.Center) + radius1 + radius2, 2.0 * Min(radius1, radius2), 2.0 * Max(radius1, radius2));
    }

    private bool IsForm8 {
      get {
        if (!AlternateArcs)
          return false;
        // The four straights at even offsets from Base must all be equal.
        double sideLength = Length(Base);
        for (int n = 2; n < 7; n += 2) {
          if (!this.Length(this.Base + n).EQ(sideLength))
            return false;
        }
        int arcIdx1 = (Base + 1) % mC;
        int arcIdx2 = (Base + 3) % mC;
        int arcIdx3 = (Base + 5) % mC;
        int arcIdx4 = (Base + 7) % mC;
        // Opposite arcs must have matching lengths.
        if (!Length(arcIdx1).EQ(Length(arcIdx3)) || !Length(arcIdx2).EQ(Length(arcIdx4)))
          return false;
        Segment segment1 = mPline[arcIdx1];
        Segment segment2 = mPline[arcIdx2];
        Segment segment3 = mPline[arcIdx3];
        Segment segment4 = mPline[arcIdx4];
        double radius1 = segment1.Radius;
        double radius2 = segment2.Radius;
        double radius3 = segment3.Radius;
        double radius4 = segment4.Radius;
        // smallFirst means the odd arcs that start first are the small pair. The large pair must
        // share a centre.
        bool smallFirst = radius1 < radius2;
        if (smallFirst) {
          if (!CurvesSimilar(arcIdx2, radius2, arcIdx4, radius4) || !CurvesSimilar(arcIdx1, radius1, arcIdx3, radius3, false))
            return false;
        }
        if (!smallFirst) {
          if (!CurvesSimilar(arcIdx1, radius1, arcIdx3, radius3) || !CurvesSimilar(arcIdx2, radius2, arcIdx4, radius4, false))
            return false;
        }
        Point2 midpoint1 = segment1.Midpoint;
        Point2 midpoint2 = segment2.Midpoint;
        Point2 midpoint3 = segment3.Midpoint;
        Point2 midpoint4 = segment4.Midpoint;
        // The lines joining midpoints of opposite arcs must cross at one point.
        if (!midpoint1.Midpoint(midpoint3).EQ(midpoint2.Midpoint(midpoint4)))
          return false;
        Segment seg1 = new Segment(midpoint1, midpoint3);
        Segment seg2 = new Segment(midpoint2, midpoint4);
        // Those two lines must be perpendicular.
        if (!ArePerpendicular(seg1.Slope, seg2.Slope))
          return false;
        Segment seg3 = smallFirst ? seg1 : seg2;
        double slope = seg3.Slope;
        // Every straight must run parallel to the line between the small arcs' midpoints.
        for (int n = 0; n < 7; n += 2) {
          if (!AreParallel(Slope((Base + n) % mC), slope))
            return false;
        }
        // The small arcs must be half circles, tested on the first of them.
        if (smallFirst && !IsHalfCircle(segment1))
          return false;
        if (!smallFirst && !IsHalfCircle(segment2))
          return false;
        // Sizes: distance between the small arcs' midpoints, small diameter, large diameter.
        return mSD.Set(ShapeId.Form8, midpoint1.Midpoint(midpoint3), Symm180(seg3.Slope), seg3.Length, smallFirst ? 2.0 * segment1.Radius : 2.0 * segment2.Radius, smallFirst ? 2.0 * segment2.Radius : 2.0 * segment1.Radius);
      }
    }

    private bool IsForm11 {
      get {
        // Alternating with equal alternates: four equal straights and four equal arcs.
        if (!(AlternateArcs && AlternateSegsEqual))
          return false;
        double chord = Length(Base);
        double radius = mPline[(Base + 1) % mC].Radius;
        // Each straight is treated as a chord of length c on a circle of radius r, at distance
        // √(r² − c²/4) from the centre. r = 5 with c = 6 gives 2·4 = 8 across flats, plus a
        // diameter of 10.
        return mSD.Set(ShapeId.Form11, Node(Base).Midpoint(Node(Base + 4)), Symm90(BaseAngle), 2.0 * Sqrt(radius * radius - chord * chord / 4.0), 2.0 * radius);
      }
    }

    private bool IsForm14 {
      get {
        // Eight alternating segments. The corner arcs all share a radius and a length, and the
        // first must be a quarter circle.
        if (!AlternateArcs)
          return false;
        Segment segment1 = mPline[(Base + 1) % mC];
        Segment segment2 = mPline[(Base + 3) % mC];
        Segment segment3 = mPline[(Base + 5) % mC];
        Segment segment4 = mPline[(Base + 7) % mC];
        double current1 = Length(Base);
        double current2 = Length(Base + 2);
        double radius = segment1.Radius;
        double current3 = Length(Base + 1);
        if (!IsQuarterCircle(Base + 1, radius))
          return false;
        if (!Length(Base + 4).EQ(current1) || !Length(Base + 6).EQ(current2))
          return false;
        if (!radius.EQ(segment2.Radius) || !radius.EQ(segment3.Radius) || !radius.EQ(segment4.Radius))
          return false;
        if (!Length(Base + 3).EQ(current3) || !Length(Base + 5).EQ(current3) || !Length(Base + 7).EQ(current3))
          return false;
        // The centre lies between the centres of arcs Base+1 and Base+5. The sizes are 2r + side
        // Base, side Base+2 and r; r = 2 with sides 10 and 6 gives 14, 6 and 2.
        return mSD.Set(ShapeId.Form14, segment1.Center.Midpoint(segment3.Center), Symm90(mPline[Base].Slope), 2.0 * radius + current1, current2, radius);
      }
    }

    private bool IsForm15 {
      get {
        // One arc; mC can only be 5 or 7 here, the two counts whose cases call this.
        if (ArcsCount != 1)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        Segment segment = firstArc.Item1;
        int arcIdx = firstArc.Item2;
        double radius = segment.Radius;
        if (mC == 5) {
          // Five segments: a quarter arc followed by two right-angle cups.
          if (!IsQuarterCircle(arcIdx, radius))
            return false;
          if (!FormsARectCup(arcIdx + 1) || !FormsARectCup(arcIdx + 2))
            return false;
          // The centre lies between nodes arcIdx+2 and arcIdx+4.
          return mSD.Set(ShapeId.Form15, Node(arcIdx + 2).Midpoint(Node(arcIdx + 4)), Symm180(Slope(arcIdx + 4)), Length(arcIdx + 2), Length(arcIdx + 1), radius);
        }
        // Seven segments: four cups in a row after the arc, with no check on the arc's size.
        for (int n = 1; n < 5; ++n) {
          if (!FormsARectCup(arcIdx + n))
            return false;
        }
        return mSD.Set(ShapeId.Form15, Node(arcIdx + 3).Midpoint(Node(arcIdx + 5)), Symm180(Slope(arcIdx + 5)), Length(arcIdx + 3), Length(arcIdx + 2), radius);
      }
    }

    private bool IsForm17 {
      get {
        // Two arcs three apart with equal lengths, four equal straights, and opposite straights
        // parallel.
        if (ArcsCount != 2)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        Segment segment1 = firstArc.Item1;
        int arcIdx = firstArc.Item2;
        if (!mPline[(arcIdx + 3) % mC].IsCurved || !Length(arcIdx).EQ(Length(arcIdx + 3)))
          return false;
        double current1 = Length(arcIdx + 1);
        if (!Length(arcIdx + 2).EQ(current1) || !Length(arcIdx + 4).EQ(current1) || !Length(arcIdx + 5).EQ(current1))
          return false;
        Segment segment2 = mPline[(arcIdx + 1) % mC];
        Segment segment3 = mPline[(arcIdx + 2) % mC];
        Segment segment4 = mPline[(arcIdx + 4) % mC];
        Segment segment5 = mPline[(arcIdx + 5) % mC];
        if (!AreParallel(segment2.Slope, segment4.Slope) || !AreParallel(segment3.Slope, segment5.Slope))
          return false;
        // Extends the straights on either side of each arc; the first point where each pair meets
        // serves as a virtual corner. A null result rejects the shape.
        Point2[] intersections1 = segment2.GetIntersections(segment5, true, true, true);
        Point2[] intersections2 = segment3.GetIntersections(segment4, true, true, true);
        if (intersections1 == null || intersections2 == null)
          return false;
        Point2 corner1 = intersections1.First<Point2>();
        Point2 corner2 = intersections2.First<Point2>();
        double n1 = corner1.DistTo(corner2);
        // Sizes: distance n1 between the virtual corners, twice atan2(n1, side) (n1 equal to the
        // side gives π/2 rad before R2D), and the first arc's radius.
        return mSD.Set(ShapeId.Form17, corner1.Midpoint(corner2), Symm180(corner1.AngleTo(corner2)), n1, (2.0 * Atan2(n1, current1)).R2D(), segment1.Radius);
      }
    }

    private bool IsForm18 {
      get {
        // Eight tangent segments alternating straight and arc, with four arcs of one radius.
        if (!(AlternateArcs && NoCorners))
          return false;
        Segment segment = mPline[(Base + 1) % mC];
        double radius = segment.Radius;
        for (int n = 1; n <= 7; n += 2) {
          segment = mPline[(Base + n) % mC];
          if (!segment.Radius.EQ(radius))
            return false;
        }
        Segment segment1 = mPline[Base];
        Segment segment2 = mPline[(Base + 4) % mC];
        // Branches on whether straights Base and Base+4 are the parallel pair.
        bool iParallel = AreParallel(Slope(Base), Slope(Base + 4));
        if (iParallel) {
          Segment segment3 = mPline[(Base + 6) % mC];
          // In this branch, Base+2 and Base+6 are the legs; they must be equal and not parallel.
          if (!Length(Base + 2).EQ(Length(Base + 6)) || AreParallel(Slope(Base + 2), Slope(Base + 6)))
            return false;
          Point2[] intersections1 = segment1.GetIntersections(segment3, true, true, true);
          Point2[] intersections2 = segment2.GetIntersections(segment3, true, true, true);
          if (intersections1 == null || intersections2 == null)
            return false;
          Point2 corner1 = intersections1.First<Point2>();
          Point2 corner2 = intersections2.First<Point2>();
          Point2 midpoint1 = segment1.Midpoint;
          Point2 midpoint2 = segment2.Midpoint;
          // d1 and d2 run from each virtual corner to the midpoint of its parallel side, half that
          // side's virtual length. n1 is the distance between the two side midpoints.
          double d1 = corner1.DistTo(midpoint1);
          double d2 = corner2.DistTo(midpoint2);
          double n1 = midpoint1.DistTo(midpoint2);
          // With d1 = 5, d2 = 3 and n1 = 4, the width is 10 and the taper is atan2(2, 4) ≈ 0.4636
          // rad before R2D.
          return mSD.Set(ShapeId.FilletedTrapezoid, midpoint1.Midpoint(midpoint2), Symm180(Slope(Base)), 2.0 * d1, n1, (Atan2(d1 - d2, n1)).R2D(), radius);
        }
        Segment segment4 = mPline[(Base + 2) % mC];
        Segment segment5 = mPline[(Base + 6) % mC];
        // Otherwise Base and Base+4 are the equal legs, and Base+2 and Base+6 are the parallel
        // sides.
        if (!Length(Base).EQ(Length(Base + 4)) || !AreParallel(Slope(Base + 2), Slope(Base + 6)))
          return false;
        Point2[] intersections3 = segment1.GetIntersections(segment4, true, true, true);
        Point2[] intersections4 = segment2.GetIntersections(segment5, true, true, true);
        if (intersections3 == null || intersections4 == null)
          return false;
        Point2 corner3 = intersections3.First<Point2>();
        Point2 corner4 = intersections4.First<Point2>();
        Point2 midpoint3 = segment4.Midpoint;
        Point2 midpoint4 = segment5.Midpoint;
        double d3 = corner3.DistTo(midpoint3);
        double d4 = corner4.DistTo(midpoint4);
        double n2 = corner3.DistTo(corner4);
        // The angle, width and taper come from whichever parallel side is longer, by its
        // corner-to-midpoint distance.
        return mSD.Set(ShapeId.FilletedTrapezoid, corner3.Midpoint(corner4), Symm180((d3 > d4 ? Slope(Base + 2) : Slope(Base + 6))), 2.0 * Max(d3, d4), n2, (Atan2(Abs(d3 - d4), n2)).R2D(), radius);
      }
    }

    private bool IsForm20 {
      get {
        if (!AllStraight)
          return false;
        bool equal1And2 = Length(Base + 1).EQ(Length(Base + 2));
        bool equal2And0 = (Length(Base + 2).EQ(Length(Base)));
        bool equal0And1 = (Length(Base).EQ(Length(Base + 1)));
        // The single equal pair picks the base. When all three are equal, the shape is
        // equilateral, so equal1And2 wins.
        if (!(equal1And2 | equal2And0 | equal0And1))
          return false;
        // The base is the side outside the equal pair.
        Segment segment = equal1And2 ? mPline[Base] : (equal2And0 ? mPline[(Base + 1) % mC] : mPline[(Base + 2) % mC]);
        Point2 midpoint = segment.Midpoint;
        // p1 is the apex, the node opposite that side.
        Point2 p1 = equal1And2 ? Node(Base + 2) : (equal2And0 ? Node(Base) : Node(Base + 1));
        // Height from the base midpoint to the apex. Base 6 with height 4 gives an apex angle of
        // 2·atan2(3, 4) ≈ 1.287 rad before R2D.
        double n = midpoint.DistTo(p1);
        // The centroid is two thirds of the way from the apex to the base midpoint.
        return mSD.Set(ShapeId.Form20, (2.0 / 3.0).Along(p1, midpoint), Symm180(segment.Slope - PI / 2.0), n, (2.0 * Atan2(segment.Length / 2.0, n)).R2D());
      }
    }

    private bool IsForm21 {
      get {
        if (!AllStraight)
          return false;
        // Right triangle: the turn stored at Base+2 must be ±π/2.
        double rad = mPline.GetTurnAngle((Base + 2) % mC);
        if (!Abs(rad).EQ(PI / 2.0))
          return false;
        // p1 is two thirds of the way from node Base+1 to node Base+2, and p2 one third of the way
        // from node Base+2 to node Base. The centre takes its X from p2 and its Y from p1.
        Point2 p1 = (2.0 / 3.0).Along(Node(Base + 1), Node(Base + 2));
        Point2 p2 = (1.0 / 3.0).Along(Node(Base + 2), Node(Base));
        double baseLeg = Length(Base + 2);
        double n = Length(Base + 1);
        // Sizes: leg Base+2 and atan2(leg Base+1, leg Base+2); legs 4 and 3 give ≈ 0.6435 rad
        // before R2D.
        return mSD.Set(ShapeId.RightTriangle, Geo.P2(p2.X, p1.Y), Symm180(mPline[(Base + 2) % mC].Slope), baseLeg, (Atan2(n, baseLeg)).R2D());
      }
    }

    private bool IsForm22 {
      get {
        // Six tangent segments alternating straight and arc: three straights joined by arcs.
        if (!(AlternateArcs && NoCorners))
          return false;
        // The equal pair among straights Base, Base+2 and Base+4 picks the base, with the same
        // priority as IsForm20.
        bool equal2And4 = Length(Base + 2).EQ(Length(Base + 4));
        bool equal4And0 = (Length(Base + 4).EQ(Length(Base)));
        bool equal0And2 = (Length(Base).EQ(Length(Base + 2)));
        if (!(equal2And4 | equal4And0 | equal0And2))
          return false;
        double radius = mPline[(Base + 1) % mC].Radius;
        if (!mPline[(Base + 3) % mC].Radius.EQ(radius) || !mPline[(Base + 5) % mC].Radius.EQ(radius))
          return false;
        Segment segment1 = mPline[Base];
        Segment segment2 = mPline[(Base + 2) % mC];
        Segment segment3 = mPline[(Base + 4) % mC];
        // Virtual corners where the extended straights meet: corner1 between Base and Base+2,
        // corner2 between Base+2 and Base+4, corner3 between Base+4 and Base.
        Point2[] intersections1 = segment1.GetIntersections(segment2, true, true, true);
        Point2[] intersections2 = segment2.GetIntersections(segment3, true, true, true);
        Point2[] intersections3 = segment3.GetIntersections(segment1, true, true, true);
        if (intersections1 == null || intersections2 == null || intersections3 == null)
          return false;
        Point2 corner1 = intersections1.First<Point2>();
        Point2 corner2 = intersections2.First<Point2>();
        Point2 corner3 = intersections3.First<Point2>();
        // The base straight and the virtual corner opposite it.
        Segment seg = equal2And4 ? segment1 : (equal4And0 ? segment2 : segment3);
        Point2 midpoint = seg.Midpoint;
        Point2 p1 = equal2And4 ? corner2 : (equal4And0 ? corner3 : corner1);
        double n = midpoint.DistTo(p1);
        // Same centre, angle and sizes as IsForm20, built from the virtual triangle, plus the arc
        // radius.
        return mSD.Set(ShapeId.Form22, (2.0 / 3.0).Along(p1, midpoint), Symm180(seg.Slope - PI / 2.0), n, (2.0 * Atan2(seg.Length / 2.0, n)).R2D(), radius);
      }
    }

    private bool IsForm23 {
      get {
        if (ArcsCount != 1)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        int n1 = firstArc.Item2;
        // The straights on either side of the arc must match.
        if (!Length(n1 + 1).EQ(Length(n1 + 3)))
          return false;
        // Extended, those two straights must meet in exactly one point: the apex that the arc
        // replaces.
        Point2[] intersections = mPline[(n1 + 1) % mC].GetIntersections(mPline[(n1 + 3) % mC], true, true, true);
        if (intersections == null || intersections.Length != 1)
          return false;
        Point2 apex = intersections[0];
        Segment segment = mPline[(n1 + 2) % mC];
        Point2 midpoint = segment.Midpoint;
        double n2 = midpoint.DistTo(apex);
        // Measured as in IsForm20, on base arcIdx+2 and that apex, plus the arc radius.
        return mSD.Set(ShapeId.Form23, (2.0 / 3.0).Along(apex, midpoint), Symm180(segment.Slope - PI / 2.0), n2, (2.0 * Atan2(segment.Length / 2.0, n2)).R2D(), firstArc.Item1.Radius);
      }
    }

    private bool IsForm24 {
      get {
        if (ArcsCount != 1)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        int n1 = firstArc.Item2;
        // The turn stored at arcIdx+3 must be a right angle.
        if (!Abs(mPline.GetTurnAngle((n1 + 3) % mC)).EQ(PI / 2.0))
          return false;
        Point2[] intersections = mPline[(n1 + 1) % mC].GetIntersections(mPline[(n1 + 3) % mC], true, true, true);
        if (intersections == null || intersections.Length != 1)
          return false;
        Point2 apex = intersections[0];
        Point2 p1 = (2.0 / 3.0).Along(Node(n1 + 2), Node(n1 + 3));
        Point2 p2 = (1.0 / 3.0).Along(Node(n1 + 3), apex);
        // One leg runs from node arcIdx+3 to the virtual apex; the other is side arcIdx+2.
        double baseLeg = Node(n1 + 3).DistTo(apex);
        double current = Length(n1 + 2);
        // The centre is built as in IsForm21. Sizes: that leg, atan2 of the other leg over it, and
        // the radius.
        return mSD.Set(ShapeId.Form24, Geo.P2(p2.X, p1.Y), Symm180(mPline[(n1 + 3) % mC].Slope), baseLeg, (Atan2(current, baseLeg)).R2D(), firstArc.Item1.Radius);
      }
    }

    private bool IsForm28 {
      get {
        if (ArcsCount != 2)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        Segment segment = firstArc.Item1;
        int n1 = firstArc.Item2;
        double radius = segment.Radius;
        Segment segment1 = mPline[(n1 + 2) % mC];
        Segment segment2 = mPline[(n1 + 4) % mC];
        // Exactly one of segments n1+2 and n1+4 must be an arc, and that choice decides which
        // layout follows.
        if (!(segment1.IsCurved ^ segment2.IsCurved))
          return false;
        if (segment1.IsCurved) {
          // Arcs n1 and n1+2 must share a radius and a length.
          if (!segment1.Radius.EQ(radius) || !Length(n1).EQ(Length(n1 + 2)))
            return false;
          if (!FormsARectCup(n1 + 3))
            return false;
          double current = Length(n1 + 3);
          if (!current.EQ(Length(n1 + 5)))
            return false;
          if (!AreParallel(Slope(n1 + 1), Slope(n1 + 4)))
            return false;
          ShapeId shapeId = ShapeId.Form51;
          // The centre lies between the start of the first arc and the end of the second.
          Point2 midpoint1 = segment.A.Midpoint(segment1.B);
          double angle = Symm180(Slope(n1 + 1));
          double[] propAry = new double[5];
          propAry[0] = Length(n1 + 4);
          propAry[1] = current;
          propAry[2] = Length(n1 + 1);
          propAry[3] = mPline[(n1 + 4) % mC].Midpoint.DistTo(mPline[(n1 + 1) % mC].Midpoint);
          propAry[4] = radius;
          return mSD.Set(shapeId, midpoint1, angle, propAry);
        }
        // Arcs n1 and n1+4 must share a radius and a length; the rest mirrors the branch above.
        if (!segment2.Radius.EQ(radius) || !Length(n1).EQ(Length(n1 + 4)))
          return false;
        if (!FormsARectCup(n1 + 1))
          return false;
        double length3 = Length(n1 + 1);
        if (!length3.EQ(Length(n1 + 3)))
          return false;
        if (!AreParallel(Slope(n1 + 2), Slope(n1 + 5)))
          return false;
        ShapeId shapeId1 = ShapeId.Form51;
        Point2 midpoint4 = segment.B.Midpoint(segment2.A);
        double method2 = Symm180(Slope(n1 + 5));
        double[] propAry1 = new double[5];
        propAry1[0] = Length(n1 + 2);
        propAry1[1] = length3;
        propAry1[2] = Length(n1 + 5);
        propAry1[3] = mPline[(n1 + 2) % mC].Midpoint.DistTo(mPline[(n1 + 5) % mC].Midpoint);
        propAry1[4] = radius;
        return mSD.Set(shapeId1, midpoint4, method2, propAry1);
      }
    }

    private bool IsForm31 {
      get {
        if (ArcsCount != 2)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        Segment segment1 = firstArc.Item1;
        int arcIdx = firstArc.Item2;
        double radius = segment1.Radius;
        Segment segment2 = mPline[(arcIdx + 4) % mC];
        // The second arc sits four after the first, with the same radius and length.
        if (!segment2.IsCurved || !segment2.Radius.EQ(radius) || !Length(arcIdx).EQ(Length(arcIdx + 4)))
          return false;
        // Cups after each arc, and straights arcIdx+2 and arcIdx+6 parallel.
        if (!FormsARectCup(arcIdx + 1) || !FormsARectCup(arcIdx + 5) || !AreParallel(Slope(arcIdx + 2), Slope(arcIdx + 6)))
          return false;
        double current1 = Length(arcIdx + 2);
        double current2 = Length(arcIdx + 1);
        // Straights arcIdx+2 and +6 must match, and arcIdx+1, +3, +5 and +7 must share another
        // length.
        if (!Length(arcIdx + 6).EQ(current1) || !Length(arcIdx + 3).EQ(current2) || !Length(arcIdx + 5).EQ(current2) || !Length(arcIdx + 7).EQ(current2))
          return false;
        Point2 midpoint1 = segment1.Center.Midpoint(segment2.Center);
        Point2 midpoint2 = mPline[(arcIdx + 2) % mC].Midpoint;
        Point2 midpoint3 = mPline[(arcIdx + 6) % mC].Midpoint;
        // The midpoint of the two arc centres must coincide with the midpoint of straights
        // arcIdx+2 and +6.
        if (!midpoint2.Midpoint(midpoint3).EQ(midpoint1))
          return false;
        // Sizes: straight length, distance between the parallel straights' midpoints, distance
        // between the arc midpoints, radius.
        return mSD.Set(ShapeId.Form31, midpoint1, Symm180(Slope(arcIdx + 2)), current1, midpoint2.DistTo(midpoint3), segment1.Midpoint.DistTo(segment2.Midpoint), radius);
      }
    }

    private bool IsForm29 {
      get {
        return CheckForForm29OrForm37(true);
      }
    }

    private bool IsForm37 {
      get {
        return CheckForForm29OrForm37(false);
      }
    }

    /// <summary>
    /// iForm29 true tests Form29 and false tests Form37. Both are eight segments, six of them arcs,
    /// with two opposite straights at Base and Base+4.
    /// </summary>
    private bool CheckForForm29OrForm37(bool iForm29) {
      if (ArcsCount != 6)
        return false;
      Segment segment1 = mPline[Base];
      Segment segment2 = mPline[(Base + 4) % mC];
      Segment segment3 = mPline[(Base + 2) % mC];
      Segment segment4 = mPline[(Base + 6) % mC];
      double radius1 = mPline[(Base + 1) % mC].Radius;
      if (!Length(Base).EQ(Length(Base + 4)) || !segment1.IsParallelTo(segment2))
        return false;
      // Form29 needs arcs Base+2 and Base+6 turning the same way; Form37 needs them turning
      // opposite ways.
      if (iForm29 && segment3.IsCCW ^ segment4.IsCCW)
        return false;
      if (!iForm29 && !(segment3.IsCCW ^ segment4.IsCCW))
        return false;
      // The four arcs at odd offsets must all share radius1.
      for (int n = 1; n <= 7; n += 2) {
        if (!mPline[(Base + n) % mC].Radius.EQ(radius1))
          return false;
      }
      Point2 midpoint1 = segment1.Midpoint;
      Point2 midpoint2 = segment2.Midpoint;
      double axisAngle = midpoint1.AngleTo(midpoint2);
      // The axis joining the straights' midpoints must be perpendicular to the line between the
      // centres of arcs Base+2 and Base+6.
      if (!ArePerpendicular(axisAngle, segment3.Center.AngleTo(segment4.Center)))
        return false;
      // Sizes: axis length, distance between the midpoints of arcs Base+2 and Base+6, their two
      // radii, then radius1.
      return mSD.Set(iForm29 ? ShapeId.Form29 : ShapeId.Form37, midpoint1.Midpoint(midpoint2), Symm180(axisAngle), midpoint1.DistTo(midpoint2), segment3.Midpoint.DistTo(segment4.Midpoint), segment3.Radius, segment4.Radius, radius1);
    }

    private bool IsForm35 {
      get {
        if (ArcsCount != 1)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        Segment segment1 = firstArc.Item1;
        int arcIdx = firstArc.Item2;
        double radius = segment1.Radius;
        // The code requires sides arcIdx+1 and arcIdx+4 to be 5.0 long and sides arcIdx+2 and
        // arcIdx+3 to be r + 5.0.
        double current1 = radius + 5.0;
        if (!IsQuarterCircle(arcIdx, radius))
          return false;
        if (!Length(arcIdx + 1).EQ(5.0) || !Length(arcIdx + 2).EQ(current1) || ((!Length(arcIdx + 3).EQ(current1))) || !Length(arcIdx + 4).EQ(5.0))
          return false;
        if (!FormsARectCup(arcIdx + 1) || !FormsARectCup(arcIdx + 2))
          return false;
        // Points from GetPointAt(r / (r + 5)) on side arcIdx+2 and GetPointAt(5 / (r + 5)) on side
        // arcIdx+3; for r = 5 both arguments are 0.5.
        Point2 p1 = mPline[(arcIdx + 2) % mC].GetPointAt(radius / current1);
        Point2 p2 = mPline[(arcIdx + 3) % mC].GetPointAt(5.0 / current1);
        Point2 iX;
        // The centre is where line arc.A–p1 crosses line arc.B–p2.
        Geo.LineXLine(segment1.A, p1, segment1.B, p2, out iX);
        // Only the radius is reported as a size.
        return mSD.Set(ShapeId.Form35, iX, Symm180(Slope(arcIdx + 4)), radius);
      }
    }

    private bool IsForm38 {
      get {
        if (!AllCurved)
          return false;
        Segment segment1 = mPline[0];
        Segment segment2 = mPline[1];
        // Orders the two arcs so that segment1 is the longer one.
        if (Length(1) > Length(0))
          BA.Swap(ref segment1, ref segment2);
        // The arcs must turn opposite ways.
        if (!(segment1.IsCCW ^ segment2.IsCCW))
          return false;
        double radius1 = segment1.Radius;
        double radius2 = segment2.Radius;
        // Centre distance minus the short arc's radius plus the long arc's radius: d = 4, r1 = 5
        // and r2 = 3 give 6.
        double n = segment1.Center.DistTo(segment2.Center) - radius2 + radius1;
        return mSD.Set(ShapeId.Form38, segment1.Center, Symm180(segment2.Center.AngleTo(segment1.Center)), n, 2.0 * radius1, radius2);
      }
    }

    private bool IsForm39 {
      get {
        if (!AlternateArcs)
          return false;
        if (!Length(Base).EQ(Length(Base + 2)))
          return false;
        Segment segment1 = mPline[Base];
        Segment segment2 = mPline[(Base + 2) % mC];
        Segment segment3 = mPline[(Base + 1) % mC];
        Segment segment4 = mPline[(Base + 3) % mC];
        // The straights must be equal and not parallel, and the arcs must turn the same way.
        if ((segment3.IsCCW ^ segment4.IsCCW) || AreParallel(segment1.Slope, segment2.Slope))
          return false;
        double radius1 = segment3.Radius;
        double radius2 = segment4.Radius;
        // The larger arc must be a half circle; when the radii are equal, segment4 is the one
        // tested.
        bool firstLarger = radius1 > radius2;
        if (firstLarger && !IsHalfCircle(segment3))
          return false;
        if (!firstLarger && !IsHalfCircle(segment4))
          return false;
        // Extended, the straights meet at the apex.
        Point2[] intersections = segment1.GetIntersections(segment2, true, true, true);
        if (intersections == null)
          return false;
        Point2 apex = intersections.First<Point2>();
        Point2 other = firstLarger ? segment3.Midpoint : segment4.Midpoint;
        // The centre lies halfway from the apex to the larger arc's midpoint. Sizes: that
        // distance, the larger diameter, the smaller radius.
        return mSD.Set(ShapeId.Form39, apex.Midpoint(other), Symm180(apex.AngleTo(other)), apex.DistTo(other), 2.0 * Max(radius1, radius2), Min(radius1, radius2));
      }
    }

    private bool IsForm40 {
      get {
        if (ArcsCount != 4)
          return false;
        Tuple<Segment, int> firstArc = FirstArc;
        Segment segment = firstArc.Item1;
        int arcIdx = firstArc.Item2;
        double radius1 = segment.Radius;
        Segment segment1 = mPline[(arcIdx + 4) % mC];
        Segment segment2 = mPline[(arcIdx + 8) % mC];
        Segment segment3 = mPline[(arcIdx + 12) % mC];
        if (!segment1.IsCurved || !segment2.IsCurved || !segment3.IsCurved)
          return false;
        double radius2 = segment1.Radius;
        double radius3 = segment2.Radius;
        double radius4 = segment3.Radius;
        // Arcs at offsets 0, 4, 8 and 12 from the first, each a quarter circle of its own radius.
        if (!IsQuarterCircle(arcIdx, radius1) || !IsQuarterCircle(arcIdx + 4, radius2) || (!IsQuarterCircle(arcIdx + 8, radius3) || !IsQuarterCircle(arcIdx + 12, radius4)))
          return false;
        // index visits the segment after each arc: arcIdx+1, +5, +9 and +13.
        for (int index = arcIdx + 1; index <= arcIdx + 13; index += 4) {
          // Each group must form a cup, and the segment before its arc (index − 2) must match the
          // one after. Its middle side must also match the next group's. Adding mC keeps index − 2
          // non-negative.
          if (!FormsARectCup(index) || !Length((index - 2 + mC) % mC).EQ(Length(index)) || !Length(index + 1).EQ(Length(index + 5)))
            return false;
        }
        Point2 midpoint1 = mPline[(arcIdx + 2) % mC].Midpoint;
        Point2 midpoint2 = mPline[(arcIdx + 6) % mC].Midpoint;
        Point2 midpoint3 = mPline[(arcIdx + 10) % mC].Midpoint;
        Point2 midpoint4 = mPline[(arcIdx + 14) % mC].Midpoint;
        Point2 midpoint5 = segment.Midpoint;
        Point2 midpoint6 = segment1.Midpoint;
        Point2 midpoint7 = segment2.Midpoint;
        Point2 midpoint8 = segment3.Midpoint;
        // Midpoints of opposite middle sides must cross at one centre.
        Point2 midpoint9 = midpoint1.Midpoint(midpoint3);
        if (!midpoint9.EQ(midpoint2.Midpoint(midpoint4)))
          return false;
        if (!ArePerpendicular(midpoint1.AngleTo(midpoint3), midpoint2.AngleTo(midpoint4)) || !ArePerpendicular(midpoint5.AngleTo(midpoint7), midpoint6.AngleTo(midpoint8)))
          return false;
        // All four radii are reported, since they are not compared with each other.
        return mSD.Set(ShapeId.Form40, midpoint9, Symm180(Slope(arcIdx + 2)), midpoint1.DistTo(midpoint3), Length(arcIdx + 2), radius1, radius2, radius3, radius4);
      }
    }

    /// <summary>
    /// Folds an angle by multiples of π into (−π/2, π/2], give or take 1e-6, for shapes that look
    /// the same after a half turn: 3π/4 becomes −π/4, −π/2 becomes π/2, and π/2 stays.
    /// </summary>
    private static double Symm180(double angle)
{
      while (angle < -PI / 2.0 + 1E-06)
         angle += PI;
      while (angle > PI / 2.0 + 1E-06)
        angle -= PI;
      return angle;
    }

    /// <summary>
    /// Folds by multiples of π/2 into [0, π/2), give or take 1e-6: π/2 becomes 0, and −0.3 becomes
    /// ≈ 1.2708.
    /// </summary>
    private static double Symm90(double angle)
{
      while (angle < -1E-06)
        angle += PI / 2.0;
      while (angle > PI / 2.0 - 1E-06)
        angle -= PI / 2.0;
      return angle;
    }

    /// <summary>
    /// Folds by multiples of π/3 into [0, π/3), give or take 1e-6: 1.5 becomes ≈ 0.4528.
    /// </summary>
    private static double Symm60(double angle)
{
      while (angle < -1E-06)
        angle += PI / 3.0;
      while (angle > PI / 3.0 - 1E-06)
        angle -= PI / 3.0;
      return angle;
    }

    /// <summary>
    /// True only for an even count where every length equals the one two ahead.
    /// </summary>
    private bool AlternateSegsEqual {
      get {
        if (!mAltSegsEqual.HasValue) {
          if (mPline.Count % 2 == 0) {
            mAltSegsEqual = new bool?(true);
            // n stops at mC − 3. With eight segments the pairs 0–2, 1–3 … 5–7 are compared, so all
            // even-index lengths match and all odd-index lengths match.
            for (int n = 0; n < mC - 2; ++n) {
              if (!Length(n).EQ(Length(n + 2))) {
                mAltSegsEqual = new bool?(false);
                break;
              }
            }
          }
          else
            mAltSegsEqual = new bool?(false);
        }
        return mAltSegsEqual.Value;
      }
    }

    private bool AllCurved {
      get {
        if (!mAllCurved.HasValue)
          mAllCurved = new bool?(mPline.Segs.All<Segment>(seg => seg.IsCurved));
        return mAllCurved.Value;
      }
    }

    /// <summary>
    /// AllCurved and AllStraight are cached LINQ All tests over the segments.
    /// </summary>
    private bool AllStraight {
      get {
        if (!mAllStraight.HasValue)
          mAllStraight = new bool?(mPline.Segs.All<Segment>(seg => !seg.IsCurved));
        return mAllStraight.Value;
      }
    }

    /// <summary>
    /// Turn angle per segment index, from GetTurnAngle. Predicates compare these with ±π/2, ±π/3,
    /// ±π/4 or zero.
    /// </summary>
    private double[] Angle {
      get {
        if (mAngle == null) {
          mAngle = new double[mPline.Count];
          for (int index = 0; index < mC; ++index)
            mAngle[index] = mPline.GetTurnAngle(index);
        }
        return mAngle;
      }
    }

    /// <summary>
    /// Index of the longest straight segment, the starting offset for many index layouts; 0 if
    /// there is no straight segment.
    /// </summary>
    private int Base {
      get {
        if (mnBase == -1) {
          mnBase = 0;
          double n1 = 0.0;
          for (int n2 = 0; n2 < mC; ++n2) {
            if (!mPline[n2].IsCurved) {
              double n3 = Length(n2);
              // On a length tie, the segment whose slope has the larger cosine wins, the one
              // heading closer to angle 0. Two sides of 10 with slopes 0 and π keep slope 0.
              if (n3.EQ(n1)) {
                double n4 = Slope(n2);
                double n5 = Slope(mnBase);
                if (Cos(n4) > Cos(n5)) {
                  mnBase = n2;
                  n1 = n3;
                }
              }
              else if (n3 > n1) {
                mnBase = n2;
                n1 = n3;
              }
            }
          }
        }
        return mnBase;
      }
    }

    private double BaseAngle {
      get {
        return Slope(Base);
      }
    }

    /// <summary>
    /// True when every neighbouring pair n, n+1 differs in curvature.
    /// </summary>
    private bool AlternateArcs {
      get {
        if (!mAltArcs.HasValue) {
          mAltArcs = new bool?(true);
          // The closing pair (last, first) is not visited. For an even count, alternation along
          // the visited pairs already makes them differ.
          for (int n = 0;n < mC - 1;++n)
          {
          if (mPline[n].IsCurved == mPline[n + 1].IsCurved)
            this.mAltArcs = new bool?(false);
          }
        }
        return mAltArcs.Value;
      }
    }

    private bool AnglesEqual {
      get {
        if (!mAnglesEqual.HasValue) {
          mAnglesEqual = new bool?(true);
          for (int index = 1; index < mC; ++index) {
            // Each turn is compared with the one before it at a tolerance of 1e-5.
            if (!Angle[index - 1].EQ(Angle[index], 1E-05)) {
              mAnglesEqual = new bool?(false);
              break;
            }
          }
        }
        return mAnglesEqual.Value;
      }
    }

    /// <summary>
    /// The lowest-index arc, together with its index.
    /// </summary>
    private Tuple<Segment, int> FirstArc {
      get {
        for (int index = 0; index < mC; ++index) {
          Segment segment = mPline[index];
          if (segment.IsCurved)
            return Tuple.Create(segment, index);
        }
        // Every caller checks ArcsCount first, so none of them reaches this throw.
        throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Recounted on each call; not cached.
    /// </summary>
    private int ArcsCount {
      get {
        return mPline.Segs.Count(seg => seg.IsCurved);
      }
    }

    /// <summary>
    /// Length of segment n % mC; callers pass offsets such as Base + 7 without wrapping. A negative
    /// n would give a negative index, which is why IsDiajoint and IsForm40 add mC first.
    /// </summary>
    private double Length(int n) {
      if (mLength == null)
        mLength = mPline.Segs.Select(a => a.Length).ToArray<double>();
      return mLength[n % mC];
    }

    private bool LengthsEqual {
      get {
        if (!mLengthsEqual.HasValue) {
          mLengthsEqual = new bool?(true);
          for (int n = 1; n < mC; ++n) {
            if (!Length(n - 1).EQ(Length(n))) {
              mLengthsEqual = new bool?(false);
              break;
            }
          }
        }
        return mLengthsEqual.Value;
      }
    }

    /// <summary>
    /// Start point of segment n % mC.
    /// </summary>
    private Point2 Node(int n) {
      return mPline[n % mC].A;
    }

    /// <summary>
    /// True when every turn is equal and the first is zero, so every join is tangent.
    /// </summary>
    private bool NoCorners {
      get {
        if (AnglesEqual)
          return Angle[0].IsZero();
        return false;
      }
    }

    /// <summary>
    /// Direction from node n to the following node, from SelectPairCircular over mPline.Nodes,
    /// wrapped by % mC.
    /// </summary>
    private double Slope(int n) {
      if (mSlopes == null)
        mSlopes = mPline.Nodes.SelectPairCircular((n1, n2) => n1.AngleTo(n2)).ToArray();
      return mSlopes[n % mC];
    }

    /// <summary>
    /// Zero sine of the difference: the same and opposite directions both count, e.g. 0.3 and 0.3 +
    /// π.
    /// </summary>
    private bool AreParallel(double slope, double slope2) {
      return Sin(slope - slope2).IsZero();
    }

    /// <summary>
    /// Zero cosine of the difference: directions a quarter turn apart either way.
    /// </summary>
    private bool ArePerpendicular(double slope, double slope2) {
      return Cos(slope - slope2).IsZero();
    }

    /// <summary>
    /// The chord's midpoint sits on the centre only when the chord is a diameter.
    /// </summary>
    private bool IsHalfCircle(Segment arc) {
      return arc.A.Midpoint(arc.B).EQ(arc.Center);
    }

    /// <summary>
    /// Arc length equal to πr/2; r = 4 needs ≈ 6.283.
    /// </summary>
    private bool IsQuarterCircle(int idx, double r) {
      return Length(idx).EQ(PI / 2.0 * r);
    }

    /// <summary>
    /// The turns stored at idx+1 and idx+2 must both be ±π/2 and equal: two right-angle turns in
    /// the same sense, a U rather than an S.
    /// </summary>
    private bool FormsARectCup(int idx) {
      double turn = Angle[(idx + 1) % mC];
      return Abs(turn).EQ(PI / 2.0) && turn.EQ(Angle[(idx + 2) % mC]);
    }
  }
}
