using System;

namespace Flux.Hula;

/// <summary>
///   Geometry information for an Ruled Surface object.
/// </summary>
/// <seealso cref="Hoops.GetRuledSurface" />
public class RuledSurface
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
    ///   The nurbs curve for this object's start
    /// </summary>
    public nint Bottom;

    /// <summary>
    ///   The nurbs curve for this object's top
    /// </summary>
    public nint Top;
}
