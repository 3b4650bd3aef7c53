/*
 * Numbers the shapes that can be identified, from plain geometric forms and numbered forms to
 * marker and tool shapes. Aliases reuse existing values, so several names can mean one shape.
 */
namespace Flux {
  public enum ShapeId {
    /// <summary>
    /// A member without a value is the previous member plus one, and aliases count as the previous
    /// member: None 0, Circle 1, RoundRectangle and Form9 5, SingleD and Form6 6, DoubleD 7.
    /// Inserting a member shifts every later value.
    /// </summary>
    None, Circle, Square, Obround, Rectangle, RoundRectangle, Form9 = RoundRectangle, SingleD, Form6 = SingleD, DoubleD, Form7 = DoubleD, Trapezoid, Form25 = Trapezoid, CornerRadius, Triangle, RightTriangle, Form21 = RightTriangle, ChamferedRectangle, Form30 = ChamferedRectangle, ArcSlot,
    Diajoint, HShape, FourWay, FourRadius, QuadRadius, CenterUp, CenterDown, BarringUp, BarringDown, TappingUp, TappingDown, Lance, Louver, SingleRadius, DishForm,
    HalfShearUp, HalfShearDown, EmbossUp, EmbossDown, Slotting, Parallelogram, TriRadius, CounterSink, HalfPull, Ellipse, Form36 = Ellipse, SquareArcSlot, Polygon, FilletedPolygon, ChamferedPolygon,
    QuadD, Form32 = QuadD, Hexagon, Form13 = Hexagon, Octagon, Diamond, Form16 = Diamond, EqTriangle, FilletedRectangle, FilletedSquare, Form10 = FilletedSquare, ChamferedSquare, Form12 = ChamferedSquare, FilletedTrapezoid, Form18 = FilletedTrapezoid, Form1, Form2,
    Form3, Form4, Form5, Form8, Form11, Form14, Form15, Form17, Form19, Form20, Form22, Form23, Form24, Form27, Form28,
    Form29, Form31, Form35, Form37, Form38, Form39, Form40,
    Freeform, IsoscelesTrapezoid, Diamagraph, Erehwon, Form43, Form50, Form51,
    // Shapes of the laser macros, the recognizer and the cut/punch/fold code, each its own value
    K_LINE, K_POINT, K_TRIANGLE, K_STAR_PENT, K_STAR_HEX, K_STAR_7, K_BIPOINT_DEL, K_BIPOINT_ADD, K_BIPOINT_COPY, K_RHOMBUS, K_CROSS, K_ARROW, K_ANCHOR,
    Slot, Box, Arc, Line, Hole, Hem, HalfRound, CornerRoundSemi, CornerRoundFull, SquareRot, Punched, TablerDie, Extrusion, Donut, LineCircle, LineLine,
    // Other names of the shapes above
    Round = Circle, Disk = Circle, C = Circle, Rect = Rectangle, R = Rectangle, O = Obround, ObRound = Obround,
    RoundRect = RoundRectangle, RoundedRectangle = RoundRectangle, Countersink = CounterSink, Trapezium = Trapezoid,
    Unknown = None, Undefined = None, Custom = Freeform
  } // ShapeId
}
