/*
 * OpenGL texture parameter names for filtering and S/T wrapping.
 */
namespace Flux.OpenGL;

public enum ETexParam:uint
{
    TextureMagFilter = 0x2800,
    TextureMinFilter = 0x2801,
    TextureWrapS = 0x2802,
    TextureWrapT = 0x2803
}
