using Flux.API;
using Dradetor.API;

namespace Dradetor.API {
/// <summary>A class to find the placement of a rectangle on a part</summary>
public class RectPlacer {
  Dradetor.RectPlacer Q;
  public enum EFlag { None = 0, AvoidBends = 1, ForceUpperLeft = None, ForceAvoidBendlines = AvoidBends }
  public RectPlacer(string partfile) => Q = new(partfile);
  public RectPlacer(Part part) => Q = new(part.Q);
  /// <summary>
  /// The flag values are cast by number, so both EFlag enums must keep the same values.
  /// </summary>
  public (double Width, double Height) FindPlacement(Flux.API.Bound2 rect, EFlag flags = EFlag.None) =>
    Q.FindPlacement(new Bound2(rect.XMin, rect.YMin, rect.XMax, rect.YMax), (Dradetor.RectPlacer.EFlag)flags);
} // RectPlacer
} // Dradetor.API
