/*
 * Polygon winding directions; CW is zero, so it is the default.
 */
namespace Flux {
  public enum EWinding : int {
    CCW = 1, CW = 0, Unknown = 2,
    CounterClockWise = CCW, ClockWise = CW, None = Unknown
  } // EWinding
}
