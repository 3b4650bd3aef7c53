/*
 * OpenGL patch parameter name, holding only the patch vertex count.
 */
namespace Flux.OpenGL {
  public enum EPatchParam {
    PatchVertices = 36466,
  } // EPatchParam
}
