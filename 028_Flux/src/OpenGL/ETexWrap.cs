/*
 * OpenGL wrap modes; Sgis-suffixed members alias core ones with identical values.
 */
namespace Flux.OpenGL;

public enum ETexWrap:int
{
    Clamp = 0x2900,
    Repeat = 0x2901,
    ClampToBorderSgis = 0x812D,
    ClampToBorder = 0x812D,
    ClampToEdgeSgis = 0x812F,
    ClampToEdge = 0x812F,
    MirroredRepeat = 0x8370
}
