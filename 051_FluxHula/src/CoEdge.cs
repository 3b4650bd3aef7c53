using System;

namespace Flux.Hula;

/// <summary>
///   A BRep coedge
/// </summary>
/// <seealso cref="Hoops.GetCoEdge"/>
/// <seealso cref="Flux.Hula.Loop" />
public class CoEdge
{
    /// <summary>
    ///   The face parametrization orientation of the underlying base edge for
    ///   an edge in relation to a loop. (The underlying edge's orientation could have a different orientation.)
    /// </summary>
    /// <seealso cref="Edge" />
    /// <seealso cref="Orientation" />
    public byte OrientationUV;

    /// <summary>
    ///   The edge parametrization orientation of the underlying base edge for
    ///   an edge in relation to a loop. (The underlying edge's orientation could have a different orientation.)
    /// </summary>
    /// <seealso cref="Edge" />
    /// <seealso cref="OrientationUV" />
    public byte Orientation;

    /// <summary>
    ///   A pointer to the HOOPS 3DGM CoEdge. May be used for future HOOPS 3DGM API levels.
    /// </summary>
    public nint This;

    /// <summary>
    ///   A pointer to the next coedge. May be reworked to be an index for use in the managed code
    /// </summary>
    public nint Neighbor;

    /// <summary>
    ///   A pointer to the <see cref="Edge" />'s UV curve. Null means use the 3D edge's curve (the
    ///   default).
    /// </summary>
    public nint UVCurve;

    /// <summary>
    ///   The edge this coedge represents.
    /// </summary>
    public nint Edge;
}
