namespace Flux.Hula;

/// <summary>
///   Geometry information for a sphere object
/// </summary>
/// <seealso cref="Hoops.GetSphere" />
public class Sphere
{
    /// <summary>
    ///   The sphere's position in 3d space.
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   Uv parametrization for the sphere object
    /// </summary>
    public HUVParametrization Param;

    /// <summary>
    ///   The radus of the sphere
    /// </summary>
    public double Radius;
}
