using System;

namespace Flux.Hula;
/// <summary>
///   Geometry information for an extruded surface object.
/// </summary>
/// <seealso cref="Hoops.GetExtrudedSurface" />
public class ExtrudedSurface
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
    ///   The nurbs curve for this object
    /// </summary>
    public nint Curve;
    /// <summary>
    ///   The direction of extrusion for this surface
    /// </summary>
    public Vec3 Dir;
}
