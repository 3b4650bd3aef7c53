using System;


namespace Flux.Hula;

/// <summary>
///   A BRep edge
/// </summary>
/// <seealso cref="Hoops.GetEdge" />
public class Edge
{
    /// <summary>
    ///   The edge start point in model space
    /// </summary>
    public Vec3 Start;

    /// <summary>
    ///   The edge end point in model space
    /// </summary>
    public Vec3 End;

    /// <summary>
    ///   A pointer to the 3d nurbs curve for the edge
    /// </summary>
    public nint Curve;

    /// <summary>
    ///   True if the edge has a trim that should be applied to the <see cref="Curve" />
    /// </summary>
    public bool HasTrim;

    /// <summary>
    ///   The lower bound of the edge's bounds
    /// </summary>
    public double T0;

    /// <summary>
    ///   The upper bound of the edge's bounds
    /// </summary>
    public double T1;
}
