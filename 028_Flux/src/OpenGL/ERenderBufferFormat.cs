/*
 * OpenGL renderbuffer storage formats for colour, depth and depth-stencil.
 */
namespace Flux.OpenGL
{
    public enum ERenderBufferFormat
    {
        RGBA8 = 32856, DepthComponent32 = 33191, 
        DepthComponent16 = 33189, Depth24Stencil8 = 35056
    } // ERenderBufferFormat
}
