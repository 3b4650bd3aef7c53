namespace Flux.Hula;

/// <summary>
///   Structure for a uv domain.  (Used when accessing geometry where a trim curve may exist or
///   there may be other constrained parametrization.  These domains are used to denote the portion
///   of the underlying surface.)
/// </summary>
public struct UVDomain
{
    /// <summary>
    /// U0/V0 are the lower corner of the domain and U1/V1 the upper corner.
    /// </summary>
    public double U0;
    public double V0;

    public double U1;
    public double V1;

    /// <summary>
    /// The argument order is u0, v0, u1, v1, a corner pair, not u0, u1, v0, v1. Swapping arguments
    /// silently transposes the domain.
    /// </summary>
    internal UVDomain(double u0, double v0, double u1, double v1)
    {
        U0 = u0;
        U1 = u1;
        V0 = v0;
        V1 = v1;
    }
}
