namespace Flux.Hula;

/// <summary>
///   Analytic inforamtion about a 3d cylinder container object
/// </summary>
/// <seealso cref="Hoops.GetCylinder"/>
public class Cylinder
{
    /// <summary>
    ///   The cylinder's coordinate system
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   UV parametrization for the cylinder along U and V
    /// </summary>
    public HUVParametrization Param;

    /// <summary>
    ///   Radius for the cylinder
    /// </summary>
    public double Radius;
}
