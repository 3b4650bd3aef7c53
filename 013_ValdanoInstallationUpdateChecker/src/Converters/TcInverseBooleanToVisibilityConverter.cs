namespace Valdano.Installation.UpdateChecker.Converters
{
  using System.Windows;

  /// <summary>
  /// Converter used to output visibility based on a boolean.
  /// </summary>
  public class TcInverseBooleanToVisibilityConverter : TcBooleanConverter<System.Windows.Visibility> 
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="TcInverseBooleanToVisibilityConverter" /> class.
    /// </summary>
    public TcInverseBooleanToVisibilityConverter() :
      base(System.Windows.Visibility.Collapsed, System.Windows.Visibility.Visible)
	  {
	  }     
  }
}
