/*
 * OpenGL shader stage types, each member holding its GL enum value.
 */
namespace Flux.OpenGL;

public enum EShader:int
{
    Vertex = 0x8B31,
    Fragment = 0x8B30,
    Geometry = 0x8DD9,
    TessControl = 0x8E88,
    TessEvaluation = 0x8E87,
    Compute = 0x91B9
}
