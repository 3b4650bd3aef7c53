using System;


namespace Flux.Hula;

/// <summary>
///   A Brep Loop
/// </summary>
/// <seealso cref="Hoops.GetLoop" />
public class Loop
{
    /// <summary>
    ///   The orientation of the loop in the face (could have a non 0 index if there
    ///   is more than one loop in a face)
    /// </summary>
    public byte Orientation;

    /// <summary>
    ///   The pointer to the coedges of this loop.
    /// </summary>
    public nint[] CoEdges;
}
