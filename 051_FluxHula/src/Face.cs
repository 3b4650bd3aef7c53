using System;

namespace Flux.Hula;

/// <summary>
///   A Brep face. This container object contains information about the 3D surface as well as
///   pointers to the surface's boundary loops.  (Note the outer loop may not be the first loop in
///   the loops array)
/// </summary>
/// <seealso cref="Hoops.GetFace" />
public class Face
{
    /// <summary>
    ///   Does this face have a Trim
    /// </summary>
    public bool HasTrim;

    /// <summary>
    ///   Domain of the parametrization of the face
    /// </summary>
    public UVDomain Domain;

    /// <summary>
    ///   <see cref="Loop" /> array for this face. The OuterLoop field dictates which index is the
    ///   'outer loop' of the face.  The outer loop is defined as face that makes the one and only
    ///   complete boundary for the face. The other loops define holes in this face.
    /// </summary>
    public nint[] Loops;

    /// <summary>
    ///   The index of the loop in the Loops array that defines the outer boundary of the face.
    /// </summary>
    public uint OuterLoop;

    /// <summary>
    /// A native pointer to the face's underlying surface, to be passed to one of the Hoops geometry
    /// accessors.
    /// </summary>
    public nint Surface;
}
