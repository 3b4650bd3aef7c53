using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux;

public struct Segment
{
    [Flags]
    private enum EFlags
    {
        Curved = 1,
        CCW = 2,
        Tagged = 4,
        Monotone = 8,
        Continuation = 16,
        Circle = 32,
        Covered = 64,
        Overlap = 128,
        Dead = 256,
    }

    public readonly Point2 A;
    public readonly Point2 B;
    public readonly Point2 Center;

    private EFlags mFlags;

    public Segment(Point2 a, Point2 b)
    {
        A = a;
        B = b;
        mFlags = EFlags.Monotone;
        Center = Point2.Nil;
    }

    public Segment(Point2 a, Point2 cen, Point2 b, bool ccw)
    {
        A = a;
        B = b;
        Center = cen;
        if (cen.IsNil)
            mFlags = EFlags.Monotone;
        else
            mFlags = EFlags.Curved | (ccw ? EFlags.CCW : 0);
    }

    public Segment(Point2 a, Point2 mid, Point2 b)
    {
        A = a;
        B = b;
        Center = Geo.Get3PCircleCenter(a,mid,b);
        // When the three points give no center and the ends coincide, mid is taken as
        // diametrically opposite A, so the center is their midpoint and the arc is a full CCW
        // circle.
        if (Center.IsNil && a.EQ(b)) // i.e. start and end coincide, so it's a full circle through mid
        {
            Center = a.Midpoint(mid);
            mFlags = EFlags.Curved | EFlags.CCW | EFlags.Circle;
        }
        else if (Center.IsNil) // 3 colinear points (or two identical ones)
            mFlags = EFlags.Monotone;
        else
        {
            mFlags = EFlags.Curved;
            // The side mid lies on relative to A->B decides direction; -1 means CCW, and 0 means
            // collinear, which falls back to a straight segment.
            int cca = mid.ExactLeftOf(a,b);
            if (cca == -1)
                mFlags |= EFlags.CCW;
            else if (cca == 0)
            {
                mFlags &= ~EFlags.Curved;
                Center = Point2.Nil;
            }
        }
    }

    /// --------------  (METHODS)  ---------------------

    /// <summary>
    /// Returns the distance from the passed point to the nearest part of the segment.
    /// </summary>
    /// <param name="pt"></param>
    /// <param name="extrapolate">Indicates whether to extrapolate the segment beyond the nominal line segment - default FALSE.</param>
    public readonly double DistTo(Point2 pt, bool extrapolate = false)
    {
        if (extrapolate)
            if (!IsCurved)
                return pt.DistToLine(A,B);
            else
                return pt.DistToCircle(Center,Radius);
            
        return pt.DistTo(GetClosestPoint(pt));
    }

    /// <summary>
    /// Returns the squared distance from the passed point to the nearest part of the segment.
    /// </summary>
    /// <param name="pt"></param>
    /// <param name="extrapolate">Indicates whether to extrapolate the segment beyond the nominal line segment - default FALSE.</param>
    public double DistToSq(Point2 pt, bool extrapolate = false)
    {
        if (extrapolate)
            if (IsCurved)
            {
                var d = pt.DistTo(Center)-Radius;
                return d*d;
            }
            else
                return pt.DistToLineSq(A,B);

        return pt.DistToSq(GetClosestPoint(pt));
    }

    /// <summary>
    /// Returns true if this Segment's endpoints match the passed one,
    /// and if their 'deviation from the straight' are similar.
    /// Stored lie-point data, slope, etc, are not checked.
    /// </summary>
    public bool EQ(Segment other, double fudge = 1.0e-6) => A.EQ(other.A) && B.EQ(other.B) && SimilarTo(ref other,fudge);

    public bool IsCloseTo(Point2 pt, double dist)
    {
        // QUICK CHECK: First see if the point is too far away
        // from the nearest X or Y coord to the segment... if so,
        // it can't be close. This will save a lot of time when
        // looking for the segment that's nearest to a point.

        if (IsCurved)
        {
            // For an arc the quick check compares the point's distance from the center with the
            // radius, so only points near the full circle go on to the exact test.
            var distPtToCen = Math.Abs(Center.DistTo(A)-Center.DistTo(pt));
            if (distPtToCen > dist)
                return false;
        }
        else
        {
            var minX = Math.Min(A.X,B.X);
            if (pt.X < minX-dist)
                return false;
            var maxX = Math.Max(A.X,B.X);
            if (pt.X > maxX+dist)
                return false;
            var minY = Math.Min(A.Y,B.Y);
            if (pt.Y < minY-dist)
                return false;
            var maxY = Math.Max(A.Y,B.Y);
            if (pt.Y > maxY+dist)
                return false;
        }

        return DistTo(pt) <= dist;
    }

    public bool IsExtensionOf(Segment other)
    {
        if (IsParallelTo(other))
            if (!IsCurved)
                return other.A.DistToLine(A,B).IsZero(); // i.e. it lies ON our line
            else
                return Radius.EQ(other.Radius);
        return false;
    }


    public bool IsParallelTo(Segment other)
    {
        if (IsCurved != other.IsCurved)
            return false;
        if (IsCurved)
            return Center.EQ(other.Center);
        var diff = Math.Abs(Slope-other.Slope);
        // Opposite directions count as parallel, so a difference of pi is accepted.
        return diff.IsZero() || diff.EQ(Math.PI);
    }

    public bool IsPerpendicularTo(Segment other)
    {
        if (IsCurved || other.IsCurved)
            return false;
        return Math.Cos(Slope-other.Slope).IsZero();
    }

    public Point2 GetHRayIntersection(Point2 pt)
    {
        // Any second point to the right defines the horizontal ray; hits left of pt by more than
        // 1e-6 are rejected.
        Point2 vpt = pt.MoveX(100.0);
        if (IsCurved)
        {
            if (!Geo.CircleXLine(Center,Radius,pt,vpt,out var ipts))
                return Point2.Nil;

            var bBound = ExactBound;
            foreach (var ipt in ipts!)
                if (bBound.Contains(ipt) && ipt.X >= pt.X-1.0e-6)
                    return ipt;

            return Point2.Nil;
        }
        if (!Geo.LineXLine(A,B,pt,vpt,out var ipt2) || ipt2!.X < pt.X-1.0e-6 || !ExactBound.Contains(ipt2))
            return Point2.Nil;
        return ipt2;
    }

    public readonly Point2 GetClosestPoint(Point2 pt)
    {
        if (!IsCurved)
            return pt.SnapToLineSeg(A,B);

        // The lie is clamped to 0..1, so points off the arc snap to its nearest end.
        var lie0 = GetLie(pt).Clamp();
        return GetPointAt(lie0);
    }

    /// <summary>
    /// Split a Segment into monotone sub-parts, i.e. segments that
    /// behave like lines, even when they're curvy (if the segment is
    /// curved, all subsegments will have Monotone set to true).
    /// The original segment must have a valid center.
    /// </summary>
    public IEnumerable<Segment> GetMonotones()
    {
        if (this.IsMonotone)
            yield return this;
        else
        {
            var lies = this.GetInteriorQuadrantLies();
            if (lies.Length > 0)
            {
                var a0 = A;
                for (int i = 0; i < lies.Length; i++)
                {
                    var a1 = GetPointAt(lies[i]);
                    // Every piece after the first is marked as a continuation so the pieces can be
                    // recognised as one original arc.
                    yield return new Segment(a0,Center,a1,IsCCW) { IsMonotone = true, IsContinuation = i > 0 };
                    a0 = a1;
                }
                yield return new Segment(a0,Center,B,IsCCW) { IsMonotone = true, IsContinuation = true };
            }
            else
            {
                // No quadrant crossing inside the arc, so it already is monotone; the flag is set
                // on this value before yielding it.
                mFlags |= EFlags.Monotone;
                yield return this;
            }
        }
    }

    public readonly double GetLie(Point2 pt)
    {
        if (IsCurved) // its an arc segment
        {
            GetStartAndEndAngles(out double ang1, out double ang2);
            var ang0 = Center.AngleTo(pt); // value is in range -pi to pi
            // Clockwise:   ang2 should be less than ang1, ang0 should be between them.
            // CounterCW:   ang2 should be greater than ang1, ang0 should be between them.
            if (IsCCW)
            {
                // For a CCW arc ang0 is first lifted above ang1, then dropped by a full turn if it
                // lies past the point opposite the arc's middle, so points outside the arc map to
                // the nearer end (lie below 0 or above 1) rather than wrapping.
                var ang1X = (ang1+ang2)/2+Math.PI;
                if (ang0 < ang1)
                    ang0 += Geo.TwoPI;
                if (ang0 > ang1X)
                    ang0 -= Geo.TwoPI; // Can't be less than start
            }
            else
            {
                // Mirror of the CCW case: ang0 is pushed below ang1, then raised by a full turn if
                // it falls beyond the point opposite the arc's middle.
                var ang1X = (ang1+ang2)/2-Math.PI;
                if (ang0 > ang1) // (ang1 goes cw, so will ang0)
                    ang0 -= Geo.TwoPI;
                if (ang0 < ang1X) // ang0 can't go < ang1
                    ang0 += Geo.TwoPI;
            }
            // Lie is the fraction of the sweep from A; for a CCW quarter arc from 0 to pi/2, a
            // point at pi/4 gives 0.5.
            return (ang0-ang1)/(ang2-ang1);
        }
        // Otherwise, it's a regular straight segment
        return pt.LieOn(A,B);
    }

    public Segment Offset(double dist)
    {
        if (IsCurved)
        {
            var ccw = IsCCW;
            if (ccw)
                dist = -dist;
            // Offsetting outward grows a CW arc and shrinks a CCW one; if the radius goes negative
            // the arc passes through the center and its direction flips.
            var radX = Radius+dist;
            if (radX < 0.0)
                ccw = !ccw;
            var s = new Segment(
                Center.RadialMove(radX,Center.AngleTo(A)),
                Center,
                Center.RadialMove(radX,Center.AngleTo(B)),
                ccw);
            // The endpoint constructor cannot detect a full circle, so the flag is set by hand.
            s.SetCircle(IsCircle); // Special case... copy the 'IsCircle' state manually.
            return s;
        }
        // A positive distance moves a line to its left, at 90 degrees counterclockwise of its
        // slope.
        var slope1 = Slope+(Math.PI/2.0);
        return new Segment(A.RadialMove(dist,slope1),B.RadialMove(dist,slope1));
    }

    public readonly Point2 GetPointAt(double lie)
    {
        if (IsCurved)
        {
            GetStartAndEndAngles(out double ang1, out double ang2);
            return Center.RadialMove(Radius,lie.Along(ang1,ang2));
        }
        return Point2.Along(A,B,lie);
    }

    /// <summary>
    /// This function returns the 'direction' of the segment at the point given by the passed lie.
    /// (Normally this would be 0, 0.5, or 1.0, so the function would return the 'direction' of
    /// the start or end or midpoint of the segment).
    /// The returned value is in the range -Pi to Pi (radians).
    /// </summary>
    /// <param name="lie">Lie to test for </param>
    public readonly double GetSlopeAt(double lie)
    {
        if (IsCurved)
        {
            GetStartAndEndAngles(out double ang1, out double ang2);
            // The tangent direction is the radial angle turned a quarter turn forward in the
            // direction of travel.
            var ang = ang1*(1.0-lie)+(ang2*lie);
            if (IsCCW)
                ang += Geo.HalfPI;
            else
                ang -= Geo.HalfPI;
            return ang.NormalizeAngle();
        }
        return A.AngleTo(B);
    }

    /// <summary>
    /// Returns a segment from B to A (i.e. this reversed).
    /// </summary>
    public Segment Reversed()
    {
        if (IsCurved)
        {
            var s = new Segment(B,Center,A,!IsCCW);
            s.SetCircle(IsCircle); // The circle flag is not derived from the ends, so copy it.
            return s;
        }
        return new Segment(B,A);
    }

    public Segment Rotated(double sin, double cos)
    {
        var a = A.Rotate(sin,cos);
        var b = B.Rotate(sin,cos);
        if (IsCurved)
        {
            var s = new Segment(a,Center.Rotate(sin,cos),b,IsCCW);
            if (IsCircle)
                s.SetCircle(true); // Special handling, we must manually copy this flag state.
            return s;
        }
        return new Segment(a,b);
    }

    [SuppressMessage("ReSharper","CheckNamespace")]
    public int RunsAlong(Segment s2)
    {
        if (IsCurved != s2.IsCurved)
            return -1;
        if (IsCurved)
        {
            if (Center.EQ(s2.Center) && Radius.EQ(s2.Radius))
            {
                // Both ends are clamped onto s2; a result of 1 means this runs the same way as s2,
                // 0 the opposite way, -1 no shared span.
                var t0 = s2.GetLie(A).Clamp();
                var t1 = s2.GetLie(B).Clamp();
                // If you are SO TINY that your span fits inside s2, then ignore...
                if (Math.Abs(t0-t1)*s2.Length < 0.1)
                    return -1;
                return t0 < t1 ? 1 : 0;
            }
            return -1;
        }
        if (A.DistToLine(s2.A,s2.B).IsZero() && B.DistToLine(s2.A,s2.B).IsZero())
        {
            var t0 = s2.GetLie(A).Clamp();
            var t1 = s2.GetLie(B).Clamp();
            if (Math.Abs(t0-t1)*s2.Length < 0.1)
                return -1;
            return t0 < t1 ? 1 : 0;
        }
        return -1;
    }

    [SuppressMessage("ReSharper","MergeIntoPattern")]
    public bool SimilarTo(ref Segment other,double fudge)
    {
        if (IsCurved)
        {
            if (!other.IsCurved)
                return false;
            // A circle has no meaningful start or end, so direction is not compared.
            if (!IsCircle && IsCCW != other.IsCCW)
                return false;
            if (!Radius.EQ(other.Radius,fudge))
                return false;
            // Full circles get a looser length tolerance, six times the passed fudge.
            if (IsCircle) fudge *= 6.0;
        }
        else
        {
            if (other.IsCurved)
                return false;
        }
        return Length.EQ(other.Length,fudge);
    }

    /// <summary>
    /// Split this segment at a lie, returning a list of segments.
    /// </summary>
    /// <param name="lie"></param>
    public IEnumerable<Segment> Split(double lie)
    {
        // A lie within 1e-6 of either end, or outside 0..1, returns the segment unsplit.
        if (!lie.Between(1.0e-6,1.0-1.0e-6))
        {
            yield return this;
            yield break;
        }
        var mid = GetPointAt(lie);
        if (IsCurved)
        {
            var ccw = IsCCW;
            yield return new Segment(A,Center,mid,ccw);
            yield return new Segment(mid,Center,B,ccw);
        }
        else
        {
            yield return new Segment(A,mid);
            yield return new Segment(mid,B);
        }
    }

    public void ToBeziers(List<Point2> pts)
    {
        if (!IsCurved)
        {
            pts.Add(A);
            pts.Add(GetPointAt(0.33));
            pts.Add(GetPointAt(0.67));
            pts.Add(B);
            return;
        }
        const double PIOVER2 = Geo.HalfPI;
        var span = AngularSpan;
        // One Bézier per quarter turn or less; the 1e-3 slack stops an exact quarter arc from
        // being split in two. A half circle gives n = 2.
        int n = Math.Max(1,(int)Math.Ceiling((span-1.0e-3)/PIOVER2));
        var a = span/(2*n);
        // Standard cubic handle length for an arc of half-angle a: (4/3)*(1-cos a)/sin a times the
        // radius; for a quarter arc a = pi/4 and t is about 0.552*R.
        var t = (4.0/3.0)*(1-Math.Cos(a))/Math.Sin(a)*Radius;
        var p0 = A;
        var s0 = GetSlopeAt(0);
        for (int i = 0; i < n; i++)
        {
            // Each pass shifts the previous end into p3/s3 and computes the new end, so
            // consecutive curves share their joining point.
            var lie = (double)(i+1)/n;
            var p3 = p0;
            p0 = GetPointAt(lie);
            var s3 = s0;
            s0 = GetSlopeAt(lie);
            pts.Add(p3);
            pts.Add(p3.RadialMove(t,s3));
            // The end handle points back along the tangent, hence the negative distance.
            pts.Add(p0.RadialMove(-t,s0));
            pts.Add(p0);
        }
    }

    public Segment Translated(Vector2 vec)
    {
        if (IsCurved)
        {
            var s = new Segment(A+vec,Center+vec,B+vec,IsCCW);
            if (IsCircle)
                s.SetCircle(true); // Special handling, must manually copy flag states...
            return s;
        }
        return new Segment(A+vec,B+vec);
    }

    public Segment Translated(double dx, double dy) => Translated(new Vector2(dx,dy));

    /// ----------  (PROPERTIES)  ----------------------

    public readonly double AngularSpan
    {
        get {
            // A full circle sweeps a whole turn even though its start and end angles coincide.
            if (IsCircle) return Geo.TwoPI;
            GetStartAndEndAngles(out double ang1,out double ang2);
            return Math.Abs(ang2-ang1);
        }
    }

    public Bound2d ExactBound
    {
        get {
            const double PIOVER2 = Geo.HalfPI;
            // A straight or monotone piece reaches its extremes only at its ends.
            if (!IsCurved || IsMonotone)
                return new Bound2d(A,B);
            var radius = Radius;
            if (IsCircle)
                return new Bound2d {XMin = Center.X-radius,YMin = Center.Y-radius,XMax = Center.X+radius,YMax = Center.Y+radius};
            var bBound = new Bound2d(A,B);
            GetStartAndEndAngles(out double a0,out double a1);
            if (IsCCW)
            {
                // Cardinal directions are multiples of pi/2; every one swept by the arc adds an
                // extreme point, and card&3 maps negative or wrapped counts onto 0..3.
                var minCard = (int)Math.Ceiling(a0/PIOVER2);
                var maxCard = (int)Math.Floor(a1/PIOVER2);
                for (int card = minCard; card <= maxCard; card++)
                    bBound.Union(Center.CardinalMove(radius,card&3));
            }
            else
            {
                // For a CW arc a1 < a0, so the cardinal steps are walked downwards.
                var maxCard = (int)Math.Floor(a0/PIOVER2);
                var minCard = (int)Math.Ceiling(a1/PIOVER2);
                for (int card = maxCard; card >= minCard; card--)
                    bBound.Union(Center.CardinalMove(radius,card&3));
            }
            return bBound;
        }
    }

    public Bound2 Bound { get {
        var bd = ExactBound;
        return new Bound2(bd.XMin,bd.YMin,bd.XMax,bd.YMax);
    } }

    public readonly bool Horizontal => A.Y.EQ(B.Y) && (mFlags & EFlags.Curved) == 0;

    public readonly bool Orthogonal => Horizontal || Vertical;

    public readonly bool IsCurved => (mFlags & EFlags.Curved) != 0;

    public readonly bool IsCircle => (mFlags & EFlags.Circle) != 0;

    public void SetCircle(bool value)
    {
        if (value)
            mFlags |= EFlags.Circle;
        else
            mFlags &= ~EFlags.Circle;
    }

    public readonly bool IsCCW => (mFlags & EFlags.CCW) != 0;

    /// <summary>
    /// The constant is slightly above pi, so an exact half circle does not count as major.
    /// </summary>
    public readonly bool IsMajorArc => AngularSpan > 3.1415936535897932; // technically, >= pi

    public bool IsMonotone
    {
        get => (mFlags & EFlags.Monotone) != 0;
        set {
            if (value)
                mFlags |= EFlags.Monotone;
            else
                mFlags &= ~EFlags.Monotone;
        }
    }

    public bool IsContinuation
    {
        get => (mFlags & EFlags.Continuation) != 0;
        set {
            if (value)
                mFlags |= EFlags.Continuation;
            else
                mFlags &= ~EFlags.Continuation;
        }
    }

    public bool IsDead
    {
        get => (mFlags & EFlags.Dead) != 0;
        set {
            if (value)
                mFlags |= EFlags.Dead;
            else
                mFlags &= ~EFlags.Dead;
        }
    }

    public bool IsTagged
    {
        get => (mFlags & EFlags.Tagged) != 0;
        set {
            if (value)
                mFlags |= EFlags.Tagged;
            else
                mFlags &= ~EFlags.Tagged;
        }
    }

    public bool IsOverlap
    {
        get => (mFlags & EFlags.Overlap) != 0;
        set {
            if (value)
                mFlags |= EFlags.Overlap;
            else
                mFlags &= ~EFlags.Overlap;
        }
    }

    public bool IsCovered
    {
        get => (mFlags & EFlags.Covered) != 0;
        set {
            if (value)
                mFlags |= EFlags.Covered;
            else
                mFlags &= ~EFlags.Covered;
        }
    }

    public double Slope => GetSlopeAt(0.5);

    public double Length { get {
        if (IsCurved)
        {
            return AngularSpan*Radius;
        }
        return A.DistTo(B);
    } }

    public readonly Point2 Midpoint => GetPointAt(0.5);

    /// <summary>
    /// The radius is measured to A, so it assumes B lies on the same circle.
    /// </summary>
    public readonly double Radius => Center.DistTo(A);

    public readonly bool Vertical => A.X.EQ(B.X) && (mFlags & EFlags.Curved) == 0;

    /// ----------  (OPERATORS)  ----------------

    public static Segment operator *(Segment seg, Matrix3 xfm)
    {
        if (seg.IsCurved)
        {
            var s = new Segment((Point2)(seg.A*xfm),(Point2)(seg.Midpoint*xfm),(Point2)(seg.B*xfm));
            // The three-point constructor recomputes center, direction and circle flags from the
            // transformed points, so only the marking flags are copied.
            s.mFlags |= seg.mFlags&(EFlags.Tagged|EFlags.Continuation|EFlags.Covered|EFlags.Overlap); // The new segment has its own center / circle flags.
            return s;
        }
        return new Segment((Point2)(seg.A*xfm),(Point2)(seg.B*xfm)) { mFlags = seg.mFlags };
    }

    public static Segment operator -(Segment seg)
    {
        if (seg.IsCurved)
        {
            // Negation reverses direction, so the CCW bit is flipped while the other flags are
            // kept.
            var ef = seg.mFlags^EFlags.CCW;
            return new Segment(seg.B,seg.Center,seg.A,!seg.IsCCW) { mFlags = ef };
        }
        return new Segment(seg.B,seg.A) { mFlags = seg.mFlags };
    }

    public unsafe double[] GetInteriorQuadrantLies()
    {
        var nLies = 0;
        // The edge tolerance is 1e-6 in length, turned into a lie by dividing by the arc length.
        var lieFudge = 1.0e-6/Length;
        var lies = stackalloc double[4];
        GetStartAndEndAngles(out double a1,out double a2);
        var dif = a2-a1;
        // Checks the four axis angles -pi/2, 0, pi/2 and pi, each shifted by a full turn onto the
        // arc's side of a1.
        for (int qn = -1; qn < 3; qn++)
        {
            var axisAngle = qn*Math.PI/2.0;
            if (IsCCW)
            {
                if (axisAngle < a1) axisAngle += Geo.TwoPI;
            }
            else
            {
                if (axisAngle > a1) axisAngle -= Geo.TwoPI;
            }
            var lie = (axisAngle-a1)/dif;
            if (lie > lieFudge && lie < 1.0-lieFudge)
                lies[nLies++] = lie;
        }
        // An arc that crosses no axis inside returns the shared empty array.
        if (nLies == 0)
            return BA.NoDoubles;
        // At most four entries, so a simple exchange sort is enough.
        for (int i = 1; i < nLies; i++) // Inefficient but they're ALMOST in order anyway!
        {
            for (int j = 0; j < i; j++)
            {
                if (lies[j] > lies[i])
                {
                    var dtmp = lies[j];
                    lies[j] = lies[i];
                    lies[i] = dtmp;
                }
            }
        }
        var pts = new double[nLies];
        for (int i = 0; i < nLies; i++)
            pts[i] = lies[i];
        return pts;
    }

    public void GetIntersections(Point2 a0, Point2 a1, List<Point2> outpts, bool iExtrapolateLine, bool iExtrapolateCurrent = false)
    {
        Point2[]? ipts = null;
        if (IsCurved)
            Geo.CircleXLine(Center,Radius,a0,a1,out ipts);
        else if (Geo.LineXLine(A,B,a0,a1,out var ipt))
            ipts = new[] { ipt! };
        if (ipts == null)
            return;
        // Check the results... pre-emptively, we don't waste time checking 'ipts' when ipts is null.
        if (!iExtrapolateCurrent)
        {
            // The tolerance is negative, so it widens the accepted range by 1e-6 in length beyond
            // each end.
            var t0 = (-1.0e-6)/Length;
            for (int i = ipts.Length-1; i >= 0; i--)
                if (!GetLie(ipts[i]).Between(t0,1.0-t0))
                    ipts = ipts.RemoveAt(i);
        }
        if (!iExtrapolateLine && ipts != null && ipts.Length != 0)
        {
            var t0 = (-1.0e-6)/a0.DistTo(a1);
            for (var i = ipts.Length-1; i >= 0; i--)
                if (!ipts[i].LieOn(a0,a1).Between(t0,1.0-t0))
                    ipts = ipts.RemoveAt(i);
        }
        if (ipts != null && ipts.Length != 0)
            outpts.AddRange(ipts);
    }

    public Point2[]? GetIntersections(Segment other, bool iIncludeEnds, bool iExtrapolateCurrent = false, bool iExtrapolateOther = false)
    {
        Point2[]? ipts;
        const double EDGE_FUDGE = 1.0e-6;
        if (IsCurved)
        {
            if (!other.IsCurved)
                return other.GetIntersections(this,iIncludeEnds,iExtrapolateOther,iExtrapolateCurrent);
            Geo.CircleXCircle(Center,Radius,other.Center,other.Radius,out ipts);
        }
        else if (other.IsCurved)
            Geo.CircleXLine(other.Center,other.Radius,A,B,out ipts);
        else if (Geo.LineXLine(A,B,other.A,other.B,out var ipt))
            ipts = new [] { ipt! };
        else
            ipts = null;
        if (ipts == null)
            return null;
        // Check the results for this segment. Not needed if both segments extrapolate, btw.
        if (iExtrapolateCurrent & iExtrapolateOther)
            return ipts;
        if (!iExtrapolateCurrent)
        {
            var fudge = EDGE_FUDGE/Length;
            // A negative fudge widens the range to take in the ends; a positive one excludes hits
            // within 1e-6 of them.
            if (iIncludeEnds)
                fudge = -fudge;
            for (int i = ipts.Length-1; i >= 0; i--)
                if (!GetLie(ipts[i]).Between(fudge,1.0-fudge))
                    ipts = ipts.RemoveAt(i);
        }
        // Check results for the other segment
        if (!iExtrapolateOther && ipts != null && ipts.Length != 0)
        {
            var fudge = EDGE_FUDGE/other.Length;
            if (iIncludeEnds)
                fudge = -fudge;
            for (var i = ipts.Length-1; i >= 0; i--)
                if (!other.GetLie(ipts[i]).Between(fudge,1.0-fudge))
                    ipts = ipts.RemoveAt(i);
        }
        return ipts;
    }

    private readonly void GetStartAndEndAngles(out double a1, out double a2)
    {
        // Angles from the center are in -pi..pi; a2 is shifted by a full turn so that a2 > a1 for
        // CCW and a2 < a1 for CW, and the sweep a2-a1 is then signed by direction.
        a1 = Center.AngleTo(A);
        a2 = Center.AngleTo(B);
        // If it is counterclockwise, then a2 should be greater than a1 and vice-versa
        if (IsCCW)
        {
            // A full circle has A equal to B, so both angles match and the sweep must be forced to
            // a whole turn.
            if (IsCircle)
                a2 = a1+Geo.TwoPI;
            else if (a2 < a1)
                a2 += Geo.TwoPI;
        }
        else
        {
            if (IsCircle)
                a2 = a1-Geo.TwoPI;
            else if (a2 > a1)
                a2 -= Geo.TwoPI;
        }
    }

    public double[]? GetTrimLies(double lie, IEnumerable<Pline>? knife)
    {
        if (knife==null)
            return null;
        var ipts = new List<double>();
        var bound = Bound;
        // The bound is inflated so knives touching the segment at an edge are not skipped.
        bound = bound.InflatedL(0.001);
        foreach (var pline in knife)
        {
            var pbound = pline.Bound;
            if (!pbound.Intersects(bound))
                continue;
            foreach (var seg in pline.Segs)
            {
                var xpts = GetIntersections(seg,true);
                if (xpts!=null)
                    ipts.AddRange(xpts.Select(GetLie));
            }
        }
        ipts.Sort();
        for (int i = ipts.Count-1; i >= 1; i--) // Remove consecutive duplicates
            if (ipts[i].EQ(ipts[i-1]))
                ipts.RemoveAt(i);
        // One cut on a full circle cannot bound a piece, so it is treated as no cut.
        if (IsCircle && ipts.Count == 1)
            ipts.Clear();
        // No cuts means the whole segment is the single trim piece.
        if (ipts.Count==0)
            ipts.AddM(0.0, 1.0); // Add in the start and end points for max 1 trim component per segment
        if (!IsCircle)
        {
            if (ipts.First() != 0.0)
                ipts.Insert(0,0.0); // Add in the start and end points for max 1 trim component per segment
            if (ipts.Last() != 1.0)
                ipts.Add(1.0); // Add in the start and end points for max 1 trim component per segment
        }
        // Returns the pair of neighbouring cut lies that brackets the given lie.
        for (int i = ipts.Count-1; i >= 1; i--)
            if (lie.Between(ipts[i-1],ipts[i]))
                return new[] { ipts[i-1],ipts[i] };

        // On a circle a lie outside every interval lies in the piece that wraps from the last cut
        // back past the start to the first.
        if (IsCircle && ipts.Count >= 2) // Gotta wrap around now, I'm afraid.
            return new double[]
            {
                ipts.Final(), ipts[0]
            };

        return null;
    }

    /// <summary>
    /// Convert a Segment into a two-point Pline.
    /// </summary>
    public Pline ToPline()
    {
        if (IsCircle)
            return Pline.MakeCircle(Center,Radius);
        var pln = new Pline();
        if (IsCurved)
            pln.Add(A,Center,IsCCW);
        else
            pln.Add(A);
        pln.Add(B);
        return pln;
    }


    public readonly Segment Xformed(Matrix2 m)
    {
        // A mirroring matrix reverses the turning direction, so CCW is flipped with it.
        var s = IsCurved ? new Segment(A*m,Center*m,B*m,IsCCW ^ m.IsMirror) : new Segment(A*m,B*m);
        s.mFlags |= mFlags&(EFlags.Tagged|EFlags.Continuation|EFlags.Circle|EFlags.Covered|EFlags.Overlap);
        return s;
    }

    public override string ToString()
    {
        var s = ToPline().ToString();
        // Continuations are shown with a leading plus and tagged segments with a trailing star.
        if ((mFlags&EFlags.Continuation) != 0)
            s = "+"+s;
        if ((mFlags&EFlags.Tagged)!=0)
            s += "*";
        return s;
    }
}
