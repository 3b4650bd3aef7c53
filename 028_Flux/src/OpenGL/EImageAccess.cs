/*
 * OpenGL image access modes: read-only, write-only or read-write.
 */
namespace Flux.OpenGL
{
    public enum EImageAccess
    {
        ReadOnly = 35000, WriteOnly = 35001, ReadWrite = 35002
    } // EImageAccess
}
