namespace Flux.OpenGL
{
    public enum ECapability
    {
        /// <summary>
        /// Values are OpenGL capability constants for enable and disable calls; ClipPlane0 is the
        /// first plane, and later planes follow it numerically.
        /// </summary>
        AlphaTest = 3008, // AlphaTest
        Blend = 3042, // Blend
        DepthTest = 2929, // DepthTest
        Multisample = 32925, // Multisample
        PolygonOffsetFill = 32823, // PolygonOffsetFill
        PointSprite = 34913, // PointSprite
        PrimitiveRestart = 36765, // PrimitiveRestart
        CullFace = 2884, // CullFace
        StencilTest = 2960, // StencilTest
        ProgramPointSize = 34370, // ProgramPointSize
        ClipPlane0 = 12288 // ClipPlane0
    }
}
