namespace Flux.Hula;

/// <summary>
///   Container for an analytic representation of a 3D cone
/// </summary>
/// <seealso cref="Hoops.GetCone" />
public class Cone
{
    /// <summary>
    ///   The cone's coordinate system
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   The cone's surface parametrization
    /// </summary>
    public HUVParametrization Param;

    /// <summary>
    ///   The radius of the cone
    /// </summary>
    public double Radius;

    /// <summary>
    ///   The semi-angle of the cone
    /// </summary>
    public double SemiAngle;
}
