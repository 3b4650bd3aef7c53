/*
 * OpenGL accumulation-buffer operations held as raw GL enum numbers.
 */
namespace Flux.OpenGL
{
    public enum EAccum : int
    {
        Accum = 256, Load = 257, Return = 258, Mult = 259, Add = 260, 
    } // EAccum
}
