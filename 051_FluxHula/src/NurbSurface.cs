using System;

namespace Flux.Hula;

/// <summary>
///   A container object for a 3d nurbs surface
/// </summary>
/// <seealso cref="Hoops.GetNurbSurface" />
public class NurbSurface
{
    /// <summary>
    ///   Array of knots along U for this nurbs surface
    /// </summary>
    public double[] UKnots;

    /// <summary>
    ///   Array of knots along V for this nurbs surface
    /// </summary>
    public double[] VKnots;

    /// <summary>
    ///   Number of control points over each row
    /// </summary>
    public int UCtl;

    /// <summary>
    ///   Array of the 3d model space control points for the surface
    /// </summary>
    public Vec3[] Ctrl;

    /// <summary>
    ///   Array of weights for each of the control points in <see cref="Ctrl" />
    /// </summary>
    public double[] Weights;
}
