/*
 * Represents a parameter interval from T0 to T1. T1 below T0 marks a reversed curve, and TSpan is
 * then negative, so 3 to 1 gives -2.
 */
namespace Flux;

public readonly struct TDomain {
  public readonly double T0;
  public readonly double T1;
  public TDomain(double t0, double t1) {
    T0 = t0;
    T1 = t1;
  }
  public bool Reversed => T1 < T0;
  public double TSpan => T1 - T0;

  public TDomain Flipped() => new(T1, T0);
  public override string ToString() => $"T {T0.ToS(3)} to {T1.ToS(3)}";
}
