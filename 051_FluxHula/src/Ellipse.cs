namespace Flux.Hula;

/// <summary>
///   Container object for an analytic 3D ellipse
/// </summary>
/// <seealso cref="Hoops.GetEllipse" />
public class Ellipse
{
    /// <summary>
    ///   Placment of the ellipse in the model
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   Parametrization of the ellipse
    /// </summary>
    public HTParametrization Param;

    /// <summary>
    ///   X radius of the ellipse
    /// </summary>
    public double XRadius;

    /// <summary>
    ///   Y radius of the ellipse
    /// </summary>
    public double YRadius;
}
