using System;

namespace Flux.Hula;

/// <summary>
///   A container object for a 3d nurbs curve
/// </summary>
/// <seealso cref="Hoops.GetNurbCurve" />
public class NurbCurve
{
    /// <summary>
    ///   Array of knots for this curve
    /// </summary>
    public double[] Knots;

    /// <summary>
    ///   Array of the 3d control points in this curve
    /// </summary>
    public Vec3[] Ctrl;

    /// <summary>
    ///   Array of weights for each of the control points in <see cref="Ctrl" />
    /// </summary>
    public double[] Weights;
}
