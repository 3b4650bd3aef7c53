namespace Flux;

/// <summary>
/// A planar loop of a 3D model face, with its transform into the face plane, used by AltUnfolder.
/// </summary>
class RPline
{
}
