/*
 * Small OpenGL enums for polygon mode, image format, material face and queried parameter names.
 */
namespace Flux.OpenGL;

public enum EPolygonMode {
  Point = 0x1B00, Line = 0x1B01, Fill = 0x1B02
}
public enum EImageFormat {
  R8I = 33329, Rgba32f = 34836,
}

public enum EMaterialFace {
  Front = 1028, Back = 1029, FrontAndBack = 1032
}
/// <summary>
/// Typed as uint, while the other enums here default to int.
/// </summary>
public enum EPName : uint {
  MajorVersion = 33307, MinorVersion = 33308, TotalMem = 36936,
  CurrentMem = 36937, EvictionCount = 36938, EvictionSize = 36939, StencilBits = 3415,
}
