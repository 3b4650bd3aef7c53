namespace Flux {
  public enum EPointMarker2D {
    /// <summary>
    /// Declaration order sets the numeric values.
    /// </summary>
    Circle, StrokedCircle, Cross, Plus, Square,
    StrokedSquare, Diamond, StrokedDiamond, Semicircle, CircleWithPlus,
    Triangle, DoubleTriangle
  } // EPointMarker2D
}
