/*
 * Exposes a polyline to API callers by holding the inner Flux.Pline in Q and forwarding each
 * member to it. Point, bound, segment and matrix arguments are unwrapped to their Q before the
 * call, and inner results are wrapped again, so most reads and calls hand back a fresh wrapper
 * rather than a stored one. Equality and hashing go through Q, so two wrappers around the same
 * inner polyline compare equal.
 */
using System.Linq;

namespace Flux.API {
  public class Pline {
    internal readonly Flux.Pline Q;
    protected internal Pline(Flux.Pline q) => Q = q;
    /// <summary>
    /// Maps a null inner polyline to a null wrapper, so the methods below return null whenever the
    /// inner call does.
    /// </summary>
    internal static Pline Wrap(Flux.Pline q) => q is null ? default : new Pline(q);

    public double Area => Q.Area;
    public Bound2 Bound => new Bound2(Q.Bound);
    public int Count => Q.Count;
    public bool IsClosed { get => Q.IsClosed; set => Q.IsClosed = value; }
    public bool IsFrozen { get => Q.IsFrozen; set => Q.IsFrozen = value; }
    public bool IsOpen { get => Q.IsOpen; set => Q.IsOpen = value; }
    public bool IsOuter { get => Q.IsOuter; set => Q.IsOuter = value; }
    public Point2 P1 => new Point2(Q.P1);
    public Point2 P2 => new Point2(Q.P2);
    public double Perimeter => Q.Perimeter;
    public EWinding Winding => (EWinding)Q.Winding;

    public Pline() => Q = new Flux.Pline();
    public Pline(IEnumerable<Point2> pts) => Q = new Flux.Pline(pts.Select(a => a.Q));
    public Pline(string str) => Q = new Flux.Pline(str);

    public Pline Add(Point2 pt) => Wrap(Q.Add(pt.Q));
    public Pline Add(Point2 pt, Point2 cen, bool iCCW) => Wrap(Q.Add(pt.Q, cen.Q, iCCW));
    public Pline AddB(Point2 a, Point2 b, double fBulge) => Wrap(Q.AddB(a.Q, b.Q, fBulge));
    /// <summary>
    /// Unlike the other Add overloads, this ignores the inner return value and hands back this same
    /// wrapper, so chained calls keep working on Q.
    /// </summary>
    public Pline Add(Segment seg) { Q.Add(seg.Q); return this; }
    /// <summary>
    /// A null other is passed on as null instead of failing here, so the inner Append decides what
    /// happens.
    /// </summary>
    public Pline Append(Pline other, double minJoiningSegLength = 1e-6) => Wrap(Q.Append(other?.Q, minJoiningSegLength));
    public Pline Cleanup(bool removeCollinear = true, double threshold = 0) => Wrap(Q.Cleanup(removeCollinear, threshold));
    public IEnumerable<Pline> CleanupLoops() => Q.CleanupLoops().Select((Wrap));
    public Pline Clone() => Wrap(Q.Clone());
    public Pline Close() => Wrap(Q.Close());
    public int Contains(Point2 ptInput, double threshold = 0) => Q.Contains(ptInput.Q, threshold);
    public double DistTo(Point2 pt) => Q.DistTo(pt.Q);
    public Pline Freeze() => Wrap(Q.Freeze());
    public int GetClosestSeg(Point2 pt) => Q.GetClosestSeg(pt.Q);
    public bool IdenticalTo(Pline other, bool samePositionAndOrientation, double delta = 0) => Q.IdenticalTo(other?.Q, samePositionAndOrientation, delta);
    public static Pline MakeArc(Point2 start, Point2 cen, Point2 end, bool iCCW) => Wrap(Flux.Pline.MakeArc(start.Q, cen.Q, end.Q, iCCW));
    public static Pline MakeArc(Point2 start, Point2 mid, Point2 end) => Wrap(Flux.Pline.MakeArc(start.Q, mid.Q, end.Q));
    public static Pline MakeCircle(Point2 cen, double radius) => Wrap(Flux.Pline.MakeCircle(cen.Q, radius));
    public static Pline MakeLine(Point2 p1, Point2 p2) => Wrap(Flux.Pline.MakeLine(p1.Q, p2.Q));
    public static Pline MakeRectangle(Bound2 b) => Wrap(Flux.Pline.MakeRectangle(b.Q));
    public Pline Move(double dx, double dy) => Wrap(Q.Move(dx, dy));
    public Pline Reverse() => Wrap(Q.Reverse());
    public Pline Roll(int n) => Wrap(Q.Roll(n));
    public Pline Xform(Matrix2 xfm) => Wrap(Q.Xform(xfm?.Q));
    public Pline Xformed(Matrix3 xfm) => Wrap(Q.Xformed(xfm?.Q));

    public Point2 GetClosest(Point2 pt, out int nSeg) {
      return new Point2(Q.GetClosestPoint(pt.Q, out nSeg));
    }

    public IEnumerable<Point2> Discretize(double error) {
      // The second argument to the inner call is fixed at 0, and each inner point is wrapped
      // lazily as the sequence is enumerated.
      return Q.Discretize(error, 0).Select(a => new Point2(a));
    }

    public Pline DiscretizeP(double error) {
      return Wrap(Q.DiscretizeP(error));
    }

    public IEnumerable<Segment> Segs {
      get {
        return Q.Segs.Select(seg => new Segment(seg));
      }
    }

    public Segment this[int i] => new Segment(Q[i]);

    /// <summary>
    /// Returns all the intersections of the segment and the
    /// pline. For each intersection point, also return the
    /// index of the segment that the intersection was with.
    /// </summary>
    /// <param name="a">Start point of segment</param>
    /// <param name="b">End point of segment</param>
    public List<Tuple<Point2, int>>
    GetIntersections(Point2 a, Point2 b, bool extrapolate) {

      // The inner result is cast to a sequence of inner point and index tuples. Each point is
      // wrapped while its segment index is kept unchanged, and ToList builds the whole list at
      // once.
      return ((IEnumerable<Tuple<Flux.Point2, int>>)Q.GetIntersections(a.Q, b.Q, extrapolate))
        .Select(r=>Tuple.Create(new Point2(r.Item1), r.Item2)).ToList();
    }


    public Tuple<double, Vector2> SimilarTo(Pline other, bool sameAngle,
                                        double delta = 0) {
      // other must be non-null, since other.Q is read directly, unlike IdenticalTo, which passes
      // other?.Q.
      var x = Q.SimilarTo(other.Q, sameAngle, delta);
      // A null inner result stays null. Otherwise Item1 is kept and Item2 is wrapped as a Vector2.
      return x == null? null : Tuple.Create(x.Item1, new Vector2(x.Item2));
    }

    public Profile ToProfile() {
      // Cleanup, EnsureCCW and ToProfile run on the result of Q.Clone() rather than on Q. Cleanup
      // is called with removeCollinear true and a fixed threshold of 0.01.
      var pl = Q.Clone().Cleanup(true, 0.01).EnsureCCW();
      return Profile.Wrap(pl.ToProfile());
    }

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is Pline a && a.Q.Equals(Q);
  }
}
