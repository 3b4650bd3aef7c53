namespace Flux.Hula;

/// <summary>
///   Geometry information for a Torus object
/// </summary>
/// <seealso cref="Hoops.GetTorus" />
public class Torus
{
    /// <summary>
    ///   The Torus's position in 3d space.
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   Uv parametrization for the Torus object
    /// </summary>
    public HUVParametrization Param;

    /// <summary>
    ///   The major radus of the torus
    /// </summary>
    public double RMajor;

    /// <summary>
    ///   The minor radus of the torus
    /// </summary>
    public double RMinor;
}
