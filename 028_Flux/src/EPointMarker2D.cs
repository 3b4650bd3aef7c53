/*
 * Lists the 2D point marker shapes. The names after DoubleTriangle reuse existing values, so
 * ToString on such a value may return either name.
 */
namespace Flux {
  public enum EPointMarker2D {
    Circle, StrokedCircle, Cross, Plus, Square,
    StrokedSquare, Diamond, StrokedDiamond, Semicircle, CircleWithPlus,
    Triangle, DoubleTriangle,
    // Other names of the markers above
    Dot = Circle, SolidCircle = Circle, Black = Circle, CircleO = StrokedCircle, X = Cross, XSerif = Cross, Crosshairs = CircleWithPlus, Done = CircleWithPlus,
    Stop = Square, Tag = Diamond, Angle = Triangle, TriangleEdge = Triangle, TriangleFilled = Triangle, TriangleLines = Triangle, Lightning = DoubleTriangle
  } // EPointMarker2D
}
