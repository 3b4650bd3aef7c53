using System;

namespace Flux.Hula;


/// <summary>
///   A container holding attributes used for GeomAttribute and GeomColor nodes
/// </summary>
public class CAttributes
{
    /// <summary>
    ///   A pointer to the HOOPS 3DGM Attribute object. May be used for future HOOPS 3DGM API levels.
    /// </summary>
    public nint This;

    /// <summary>
    ///   Visible or invisible (Only used when generating a GeomAttribute)
    /// </summary>
    public bool Show;

    /// <summary>
    ///   Should this attribute be considered to be removed
    /// </summary>
    public bool Removed;

    /// <summary>
    /// These three fields have no doc comment. CoordSystem holds a native pointer, like This, and
    /// only stays valid while that native data stays alive.
    /// </summary>
    public bool UsesMaterial;
    public uint ColorIndex;
    public nint CoordSystem;
}
