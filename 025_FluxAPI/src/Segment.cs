/*
 * A read-only value wrapper around an inner Flux.Segment that converts each point and bound to an
 * API type when it is read.
 */
namespace Flux.API {
  public readonly struct Segment {
    internal readonly Flux.Segment Q;
    internal Segment(Flux.Segment q) => Q = q;
    public override string ToString() => Q.ToString();

    public Point2 A => new Point2(Q.A);
    public Point2 B => new Point2(Q.B);
    public Point2 Center => new Point2(Q.Center);
    public Bound2 Bound => new Bound2(Q.Bound);
    public bool IsCurved => Q.IsCurved;
    public bool IsCircle => Q.IsCircle;
    public bool IsMajorArc => Q.IsMajorArc;
    public bool IsCCW => Q.IsCCW;
    public double Length => Q.Length;

    /// <summary>
    /// Returns null when the inner ToPline returns null, through Pline.Wrap.
    /// </summary>
    public Pline ToPline() => Pline.Wrap(Q.ToPline());
  }
}
