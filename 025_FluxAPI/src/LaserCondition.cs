namespace Flux.API
{
  // Wraps power supply values that control laser beams for cutting, marking, welding etc.
  public class LaserCondition
  {
    /// <summary>
    /// Wrapped engine condition; equality and hash are by this object.
    /// </summary>
    internal readonly Flux.LaserCondition Q;

    // Indicates the kind of condition.
    public enum EKind { Path, Point, EdgeCtrl }

    internal LaserCondition(Flux.LaserCondition q) => Q = q;
    /// <summary>
    /// Returns null for null so optional condition lookups pass through.
    /// </summary>
    internal static LaserCondition Wrap(Flux.LaserCondition q) => q == null ? null : new LaserCondition(q);

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is LaserCondition q && q.Q.Equals(Q);

    public int Id => Q.Id;
    public string Name => Q.Name;
    public LaserCondition.EKind Kind => (LaserCondition.EKind)Q.Kind;
    public short LaserOp => Q.LaserOp;
    public bool IsMarking => Q.IsMarking;
    /// <summary>
    /// Settings are built over the condition and its owning page on each access.
    /// </summary>
    public LaserConditionSettings Settings => new LaserConditionSettings(new Flux.LaserConditionSettings(Q, Q.Owner));
  }
}
