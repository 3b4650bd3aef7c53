#nullable enable
namespace Dradetor {
  /// <summary>
  /// Enum can allow a value of 0-3 where most enums start with 1. I.E.. the
  /// "First" should be 0 but something 1 minimum is required, so let's no collide.
  /// And by doing a collision first wins model on display.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Enum)]
  public class WideAttribute : Attribute {
  }
}
