using System;

namespace Flux.Hula;

/// <summary>
///   A Container for a <see cref="Part" /> in 3DGM and the repitems attached to the part
/// </summary>
/// <seealso cref="Hoops.GetPart" />
public class Part
{
    /// <summary>
    ///   Name of part node
    /// </summary>
    public string Name;

    /// <summary>
    ///   RepItems attached to part (Could be coordinate systems, consireation planes, and
    ///   actual geometry.
    /// </summary>
    public nint[] RepItems;

    /// <summary>
    /// A numeric part identifier; the shown code does not say what it is unique within.
    /// </summary>
    public ulong PId;
}
