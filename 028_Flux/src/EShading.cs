/*
 * Four shading modes numbered 0 to 3, with every other name an alias of one of them.
 */
namespace Flux {
  public enum EShading : int {
    /// <summary>
    /// True shares 0 with Solid and False shares 3 with Off, so a boolean-style name selects a
    /// mode.
    /// </summary>
    True = 0, Solid = 0, Wireframe = 1, Glass = 2, Off = 3, False = 3,
    // Other names of the modes above
    Flat = Solid, Normal = Solid, Standard = Solid, Smooth = Solid, Gouraud = Solid, GouraudNoBackCull = Solid, Diffuse = Solid,
    Wire = Wireframe, Outline = Wireframe, Inactive = Glass, Alpha = Glass, Hand = Glass, None = Off, Hidden = Off
  } // EShading
}
