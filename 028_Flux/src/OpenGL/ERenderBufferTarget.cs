/*
 * OpenGL renderbuffer target, stored as its GL enum value.
 */
namespace Flux.OpenGL;

public enum ERenderBufferTarget:int
{
    RenderBuffer = 0x8D41,
}
