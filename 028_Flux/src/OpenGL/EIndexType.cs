/*
 * OpenGL element index widths: byte, short or int indices.
 */
namespace Flux.OpenGL
{
    public enum EIndexType
    {
        UnsignedByte = 5121, UnsignedShort = 5123, UnsignedInt = 5125, 
    }
}
