namespace Flux.Hula;

/// <summary>
///   A container object for a 3D Plane
/// </summary>
/// <seealso cref="Hoops.GetPlane" />
public class Plane
{
    /// <summary>
    ///   Transform of the Plane's [0,0]
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   UV parametrization of the plane
    /// </summary>
    public HUVParametrization Param;
}
