/*
 * Mirrors OpenGL enums for stencil tests, stencil operations, string queries and shader
 * parameters, each member holding its GL value.
 */
namespace Flux.OpenGL;

public enum EStencilFunc:int
{
    Never = 0x0200,
    Less = 0x0201,
    Equal = 0x0202,
    LEqual = 0x0203,
    Greater = 0x0204,
    NotEqual = 0x0205,
    GEqual = 0x0206,
    Always = 0x0207,
}

public enum EStencilOp : int
{
    Keep = 0x1E00,
    Replace = 0x1E01,
    /// <summary>
    /// Zero is literally 0, so a default-initialized EStencilOp equals Zero.
    /// </summary>
    Zero = 0,
    Incr = 0x1E02,
    Decr = 0x1E03,
    IncrWrap = 0x8507,
    DecrWrap = 0x8508,
    Invert = 0x150A,
}

public enum EStringName : int
{
    Vendor = 0x1F00,
    Renderer = 0x1F01,
    Version = 0x1F02,
    Extensions = 0x1F03,
    ShadingLanguageVersion = 0x8B8C,
}

public enum EShaderParam:uint
{
    DeleteStatus = 0x8B80,
    CompileStatus = 0x8B81,
    InfoLogLength = 0x8B84,
}
