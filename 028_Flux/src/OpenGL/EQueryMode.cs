/*
 * OpenGL query targets for samples, primitives and elapsed time.
 */
namespace Flux.OpenGL
{
    public enum EQueryMode
    {
        SamplesPassed = 35092,
        AnySamplesPassed = 35887,
        PrimitivesGenerated = 35975,
        TimeElapsed = 35007
    } // EQueryMode
}
