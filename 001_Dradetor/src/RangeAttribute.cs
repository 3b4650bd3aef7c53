#nullable enable
namespace Dradetor {
  /// <summary>
  /// Provide range definition for a property or field. The the inspector can do
  /// things like use slider controls, or to track/highlight issues in log outpu
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property,AllowMultiple = true)]
  public sealed class RangeAttribute : Attribute {
    public readonly double Min;
    public readonly double Max;
    public readonly double Step;
    /// <summary>
    /// min and max are the bounds, and step is the increment.
    /// </summary>
    public RangeAttribute(double min, double max,double step) {
      Min = min; Max = max; Step = step;
    }
  }
}
