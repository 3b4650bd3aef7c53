using System;

namespace Flux.Hula;

/// <summary>
///   The TessData container object (A collection of FacetSet objects containing actual vertices)
/// </summary>
/// <seealso cref="Hoops.GetTess3D" />
public class Tess3D
{
    /// <summary>
    ///   The 3d positions of all the model geometry
    /// </summary>
    public float[] Coord;

    /// <summary>
    ///   The vertex normals of all the model geometry
    /// </summary>
    public float[] Normal;

    /// <summary>
    ///   Array of the Triangle indices
    /// </summary>
    public uint[] TriIndices;

    /// <summary>
    ///   Array of the Wire indices
    /// </summary>
    public uint[] WireIndices;

    /// <summary>
    ///   Array of the Face's Tessellated data
    /// </summary>
    public TessFace[] Faces;
}

/// <summary>
///   TessFace Container object
/// </summary>
/// <seealso cref="Hoops.GetTess3D" />
public class TessFaceStarts
{
    /// <summary>
    /// Start offsets of this face's data in the parent Tess3D index arrays. A face's triangles run
    /// from its TriStart up to the next face's TriStart, or to the end of the array for the last
    /// face.
    /// </summary>
    public uint TriStart;
    public uint WireStart;
}
