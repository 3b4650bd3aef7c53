/*
 * Tags what kind of quantity a value holds; Velocity, Coordinate and Radians reuse existing values
 * instead of adding kinds.
 */
namespace Flux; public enum ESemantics {
  None, Length, Area, Angle, Bound2, Bound3, Position, Speed, Time, Percentage, Degree, LinearForce, Unknown, Force, Weight, AngularSpeed,
  Temperature, Stress, StrainRate, Acceleration, IsSettable, Source,
  // Other names of the kinds above
  Velocity = Speed, Coordinate = Position, Radians = Angle
}
