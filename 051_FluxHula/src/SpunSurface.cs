using System;

namespace Flux.Hula;

/// <summary>
///   Geometry information for an spun surface object.
/// </summary>
/// <seealso cref="Hoops.GetSpunSurface" />
public class SpunSurface
{
    /// <summary>
    ///   The coordinate frame of this object
    /// </summary>
    public Transform Xfm;

    /// <summary>
    ///   The surface parametrization of this object
    /// </summary>
    public HUVParametrization Param;

    /// <summary>
    ///   the origin of the revolution
    /// </summary>
    public Vec3 Org;

    /// <summary>
    ///   The direction of revolution
    /// </summary>
    public Vec3 Dir;

    /// <summary>
    ///   The nurbs curve for this object
    /// </summary>
    public nint Curve;
}
