/*
 * OpenGL framebuffer targets; DrawAndRead and FrameBuffer share one value.
 */
namespace Flux.OpenGL
{
    public enum EFrameBufferTarget
    {
        Draw = 36009, Read = 36008, DrawAndRead = 36160, 
        FrameBuffer = 36160
    }
}
