/*
 * OpenGL texture binding targets, each member holding its GL value.
 */
namespace Flux.OpenGL;

public enum ETexTarget:int
{
    Texture1D = 0x0DE0,
    Texture2D = 0x0DE1,
    Texture3D = 0x806F,
    TextureRectangle = 0x84F5,
    TextureCubeMap = 0x8513,
    TextureBuffer = 0x8C2A
}
