using System;

namespace Flux.Hula;

/// <summary>
///   A container representing The graphics data attached to a <see cref="RepItem">repitem structure</see>
/// </summary>
/// <seealso cref="Hoops.GetGraphicsData" />
public class GraphicsData
{
    /// <summary>
    ///   The flags attached to a 3DGM node.
    /// </summary>
    public EFlags Flags;

    /// <summary>
    ///   The graphics attribute overridden
    /// </summary>
    public uint Layer;

    /// <summary>
    ///   The style attribute overridden
    /// </summary>
    public uint Style;

    /// <summary>
    /// Bit flags: Show is bit 0, Inheritance is the mask of bits 1 to 12 (0x1FFE), and Removed is
    /// bit 13 (0x2000). Test them with a bitwise AND, not equality. For example, (Flags &amp;
    /// EFlags.Removed) != 0.
    /// </summary>
    public enum EFlags
    {
        Show = 0x1,
        Inheritance = 0x1FFE,
        Removed = 0x2000
    }
}
