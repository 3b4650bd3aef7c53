/*
 * Flags for the OpenGL buffers to clear; values can be ORed together.
 */
using System;

namespace Flux.OpenGL
{
    [Flags]
    public enum EClearBuffers
    {
        DepthBuffer = 256, AccumBuffer = 512,
        StencilBuffer = 1024, ColorBuffer = 16384, CoverageBufferNv = 32768,
    } // EClearBuffers
}
