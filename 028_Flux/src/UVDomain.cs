namespace Flux
{
  /// <summary>
  /// Rectangular (u, v) range of a surface, always kept with U0 <= U1 and V0 <= V1
  /// </summary>
  public readonly struct UVDomain
  {
    public readonly double U0;
    public readonly double V0;
    public readonly double U1;
    public readonly double V1;

    public UVDomain(double u0, double v0, double u1, double v1)
    {
      // Swapping keeps spans non-negative; e.g. (3, 0, 1, 2) becomes U0 = 1, U1 = 3.
      if (u1 < u0)
        BA.Swap(ref u0, ref u1);
      if (v1 < v0)
        BA.Swap(ref v0, ref v1);
      U0 = u0;
      V0 = v0;
      U1 = u1;
      V1 = v1;
    }
    public Point2 Midpoint => new Point2((U0 + U1) / 2.0, (V0 + V1) / 2.0);
    public double USpan => U1 - U0;
    public double VSpan => V1 - V0;
  }
}
