/*
 * Animates a Matrix by interpolating its scale and offset terms linearly with the clock's
 * progress.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Dradetor {
  /// <summary>
  /// An animation for interpolating between two Matrices linearly. Not sure why WPF doesn't have this by default
  /// </summary>
  public class LinearMatrixAnimation : AnimationTimeline {

    public LinearMatrixAnimation() {
      // With Stop, the target property goes back to its base value when the animation ends.
      FillBehavior = FillBehavior.Stop;
    }

    public LinearMatrixAnimation(Matrix from, Matrix to, Duration duration) : this() {
      Duration = duration;
      From = from;
      To = to;
    }

    public static DependencyProperty FromProperty = DependencyProperty.Register(
      "From", typeof(Matrix?), typeof(LinearMatrixAnimation), new PropertyMetadata(null));

    public static DependencyProperty ToProperty = DependencyProperty.Register(
     "To", typeof(Matrix?), typeof(LinearMatrixAnimation), new PropertyMetadata(null));

    public Matrix? From {
      get { return (Matrix?)GetValue(FromProperty); }
      set { SetValue(FromProperty, value); }
    }

    public Matrix? To {
      get { return (Matrix?)GetValue(ToProperty); }
      set { SetValue(ToProperty, value); }
    }

    public override Type TargetPropertyType => typeof(Matrix);

    public override object GetCurrentValue(object fromVal, object toVal, AnimationClock clock) {
      // The clock reports no progress when it is not active, and null is returned then.
      var progress = clock.CurrentProgress; if(progress == null) return null;
      var par = progress.Value;

      // If From is unset, the animation starts from the value WPF passes in for the property.
      var from = From ?? (Matrix)fromVal;
      if(To != null) {

        var to = (Matrix)To;

        // Only M11, M22 and the two offsets are interpolated, and M12 and M21 are set to zero. For
        // example, at progress 0.5 an M11 going from 1 to 3 becomes 0.5*(3-1)+1 = 2.
        return new Matrix(
          par * (to.M11 - from.M11) + from.M11, 0,//Scale size
          0, par * (to.M22 - from.M22) + from.M22,//Scale size
         par * (to.OffsetX - from.OffsetX) + from.OffsetX,//Offset x
         par * (to.OffsetY - from.OffsetY) + from.OffsetY);//Offset y

      }
      // Returns the identity matrix whenever To is unset, whatever From holds.
      return Matrix.Identity;
    }

    /// <summary>
    /// Freezable cloning calls this to get a blank instance of this type.
    /// </summary>
    protected override Freezable CreateInstanceCore() {
      return new LinearMatrixAnimation();
    }
  }
}
