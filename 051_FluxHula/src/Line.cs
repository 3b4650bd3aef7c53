namespace Flux.Hula;

/// <summary>
///   A container object for a 3d line
/// </summary>
/// <seealso cref="Hoops.GetLine" />
public class Line
{
    /// <summary>
    ///   Line origin
    /// </summary>
    public Vec3 Org;

    /// <summary>
    ///   Line direction
    /// </summary>
    public Vec3 Dir;

    /// <summary>
    ///   Line parametrization
    /// </summary>
    public HTParametrization Param;
}
