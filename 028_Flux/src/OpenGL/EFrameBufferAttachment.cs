/*
 * OpenGL framebuffer attachment points for depth and the first colour buffer.
 */
namespace Flux.OpenGL
{
    public enum EFrameBufferAttachment
    {
        Depth = 36096, Color0 = 36064
    }
}
