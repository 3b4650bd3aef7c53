using System;

namespace Flux.Hula;

/// <summary>
///   A BRepModel container object
/// </summary>
/// <seealso cref="Hoops.GetBRepModel"/>
public class BRepModel
{
    /// <summary>
    ///   True if a solid, otherwise false to denote a sheet body.
    /// </summary>
    public bool Solid;
    /// <summary>
    ///   A pointer to the underlying body. This pointer can be used when calling HOOPS/3DGM APIs.
    /// </summary>
    public nint BRepData;
}
