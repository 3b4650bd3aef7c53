using System;

namespace Flux.Hula;

/// <summary>
///   Container object for the connexes returned by the HOOPS BRep API.
/// </summary>
/// <seealso cref="Hoops.GetConnex(System.IntPtr)" />
public class Connex
{
    /// <summary>
    ///   The shell array in this <see cref="Connex" />.
    /// </summary>
    public nint[] Shells;
}
