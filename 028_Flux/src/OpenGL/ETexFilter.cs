/*
 * OpenGL texture filter modes; mipmap variants only apply to minification.
 */
namespace Flux.OpenGL;

public enum ETexFilter:int
{
    Nearest = 0x2600,
    Linear = 0x2601,
    NearestMipmapNearest = 0x2700,
    LinearMipmapNearest = 0x2701,
    NearestMipmapLinear = 0x2702,
    LinearMipmapLinear = 0x2703
}
