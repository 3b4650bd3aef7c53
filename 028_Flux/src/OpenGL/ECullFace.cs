/*
 * OpenGL faces to cull, held as raw GL enum numbers.
 */
namespace Flux.OpenGL
{
    public enum ECullFace
    {
        Front = 1028, Back = 1029, FrontAndBack = 1032
    }
}
