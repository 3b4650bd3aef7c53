namespace Flux.Hula;

/// <summary>
///   A container object representing a 3D circle
/// </summary>
/// <seealso cref="Hoops.GetCircle" />
public class Circle
{
    /// <summary>
    ///   The 3D coordinate system of the circle (x/y plane is the circle plane)
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   The curve parametrization of the circle
    /// </summary>
    public HTParametrization Param;

    /// <summary>
    ///   The radius of the circle
    /// </summary>
    public double Radius;
}
