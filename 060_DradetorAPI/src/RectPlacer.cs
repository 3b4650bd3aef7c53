using Flux.API;
using Dradetor.API;

namespace Dradetor.API {
/// <summary>A class to find the placement of a rectangle on a part</summary>
public class RectPlacer {
  Dradetor.RectPlacer Q;
  public enum EFlag { None = 0, AvoidBends = 1 }
  public RectPlacer(string partfile) => Q = new(partfile);
  public RectPlacer(Part part) => Q = new(part.Q);
  /// <summary>
  /// The flag values are cast by number, so both EFlag enums must keep the same values.
  /// </summary>
  public (double Width, double Height) FindPlacement(Bound2 rect, EFlag flags = EFlag.None) =>
    Q.FindPlacement(rect, (Dradetor.RectPlacer.EFlag)flags);
} // RectPlacer
} // Dradetor.API
