using System;

namespace Flux.Hula;

/// <summary>
///   A representation of a Shell of faces that make up a <see cref="BRepModel" />
/// </summary>
/// <seealso cref="Hoops.GetShell" />
public class Shell
{
    /// <summary>
    ///   An array of <see cref="Face">faces</see>
    /// </summary>
    public nint[] Faces;

    /// <summary>
    ///   A byte array of the same dimensions of faces to denote if the face ust be negated to face
    ///   away from the shell.
    /// </summary>
    public byte[] Orientations;
}
